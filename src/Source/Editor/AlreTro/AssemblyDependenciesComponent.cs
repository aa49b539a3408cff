using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace AlreTro
{
	public class AssemblyDependenciesComponent
	{
		public IEnumerable<AssemblyNameReference> GetReferencedAssembliesFor(AssemblyDefinition assembly)
		{
			return assembly.Modules.SelectMany(module => module.AssemblyReferences);
		}
	}
}
