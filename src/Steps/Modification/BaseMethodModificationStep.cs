using System.Collections.Generic;
using Mono.Cecil;
using AlreTro.Modification;

namespace AlreTro.Steps.Modification
{
    /// <summary>
    /// A step holds per-call state that is set only while one method is being processed.
    /// </summary>
    public abstract class BaseMethodModificationStep
    {
        private UnityLinkContext _context;
        private IModificationPass _pass;
        private MethodModificationContext _methodContext;

        public abstract Feature AssociatedFeature
        {
            get;
        }

        /// <summary>
        /// The context, pass and method context are valid only during this call, and the callbacks
        /// see this step as current meanwhile.
        /// </summary>
        public PassResult Process(UnityLinkContext context, IModificationPass pass, MethodModificationContext methodContext, MethodModificationContext.IPrivateContextCallbacks callbacks)
        {
            _context = context;
            _pass = pass;
            _methodContext = methodContext;

            callbacks.SetCurrentStep(this);

            try
            {
                return Process(methodContext.Method);
            }
            finally
            {
                // Cleared in finally even when processing throws, so a later call never sees stale
                // state through the protected accessors.
                _context = null;
                _pass = null;
                _methodContext = null;

                callbacks.SetCurrentStep(null);
            }
        }

        protected abstract PassResult Process(MethodDefinition method);

        protected UnityAnnotationStore Annotations => _context.Annotations;
        protected UnityLinkContext Context => _context;
        protected IModificationPass Pass => _pass;
        protected IBodyInspector Inspector => _methodContext.Inspector;
        protected MethodModificationContext MethodContext => _methodContext;

        protected BodyEditor Edit()
        {
            return _methodContext.Edit();
        }

        /// <summary>
        /// Given a set of `knowableCalls`, determine if there are any linkable callees
        /// that could still be processed further.  If
        /// so, queue them up for future processing (after our 'method' is processed).
        /// </summary>
        /// <param name="method">Our method currently under modification.</param>
        /// <param name="knowableCalls">Calls known as certain at compile time.</param>
        /// <returns>True if any methods were enqueued for future modification, false otherwise.</returns>
        protected bool EnqueueUnprocessedCalls(MethodDefinition method, KnowableCallInstruction[] knowableCalls)
        {
            // A set, so several calls to the same callee enqueue it only once.
            var queue = new HashSet<MethodDefinition>();

            foreach (var call in knowableCalls)
            {
                // The method itself is skipped so it is never queued to run after itself, and
                // bodyless callees have nothing to modify.
                if (call.Known.HasBody && call.Known != method && Pass.IsLinkableMethod(call.Known) && Pass.CouldBeProcessedFurther(call.Known))
                    queue.Add(call.Known);
            }

            // With nothing to queue, ReenqueueAfter is not called.
            if (queue.Count == 0)
                return false;

            Pass.ReenqueueAfter(method, queue);

            return true;
        }

        protected bool AllowedToRemoveCall(KnowableCallInstruction knowableCall)
        {
            // Removing a call that may be the first to trigger a static constructor could change
            // when that constructor runs.
            if (Inspector.StaticConstructorAnalyzer.CouldBeFirstToTriggerACctor(knowableCall))
                return false;

            return true;
        }
    }
}
