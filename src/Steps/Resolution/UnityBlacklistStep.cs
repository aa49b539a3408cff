/*
 * Makes the blacklist step use UnityResolveFromXmlStep for descriptor XML embedded as a resource,
 * labelled with the resource name and its assembly.
 */
using Mono.Cecil;
using Mono.Linker.Steps;

namespace AlreTro.Steps.Resolution
{
    public class UnityBlacklistStep : BlacklistStep
    {
        protected override IStep GetExternalResolveStep(EmbeddedResource resource, AssemblyDefinition assembly)
        {
            return new UnityResolveFromXmlStep(GetExternalDescriptor(resource), resource.Name, assembly);
        }
    }
}
