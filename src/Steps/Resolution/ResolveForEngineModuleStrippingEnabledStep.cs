/*
 * When engine module stripping is enabled, records RequiredByNative items instead of marking them.
 * The records go into the annotation store for each assembly referenced by UnityEngine's main
 * module. For each such assembly, the assembly, its main module, and every defined type with its
 * fields, properties, events and methods are checked. Each one that has the attribute is recorded.
 */
using Mono.Cecil;
using Mono.Linker;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps.Resolution
{
	public class ResolveForEngineModuleStrippingEnabledStep : BaseResolveStep
	{
		private readonly AssemblyDefinition _unityEngineAssembly;

		public ResolveForEngineModuleStrippingEnabledStep(AssemblyDefinition unityEngineAssembly)
		{
			_unityEngineAssembly = unityEngineAssembly;
		}

		public override void Process(LinkContext context)
		{
			foreach (var module in _unityEngineAssembly.MainModule.AssemblyReferences)
			{
				// Each assembly reference is resolved through the link context before it is
				// scanned.
				var assemblyDefinition = context.Resolve(module);
				ProcessAssembly((UnityLinkContext)context, assemblyDefinition);
			}
		}

		/// <summary>
		/// Public and static, so it can run on any assembly with only a context and no step
		/// instance.
		/// </summary>
		public static void ProcessAssembly(UnityLinkContext context, AssemblyDefinition assembly)
		{
			RecordIfHasRequiredByNative(context, assembly);
			RecordIfHasRequiredByNative(context, assembly.MainModule);
			// We can't use .filter_types here because our resolvers are all registered in previous steps.
			foreach (var typeDefinition in assembly.AllDefinedTypes())
				ProcessType(context, typeDefinition);
		}

		private static void ProcessType(UnityLinkContext context, TypeDefinition type)
		{
			RecordIfHasRequiredByNative(context, type);
			foreach (FieldDefinition fieldDefinition in type.Fields)
				RecordIfHasRequiredByNative(context, fieldDefinition);
			foreach (PropertyDefinition propertyDefinition in type.Properties)
				RecordIfHasRequiredByNative(context, propertyDefinition);
			foreach (EventDefinition eventDefinition in type.Events)
				RecordIfHasRequiredByNative(context, eventDefinition);
			foreach (MethodDefinition methodDefinition in type.Methods)
				RecordIfHasRequiredByNative(context, methodDefinition);
		}

		/// <summary>
		/// This only adds an annotation. Whether anything is kept is left to code that reads the
		/// recorded set.
		/// </summary>
		private static void RecordIfHasRequiredByNative(UnityLinkContext context, ICustomAttributeProvider provider)
		{
			if (provider.HasRequiredByNative())
				context.Annotations.AddRequiredByNative(provider);
		}
	}
}
