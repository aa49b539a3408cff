using Mono.Cecil;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    public class UnitySweepStep : SweepStep
    {
        protected override void Process()
        {
            if (!((UnityLinkContext)Context).NoSweepMode)
                base.Process();
        }

        protected override bool ShouldRemove(MethodDefinition method)
        {
            return base.ShouldRemove(method) && ((UnityLinkContext)Context).Annotations.GetStubAction(method) == StubAction.None;
        }
    }
}
