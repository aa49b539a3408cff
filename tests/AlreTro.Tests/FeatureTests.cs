using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;
using static AlreTro.Tests.Harness;

namespace AlreTro.Tests
{
	// The method-body rewriting of `--enable-feature` (ModificationStep). One link run serves the Features: each method of
	// Subject is rewritten by its own Feature only (Stores also loses its local to CleanupUnusedLocals). PlatformFixing
	// and the aborted edit have runs of their own.
	public class FeatureTests : IClassFixture<FeatureTests.Linked>
	{
		public class Linked : IDisposable
		{
			public readonly Harness H = new Harness();
			public readonly TypeDefinition Before, After;
			public readonly string Diagnostics;

			public Linked()
			{
				var dll = H.Compile("Game", @"
public static class Empty { public static void Nothing() { } }
public class Cctor { static int s; static Cctor() { s = System.Environment.TickCount; } public static void Nothing() { } }
public class DerivedCctor : Cctor { static int t; static DerivedCctor() { t = System.Environment.TickCount; } public static void Idle() { } }
public abstract class Shape { public abstract void Draw(); }
public class Blank : Shape { public override void Draw() { } }
public class Dot : Blank { public override void Draw() { System.Console.WriteLine(1); } }
public class Holder { int field; protected internal int shared; public int Field { get { return field; } } public int Shared { get { return shared; } } public static int Five() { return 5; } }
public class Subject
{
	int own;
	public void SetOwn(int v) { own = v; }
	public void CallsEmpty() { Empty.Nothing(); }
	public void CallsCctorTwice() { Cctor.Nothing(); Cctor.Nothing(); }
	public void CallsDerivedCctorTwice() { DerivedCctor.Idle(); DerivedCctor.Idle(); }
	public void CallsOverridden(Shape s) { s.Draw(); }
	public int Inlines() { return Holder.Five(); }
	public int Gets(Holder h) { return h.Field; }
	public int GetsShared(Holder h) { return h.Shared; }
	public void Sets() { SetOwn(3); }
	public int Compares() { int a = 1; System.Console.WriteLine(a == 2); return a; }
	public uint ComparesUnsigned() { uint a = 4294967294; System.Console.WriteLine(a > 20); return a; }
	public int Branches() { int a = 1; if (a == 2) System.Console.WriteLine(7); return a; }
	public void Stores() { int a = 1; }
	public void EmptyBranches(bool f, int a, int b) { if (f) { } if (a == b) { } }
	public void EmptyBranchesMerged(bool f, int a, int b) { if ((f ? a : b) == b) { } }
	public void Locals() { int a; int b = 2; System.Console.WriteLine(b); }
	public void Scope() { try { System.Console.WriteLine(1); } finally { } }
	public int Size() { return 0; }
}
public class Unused { public void CallsEmpty() { Empty.Nothing(); } }");
				// mcs has no -unsafe here: Size gets its `sizeof(IntPtr)` through Cecil.
				Rewrite(dll, "Size", (il, body) => il.Replace(body.Instructions[0], il.Create(OpCodes.Sizeof, body.Method.Module.ImportReference(typeof(IntPtr)))));
				var xml = H.Write("link.xml", "<linker><assembly fullname=\"Game\"><type fullname=\"Subject\" preserve=\"all\" /></assembly></linker>");

				H.LinkOk($"-x={xml}", "--architecture=x64", "--allow-visibility-changes", "--enable-report",
					"--enable-feature=EmptyNonReturningMethodRemoval,Inlining,InlineGetters,InlineSetters,ConstantCompareReduction,UnreachableBranchRemoval,"
					+ "CleanupStrandedUnusedStores,CleanupEmptyBranches,CleanupUnusedLocals,EmptyScopeRemoval,ArchitectureFixing");

				Before = Read(dll).MainModule.GetType("Subject");
				After = H.Output("Game").MainModule.GetType("Subject");
				Diagnostics = Path.Combine(H.Out, "AlreTro_Diagnostics");
			}

			public void Dispose()
			{
				H.Dispose();
			}
		}

		readonly Linked _linked;

		public FeatureTests(Linked linked)
		{
			_linked = linked;
		}

		[Theory]
		[InlineData("EmptyNonReturningMethodRemoval", "CallsEmpty", "call ret", "ret")]
		[InlineData("Inlining", "Inlines", "call ret", "ldc.i4.5 ret")]
		[InlineData("InlineGetters", "Gets", "ldarg.1 callvirt ret", "ldarg.1 ldfld ret")]
		[InlineData("InlineSetters", "Sets", "ldarg.0 ldc.i4.3 call ret", "ldarg.0 ldc.i4.3 stfld ret")]
		[InlineData("ConstantCompareReduction", "Compares", "ldc.i4.1 stloc.0 ldloc.0 ldc.i4.2 ceq call ldloc.0 ret locals:1", "ldc.i4.1 stloc.0 ldc.i4.0 call ldloc.0 ret locals:1")]
		[InlineData("ConstantCompareReduction", "ComparesUnsigned", "ldc.i4.s stloc.0 ldloc.0 ldc.i4.s cgt.un call ldloc.0 ret locals:1", "ldc.i4.s stloc.0 ldc.i4.1 call ldloc.0 ret locals:1")]
		[InlineData("UnreachableBranchRemoval", "Branches", "ldc.i4.1 stloc.0 ldloc.0 ldc.i4.2 bne.un ldc.i4.7 call ldloc.0 ret locals:1", "ldc.i4.1 stloc.0 ldloc.0 ret locals:1")]
		[InlineData("CleanupStrandedUnusedStores", "Stores", "ldc.i4.1 stloc.0 ret locals:1", "ret")]
		[InlineData("CleanupEmptyBranches", "EmptyBranches", "ldarg.1 brfalse ldarg.2 ldarg.3 bne.un ret", "ldarg.1 pop ret")]
		[InlineData("CleanupEmptyBranches", "EmptyBranchesMerged", "ldarg.1 brfalse ldarg.2 br ldarg.3 ldarg.3 bne.un ret", "ldarg.1 brfalse ldarg.2 br ldarg.3 ldarg.3 pop pop ret")]
		[InlineData("CleanupUnusedLocals", "Locals", "ldc.i4.2 stloc.1 ldloc.1 call ret locals:2", "ldc.i4.2 stloc.0 ldloc.0 call ret locals:1")]
		[InlineData("EmptyScopeRemoval", "Scope", "ldc.i4.1 call leave endfinally ret try:1", "ldc.i4.1 call ret")]
		[InlineData("ArchitectureFixing", "Size", "sizeof ret", "ldc.i4.8 ret")]
		public void FeatureRewritesItsMethod(string feature, string method, string before, string after)
		{
			Assert.Equal(before, Describe(_linked.Before, method));
			Assert.Equal(after, Describe(_linked.After, method));
			// The report names the Feature that made the edit.
			var log = File.ReadAllText(Path.Combine(_linked.Diagnostics, "Modifications.log"));
			var edit = _linked.After.Methods.Single(m => m.Name == method).FullName;
			Assert.Contains($"Modified : {edit}{Environment.NewLine}  Feature : {feature}{Environment.NewLine}", log);
		}

		// The first call may run Cctor's static constructor: it stays; the second one cannot and goes. The second call of
		// DerivedCctor may still be the first to run its base's (Cctor's), and Shape.Draw may reach Dot's non-empty override.
		[Theory]
		[InlineData("CallsCctorTwice", "call call ret", "call ret")]
		[InlineData("CallsDerivedCctorTwice", "call call ret", "call call ret")]
		[InlineData("CallsOverridden", "ldarg.1 callvirt ret", "ldarg.1 callvirt ret")]
		public void CallThatCouldRunMoreThanAnEmptyBodyStays(string method, string before, string after)
		{
			Assert.Equal(before, Describe(_linked.Before, method));
			Assert.Equal(after, Describe(_linked.After, method));
		}

		[Fact]
		public void InliningAPrivateFieldOfAnotherTypeMakesItPublicWhenAllowed()
		{
			Assert.True(_linked.Before.Module.GetType("Holder").Fields.Single(f => f.Name == "field").IsPrivate);
			Assert.True(_linked.After.Module.GetType("Holder").Fields.Single(f => f.Name == "field").IsPublic);
			// A protected internal field is visible to the whole module: GetsShared reads it as it stands.
			Assert.Equal("ldarg.1 ldfld ret", Describe(_linked.After, "GetsShared"));
			Assert.True(_linked.After.Module.GetType("Holder").Fields.Single(f => f.Name == "shared").IsFamilyOrAssembly);
		}

		[Fact]
		public void ModificationsLogCountsAndListsTheEditsOfKeptMethodsOnly()
		{
			var log = File.ReadAllText(Path.Combine(_linked.Diagnostics, "Modifications.log"));
			Assert.Contains("Modified : System.Void Subject::CallsEmpty()", log);
			// Unused.CallsEmpty is edited too, then swept: it is processed, but neither listed nor counted.
			Assert.Contains("System.Void Unused::CallsEmpty()", log.Substring(log.IndexOf("Processed Methods")));
			Assert.DoesNotContain("Modified : System.Void Unused::CallsEmpty()", log);
			Assert.Matches(@"Net Instructions Removed = -?17\r?\n", log);
		}

		[Fact]
		public void PlatformFixingRewritesTheClassLibraryForTheTargetPlatform()
		{
			using (var h = new Harness())
			{
				var xml = h.Write("link.xml", "<linker><assembly fullname=\"mscorlib\"><type fullname=\"System.OperatingSystem\"><method name=\"get_Platform\" /></type></assembly></linker>");

				h.LinkOk($"-x={xml}", "-c=link", "--platform=WindowsDesktop", "--enable-feature=PlatformFixing");

				var before = Read(Path.Combine(ClassLibraries, "mscorlib.dll")).MainModule.GetType("System.OperatingSystem");
				var after = h.Output("mscorlib").MainModule.GetType("System.OperatingSystem");
				Assert.Equal("ldarg.0 ldfld ret", Describe(before, "get_Platform"));
				Assert.Equal("ldc.i4.s ret", Describe(after, "get_Platform"));
				Assert.Equal((sbyte)PlatformID.Win32NT, after.Methods.Single(m => m.Name == "get_Platform").Body.Instructions[0].Operand);
			}
		}

		[Fact]
		public void BranchIntoARangeBeingRemovedAbortsTheEdit()
		{
			using (var h = new Harness())
			{
				var dll = h.Compile("Game", "public class Subject { public void Aborts(bool f) { } }");
				// br S; A: ldarg.1; B: brtrue E; S: nop; ldc.i4.1; stloc.0; ldloc.0; brtrue E; ldarg.1; br B; E: ret
				// The local is 1, so [A, B] and [ldarg.1, br B] are unreachable; when [A, B] goes first, `br B` (outside it)
				// still targets B, the range's last instruction and a branch: no new target can be chosen.
				Rewrite(dll, "Aborts", (il, body) =>
				{
					var end = body.Instructions[0];
					var start = il.Create(OpCodes.Nop);
					var b = il.Create(OpCodes.Brtrue, end);
					body.Variables.Add(new VariableDefinition(body.Method.Module.TypeSystem.Int32));
					foreach (var ins in new[] { il.Create(OpCodes.Br, start), il.Create(OpCodes.Ldarg_1), b, start, il.Create(OpCodes.Ldc_I4_1), il.Create(OpCodes.Stloc_0),
						il.Create(OpCodes.Ldloc_0), il.Create(OpCodes.Brtrue, end), il.Create(OpCodes.Ldarg_1), il.Create(OpCodes.Br, b) })
						il.InsertBefore(end, ins);
				});
				var xml = h.Write("link.xml", "<linker><assembly fullname=\"Game\" preserve=\"all\" /></linker>");

				var before = Describe(Read(dll).MainModule.GetType("Subject"), "Aborts");
				Assert.Equal("br ldarg.1 brtrue nop ldc.i4.1 stloc.0 ldloc.0 brtrue ldarg.1 br ret locals:1", before);

				var failed = h.Link($"-x={xml}", "--enable-feature=UnreachableBranchRemoval");
				Assert.NotEqual(0, failed.ExitCode);
				Assert.Contains("AbortedEditException processing : `System.Void Subject::Aborts(System.Boolean)`", failed.Output);

				h.LinkOk($"-x={xml}", "--enable-feature=UnreachableBranchRemoval", "--skip-modification-exceptions", "--enable-report");
				var log = File.ReadAllText(Path.Combine(h.Out, "AlreTro_Diagnostics", "Messages.log"));
				Assert.Contains("Aborted Edit Of : System.Void Subject::Aborts(System.Boolean)", log);
				Assert.Contains("Feature : UnreachableBranchRemoval", log);
				Assert.Contains("Action : RemoveRange", log);
			}
		}

		// The opcodes of a method body, then its locals and exception handlers when it has any.
		static string Describe(TypeDefinition type, string method)
		{
			var body = type.Methods.Single(m => m.Name == method).Body;
			var text = string.Join(" ", body.Instructions.Select(i => i.OpCode.Name));
			if (body.Variables.Count > 0)
				text += " locals:" + body.Variables.Count;
			if (body.ExceptionHandlers.Count > 0)
				text += " try:" + body.ExceptionHandlers.Count;
			return text;
		}

		static void Rewrite(string dll, string method, Action<ILProcessor, MethodBody> edit)
		{
			using (var assembly = Read(dll))
			{
				var body = assembly.MainModule.GetType("Subject").Methods.Single(m => m.Name == method).Body;
				edit(body.GetILProcessor(), body);
				assembly.Write(dll);
			}
		}
	}
}
