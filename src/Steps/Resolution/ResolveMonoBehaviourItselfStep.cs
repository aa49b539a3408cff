/*
 * Reuses the MonoBehaviour marking path to mark only the MonoBehaviour type found by
 * MonoBehaviorUtilities. If that type is not found, the step does nothing.
 */
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro.Steps.Resolution
{
    public class ResolveMonoBehaviourItselfStep : ResolveFromMonoBehaviours
    {
        public override void Process(LinkContext context)
        {
            _context = (UnityLinkContext)context;

            TypeDefinition monoBehaviorType = MonoBehaviorUtilities.FindMonoBehaviour(_context);

            if (monoBehaviorType == null)
                return;

            ProcessType(monoBehaviorType);
        }
    }
}
