// Stand-in for IL2CPP's architectures, runtime platforms and class-library profiles (Unity.IL2CPP.Common, Unity.IL2CPP.Common.Profiles): written from AlreTro's call sites.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using NiceIO;

namespace Unity.IL2CPP.Common
{
	// Subclasses need a parameterless constructor: options create them by Name.
	public abstract class Architecture
	{
		protected Architecture(string name, int bits)
		{
			Name = name;
			Bits = bits;
		}

		public string Name { get; }
		public int Bits { get; }

		public override string ToString()
		{
			return Name;
		}
	}

	public class x86Architecture : Architecture
	{
		public x86Architecture() : base("x86", 32) {}
	}

	public class ARMv7Architecture : Architecture
	{
		public ARMv7Architecture() : base("ARMv7", 32) {}
	}

	public class x64Architecture : Architecture
	{
		public x64Architecture() : base("x64", 64) {}
	}

	public class ARM64Architecture : Architecture
	{
		public ARM64Architecture() : base("ARM64", 64) {}
	}

	public abstract class RuntimePlatform
	{
		protected RuntimePlatform(string name, bool supportsCom)
		{
			Name = name;
			SupportsCom = supportsCom;
		}

		public string Name { get; }
		public bool SupportsCom { get; }

		public static RuntimePlatform Current
		{
			get
			{
				if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
					return new WindowsDesktopRuntimePlatform();
				if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
					return new MacOSXRuntimePlatform();
				return new LinuxRuntimePlatform();
			}
		}

		public override string ToString()
		{
			return Name;
		}
	}

	public class WindowsDesktopRuntimePlatform : RuntimePlatform
	{
		public WindowsDesktopRuntimePlatform() : base("WindowsDesktop", true) {}
	}

	public class WinRTRuntimePlatform : RuntimePlatform
	{
		public WinRTRuntimePlatform() : base("WinRT", true) {}
	}

	public class XboxOneRuntimePlatform : RuntimePlatform
	{
		public XboxOneRuntimePlatform() : base("XboxOne", true) {}
	}

	public class MacOSXRuntimePlatform : RuntimePlatform
	{
		public MacOSXRuntimePlatform() : base("MacOSX", false) {}
	}

	public class AndroidRuntimePlatform : RuntimePlatform
	{
		public AndroidRuntimePlatform() : base("Android", false) {}
	}

	public class LinuxRuntimePlatform : RuntimePlatform
	{
		public LinuxRuntimePlatform() : base("Linux", false) {}
	}
}

namespace Unity.IL2CPP.Common.Profiles
{
	public class RuntimeProfile
	{
		public RuntimeProfile(string name, bool isProfileForNewMono)
		{
			Name = name;
			IsProfileForNewMono = isProfileForNewMono;
		}

		public string Name { get; }
		public bool IsProfileForNewMono { get; }

		// The class libraries of the Mono running this program (and their facades, when present).
		public IEnumerable<NPath> SearchDirectories
		{
			get
			{
				var classLibraries = typeof(object).Assembly.Location.ToNPath().Parent;
				return new[] { classLibraries, classLibraries.Combine("Facades") }.Where(d => d.DirectoryExists());
			}
		}

		public override string ToString()
		{
			return Name;
		}
	}

	public class UnityAotProfile : RuntimeProfile
	{
		public UnityAotProfile() : base("unityaot", true) {}
	}

	public static class Profile
	{
		public static RuntimeProfile GetRuntimeProfile(string name)
		{
			switch (name.ToLowerInvariant())
			{
				case "unityjit":
					return new RuntimeProfile("unityjit", true);
				case "unityaot":
					return new UnityAotProfile();
				case "net20":
					return new RuntimeProfile("net20", false);
			}
			throw new ArgumentException($"Unknown dotnet profile `{name}`, expected one of: unityjit, unityaot, net20");
		}
	}
}
