/*
 * Finds linker descriptor directories next to the linker's own assembly and lists the ones that
 * apply to a runtime, profile and rule set. The rule set picks the Default or Aggressive base, and
 * subfolders come before that base.
 */
using NiceIO;
using System.Collections.Generic;
using Unity.IL2CPP.Common;

namespace AlreTro
{
	public static class DescriptorDirectoryUtils
	{
		public const string RootDirectoryName = "LinkerDescriptors";
		public const string DefaultDirectoryName = "Default";
		public const string AggressiveDirectoryName = "Aggressive";

		public const string MonoDirectoryName = "mono";
		public const string Net20DirectoryName = "20";
		public const string Net45DirectoryName = "45";

		static NPath LinkerExecutableDirectory
		{
			get
			{
				// CodeBase is a URI, and LocalPath leaves out any fragment, so a '#' in the real
				// path would cut it short; the unescaped fragment is added back below.
				var uri = new System.Uri(typeof(LinkerOptions).Assembly.CodeBase);
				var path = uri.LocalPath;
				if (!string.IsNullOrEmpty(uri.Fragment))
					path += System.Uri.UnescapeDataString(uri.Fragment);
				return path.ToNPath();
			}
		}

		/// <summary>
		/// The path is the assembly file, so two parents up is its folder's parent: an assembly at
		/// /x/bin/a.dll gives /x/LinkerDescriptors.
		/// </summary>
		public static NPath RootDirectory => LinkerExecutableDirectory.Parent.Parent.Combine(RootDirectoryName);

		internal static NPath DefaultDirectory => RootDirectory.Combine(DefaultDirectoryName);
		static NPath AggressiveDirectory => RootDirectory.Combine(AggressiveDirectoryName);

		public static NPath BaseDirectoryFor(RuleSet rules)
		{
			return rules.UseDefaultDescriptorDirectory() ? DefaultDirectory : AggressiveDirectory;
		}

		/// <summary>
		/// Yields the "mono" folder only for the Mono runtime, then at most one of "45" (new-Mono
		/// profile) or "20" (any other profile), each only if it exists on disk. Last comes the
		/// base directory, which is yielded even if it is missing.
		/// </summary>
		public static IEnumerable<NPath> DirectoriesFor(Unity.IL2CPP.Common.Profiles.RuntimeProfile profile, DotnetRuntime runtime, RuleSet rules)
		{
			NPath baseDirectory = BaseDirectoryFor(rules);

			if (runtime == DotnetRuntime.Mono && baseDirectory.Combine(MonoDirectoryName).DirectoryExists())
			{
				yield return baseDirectory.Combine(MonoDirectoryName);
			}

			if (profile.IsProfileForNewMono && baseDirectory.Combine(Net45DirectoryName).DirectoryExists())
			{
				yield return baseDirectory.Combine(Net45DirectoryName);
			}
			else if (!profile.IsProfileForNewMono && baseDirectory.Combine(Net20DirectoryName).DirectoryExists())
			{
				yield return baseDirectory.Combine(Net20DirectoryName);
			}
			yield return baseDirectory;
		}

	}
}
