using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace AlreTro.Tests
{
	// A temp folder with input assemblies compiled by mcs, and runs of AlreTro.exe as users start it.
	public class Harness : IDisposable
	{
		public static readonly string ClassLibraries = Path.GetDirectoryName(typeof(object).Assembly.Location);
		public static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(Harness).Assembly.CodeBase).LocalPath);
		public static readonly string Repository = Path.GetFullPath(Path.Combine(Bin, "../../../../.."));

		public readonly string Dir = Path.Combine(Path.GetTempPath(), "alretro-" + Guid.NewGuid().ToString("N"));
		public string In => Path.Combine(Dir, "in");
		public string Out => Path.Combine(Dir, "out");

		public Harness()
		{
			Directory.CreateDirectory(In);
		}

		public void Dispose()
		{
			Directory.Delete(Dir, true);
		}

		public void UnityEngine()
		{
			File.Copy(Path.Combine(Bin, "UnityEngine.dll"), Path.Combine(In, "UnityEngine.dll"), true);
		}

		// Compiles In/name.dll; a reference is an assembly of In when there is one, else of the class libraries.
		public string Compile(string name, string source, params string[] references)
		{
			var cs = Write(name + ".cs", source);
			var dll = Path.Combine(In, name + ".dll");
			var refs = string.Concat(references.Select(r => " -r:" + (File.Exists(Path.Combine(In, r + ".dll")) ? Path.Combine(In, r) : r) + ".dll"));
			Mcs($"-optimize- -nowarn:219,414,169 -out:{dll}{refs} {cs}");
			return dll;
		}

		// Builds a library with mcs from the given arguments (output, references, sources, ...).
		public static void Mcs(string args)
		{
			var result = Exec("mcs", "-target:library " + args);
			Assert.True(result.ExitCode == 0, result.Output);
		}

		public string Write(string fileName, string text)
		{
			var path = Path.Combine(Dir, fileName);
			File.WriteAllText(path, text);
			return path;
		}

		// A link.xml that roots the type Root of Game.
		public string RootXml()
		{
			return Write("link.xml", "<linker><assembly fullname=\"Game\"><type fullname=\"Root\" /></assembly></linker>");
		}

		public (int ExitCode, string Output) Run(string args)
		{
			return Exec("mono", $"--debug \"{Path.Combine(Bin, "AlreTro.exe")}\" {args}");
		}

		// Links with the input folder and the class libraries as search directories, into Out.
		public (int ExitCode, string Output) Link(params string[] args)
		{
			return Run($"-d={In} -d={ClassLibraries} -o={Out} " + string.Join(" ", args));
		}

		public (int ExitCode, string Output) LinkOk(params string[] args)
		{
			var result = Link(args);
			Assert.True(result.ExitCode == 0, result.Output);
			return result;
		}

		public AssemblyDefinition Output(string name)
		{
			return Read(Path.Combine(Out, name + ".dll"));
		}

		// Reads an assembly from memory, so that its file stays free to be rewritten; its references resolve from its folder.
		public static AssemblyDefinition Read(string path)
		{
			var resolver = new DefaultAssemblyResolver();
			resolver.AddSearchDirectory(Path.GetDirectoryName(path));
			return AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(path)), new ReaderParameters { AssemblyResolver = resolver });
		}

		// "Type" and "Type::Member" for every type (nested ones included) and its methods, fields, properties and events.
		public static string[] Names(AssemblyDefinition assembly)
		{
			return assembly.MainModule.GetTypes().SelectMany(t => new[] { t.FullName }.Concat(
				t.Methods.Cast<IMemberDefinition>().Concat(t.Fields).Concat(t.Properties).Concat(t.Events).Select(m => t.FullName + "::" + m.Name))).ToArray();
		}

		static (int ExitCode, string Output) Exec(string file, string args)
		{
			var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			using (var process = Process.Start(info))
			{
				var error = process.StandardError.ReadToEndAsync();
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return (process.ExitCode, output + error.Result);
			}
		}
	}
}
