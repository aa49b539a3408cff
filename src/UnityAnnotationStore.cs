/*
 * Keeps Unity-specific linker annotations next to the base annotation store: a symbol format per
 * assembly, a stub action per metadata item, a set of Windows Runtime interfaces flagged as
 * overridable, and the items required by native code. Read-only views expose the base store's
 * marked set, assembly actions, method actions and type preserves. Stub actions accumulate across
 * calls, and a repeated registration is merged through ChooseStubActionWhichChangesTheLeast rather
 * than overwritten.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Unity.IL2CPP.Common;

namespace AlreTro
{
	public class UnityAnnotationStore : AnnotationStore
	{
		/// <summary>
		/// Filled only through the three-argument AddSymbolReader, so an assembly whose reader was
		/// added another way has no entry here.
		/// </summary>
		private readonly Dictionary<AssemblyDefinition, SymbolType> symbol_types = new Dictionary<AssemblyDefinition, SymbolType>();
		/// <summary>
		/// A provider with no entry counts as StubAction.None in GetStubAction.
		/// </summary>
		private readonly Dictionary<IMetadataTokenProvider, StubAction> markStubbed = new Dictionary<IMetadataTokenProvider, StubAction>();
		private readonly HashSet<TypeDefinition> overridableWindowsRuntimeInterfaces = new HashSet<TypeDefinition>();
		private readonly HashSet<ICustomAttributeProvider> requiredByNative = new HashSet<ICustomAttributeProvider>();

		public UnityAnnotationStore(UnityLinkContext context) : base(context)
		{}

		public IEnumerable<ICustomAttributeProvider> RequiredByNative { get { return requiredByNative; } }

		public ReadOnlyHashSet<IMetadataTokenProvider> Marked
		{
			get { return marked.AsReadOnly(); }
		}

		public ReadOnlyDictionary<AssemblyDefinition, AssemblyAction> AssemblyActions
		{
			get { return assembly_actions.AsReadOnly(); }
		}

		public ReadOnlyDictionary<MethodDefinition, MethodAction> MethodActions
		{
			get { return method_actions.AsReadOnly(); }
		}

		public ReadOnlyDictionary<TypeDefinition, TypePreserve> TypePreserves
		{
			get { return preserved_types.AsReadOnly(); }
		}

		/// <summary>
		/// Registers the reader with the base store first; calling again for the same assembly
		/// overwrites the recorded symbol type.
		/// </summary>
		public void AddSymbolReader(AssemblyDefinition assembly, ISymbolReader symbolReader, SymbolType symbolType)
		{
			AddSymbolReader(assembly, symbolReader);
			symbol_types[assembly] = symbolType;
		}

		public bool GetSymbolType(AssemblyDefinition assembly, out SymbolType symbolType)
		{
			return symbol_types.TryGetValue(assembly, out symbolType);
		}

		// This is a cumulative store. If a stub action is registered twice for two different reasons, we should choose
		// the least common denominator.
		public void SetStubbed(IMetadataTokenProvider provider, StubAction action)
		{
			StubAction oldAction;
			// For example, IfNotUsed followed by None for the same provider leaves None stored,
			// and None followed by IfNotUsed also leaves None.
			if (markStubbed.TryGetValue(provider, out oldAction))
				markStubbed[provider] = ChooseStubActionWhichChangesTheLeast(action, oldAction);
			else
				markStubbed.Add(provider, action);
		}

		public StubAction GetStubAction(IMetadataTokenProvider provider)
		{
			StubAction returnValue;
			if (!markStubbed.TryGetValue(provider, out returnValue))
				return StubAction.None;

			return returnValue;
		}

		public IEnumerable<KeyValuePair<IMetadataTokenProvider, StubAction>> StubbedTokens => markStubbed;

		/// <summary>
		/// Order of precedence: equal values pass through, then None wins over anything, then
		/// IfNotUsed wins over any remaining value; swapping the arguments never changes the
		/// result.
		/// </summary>
		public static StubAction ChooseStubActionWhichChangesTheLeast(StubAction leftAction, StubAction rightAction)
		{
			if (leftAction == rightAction)
				return leftAction;

			if (leftAction == StubAction.None)
				return leftAction;
			if (rightAction == StubAction.None)
				return rightAction;

			if (leftAction == StubAction.IfNotUsed)
				return leftAction;
			if (rightAction == StubAction.IfNotUsed)
				return rightAction;

			// Reached only for two different values that are neither None nor IfNotUsed, which
			// makes SetStubbed throw as well.
			throw new ArgumentException($"Unhandled value cominbation of {leftAction} and {rightAction}");
		}

		public void AddOverridableWindowsRuntimeInterface(TypeDefinition type)
		{
			overridableWindowsRuntimeInterfaces.Add(type);
		}

		public bool IsOverridableWindowsRuntimeInterface(TypeDefinition type)
		{
			return overridableWindowsRuntimeInterfaces.Contains(type);
		}

		public void AddRequiredByNative(ICustomAttributeProvider provider)
		{
			requiredByNative.Add(provider);
		}
	}
}
