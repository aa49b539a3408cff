/*
 * Holds per-method state for modification steps: the method, the shared link context, a body
 * inspector and the step currently running. Through the explicitly implemented
 * IPrivateContextCallbacks, a holder sets the current step, which each BodyEditor from Edit
 * captures, and signals ChangesApplied so the inspector resets after the body changes.
 */
using System.Diagnostics;
using Mono.Cecil;
using AlreTro.Steps.Modification;

namespace AlreTro.Modification
{
    [DebuggerDisplay("{Method}")]
    public class MethodModificationContext : MethodModificationContext.IPrivateContextCallbacks
    {
        public readonly MethodDefinition Method;
        public readonly UnityLinkContext Context;
        private readonly BodyInspector _inspector;
        private BaseMethodModificationStep _currentStep;

        public MethodModificationContext(UnityLinkContext context, MethodDefinition method)
        {
            Context = context;
            Method = method;
            _inspector = new BodyInspector(this);
        }

        public IBodyInspector Inspector => _inspector;

        public BodyEditor Edit()
        {
            // A new editor is made on each call, bound to whichever step was set last, which is
            // null if SetCurrentStep was never called.
            return new BodyEditor(this, _currentStep, this);
        }

        void IPrivateContextCallbacks.SetCurrentStep(BaseMethodModificationStep step)
        {
            _currentStep = step;
        }

        void IPrivateContextCallbacks.ChangesApplied()
        {
            _inspector.ResetOnBodyChanged();
        }

        /// <summary>
        /// Its members are implemented explicitly, so they are reachable only through a reference
        /// of this interface type.
        /// </summary>
        public interface IPrivateContextCallbacks
        {
            void SetCurrentStep(BaseMethodModificationStep step);

            void ChangesApplied();
        }
    }
}
