/*
 * Sets UnityEngine's action to Link and marks its main module. It then sets Link on each assembly
 * it references that resolves and is not a core assembly. The constructor rejects null because
 * Process uses the assembly without a check.
 */
using System;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro.Steps.Resolution
{
    public class ResolveUnityEngine : BaseResolveStep
    {
        private readonly AssemblyDefinition _unityEngineAssembly;

        public ResolveUnityEngine(AssemblyDefinition unityEngineAssembly)
        {
            if (unityEngineAssembly == null)
                throw new ArgumentNullException("unityEngineAssembly");

            _unityEngineAssembly = unityEngineAssembly;
        }

        public override void Process(LinkContext context)
        {
            context.Annotations.SetAction(_unityEngineAssembly, AssemblyAction.Link);
            context.Annotations.Mark(_unityEngineAssembly.MainModule);

            foreach (var reference in _unityEngineAssembly.MainModule.AssemblyReferences)
            {
                var assembly = context.Resolve(reference);

                // References that fail to resolve are skipped, and core assemblies keep whatever
                // action they already had.
                if (assembly != null && !AssemblyUtils.IsCore(assembly))
                    context.Annotations.SetAction(assembly, AssemblyAction.Link);
            }
        }
    }
}
