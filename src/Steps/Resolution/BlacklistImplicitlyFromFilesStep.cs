using Mono.Linker;

namespace AlreTro.Steps.Resolution
{
    public class BlacklistImplicitlyFromFilesStep : BaseResolveStep
    {
        public override void Process(LinkContext context)
        {
            foreach (var file in ((UnityLinkContext)context).GetLinkXmlFilesFromDescriptorDirectory())
                new UnityResolveFromXmlStep(file).Process(context);
        }
    }
}
