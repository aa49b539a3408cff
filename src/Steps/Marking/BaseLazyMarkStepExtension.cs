/*
 * Defers every mark request from a derived extension instead of forwarding it right away: each
 * overridden Mark method wraps the object and the base implementation into an action on a
 * first-in, first-out queue. DoAdditionalProcessing drains that queue and runs the base Mark calls
 * in the order they were requested. It does so only when the derived class reports
 * ShouldProcessQueue as true; otherwise the actions stay queued for a later call. Any action added
 * to the queue while draining is run in the same loop.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Mono.Cecil;

namespace AlreTro.Steps.Marking
{
    public abstract class BaseLazyMarkStepExtension : BaseMarkStepExtension
    {
        /// <summary>
        /// Pending mark actions in request order; only the drain in DoAdditionalProcessing removes
        /// entries.
        /// </summary>
        private readonly Queue<ILazyMarkAction> _lazyMarkActions = new Queue<ILazyMarkAction>();

        protected BaseLazyMarkStepExtension(IMarkStepCallbacks callbacks) : base(callbacks) {}

        public override void DoAdditionalProcessing()
        {
            if (_lazyMarkActions.Count == 0)
                return;

            // When the gate is closed the queue is left intact, so the same actions are tried
            // again on the next call.
            if (!ShouldProcessQueue)
                return;

            // Count is checked each round rather than a snapshot being iterated, so entries added
            // during Invoke are processed before returning.
            while (_lazyMarkActions.Count > 0)
                _lazyMarkActions.Dequeue().Invoke();
        }

        /// <summary>
        /// Read on each DoAdditionalProcessing call that finds a non-empty queue; derived classes
        /// decide when deferred marks may go through.
        /// </summary>
        protected abstract bool ShouldProcessQueue { get; }

        protected override void MarkCustomAttribute(CustomAttribute attribute)
        {
            // Passing base.MarkCustomAttribute binds the base implementation, so the queued action
            // forwards to the callbacks later instead of re-entering this override and enqueuing
            // again.
            Enqueue(attribute, base.MarkCustomAttribute);
        }

        protected override void MarkMethod(MethodReference method)
        {
            Enqueue(method, base.MarkMethod);
        }

        protected override void MarkMethods(TypeDefinition type)
        {
            Enqueue(type, base.MarkMethods);
        }

        protected override void MarkType(TypeReference type)
        {
            Enqueue(type, base.MarkType);
        }

        protected override void MarkDefaultConstructor(TypeDefinition type)
        {
            Enqueue(type, base.MarkDefaultConstructor);
        }

        protected override void MarkField(FieldReference reference)
        {
            Enqueue(reference, base.MarkField);
        }

        protected override void MarkMethodIfNotNull(MethodReference method)
        {
            Enqueue(method, base.MarkMethodIfNotNull);
        }

        protected override void MarkProperty(PropertyDefinition prop)
        {
            Enqueue(prop, base.MarkProperty);
        }

        /// <summary>
        /// Single-type form: the object is marked through a delegate that takes its own type.
        /// </summary>
        private void Enqueue<TObject>(TObject objectToMark, System.Action<TObject> markAction) where TObject : IMetadataTokenProvider
        {
            Enqueue<TObject, TObject>(objectToMark, markAction);
        }

        /// <summary>
        /// Custom attributes get their own overload, outside the IMetadataTokenProvider constraint
        /// that the generic overloads put on the parameter type.
        /// </summary>
        private void Enqueue(CustomAttribute objectToMark, System.Action<CustomAttribute> markAction)
        {
            _lazyMarkActions.Enqueue(new LazyMarkAction<CustomAttribute, CustomAttribute>(objectToMark, markAction));
        }

        /// <summary>
        /// The TObject : TParameter constraint lets an object of a derived type be stored with a
        /// delegate that takes its base type.
        /// </summary>
        private void Enqueue<TObject, TParameter>(TObject objectToMark, System.Action<TParameter> markAction) where TObject : TParameter where TParameter : IMetadataTokenProvider
        {
            _lazyMarkActions.Enqueue(new LazyMarkAction<TObject, TParameter>(objectToMark, markAction));
        }

        private interface ILazyMarkAction
        {
            void Invoke();
        }

        /// <summary>
        /// Holds one object and the delegate to apply to it; Invoke calls the delegate with the
        /// stored object, and the debugger shows the object.
        /// </summary>
        [DebuggerDisplay("{_objectToMark}")]
        private class LazyMarkAction<TObject, TParameter> : ILazyMarkAction
            where TObject : TParameter
        {
            private readonly TObject _objectToMark;
            public readonly System.Action<TParameter> _markAction;

            public LazyMarkAction(TObject objectToMark, System.Action<TParameter> markAction)
            {
                _objectToMark = objectToMark;
                _markAction = markAction;
            }

            public void Invoke()
            {
                _markAction(_objectToMark);
            }
        }
    }
}
