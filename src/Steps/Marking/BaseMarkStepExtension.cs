/*
 * Base for mark-step extensions: it keeps the IMarkStepCallbacks given at construction and offers
 * hook methods that do nothing by default. It also offers protected Mark and Resolve helpers that
 * forward straight to those callbacks. Derived classes override the hooks to add marking for
 * particular cases and call the helpers to mark. A subclass may also override the virtual Mark
 * helpers to change how requests reach the callbacks, as the lazy variant does by queuing them.
 * Context, Annotations and Tracer are read through the callbacks on every access rather than
 * cached.
 */
using Mono.Cecil;

namespace AlreTro.Steps.Marking
{
    public abstract class BaseMarkStepExtension
    {
        /// <summary>
        /// Every Mark helper and every context property goes through this one object; the
        /// constructor stores it as given.
        /// </summary>
        private readonly IMarkStepCallbacks _callbacks;

        protected BaseMarkStepExtension(IMarkStepCallbacks callbacks)
        {
            _callbacks = callbacks;
        }

        protected UnityLinkContext Context => _callbacks.Context;
        protected UnityAnnotationStore Annotations => Context.Annotations;
        protected UnityTracer Tracer => Context.Tracer;

        public virtual void ProcessMethod(MethodDefinition method)
        {
        }

        public virtual void DoAdditionalTypeProcessing(TypeDefinition type)
        {
        }

        public virtual void DoAdditionalMethodProcessing(MethodDefinition method)
        {
        }

        public virtual void DoAdditionalProcessing()
        {
        }

        public virtual void HandleUnresolvedType(TypeReference reference)
        {
        }

        public virtual void HandleUnresolvedMethod(MethodReference reference)
        {
        }

        protected virtual void MarkCustomAttribute(CustomAttribute attribute)
        {
            _callbacks.MarkCustomAttribute(attribute);
        }

        protected virtual void MarkMethod(MethodReference method)
        {
            _callbacks.MarkMethod(method);
        }

        protected virtual void MarkType(TypeReference type)
        {
            _callbacks.MarkType(type);
        }

        protected virtual void MarkMethods(TypeDefinition type)
        {
            _callbacks.MarkMethods(type);
        }

        protected virtual void MarkField(FieldReference reference)
        {
            _callbacks.MarkField(reference);
        }

        protected virtual void MarkDefaultConstructor(TypeDefinition type)
        {
            _callbacks.MarkDefaultConstructor(type);
        }

        protected virtual void MarkProperty(PropertyDefinition prop)
        {
            _callbacks.MarkProperty(prop);
        }

        /// <summary>
        /// Forwards unchanged; this class does no null check of its own.
        /// </summary>
        protected virtual void MarkMethodIfNotNull(MethodReference method)
        {
            _callbacks.MarkMethodIfNotNull(method);
        }

        /// <summary>
        /// Not virtual, so resolution goes straight to the callbacks even in the lazy variant, and
        /// callers can use the result at once.
        /// </summary>
        protected TypeDefinition ResolveTypeDefinition(TypeReference type)
        {
            return _callbacks.ResolveTypeDefinition(type);
        }
    }
}
