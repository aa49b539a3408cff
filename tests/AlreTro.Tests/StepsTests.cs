using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;
using static AlreTro.Tests.Harness;

namespace AlreTro.Tests
{
	public class StepsTests
	{
		// Lib (namespace Lib: Used plus the given types) and App, whose Run calls Lib.Used.Call(); returns "-a=App.dll".
		static string AppUsingLib(Harness h, string lib, params string[] references)
		{
			h.Compile("Lib", "namespace Lib { " + lib + " public class Used { public static void Call() {} } }", references);
			return "-a=" + h.Compile("App", "public static class App { public static void Run() { Lib.Used.Call(); } }", "Lib");
		}

		[Fact]
		public void IncludeDirectoryLoadsTestAndAlwaysLinkedAssembliesAndSkipsPlainOnes()
		{
			using (var h = new Harness())
			{
				h.Compile("nunit.framework", "namespace NUnit.Framework { public class TestAttribute : System.Attribute {} }");
				h.Compile("MyTests", @"
public class MyTests
{
	[NUnit.Framework.Test] public void TestOne() { Helper(); }
	static void Helper() {}
	public void NotATest() {}
}", "nunit.framework");
				h.Compile("Always", @"[assembly: UnityEngine.Scripting.AlwaysLinkAssembly]
namespace UnityEngine.Scripting { public class AlwaysLinkAssemblyAttribute : System.Attribute {} public class PreserveAttribute : System.Attribute {} }
[UnityEngine.Scripting.Preserve] public class Kept {}");
				h.Compile("Plain", "public class PreserveAttribute : System.Attribute {} [Preserve] public class PlainThing { public void M() {} }");

				h.LinkOk($"--include-directory={h.In}", "-x=" + h.Write("empty.xml", "<linker/>"));

				var names = Names(h.Output("MyTests"));
				Assert.Contains("MyTests::TestOne", names);
				Assert.Contains("MyTests::Helper", names);
				Assert.Contains("MyTests::.ctor", names);
				Assert.DoesNotContain("MyTests::NotATest", names);
				Assert.Contains("Kept", Names(h.Output("Always")));
				// Neither a test nor an always-linked assembly: not loaded, so its [Preserve] roots nothing.
				Assert.False(File.Exists(Path.Combine(h.Out, "Plain.dll")));
			}
		}

		[Fact]
		public void DescriptorDirectoryFilesApplyWhenNamedAfterALoadedAssembly()
		{
			using (var h = new Harness())
			{
				var app = AppUsingLib(h, "public class Keep {} public class Extra {} public class Dropped {}");
				h.Compile("Other", "public class Other {}");
				Directory.CreateDirectory(Path.Combine(h.Dir, "desc"));
				h.Write("desc/Lib.xml", "<linker><assembly fullname=\"Lib\"><type fullname=\"Lib.Keep\" /></assembly></linker>");
				h.Write("desc/NotLoaded.xml", "<linker><assembly fullname=\"Lib\"><type fullname=\"Lib.Dropped\" /></assembly></linker>");
				h.Write("desc/App.xml", @"<linker>
	<assembly fullname=""Lib"" ignoreIfUnreferenced=""1""><type fullname=""Lib.Extra"" /></assembly>
	<assembly fullname=""Other"" ignoreIfUnreferenced=""1""><type fullname=""Other"" /></assembly>
</linker>");

				h.LinkOk(app, "--descriptor-directory=" + Path.Combine(h.Dir, "desc"));

				var names = Names(h.Output("Lib"));
				Assert.Contains("Lib.Keep", names);
				Assert.Contains("Lib.Extra", names);
				Assert.DoesNotContain("Lib.Dropped", names);
				// Nothing references Other, so its ignoreIfUnreferenced entry does not load it.
				Assert.False(File.Exists(Path.Combine(h.Out, "Other.dll")));
			}
		}

		[Fact]
		public void NoSweepWritesTheLinkedAssemblyWithNothingRemoved()
		{
			using (var h = new Harness())
			{
				var app = AppUsingLib(h, "public class Unused { int f; public void M() {} public int P { get; set; } }");

				h.LinkOk(app, "--no-sweep");

				Assert.Equal(Names(Read(Path.Combine(h.In, "Lib.dll"))), Names(h.Output("Lib")));
			}
		}

		[Fact]
		public void RootMonoBehavioursKeepsMethodsWithABodyAndTheDefaultKeepsAll()
		{
			using (var h = new Harness())
			{
				h.UnityEngine();
				var game = h.Compile("Game", @"
public class Player : UnityEngine.MonoBehaviour
{
	int count;
	void Update() { count++; }
	void Start() {}
}", "UnityEngine");

				h.LinkOk("--include-unity-root-assembly=" + game, "--unity-root-strategy=RootMonoBehaviours");
				var names = Names(h.Output("Game"));
				Assert.Contains("Player::Update", names);
				Assert.Contains("Player::count", names);
				Assert.DoesNotContain("Player::Start", names);

				h.LinkOk("--include-unity-root-assembly=" + game);
				Assert.Contains("Player::Start", Names(h.Output("Game")));
			}
		}

		[Fact]
		public void PreserveAttributeKeepsTypesAndMembers()
		{
			using (var h = new Harness())
			{
				h.UnityEngine();
				var app = AppUsingLib(h, @"
	using UnityEngine.Scripting;
	public class Members
	{
		[Preserve] public void KeptMethod() {}
		public void DroppedMethod() {}
		[Preserve] public int keptField;
		public int droppedField;
		[Preserve] public int KeptProp { get; set; }
		public int DroppedProp { get; set; }
		[Preserve] public event System.EventHandler KeptEvent;
		public event System.EventHandler DroppedEvent;
	}
	[Preserve] public class WholeType { public WholeType() {} }", "UnityEngine");

				h.LinkOk(app);

				var names = Names(h.Output("Lib"));
				foreach (var kept in new[] { "KeptMethod", "keptField", "KeptProp", "get_KeptProp", "set_KeptProp", "KeptEvent", "add_KeptEvent", "remove_KeptEvent" })
					Assert.Contains("Lib.Members::" + kept, names);
				Assert.Contains("Lib.WholeType::.ctor", names);
				Assert.DoesNotContain(names, n => n.Contains("Dropped") || n.Contains("dropped"));
			}
		}

		[Fact]
		public void SkipUnresolvedStubsTheMethodsAndTypesMissingFromTheReferencedLibrary()
		{
			using (var h = new Harness())
			{
				h.Compile("Lib", @"namespace Lib
{
	public class Thing { public static void Missing(int x) {} public static void Missing(string s) {} }
	public class Gone { public int M() { return 0; } }
	public class Box<T> { public T Get() { return default(T); } }
	public interface IRun { void Go(); }
	public abstract class Shape { public abstract int Area(); }
}");
				h.Compile("Absent", "public class Absent { public static void F() {} }");
				h.Compile("App", @"public static class App
{
	public static void Run()
	{
		Lib.Thing.Missing(1);
		Lib.Thing.Missing(""s"");
		new Lib.Gone().M();
		new Lib.Box<int>().Get();
		new Lib.Box<string>().Get();
		Absent.F();
		((Lib.IRun)new Runner()).Go();
		((Lib.Shape)new Square()).Area();
	}
}
class Runner : Lib.IRun { public void Go() {} }
class Square : Lib.Shape { public override int Area() { return 4; } }", "Lib", "Absent");
				File.Delete(Path.Combine(h.In, "Absent.dll"));
				h.Compile("Lib", "namespace Lib { public class Thing { public static void Missing(string s) {} } public class Box<T> {} public interface IRun {} public abstract class Shape {} }");

				var xml = "-x=" + h.Write("link.xml", "<linker><assembly fullname=\"App\"><type fullname=\"App\" /></assembly></linker>");
				Assert.Contains("Failed to resolve assembly: 'Absent", h.Link(xml).Output);
				h.LinkOk(xml, "--skip-unresolved");

				var lib = h.Output("Lib").MainModule;
				Assert.Equal(new[] { "System.Int32", "System.String" }, lib.GetType("Lib.Thing").Methods.Where(m => m.Name == "Missing").Select(m => m.Parameters[0].ParameterType.FullName).OrderBy(n => n));
				Assert.Single(lib.GetType("Lib.Box`1").Methods, m => m.Name == "Get");
				var stub = lib.GetType("Lib.Gone").Methods.Single(m => m.Name == "M");
				Assert.Equal("System.Int32", stub.ReturnType.FullName);
				Assert.Equal(new[] { OpCodes.Ldstr, OpCodes.Newobj, OpCodes.Throw }, stub.Body.Instructions.Select(i => i.OpCode));
				Assert.Contains("Lib.Gone::M", (string)stub.Body.Instructions[0].Operand);
				Assert.Equal("System.Void System.Exception::.ctor(System.String)", stub.Body.Instructions[1].Operand.ToString());
				var app = Names(h.Output("App"));
				Assert.Contains("Runner::Go", app);
				Assert.Contains("Square::Area", app);
				var run = h.Output("App").MainModule.GetType("App").Methods.Single(m => m.Name == "Run");
				Assert.All(run.Body.Instructions.Select(i => i.Operand).OfType<MethodReference>().Where(m => m.DeclaringType.Name != "Absent"), m => Assert.NotNull(m.Resolve()));
			}
		}

		[Fact]
		public void AggressiveRuleSetRootsTheProjectionsOfALoadedWindowsRuntimeAssembly()
		{
			using (var h = new Harness())
			{
				var winmd = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("Windows", new System.Version(255, 255, 255, 255)) { IsWindowsRuntime = true }, "Windows.winmd", ModuleKind.Dll);
				winmd.MainModule.RuntimeVersion = "WindowsRuntime 1.4";
				winmd.MainModule.Types.Add(new TypeDefinition("Windows.Foundation", "Uri", TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.WindowsRuntime, winmd.MainModule.TypeSystem.Object));
				winmd.Write(Path.Combine(h.In, "Windows.winmd"));
				var app = "-a=" + h.Compile("App", "public static class App { public static void Run() { new System.Collections.Specialized.StringCollection(); } }", "System") + " --skip-unresolved";
				var uriMethodCount = Read(Path.Combine(ClassLibraries, "System.dll")).MainModule.GetType("System.Uri").Methods.Count;

				h.LinkOk(app, "-a=" + Path.Combine(h.In, "Windows.winmd"), "-p=link,System", "--rule-set=aggressive");
				Assert.Equal(uriMethodCount, h.Output("System").MainModule.GetType("System.Uri").Methods.Count);

				h.LinkOk(app, "-p=link,System", "--rule-set=aggressive");
				Assert.Null(h.Output("System").MainModule.GetType("System.Uri"));
			}
		}
	}
}
