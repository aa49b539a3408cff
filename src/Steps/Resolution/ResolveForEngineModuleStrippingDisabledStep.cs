/*
 * When engine module stripping is disabled, marks everything carrying RequiredByNative in
 * UnityEngine and in each assembly that its exported types resolve into. Every defined type of
 * those assemblies is visited: the type is marked if it has the attribute, and so are its methods
 * with the attribute. Fields and properties with the attribute are also marked unless the context
 * disables that, and method overloads are marked when the context asks for them.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps.Resolution
{
	public class ResolveForEngineModuleStrippingDisabledStep : BaseResolveStep
	{
		private readonly AssemblyDefinition _unityEngineAssembly;
		/// <summary>
		/// Several exported types often resolve into the same module, so this set keeps each
		/// assembly to a single scan.
		/// </summary>
		private readonly HashSet<AssemblyDefinition> _processed = new HashSet<AssemblyDefinition>();

		public ResolveForEngineModuleStrippingDisabledStep(AssemblyDefinition unityEngineAssembly)
		{
			_unityEngineAssembly = unityEngineAssembly;
		}

		public override void Process(LinkContext context)
		{
			var unityContext = (UnityLinkContext)context;

			if (_unityEngineAssembly.MainModule.HasExportedTypes)
			{
				foreach (var exportedType in _unityEngineAssembly.MainModule.ExportedTypes)
				{
					var resolvedType = exportedType.Resolve();

					// Exported types that do not resolve are skipped rather than failing the step.
					if (resolvedType != null)
						ProcessAssembly(unityContext, resolvedType.Module.Assembly);
				}
			}

			// UnityEngine itself is scanned last. If one of its exported types resolved back into
			// it, this call returns early.
			ProcessAssembly(unityContext, _unityEngineAssembly);
		}

		private void ProcessAssembly(UnityLinkContext context, AssemblyDefinition assembly)
		{
			if (_processed.Contains(assembly))
				return;

			_processed.Add(assembly);

			// We can't use .filter_types here because our resolvers are all registered in previous steps.
			foreach (var typeDefinition in assembly.AllDefinedTypes())
			{
				MarkAllWithRequiredByNative(context, typeDefinition);
			}
		}

		private void MarkAllWithRequiredByNative(UnityLinkContext context, TypeDefinition type)
		{
			if (type.HasRequiredByNative())
				context.Annotations.Mark(type);

			if (!context.DisableRequiredByNativeForFieldsAndProperties)
			{
				MarkFields(context, type.Fields.WithRequiredByNative());
				MarkProperties(context, type.Properties.WithRequiredByNative());
			}

			foreach (MethodDefinition methodDefinition in type.Methods.WithRequiredByNative())
			{
				MarkMethod(context, methodDefinition);

				if (context.KeepOverloadsOfRequiredByNative)
				{
					// Each overload of a RequiredByNative method is marked inside a tracer scope
					// named after that method. A method with no overloads skips the scope
					// entirely.
					var overloads = methodDefinition.Overloads().ToArray();

					if (overloads.Length == 0)
						continue;

					using (context.Tracer.PushScoped($"RequiredByNative Overload : {methodDefinition}"))
					{
						foreach (var overload in overloads)
							MarkMethod(context, overload);
					}
				}
			}
		}
	}
}
