/*
 * For each loaded assembly that is neither core nor Unity, inserts a new ResolveFromMonoBehaviours
 * step for it into the pipeline after this step.
 */
using Mono.Linker;

namespace AlreTro.Steps.Resolution
{
    public class ResolveFromAllUserMonoBehaviours : BaseResolveStep
    {
        public override void Process(LinkContext context)
        {
            foreach (var assembly in context.GetAssemblies())
            {
                if (AssemblyUtils.IsCore(assembly) || AssemblyUtils.IsUnity(assembly))
                    continue;

                context.Pipeline.AddStepAfter(typeof(ResolveFromAllUserMonoBehaviours), new ResolveFromMonoBehaviours(assembly));
            }
        }
    }
}
