// Stand-in for the Mono linker's API (Mono.Linker.Steps): written from AlreTro's call sites.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Collections.Generic;

namespace Mono.Linker.Steps
{
	public class SweepStep : BaseStep
	{
		// Removals wait until every assembly is decided, so references into other swept assemblies still resolve.
		private readonly List<Action> _removals = new List<Action>();

		internal static bool IsSwept(AssemblyAction action)
		{
			return action == AssemblyAction.Link || action == AssemblyAction.AddBypassNGenUsed;
		}

		protected override void Process()
		{
			var assemblies = Context.GetAssemblies();
			foreach (var assembly in assemblies.Where(a => IsSwept(Annotations.GetAction(a))))
				SweepAssembly(assembly);
			var deleted = new HashSet<string>(assemblies.Where(a => Annotations.GetAction(a) == AssemblyAction.Delete).Select(a => a.Name.Name));
			// A copied assembly that refers to a deleted one is saved without those references.
			foreach (var assembly in assemblies.Where(a => Annotations.GetAction(a) == AssemblyAction.Copy && a.Modules.Any(m => m.AssemblyReferences.Any(r => deleted.Contains(r.Name)))))
				Annotations.SetAction(assembly, AssemblyAction.Save);
			foreach (var assembly in assemblies.Where(a => OutputStep.IsWritten(Annotations.GetAction(a))))
			{
				foreach (var module in assembly.Modules)
				{
					// Type references through a deleted assembly (a facade's forwarders) point at the assembly that defines the type.
					foreach (var reference in module.GetTypeReferences().Where(t => !t.IsNested && t.Scope is AssemblyNameReference && deleted.Contains(t.Scope.Name)).ToList())
					{
						var type = reference.Resolve();
						if (type != null)
							reference.Scope = module.ImportReference(type).Scope;
					}
					RemoveWhere(module.AssemblyReferences, r => deleted.Contains(r.Name));
					RemoveWhere(module.ExportedTypes, t => t.Scope is AssemblyNameReference && deleted.Contains(t.Scope.Name));
				}
			}
			_removals.ForEach(remove => remove());
			_removals.Clear();
		}

		private void SweepAssembly(AssemblyDefinition assembly)
		{
			if (!assembly.Modules.Any(m => Annotations.IsMarked(m) || m.Types.Any(Annotations.IsMarked)))
			{
				var forwarderOnly = assembly.MainModule.HasExportedTypes && assembly.Modules.All(m => m.Types.Count <= 1);
				Annotations.SetAction(assembly, forwarderOnly && Context.KeepTypeForwarderOnlyAssemblies ? AssemblyAction.Copy : AssemblyAction.Delete);
				return;
			}
			SweepAttributes(assembly);
			foreach (var module in assembly.Modules)
			{
				SweepAttributes(module);
				SweepTypes(module.Types);
			}
		}

		private void SweepTypes(Collection<TypeDefinition> types)
		{
			RemoveWhere(types, t => !Annotations.IsMarked(t) && t.Name != "<Module>");
			foreach (var type in types.Where(t => Annotations.IsMarked(t) || t.Name == "<Module>"))
			{
				SweepTypes(type.NestedTypes);
				RemoveWhere(type.Fields, f => !Annotations.IsMarked(f));
				RemoveWhere(type.Methods, ShouldRemove);
				RemoveWhere(type.Properties, p => !Annotations.IsMarked(p));
				RemoveWhere(type.Events, e => !Annotations.IsMarked(e));
				RemoveWhere(type.Interfaces, IsRemovedInterface);
				SweepAttributes(type);
				foreach (var parameter in type.GenericParameters)
					SweepAttributes(parameter);
				foreach (var member in type.Fields.Cast<ICustomAttributeProvider>().Concat(type.Properties).Concat(type.Events))
					SweepAttributes(member);
				foreach (var method in type.Methods)
				{
					SweepAttributes(method);
					SweepAttributes(method.MethodReturnType);
					foreach (var parameter in method.Parameters)
						SweepAttributes(parameter);
					foreach (var parameter in method.GenericParameters)
						SweepAttributes(parameter);
				}
			}
		}

		protected virtual bool ShouldRemove(MethodDefinition method)
		{
			return !Annotations.IsMarked(method);
		}

		private bool IsRemovedInterface(InterfaceImplementation implementation)
		{
			if (Annotations.IsMarked(implementation))
				return false;
			var type = implementation.InterfaceType.Resolve();
			return type != null && !Annotations.IsMarked(type);
		}

		// An attribute stays when the mark step kept that instance.
		private void SweepAttributes(ICustomAttributeProvider provider)
		{
			if (provider.HasCustomAttributes)
				RemoveWhere(provider.CustomAttributes, ca => !Annotations.IsMarked(ca));
		}

		private void RemoveWhere<T>(Collection<T> items, Func<T, bool> predicate)
		{
			var removed = items.Where(predicate).ToList();
			_removals.Add(() => removed.ForEach(item => items.Remove(item)));
		}
	}
}
