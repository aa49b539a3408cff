/*
 * Marks each type in one assembly's main module that MonoBehaviorUtilities classes as a
 * MonoBehaviour or ScriptableObject, each inside a tracer scope for that type. The protected
 * parameterless constructor and protected context let subclasses choose other types and reuse
 * ProcessType.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps.Resolution
{
    public class ResolveFromMonoBehaviours : BaseResolveStep, IStep
    {
        private readonly AssemblyDefinition _assembly;
        /// <summary>
        /// Assigned only in Process, so it is null until the step runs.
        /// </summary>
        protected UnityLinkContext _context;

        protected ResolveFromMonoBehaviours()
        {
        }

        public ResolveFromMonoBehaviours(AssemblyDefinition assembly)
        {
            _assembly = assembly;
        }

        /// <summary>
        /// Reads _context, so Tracer and ProcessType can be used only after Process has set it.
        /// </summary>
        public UnityTracer Tracer { get { return _context.Tracer; } }

        public override void Process(LinkContext context)
        {
            _context = (UnityLinkContext)context;

            foreach (var type in _assembly.MainModule.AllDefinedTypes().Where(t => MonoBehaviorUtilities.IsMonoBehaviourOrScriptableObject(_context, t)))
                ProcessType(type);
        }

        protected void ProcessType(TypeDefinition typeDefinition)
        {
            using (Tracer.PushScoped(typeDefinition))
            {
                _context.Annotations.Mark(typeDefinition);
            }
        }
    }
}
