using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;
using static AlreTro.Tests.Harness;

namespace AlreTro.Tests
{
	// Root resolution steps and mark-step extensions, each through a linker run.
	public class MarkingTests
	{
		[Fact]
		public void PublicAssemblyRootsPublicAndFamilyMembersOnly()
		{
			using (var h = new Harness())
			{
				var dll = h.Compile("Lib", @"
public class Api { public void Pub() { Helper.Help(); } protected void Prot() {} protected internal void ProtInt() {} internal void Int() {} private void Priv() {}
	public class Nested {} class PrivateNested {} }
class Hidden {}
static class Helper { public static void Help() {} }");

				h.LinkOk($"-r={dll}");

				var names = Names(h.Output("Lib"));
				Assert.Subset(names.ToHashSet(), new[] { "Api::Pub", "Api::Prot", "Api::ProtInt", "Api/Nested", "Helper::Help" }.ToHashSet());
				Assert.Empty(names.Intersect(new[] { "Api::Int", "Api::Priv", "Api/PrivateNested", "Hidden" }));
			}
		}

		[Fact]
		public void XApiRootsTheListedTypesAndMembers()
		{
			using (var h = new Harness())
			{
				h.Compile("Lib", @"namespace N {
public class A { public void Keep(int x, string s) { Helper.Help(); } public void Keep() {} public void Drop() {} public class Inner { public void I() {} public void J() {} } }
public class B { public void M() {} }
static class Helper { public static void Help() {} } }");
				var xapi = h.Write("api.xml", @"<assemblies><assembly name=""Lib"" version=""0.0.0.0""><namespaces><namespace name=""N""><classes>
<class name=""A"" type=""class""><methods><method name=""Keep(System.Int32, System.String)"" returntype=""System.Void"" /></methods>
<classes><class name=""Inner"" type=""class""><methods><method name=""J()"" returntype=""System.Void"" /></methods></class></classes></class>
</classes></namespace></namespaces></assembly></assemblies>");

				h.LinkOk($"-i={xapi}");

				var lib = h.Output("Lib");
				Assert.Equal(new[] { "N.A::Keep(System.Int32,System.String)", "N.A/Inner::J()", "N.Helper::Help()" },
					lib.MainModule.GetTypes().SelectMany(t => t.Methods).Select(m => m.DeclaringType.FullName + "::" + m.Name + "(" + string.Join(",", m.Parameters.Select(p => p.ParameterType.FullName)) + ")"));
				Assert.Null(lib.MainModule.GetType("N.B"));
			}
		}

		[Fact]
		public void EmbeddedLinkXmlRootsWhatItNamesAndIsStrippedUnlessDisabled()
		{
			using (var h = new Harness())
			{
				var embedded = h.Write("embedded.xml", "<linker><assembly fullname=\"Game\"><type fullname=\"ByResource\" /></assembly></linker>");
				var other = h.Write("other.xml", "<notlinker />");
				var cs = h.Write("Game.cs", "public class Root {} public class ByResource {} public class Unused {}");
				Mcs($"-out:{Path.Combine(h.In, "Game.dll")} -resource:{embedded},Game.xml -resource:{other},Other.xml {cs}");
				var xml = h.RootXml();

				h.LinkOk($"-x={xml}");
				var game = h.Output("Game");
				Assert.Equal(new[] { "Root", "ByResource" }, game.MainModule.Types.Skip(1).Select(t => t.FullName));
				Assert.Equal(new[] { "Other.xml" }, game.MainModule.Resources.Select(r => r.Name));

				h.LinkOk($"-x={xml}", "--disable-embedded-link-xml");
				game = h.Output("Game");
				Assert.Null(game.MainModule.GetType("ByResource"));
				Assert.Equal(new[] { "Game.xml", "Other.xml" }, game.MainModule.Resources.Select(r => r.Name));
			}
		}

		[Fact]
		public void StubForceReplacesTheBodyWithAThrowAndStubIfNotUsedSparesAUsedMethod()
		{
			using (var h = new Harness())
			{
				h.Compile("Game", @"
public class Root { public void Run() { Game.Work(); Game.Used(); } }
public static class Game { public static void Work() { Helper.Help(); } public static void Used() { Other.Go(); } public static Ret Spare(Arg a) { Helper.Help(); return null; } }
public static class Helper { public static void Help() { } }
public static class Other { public static void Go() { } }
public class Ret { } public class Arg { }");
				var xml = h.Write("link.xml", @"<linker><assembly fullname=""Game""><type fullname=""Root"" /><type fullname=""Game"">
<method name=""Work"" stub=""force"" /><method signature=""System.Void Used()"" stub=""ifnotused"" /><method name=""Spare"" stub=""ifnotused"" /></type></assembly></linker>");

				h.LinkOk($"-x={xml}");

				var game = h.Output("Game");
				var work = game.MainModule.GetType("Game").Methods.Single(m => m.Name == "Work");
				Assert.Equal(new[] { OpCodes.Ldstr, OpCodes.Newobj, OpCodes.Throw }, work.Body.Instructions.Select(i => i.OpCode));
				Assert.Equal("System.Exception", ((MethodReference)work.Body.Instructions[1].Operand).DeclaringType.FullName);
				// A stubbed method that nothing calls stays, stubbed, with the types of its signature.
				var spare = game.MainModule.GetType("Game").Methods.Single(m => m.Name == "Spare");
				Assert.Equal(new[] { OpCodes.Ldstr, OpCodes.Newobj, OpCodes.Throw }, spare.Body.Instructions.Select(i => i.OpCode));
				Assert.NotNull(game.MainModule.GetType("Ret"));
				Assert.NotNull(game.MainModule.GetType("Arg"));
				Assert.Null(game.MainModule.GetType("Helper"));
				Assert.NotNull(game.MainModule.GetType("Other"));
			}
		}

		[Fact]
		public void RequiredByNativeMembersOfUnityEngineAreKept()
		{
			using (var h = new Harness())
			{
				h.UnityEngine();
				h.Compile("Game", "public class Root {}");

				h.LinkOk($"-x={h.RootXml()}");

				var names = Names(h.Output("UnityEngine"));
				Assert.Contains("UnityEngine.Debug::Log", names);
				Assert.DoesNotContain("UnityEngine.Debug::LogWarning", names);
				// [RequiredByNativeCode(Optional = true)] does not require.
				Assert.DoesNotContain("UnityEngine.Application::CallLogCallback", names);
			}
		}

		[Fact]
		public void IncludeUnityEngineKeepsAnUnusedUnityEngine()
		{
			using (var h = new Harness())
			{
				h.Compile("UnityEngine", "namespace UnityEngine { public class Thing {} }");
				h.Compile("Game", "public class Root {}");

				h.LinkOk($"-x={h.RootXml()}", "--include-unity-engine");

				Assert.DoesNotContain("UnityEngine.Thing", Names(h.Output("UnityEngine")));
			}
		}

		[Fact]
		public void EngineModuleStrippingKeepsRequiredByNativeOnlyInUsedModules()
		{
			using (var h = new Harness())
			{
				h.Compile("UnityEngine.CoreModule", @"namespace UnityEngine.Scripting { public class RequiredByNativeCodeAttribute : System.Attribute {} }
namespace UnityEngine { public static class Debug { [UnityEngine.Scripting.RequiredByNativeCode] public static void Log() {} public static void LogWarning() {} } }");
				h.Compile("UnityEngine.AudioModule", "namespace UnityEngine { public class AudioSource { [UnityEngine.Scripting.RequiredByNativeCode] public void Play() {} } }", "UnityEngine.CoreModule");
				h.Compile("UnityEngine", @"using System.Runtime.CompilerServices;
[assembly: TypeForwardedTo(typeof(UnityEngine.Debug))] [assembly: TypeForwardedTo(typeof(UnityEngine.AudioSource))]", "UnityEngine.CoreModule", "UnityEngine.AudioModule");
				h.Compile("Game", "public class Root { public void Run() { UnityEngine.Debug.LogWarning(); } }", "UnityEngine", "UnityEngine.CoreModule");

				h.LinkOk($"-x={h.RootXml()}", "--enable-engine-module-stripping");

				Assert.Contains("UnityEngine.Debug::Log", Names(h.Output("UnityEngine.CoreModule")));
				Assert.False(File.Exists(Path.Combine(h.Out, "UnityEngine.AudioModule.dll")));
				// The kept facade must not forward to the module that was removed.
				Assert.DoesNotContain("UnityEngine.AudioSource", h.Output("UnityEngine").MainModule.ExportedTypes.Select(t => t.FullName));
			}
		}

		[Fact]
		public void SubsystemTypesKeepTheirDefaultConstructor()
		{
			using (var h = new Harness())
			{
				h.UnityEngine();
				h.Compile("Game", @"using UnityEngine;
public class Sub : ISubsystem { }
public class DerivedSub : Sub { public static void S() {} }
public class Desc : ISubsystemDescriptor { public static void S() {} }
public class Plain { public static void S() {} }
public class Root { public void Run() { DerivedSub.S(); Desc.S(); Plain.S(); } }", "UnityEngine");

				h.LinkOk($"-x={h.RootXml()}");

				var names = Names(h.Output("Game"));
				Assert.Contains("DerivedSub::.ctor", names);
				Assert.Contains("Desc::.ctor", names);
				Assert.DoesNotContain("Plain::.ctor", names);
			}
		}

		[Fact]
		public void ComImportInterfaceOfAKeptTypeKeepsAllItsMethods()
		{
			using (var h = new Harness())
			{
				h.Compile("Game", @"using System.Runtime.InteropServices;
[ComImport, Guid(""5A9F3F2E-7B1C-4C6E-9A3B-1D2E3F4A5B6C""), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IComThing { void A(); void B(); }
public interface IPlain { void C(); }
public class Impl : IComThing, IPlain { public void A() {} public void B() {} public void C() {} }
public class Root { public object Run() { return new Impl(); } }");

				h.LinkOk($"-x={h.RootXml()}", "--platform=WindowsDesktop");

				var names = Names(h.Output("Game"));
				Assert.Subset(names.ToHashSet(), new[] { "IComThing::A", "IComThing::B", "Impl::A", "Impl::B" }.ToHashSet());
				Assert.DoesNotContain("IPlain::C", names);
				Assert.DoesNotContain("Impl::C", names);
			}
		}

		[Fact]
		public void ClassLibraryRulesKeepCryptoAndWebRequestTypesCreatedByName()
		{
			using (var h = new Harness())
			{
				h.Compile("Game", "public class Root { public void Run() { System.Net.WebRequest.Create(\"http://x\"); System.Linq.Enumerable.Empty<int>(); } }", "System", "System.Core");

				h.LinkOk($"-x={h.RootXml()}", "-c=link", "-l=none");

				Assert.Subset(Names(h.Output("mscorlib")).ToHashSet(), new[] { "System.Security.Cryptography.SHA1Managed::.ctor", "System.Security.Cryptography.DSASignatureFormatter::.ctor" }.ToHashSet());
				Assert.Contains("System.Security.Cryptography.AesManaged::.ctor", Names(h.Output("System.Core")));
				Assert.Contains("System.Net.HttpRequestCreator::Create", Names(h.Output("System")));
			}
		}

		[Fact]
		public void PrimitiveTypesUsedByConversionOpcodesAndBooleanAreKept()
		{
			using (var h = new Harness())
			{
				// A corlib of its own, so that nothing else keeps the primitive types.
				var structs = "Void Boolean Char Byte SByte Int16 UInt16 Int32 UInt32 Int64 UInt64 Single Double Decimal IntPtr UIntPtr RuntimeTypeHandle RuntimeFieldHandle RuntimeMethodHandle";
				var corlib = h.Write("corlib.cs", @"namespace System { public class Object {} public abstract class ValueType {} public abstract class Enum : ValueType {} public class Attribute {}
public class ParamArrayAttribute : Attribute {} public class Exception {} public class String {} public class Type {} public abstract class Array {} public abstract class Delegate {}
public abstract class MulticastDelegate : Delegate {} public interface IDisposable {} " + string.Concat(structs.Split(' ').Select(s => $"public struct {s} {{}} ")) + @"}
namespace System.Collections { public interface IEnumerable {} public interface IEnumerator {} }
namespace System.Runtime.InteropServices { public class OutAttribute : System.Attribute {} }");
				var mscorlib = Path.Combine(h.In, "mscorlib.dll");
				Mcs($"-nostdlib -out:{mscorlib} {corlib}");
				var game = h.Write("Game.cs", "public class Root { public static bool Flag; public static int Run(int x) { return (ushort)x; } }");
				Mcs($"-nostdlib -r:{mscorlib} -out:{Path.Combine(h.In, "Game.dll")} {game}");

				h.LinkOk($"-x={h.RootXml()}", "-c=link", "-l=none");

				var names = Names(h.Output("mscorlib"));
				Assert.Contains("System.UInt16", names);
				Assert.Contains("System.SByte", names);
				Assert.DoesNotContain("System.Int16", names);
			}
		}

		[Fact]
		public void StripSecurityRemovesSecurityAttributesAndDeclarations()
		{
			using (var h = new Harness())
			{
				h.Compile("Game", @"using System; using System.Security; using System.Security.Permissions;
[SuppressUnmanagedCodeSecurity]
public class Root { [SecuritySafeCritical, Obsolete] public void A() {} [PermissionSet(SecurityAction.Demand, Unrestricted = true)] public void B() {} }");

				h.LinkOk($"-x={h.RootXml()}", "--strip-security");

				var root = h.Output("Game").MainModule.GetType("Root");
				Assert.Empty(root.CustomAttributes);
				Assert.Equal(new[] { "ObsoleteAttribute" }, root.Methods.Single(m => m.Name == "A").CustomAttributes.Select(a => a.AttributeType.Name));
				var b = root.Methods.Single(m => m.Name == "B");
				Assert.False(b.HasSecurityDeclarations);
				Assert.False(b.HasSecurity);
			}
		}

		[Fact]
		public void I18nOptionChoosesTheI18nAssembliesKeptWhole()
		{
			using (var h = new Harness())
			{
				h.Compile("Game", "public class Root {}");
				var xml = h.RootXml();

				h.LinkOk($"-x={xml}", "-c=link", "-l=west");
				var west = Read(Path.Combine(ClassLibraries, "I18N.West.dll"));
				Assert.Equal(Names(west), Names(h.Output("I18N.West")));
				Assert.True(File.Exists(Path.Combine(h.Out, "I18N.dll")));
				Assert.False(File.Exists(Path.Combine(h.Out, "I18N.CJK.dll")));

				Directory.Delete(h.Out, true);
				h.LinkOk($"-x={xml}", "-c=link", "-l=none");
				Assert.Empty(Directory.GetFiles(h.Out, "I18N*"));
			}
		}
	}
}
