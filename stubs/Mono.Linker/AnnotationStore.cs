// Stand-in for the Mono linker's API (Mono.Linker): written from AlreTro's call sites.
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker
{
	public class AnnotationStore
	{
		private readonly LinkContext _context;
		protected readonly HashSet<IMetadataTokenProvider> marked = new HashSet<IMetadataTokenProvider>();
		private readonly HashSet<CustomAttribute> _markedAttributes = new HashSet<CustomAttribute>();
		private readonly HashSet<IMetadataTokenProvider> processed = new HashSet<IMetadataTokenProvider>();
		protected readonly Dictionary<AssemblyDefinition, AssemblyAction> assembly_actions = new Dictionary<AssemblyDefinition, AssemblyAction>();
		protected readonly Dictionary<MethodDefinition, MethodAction> method_actions = new Dictionary<MethodDefinition, MethodAction>();
		protected readonly Dictionary<TypeDefinition, TypePreserve> preserved_types = new Dictionary<TypeDefinition, TypePreserve>();
		private readonly Dictionary<MethodDefinition, List<MethodDefinition>> _overrides = new Dictionary<MethodDefinition, List<MethodDefinition>>();
		private readonly Dictionary<MethodDefinition, List<MethodDefinition>> _baseMethods = new Dictionary<MethodDefinition, List<MethodDefinition>>();
		private readonly Dictionary<AssemblyDefinition, HashSet<string>> _resourcesToRemove = new Dictionary<AssemblyDefinition, HashSet<string>>();

		public AnnotationStore(LinkContext context)
		{
			_context = context;
		}

		public ICollection<AssemblyDefinition> GetAssemblies()
		{
			return assembly_actions.Keys;
		}

		public AssemblyAction GetAction(AssemblyDefinition assembly)
		{
			AssemblyAction action;
			if (assembly_actions.TryGetValue(assembly, out action))
				return action;
			// An assembly reached only through Cecil's resolution gets its default action here.
			_context.RegisterAssembly(assembly);
			return assembly_actions[assembly];
		}

		public bool HasAction(AssemblyDefinition assembly)
		{
			return assembly_actions.ContainsKey(assembly);
		}

		public void SetAction(AssemblyDefinition assembly, AssemblyAction action)
		{
			assembly_actions[assembly] = action;
		}

		public MethodAction GetAction(MethodDefinition method)
		{
			MethodAction action;
			return method_actions.TryGetValue(method, out action) ? action : MethodAction.Nothing;
		}

		public void SetAction(MethodDefinition method, MethodAction action)
		{
			method_actions[method] = action;
		}

		public void Mark(IMetadataTokenProvider provider)
		{
			if (marked.Add(provider) || !_context.EnableReducedTracing)
				_context.Tracer.AddDependency(provider);
		}

		public bool IsMarked(IMetadataTokenProvider provider)
		{
			return marked.Contains(provider);
		}

		public void Mark(CustomAttribute attribute)
		{
			_markedAttributes.Add(attribute);
		}

		public bool IsMarked(CustomAttribute attribute)
		{
			return _markedAttributes.Contains(attribute);
		}

		public void Processed(IMetadataTokenProvider provider)
		{
			processed.Add(provider);
		}

		public bool IsProcessed(IMetadataTokenProvider provider)
		{
			return processed.Contains(provider);
		}

		public void SetPreserve(TypeDefinition type, TypePreserve preserve)
		{
			preserved_types[type] = preserve;
		}

		public bool IsPreserved(TypeDefinition type)
		{
			return preserved_types.ContainsKey(type);
		}

		public TypePreserve GetPreserve(TypeDefinition type)
		{
			TypePreserve preserve;
			return preserved_types.TryGetValue(type, out preserve) ? preserve : TypePreserve.Nothing;
		}

		public void AddOverride(MethodDefinition @base, MethodDefinition @override)
		{
			Add(_overrides, @base, @override);
		}

		public List<MethodDefinition> GetOverrides(MethodDefinition method)
		{
			List<MethodDefinition> overrides;
			return _overrides.TryGetValue(method, out overrides) ? overrides : null;
		}

		public void AddBaseMethod(MethodDefinition method, MethodDefinition @base)
		{
			Add(_baseMethods, method, @base);
		}

		public List<MethodDefinition> GetBaseMethods(MethodDefinition method)
		{
			List<MethodDefinition> bases;
			return _baseMethods.TryGetValue(method, out bases) ? bases : null;
		}

		// The module holds (and disposes) the reader it read its symbols with; nothing asks the store for it.
		public void AddSymbolReader(AssemblyDefinition assembly, ISymbolReader symbolReader)
		{
		}

		public void AddResourceToRemove(AssemblyDefinition assembly, string name)
		{
			HashSet<string> names;
			if (!_resourcesToRemove.TryGetValue(assembly, out names))
				_resourcesToRemove.Add(assembly, names = new HashSet<string>());
			names.Add(name);
		}

		public HashSet<string> GetResourcesToRemove(AssemblyDefinition assembly)
		{
			HashSet<string> names;
			return _resourcesToRemove.TryGetValue(assembly, out names) ? names : null;
		}

		private static void Add(Dictionary<MethodDefinition, List<MethodDefinition>> map, MethodDefinition key, MethodDefinition value)
		{
			List<MethodDefinition> list;
			if (!map.TryGetValue(key, out list))
				map.Add(key, list = new List<MethodDefinition>());
			if (!list.Contains(value))
				list.Add(value);
		}
	}
}
