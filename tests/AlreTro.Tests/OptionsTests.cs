using System.IO;
using System.Linq;
using Mono.Cecil.Cil;
using Xunit;

namespace AlreTro.Tests
{
	public class OptionsTests
	{
		[Fact]
		public void OptionFormsAndCustomStepsReachTheRun()
		{
			using (var h = new Harness())
			{
				foreach (var dll in new[] { "Mono.Linker.dll", "Mono.Cecil.dll" })
					File.Copy(Path.Combine(Harness.Bin, dll), Path.Combine(h.In, dll));
				var steps = h.Compile("Steps", @"
using Mono.Linker;
public class Keeper : Mono.Linker.Steps.IStep
{
	public void Process(LinkContext context) { context.Annotations.Mark(context.GetType(""Extra"")); }
}
public class Writer : Mono.Linker.Steps.IStep
{
	public void Process(LinkContext context) { System.IO.File.WriteAllText(context.OutputDirectory + "".txt"", System.IO.File.Exists(context.OutputDirectory + ""/Game.dll"").ToString()); }
}", "Mono.Linker", "Mono.Cecil");
				h.Compile("Lib", @"public class Lib { public static void Call() {} } public class LibLonely { public virtual int V() { return 1; } }
public abstract class LibShape { public abstract int Area(); } public class Square : LibShape { public override int Area() { return 4; } }");
				h.Compile("Game", "public class Root { public class Inner { public virtual int W() { return 2; } } public virtual void Run() { Lib.Call(); new LibLonely().V(); LibShape s = new Square(); s.Area(); new Inner().W(); } } public class Extra {}", "Lib");
				foreach (var dir in new[] { "a", "b", "c" })
					Directory.CreateDirectory(Path.Combine(h.Dir, dir));
				File.Move(Path.Combine(h.In, "Game.dll"), Path.Combine(h.Dir, "b", "Game.dll"));
				File.Move(Path.Combine(h.In, "Lib.dll"), Path.Combine(h.Dir, "c", "Lib.dll"));
				var xml = h.RootXml();
				var output = Path.Combine(h.Dir, "o");

				// Game is found only through the list form, Lib only through the long form; the output goes to --out.
				// Keeper (before UnityMarkStep) keeps Extra, Writer (before the output step) finds no Game.dll yet,
				// DevirtualizeStep seals the virtual methods nothing overrides (a nested type's too) and calls Lib's only implementations directly.
				h.LinkOk($"-x={xml}", $"-d={h.Dir}/a,{h.Dir}/b", $"--search-directory={h.Dir}/c", "--out", output,
					"-s=AlreTro.DevirtualizeStep", $"\"--custom-step=UnityMarkStep:Keeper, {steps}\"", $"\"--custom-step=Writer, {steps}\"");

				Assert.True(File.Exists(Path.Combine(output, "Lib.dll")));
				Assert.False(Directory.Exists(h.Out));
				var game = Harness.Read(Path.Combine(output, "Game.dll")).MainModule;
				Assert.NotNull(game.GetType("Extra"));
				var run = game.GetType("Root").Methods.Single(m => m.Name == "Run");
				Assert.True(run.IsFinal);
				Assert.True(game.GetType("Root/Inner").Methods.Single(m => m.Name == "W").IsFinal);
				Assert.Contains("System.Int32 Square::Area()", run.Body.Instructions.Select(i => i.Operand?.ToString()));
				Assert.Equal("False", File.ReadAllText(output + ".txt"));
			}
		}

		[Fact]
		public void UsageHelpAndVersion()
		{
			using (var h = new Harness())
			{
				var unknown = h.Link("--bogus", "-x");
				Assert.Equal(1, unknown.ExitCode);
				Assert.Contains("Unknown arguments : \n\t --bogus\n\t -x\n", unknown.Output);

				var noRoot = h.Link();
				Assert.Equal(1, noRoot.ExitCode);
				Assert.Contains("Error: No resolver was created (use --include-link-xml, --include-assembly or --include-x-api)", noRoot.Output);

				var help = h.Link("--help").Output;
				Assert.Matches(@"\n  --include-link-xml, -x +Link from an XML descriptor\n", help);
				Assert.DoesNotContain("--parameter", help);

				Assert.Contains("Unity CIL Linker Version " + typeof(UnityDriver).Assembly.GetName().Version, h.Link("--version").Output);
			}
		}

		[Fact]
		public void ProfileArchitectureAndPlatformOptions()
		{
			using (var h = new Harness())
			{
				var cs = h.Write("Native.cs", "public static class Native { public static unsafe int Size() { return sizeof(System.IntPtr); } public static object Make() { return new System.Collections.Specialized.BitVector32(1); } }");
				var native = Path.Combine(h.In, "Native.dll");
				Harness.Mcs($"-unsafe -out:{native} {cs}");

				h.LinkOk("-a=" + native, "--dotnetprofile=unityaot", "--include-profile-descriptors", "-p=link,System", "--architecture=x86", "--enable-feature=ArchitectureFixing");

				var size = h.Output("Native").MainModule.GetType("Native").Methods.Single(m => m.Name == "Size");
				Assert.Equal(OpCodes.Ldc_I4_4, size.Body.Instructions[0].OpCode);
				Assert.NotNull(h.Output("System").MainModule.GetType("System.Uri"));

				foreach (var (option, expected) in new[]
				{
					("--dotnetprofile=bogus", "`bogus` unityjit unityaot net20"),
					("--architecture=mips", "`mips` x86 ARMv7 x64 ARM64"),
					("--platform=amiga", "`amiga` WindowsDesktop MacOSX WinRT XboxOne Android Linux"),
					("--dotnetprofile=net20 --rule-set=aggressive", "legacy mono profile `net20`"),
				})
				{
					var result = h.Link("-a=" + native, option);
					Assert.NotEqual(0, result.ExitCode);
					Assert.All(expected.Split(' '), word => Assert.Contains(word, result.Output));
				}
			}
		}
	}
}
