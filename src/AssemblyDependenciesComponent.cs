using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace AlreTro
{
    public class AssemblyDependenciesComponent
    {
        // Resolved through the reference itself, so that a Windows Runtime reference finds its .winmd.
        public IEnumerable<AssemblyDefinition> GetReferencedAssembliesFor(AssemblyDefinition assembly)
        {
            return assembly.Modules.SelectMany(module => module.AssemblyReferences)
                .Select(reference => assembly.MainModule.AssemblyResolver.Resolve(reference))
                .Where(referenced => referenced != null);
        }
    }
}
