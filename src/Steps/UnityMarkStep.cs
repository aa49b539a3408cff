/*
 * Extends the linker's marking so that an ordered list of marking extensions sees every hook:
 * extra global, type and method processing, unresolved types and methods, and each processed
 * method. Through IMarkStepCallbacks the extensions call back into this step's marking operations.
 * The step also decides whether method bodies are parsed from their stub actions, widens or
 * narrows which custom attributes are kept, and skips reflection analysis for one UI type. Process
 * installs the context and rebuilds the extensions before base marking runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using AlreTro.Steps.Marking;
using AlreTro.Steps.Resolution;
using Unity.Options;

namespace AlreTro.Steps
{
    public class UnityMarkStep : MarkStep, IMarkStepCallbacks
    {
        /// <summary>
        /// These casts rely on Process assigning _context first. A context of another type makes
        /// them throw InvalidCastException.
        /// </summary>
        public new UnityLinkContext Context => (UnityLinkContext) _context;
        public new UnityAnnotationStore Annotations => (UnityAnnotationStore) _context.Annotations;

        public new UnityTracer Tracer => Context.Tracer;

        /// <summary>
        /// Every hook walks this list in insertion order, so that order is the order in which
        /// extensions act.
        /// </summary>
        private readonly List<BaseMarkStepExtension> _extensions = new List<BaseMarkStepExtension>();

        private void InitializeExtensions()
        {
            // Cleared first so that a repeated Process does not register the extensions twice.
            _extensions.Clear();

            _extensions.Add(new UnresolvedStubMarking(this));
            _extensions.Add(new MonoBehaviourMarking(this));
            _extensions.Add(new XRSubsystemMarking(this));

            // This step should be after MonoBehaviourMarking for now, as the roots for mscorlib are already set and this step also overrides the root method attributes.
            _extensions.Add(new ClassLibraryMarking(this));

            // RequiredByNativeMarking joins only when engine module stripping is enabled. In every
            // other case the list is the same.
            if (Context.EnableEngineModuleStripping)
                _extensions.Add(new RequiredByNativeMarking(this));

            _extensions.Add(new ComMarking(this));
            _extensions.Add(new WindowsRuntimeMarking(this));
            _extensions.Add(new PrimitiveMarking(this));
        }


        /// <summary>
        /// For interfaces, the methods of each inherited interface are marked too, recursively. If
        /// IB extends IA, marking IB's methods also marks IA's. Interfaces that cannot be resolved
        /// are skipped.
        /// </summary>
        protected override void MarkMethods(TypeDefinition type)
        {
            using (Tracer.PushScoped(type))
            {
                base.MarkMethods(type);

                if (type.IsInterface)
                {
                    foreach (var iface in type.Interfaces)
                    {
                        var definition = ResolveTypeDefinition(iface.InterfaceType);
                        if (definition != null)
                            MarkMethods(definition);
                    }
                }
            }
        }

        /// <summary>
        /// IfNotUsed bodies are parsed only once the method is marked and base agrees. Force bodies
        /// are never parsed. Any other value throws.
        /// </summary>
        protected override bool ShouldParseMethodBody(MethodDefinition method)
        {
            var stubAction = Annotations.GetStubAction(method);
            switch (stubAction)
            {
                case StubAction.IfNotUsed:
                    return Annotations.IsMarked(method) && base.ShouldParseMethodBody(method);
                case StubAction.None:
                    return base.ShouldParseMethodBody(method);
                case StubAction.Force:
                    return false;
                default: throw new ArgumentException($"Unhandled {nameof(StubAction)} value of {stubAction}");
            }
        }

        protected override void DoAdditionalProcessing()
        {
            foreach (var extension in _extensions)
                extension.DoAdditionalProcessing();
        }

        protected override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            foreach (var extension in _extensions)
                extension.DoAdditionalTypeProcessing(type);

            // Stubbed methods stay with their type (see UnitySweepStep): what their signatures name is kept, their bodies only parsed when used.
            foreach (var method in type.Methods.Where(m => Annotations.GetStubAction(m) != StubAction.None))
                ProcessMethod(method);
        }

        protected override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            foreach (var extension in _extensions)
                extension.DoAdditionalMethodProcessing(method);
        }

        protected override void HandleUnresolvedType(TypeReference reference)
        {
            foreach (var extension in _extensions)
                extension.HandleUnresolvedType(reference);
        }

        protected override void HandleUnresolvedMethod(MethodReference reference)
        {
            foreach (var extension in _extensions)
                extension.HandleUnresolvedMethod(reference);
        }

        /// <summary>
        /// Extensions see each method before base processing marks what its body uses.
        /// </summary>
        protected override void ProcessMethod(MethodDefinition method)
        {
            foreach (var extension in _extensions)
                extension.ProcessMethod(method);

            base.ProcessMethod(method);
        }

        /// <summary>
        /// _context must be set before InitializeExtensions, which reads
        /// EnableEngineModuleStripping. The tracer entry popped here is pushed again for this step
        /// once marking finishes.
        /// </summary>
        public override void Process(LinkContext context)
        {
            context.Tracer.Pop();
            _context = context;

            InitializeExtensions();

            base.Process(context);
            context.Tracer.Push(this, true);
        }

        /// <summary>
        /// Checks run in priority order. The link-time setting decides first. Windows Runtime
        /// attributes are always kept, IL2CPP option attributes are kept under IL2CPP, and
        /// MonoPInvokeCallback is matched by simple name in any namespace. Only then does base
        /// decide.
        /// </summary>
        protected override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider)
        {
            if (Utilities.IsLinkTimeAttribute(ca))
                return Context.KeepLinkTimeAttributes;

            if (Utilities.IsWindowsRuntimeAttribute(ca))
                return true;

            if (Context.DotnetRuntime == DotnetRuntime.Il2Cpp)
            {
                if (Unity.IL2CPP.CompilerServicesSupport.IsSetOptionAttribute(ca))
                    return true;

                // Under IL2CPP with KeepUsedAttributeTypesOnly, ContextStatic attributes are not
                // marked.
                if (_context.KeepUsedAttributeTypesOnly && ca.AttributeType.FullName == "System.ContextStaticAttribute")
                    return false;
            }

            if (ca.AttributeType.Name == "MonoPInvokeCallbackAttribute")
                return true;

            return base.ShouldMarkCustomAttribute(ca, provider);
        }

        protected override bool ShouldMarkTopLevelCustomAttribute(AttributeProviderPair app, MethodDefinition resolvedConstructor)
        {
            // Preserve attributes follow the link-time attribute setting. Engine module attributes
            // are always kept.
            if (ResolveFromPreserveAttribute.IsPreserveAttribute(app.Attribute.AttributeType))
                return Context.KeepLinkTimeAttributes;

            if (AssemblyUtils.IsUnityEngineModuleAttributeType(app.Attribute.AttributeType))
                return true;

            return base.ShouldMarkTopLevelCustomAttribute(app, resolvedConstructor);
        }

        protected override void MarkThingsUsedViaReflection(Mono.Cecil.Cil.MethodBody body)
        {
            // Matched by namespace and name together. Only this type's bodies skip the reflection
            // scan.
            if (body.Method.DeclaringType.Namespace == "UnityEngine.UI" && body.Method.DeclaringType.Name == "ReflectionMethodsCache")
                return;

            base.MarkThingsUsedViaReflection(body);
        }

        /// <summary>
        /// These explicit members let extensions reach the protected marking methods. Field,
        /// property and default-constructor marking go straight to base.
        /// </summary>
        void IMarkStepCallbacks.MarkCustomAttribute(CustomAttribute attribute)
        {
            MarkCustomAttribute(attribute);
        }

        void IMarkStepCallbacks.MarkMethod(MethodReference method)
        {
            MarkMethod(method);
        }

        void IMarkStepCallbacks.MarkType(TypeReference type)
        {
            MarkType(type);
        }

        void IMarkStepCallbacks.MarkMethods(TypeDefinition type)
        {
            MarkMethods(type);
        }

        void IMarkStepCallbacks.MarkField(FieldReference reference)
        {
            base.MarkField(reference);
        }

        void IMarkStepCallbacks.MarkProperty(PropertyDefinition prop)
        {
            base.MarkProperty(prop);
        }

        void IMarkStepCallbacks.MarkDefaultConstructor(TypeDefinition type)
        {
            base.MarkDefaultConstructor(type);
        }

        void IMarkStepCallbacks.MarkMethodIfNotNull(MethodReference method)
        {
            // A null method is ignored, so extensions can pass optional lookups unchecked.
            if (method == null)
                return;

            MarkMethod(method);
        }

        void IMarkStepCallbacks.HandleUnresolvedType(TypeReference reference)
        {
            HandleUnresolvedType(reference);
        }

        void IMarkStepCallbacks.HandleUnresolvedMethod(MethodReference reference)
        {
            HandleUnresolvedMethod(reference);
        }

        TypeDefinition IMarkStepCallbacks.ResolveTypeDefinition(TypeReference type)
        {
            return ResolveTypeDefinition(type);
        }
    }
}
