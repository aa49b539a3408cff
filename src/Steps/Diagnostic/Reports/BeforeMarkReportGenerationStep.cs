/*
 * Dumps the linker annotation state into text logs in the diagnostics output directory when
 * reporting is enabled. It writes one file each for assembly actions, method actions and type
 * preserve settings, plus Roots.log listing marked items. Every log is sorted, so two runs can be
 * compared line by line. Roots.log is built by keeping the marked items whose owning assembly is
 * linked or unresolved, formatting each as "assembly: full name", then sorting the strings.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Unity.IL2CPP;
using AlreTro.Modification.Stats;

namespace AlreTro.Steps.Diagnostic.Reports
{
	public class BeforeMarkReportGenerationStep : BaseUnityStep
	{
		protected override void Process()
		{
			// With reporting off the step returns before creating the directory or any file.
			if (!LinkerOptions.EnableReport)
				return;
			
			// The directory has to exist before the writers below open their files; each
			// StreamWriter replaces any earlier log of the same name.
			Context.DiagnosticsOutputDirectory.EnsureDirectoryExists();
			WriteAssemblyActionsReport();
			WriteMethodActionReport();
			WriteTypePreserveReport();
			WriteRootsReport();
		}

		private void WriteAssemblyActionsReport()
		{
			using (var writer = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine("AssemblyActions-BeforeMark.log")))
			{
				// Sorting by key keeps the output order stable; each line reads "action =>
				// assembly simple name".
				foreach (KeyValuePair<AssemblyDefinition, AssemblyAction> entry in Annotations.AssemblyActions.ItemsSortedByKey())
				{
					writer.WriteLine($"{entry.Value} => {entry.Key.Name.Name}");
				}
			}
		}
		
		private void WriteMethodActionReport()
		{
			using (var writer = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine("MethodActions-BeforeMark.log")))
			{
				foreach (KeyValuePair<MethodDefinition, MethodAction> entry in Annotations.MethodActions.ItemsSortedByKey())
				{
					writer.WriteLine($"{entry.Value} => {entry.Key.FullName}");
				}
			}
		}
		
		private void WriteTypePreserveReport()
		{
			using (var writer = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine("TypePreserve-BeforeMark.log")))
			{
				foreach (KeyValuePair<TypeDefinition, TypePreserve> entry in Annotations.TypePreserves.ItemsSortedByKey())
				{
					writer.WriteLine($"{entry.Value} => {entry.Key.FullName}");
				}
			}
		}

		private void WriteRootsReport()
		{
			using (var writer = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine("Roots.log")))
			{
				foreach (var item in GetSortedListOfMarkedItems())
				{
					writer.WriteLine(item);
				}
			}
		}

		private IEnumerable<string> GetSortedListOfMarkedItems()
		{
			var result = new List<string>();
			
			// Only marked items that pass the linked-assembly filter reach the formatter.
			foreach (var item in Annotations.Marked.Where(IsAssemblyLinked))
			{
				result.Add(GetFormatedName(item));
			}

			// Formatted names mostly start with the assembly name, so sorting groups items by
			// assembly and then by full name.
			result.Sort();
			return result;
		}

		private bool IsAssemblyLinked(IMetadataTokenProvider provider)
		{
			AssemblyDefinition assembly = null;
			// Members resolve their assembly through the declaring type's module; any other
			// provider kind leaves assembly null.
			if (provider is AssemblyDefinition assemblyDefinition)
				assembly = assemblyDefinition;
			else if (provider is ModuleDefinition moduleDefinition)
				assembly = moduleDefinition.Assembly;
			else if (provider is TypeReference typeReference)
				assembly = typeReference.Module.Assembly;
			else if (provider is MethodReference methodReference)
				assembly = methodReference.DeclaringType.Module.Assembly;
			else if (provider is FieldReference fieldReference)
				assembly = fieldReference.DeclaringType.Module.Assembly;
			else if (provider is PropertyReference propertyReference)
				assembly = propertyReference.DeclaringType.Module.Assembly;
			else if (provider is EventReference eventReference)
				assembly = eventReference.DeclaringType.Module.Assembly;
			
			// A provider with no resolved assembly, or an assembly without a recorded action,
			// counts as linked and is kept; otherwise only the Link action passes.
			if (assembly == null || !Context.Annotations.HasAction(assembly))
				return true;

			return Context.Annotations.GetAction(assembly) == AssemblyAction.Link;
		}
		
		private string GetFormatedName(IMetadataTokenProvider provider)
		{
			// Assemblies print their bare name and exported types their full name, both without a
			// prefix; the other listed kinds are prefixed with their assembly name, and anything
			// unmatched falls back to its ToString text.
			if (provider is AssemblyDefinition assemblyDefinition)
				return assemblyDefinition.Name.Name ?? "";
			if (provider is ModuleDefinition moduleDefinition)
				return $"{moduleDefinition.Assembly.Name.Name}: {moduleDefinition.FileName}";
			if (provider is TypeReference typeReference)
				return $"{typeReference.Module.Assembly.Name.Name}: {typeReference.FullName}";
			if (provider is MethodReference methodReference)
				return $"{methodReference.DeclaringType.Module.Assembly.Name.Name}: {methodReference.FullName}";
			if (provider is FieldReference fieldReference)
				return $"{fieldReference.DeclaringType.Module.Assembly.Name.Name}: {fieldReference.FullName}";
			if (provider is PropertyReference propertyReference)
				return $"{propertyReference.DeclaringType.Module.Assembly.Name.Name}: {propertyReference.FullName}";
			if (provider is EventReference eventReference)
				return $"{eventReference.DeclaringType.Module.Assembly.Name.Name}: {eventReference.FullName}";
			if (provider is ExportedType exportedType)
				return exportedType.FullName ?? "";
			
			return $"{provider}";
		}
	}
}
