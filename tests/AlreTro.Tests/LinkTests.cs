using System.IO;
using System.IO.Compression;
using System.Linq;
using Mono.Cecil;
using Xunit;
using static AlreTro.Tests.Harness;

namespace AlreTro.Tests
{
	public class LinkTests
	{
		const string Game = @"
public class Root { public void Run() { Helper.Help(); } }
public static class Helper { public static void Help() { System.Console.WriteLine(1); } }
public class Unused { }";

		static string[] Methods(AssemblyDefinition assembly, string type) => assembly.MainModule.GetType(type).Methods.Select(m => m.Name).ToArray();

		[Fact]
		public void LinkXmlKeepsWhatItsRootReachesAndDropsTheRest()
		{
			using (var h = new Harness())
			{
				h.Compile("Game", Game);
				var xml = h.RootXml();

				h.LinkOk($"-x={xml}");

				var types = Names(h.Output("Game"));
				Assert.Contains("Root", types);
				Assert.Contains("Helper", types);
				Assert.DoesNotContain("Unused", types);
			}
		}

		[Fact]
		public void MarkingFollowsBaseTypesOverridesFieldTypesAndAttributes()
		{
			using (var h = new Harness())
			{
				h.Compile("Game", @"
public class MarkAttribute : System.Attribute { }
public class UnusedAttribute : System.Attribute { }
public class Payload { }
public class Base { public virtual void Act() { } public virtual void Idle() { } }
public class Derived : Base { public Payload Field; public override void Act() { } public override void Idle() { } }
[Mark, System.Diagnostics.DebuggerDisplay(""{Other}"")] public class Root { public void Run() { var d = new Derived(); d.Field = null; Base b = d; b.Act(); } public void Other() { } }
[Unused] public class NotUsed { }");
				var xml = h.Write("link.xml", "<linker><assembly fullname=\"Game\"><type fullname=\"Root\"><method name=\"Run\" /></type></assembly></linker>");

				h.LinkOk($"-x={xml}");

				var game = h.Output("Game");
				var types = Names(game);
				foreach (var kept in new[] { "Root", "MarkAttribute", "Base", "Derived", "Payload" })
					Assert.Contains(kept, types);
				Assert.DoesNotContain("NotUsed", types);
				Assert.DoesNotContain("UnusedAttribute", types);
				Assert.Equal(new[] { "Run" }, Methods(game, "Root"));
				Assert.Contains("Act", Methods(game, "Derived"));
				Assert.DoesNotContain("Idle", Methods(game, "Derived"));
				Assert.Single(game.MainModule.GetType("Derived").Fields);
				// The mark step refuses debugger attributes without --keep-debug-members, though mscorlib keeps their type.
				Assert.Equal(new[] { "MarkAttribute" }, game.MainModule.GetType("Root").CustomAttributes.Select(a => a.AttributeType.Name));
			}
		}

		[Fact]
		public void AssemblyActionsCopyWholeAndDeleteFromOutput()
		{
			using (var h = new Harness())
			{
				h.Compile("Copied", "public class Used { public static void Go() { } } public class Spare { }");
				h.Compile("Deleted", "public class Other { public static void Go() { } }");
				h.Compile("Game", "public class Root { public void Run() { Used.Go(); Other.Go(); } }", "Copied", "Deleted");
				var xml = h.Write("link.xml", "<linker><assembly fullname=\"Game\" /></linker>");

				h.LinkOk($"-x={xml}", "-p=copy,Copied", "-p", "delete,Deleted");

				Assert.Equal(File.ReadAllBytes(Path.Combine(h.In, "Copied.dll")), File.ReadAllBytes(Path.Combine(h.Out, "Copied.dll")));
				Assert.False(File.Exists(Path.Combine(h.Out, "Deleted.dll")));
				Assert.Contains("Root", Names(h.Output("Game")));
			}
		}

		[Fact]
		public void DroppedFacadeLeavesReferencesToTheAssemblyThatDefinesTheType()
		{
			using (var h = new Harness())
			{
				const string fwd = "namespace FNs { public class Fwd { public static int Get() { return 1; } } }";
				h.Compile("Facade", fwd);
				var app = h.Compile("App", "public static class App { public static int Run() { return FNs.Fwd.Get(); } }", "Facade");
				h.Compile("Real", fwd);
				h.Compile("Facade", "[assembly: System.Runtime.CompilerServices.TypeForwardedTo(typeof(FNs.Fwd))]", "Real");

				h.LinkOk("-a=" + app, "--disable-keep-facades");

				Assert.False(File.Exists(Path.Combine(h.Out, "Facade.dll")));
				var reference = h.Output("App").MainModule.GetTypeReferences().Single(t => t.FullName == "FNs.Fwd");
				Assert.Equal("Real", reference.Scope.Name);
				Assert.NotNull(reference.Resolve());
			}
		}

		[Fact]
		public void ReportWritesDiagnosticsAndTheDependencyGraph()
		{
			using (var h = new Harness())
			{
				h.Compile("Game", Game);
				var xml = h.RootXml();

				h.LinkOk($"-x={xml}", "--enable-report");

				var diagnostics = Path.Combine(h.Out, "AlreTro_Diagnostics");
				foreach (var log in new[] { "Arguments-Original.log", "Roots.log", "KeptAttributes.log", "linkreport.html" })
					Assert.True(File.Exists(Path.Combine(diagnostics, log)), log);
				Assert.Contains("Root", File.ReadAllText(Path.Combine(diagnostics, "Roots.log")));
				using (var gzip = new GZipStream(File.OpenRead(Path.Combine(diagnostics, "linkreport.xml.gz")), CompressionMode.Decompress))
				{
					var graph = new StreamReader(gzip).ReadToEnd();
					Assert.Contains("<dependencies>", graph);
					Assert.Matches("<edge b=\"[^\"]*Root::Run[^\"]*\" e=\"[^\"]*Helper::Help", graph);
				}
			}
		}

		[Fact]
		public void SnapshotCapturesInputsAndOutputs()
		{
			using (var h = new Harness())
			{
				h.Compile("Game", Game);
				var xml = h.RootXml();
				var snapshots = Path.Combine(h.Dir, "snapshots");

				h.LinkOk($"-x={xml}", "--enable-snapshot", $"--snapshot-out={snapshots}");

				var snapshot = Directory.GetDirectories(snapshots).Single();
				Assert.True(File.Exists(Path.Combine(snapshot, "input", "link.xml")));
				Assert.Contains("Unused", Names(Read(Path.Combine(snapshot, "input", "Game.dll"))));
				Assert.DoesNotContain("Unused", Names(Read(Path.Combine(snapshot, "output", "Game.dll"))));
			}
		}

		[Fact]
		public void ReadmeExampleLinksTheGameAgainstTheEngineStandIn()
		{
			using (var h = new Harness())
			{
				var example = Path.Combine(Repository, "stubs", "UnityEngine", "Example");
				var result = h.Run($"-x={example}/link.xml -d={example}/bin/Debug/net48 -d={ClassLibraries} -o={h.Out}");

				Assert.True(result.ExitCode == 0, result.Output);
				var types = Names(h.Output("Game"));
				Assert.Contains("Game.Player", types);
				Assert.Contains("Game.Scoring", types);
				Assert.Contains("Game.SaveSystem", types);
				Assert.DoesNotContain("Game.UnusedInventory", types);
				Assert.True(File.Exists(Path.Combine(h.Out, "UnityEngine.dll")));
			}
		}
	}
}
