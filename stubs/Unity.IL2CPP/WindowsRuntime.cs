// Stand-in for IL2CPP's assembly resolver view and Windows Runtime projections (Unity.IL2CPP.Common): written from AlreTro's call sites.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using NiceIO;

namespace Unity.IL2CPP.Common
{
	public interface IAssemblyResolver : Mono.Cecil.IAssemblyResolver
	{
		IEnumerable<NPath> GetSearchDirectories();
	}

	// Maps Windows Runtime types to the .NET types they are projected to, and back.
	public class WindowsRuntimeProjections
	{
		const string Xaml = "System.Runtime.WindowsRuntime.UI.Xaml";

		// Windows Runtime type, .NET type (null: same name), .NET Framework assembly of the .NET type.
		static readonly string[,] Table =
		{
			{ "Windows.Foundation.Metadata.AttributeUsageAttribute", "System.AttributeUsageAttribute", "mscorlib" },
			{ "Windows.Foundation.Metadata.AttributeTargets", "System.AttributeTargets", "mscorlib" },
			{ "Windows.Foundation.DateTime", "System.DateTimeOffset", "mscorlib" },
			{ "Windows.Foundation.TimeSpan", "System.TimeSpan", "mscorlib" },
			{ "Windows.Foundation.EventHandler`1", "System.EventHandler`1", "mscorlib" },
			{ "Windows.Foundation.EventRegistrationToken", "System.Runtime.InteropServices.WindowsRuntime.EventRegistrationToken", "mscorlib" },
			{ "Windows.Foundation.HResult", "System.Exception", "mscorlib" },
			{ "Windows.Foundation.IReference`1", "System.Nullable`1", "mscorlib" },
			{ "Windows.Foundation.IClosable", "System.IDisposable", "mscorlib" },
			{ "Windows.Foundation.Uri", "System.Uri", "System" },
			{ "Windows.Foundation.Point", null, "System.Runtime.WindowsRuntime" },
			{ "Windows.Foundation.Rect", null, "System.Runtime.WindowsRuntime" },
			{ "Windows.Foundation.Size", null, "System.Runtime.WindowsRuntime" },
			{ "Windows.UI.Color", null, "System.Runtime.WindowsRuntime" },
			{ "Windows.Foundation.Collections.IIterable`1", "System.Collections.Generic.IEnumerable`1", "mscorlib" },
			{ "Windows.Foundation.Collections.IVector`1", "System.Collections.Generic.IList`1", "mscorlib" },
			{ "Windows.Foundation.Collections.IVectorView`1", "System.Collections.Generic.IReadOnlyList`1", "mscorlib" },
			{ "Windows.Foundation.Collections.IMap`2", "System.Collections.Generic.IDictionary`2", "mscorlib" },
			{ "Windows.Foundation.Collections.IMapView`2", "System.Collections.Generic.IReadOnlyDictionary`2", "mscorlib" },
			{ "Windows.Foundation.Collections.IKeyValuePair`2", "System.Collections.Generic.KeyValuePair`2", "mscorlib" },
			{ "Windows.UI.Xaml.Interop.IBindableIterable", "System.Collections.IEnumerable", "mscorlib" },
			{ "Windows.UI.Xaml.Interop.IBindableVector", "System.Collections.IList", "mscorlib" },
			{ "Windows.UI.Xaml.Interop.TypeName", "System.Type", "mscorlib" },
			{ "Windows.UI.Xaml.Interop.INotifyCollectionChanged", "System.Collections.Specialized.INotifyCollectionChanged", "System" },
			{ "Windows.UI.Xaml.Interop.NotifyCollectionChangedEventHandler", "System.Collections.Specialized.NotifyCollectionChangedEventHandler", "System" },
			{ "Windows.UI.Xaml.Interop.NotifyCollectionChangedEventArgs", "System.Collections.Specialized.NotifyCollectionChangedEventArgs", "System" },
			{ "Windows.UI.Xaml.Interop.NotifyCollectionChangedAction", "System.Collections.Specialized.NotifyCollectionChangedAction", "System" },
			{ "Windows.UI.Xaml.Data.INotifyPropertyChanged", "System.ComponentModel.INotifyPropertyChanged", "System" },
			{ "Windows.UI.Xaml.Data.PropertyChangedEventHandler", "System.ComponentModel.PropertyChangedEventHandler", "System" },
			{ "Windows.UI.Xaml.Data.PropertyChangedEventArgs", "System.ComponentModel.PropertyChangedEventArgs", "System" },
			{ "Windows.UI.Xaml.Input.ICommand", "System.Windows.Input.ICommand", "System" },
			{ "Windows.UI.Xaml.CornerRadius", null, Xaml },
			{ "Windows.UI.Xaml.Duration", null, Xaml },
			{ "Windows.UI.Xaml.DurationType", null, Xaml },
			{ "Windows.UI.Xaml.GridLength", null, Xaml },
			{ "Windows.UI.Xaml.GridUnitType", null, Xaml },
			{ "Windows.UI.Xaml.Thickness", null, Xaml },
			{ "Windows.UI.Xaml.Controls.Primitives.GeneratorPosition", null, Xaml },
			{ "Windows.UI.Xaml.Media.Matrix", null, Xaml },
			{ "Windows.UI.Xaml.Media.Animation.KeyTime", null, Xaml },
			{ "Windows.UI.Xaml.Media.Animation.RepeatBehavior", null, Xaml },
			{ "Windows.UI.Xaml.Media.Animation.RepeatBehaviorType", null, Xaml },
			{ "Windows.UI.Xaml.Media.Media3D.Matrix3D", null, Xaml },
		};

		static readonly Dictionary<string, int> WindowsRuntimeNames = Enumerable.Range(0, Table.GetLength(0)).ToDictionary(i => Table[i, 0]);
		static readonly Dictionary<string, int> ClrNames = Enumerable.Range(0, Table.GetLength(0)).ToDictionary(i => ClrName(i));

		readonly IAssemblyResolver _resolver;
		List<ModuleDefinition> _windowsRuntimeModules;

		public WindowsRuntimeProjections(IAssemblyResolver resolver)
		{
			_resolver = resolver;
		}

		static string ClrName(int entry)
		{
			return Table[entry, 1] ?? Table[entry, 0];
		}

		public TypeDefinition ProjectToClr(TypeDefinition type)
		{
			if (!type.IsWindowsRuntime || !WindowsRuntimeNames.TryGetValue(type.FullName, out var entry))
				return type;
			return FindClrType(_resolver, ClrName(entry)) ?? type;
		}

		public TypeDefinition ProjectToWindowsRuntime(TypeDefinition type)
		{
			if (type.IsWindowsRuntime || !ClrNames.TryGetValue(type.FullName, out var entry) || FindClrType(_resolver, type.FullName) != type)
				return type;
			return WindowsRuntimeModules.Select(m => m.GetType(Table[entry, 0])).FirstOrDefault(t => t != null) ?? type;
		}

		// The projected .NET type with this name, from its .NET Framework assembly.
		internal static TypeDefinition FindClrType(Mono.Cecil.IAssemblyResolver resolver, string fullName)
		{
			if (!ClrNames.TryGetValue(fullName, out var entry))
				return null;
			try
			{
				return resolver.Resolve(new AssemblyNameReference(Table[entry, 2], null))?.MainModule.GetType(fullName);
			}
			catch (AssemblyResolutionException)
			{
				return null;
			}
		}

		// The Windows Runtime metadata (.winmd) found in the resolver's search directories.
		List<ModuleDefinition> WindowsRuntimeModules
		{
			get
			{
				if (_windowsRuntimeModules == null)
				{
					_windowsRuntimeModules = _resolver.GetSearchDirectories()
						.Where(d => d.DirectoryExists())
						.SelectMany(d => d.Files("*.winmd"))
						.Select(f => _resolver.Resolve(new AssemblyNameReference(f.FileNameWithoutExtension, null) { IsWindowsRuntime = true }))
						.Where(a => a != null)
						.Select(a => a.MainModule)
						.ToList();
				}
				return _windowsRuntimeModules;
			}
		}
	}

	// Resolves references to projected .NET types from the .NET Framework assemblies when their own scope
	// (often a contract assembly such as System.Runtime that a Windows Runtime projection names) cannot be found.
	public class WindowsRuntimeAwareMetadataResolver : MetadataResolver
	{
		public WindowsRuntimeAwareMetadataResolver(Mono.Cecil.IAssemblyResolver resolver) : base(resolver)
		{
		}

		public override TypeDefinition Resolve(TypeReference type)
		{
			TypeDefinition projected;
			try
			{
				return base.Resolve(type) ?? WindowsRuntimeProjections.FindClrType(AssemblyResolver, type.GetElementType().FullName);
			}
			catch (AssemblyResolutionException) when ((projected = WindowsRuntimeProjections.FindClrType(AssemblyResolver, type.GetElementType().FullName)) != null)
			{
				return projected;
			}
		}
	}
}
