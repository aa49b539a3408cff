/*
 * Records unresolved types and methods as they are reported and marks the types their signatures
 * use. Methods declared on interfaces and on abstract classes go into two separate lists.
 * DoAdditionalProcessing then marks, for each recorded method, the matching method on every marked
 * type that implements that interface or derives from that class. Finally, once anything
 * unresolved or stubbed exists, it marks a single-parameter System.Exception constructor from
 * mscorlib.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps.Marking
{
    public class UnresolvedStubMarking : BaseMarkStepExtension
    {
        /// <summary>
        /// Set before the search in MarkExceptionConstructor runs, so the search happens at most
        /// once, even if no constructor is found.
        /// </summary>
        bool _exceptionConstructorMarked;
        readonly List<MethodReference> _missingInterfaceMethods = new List<MethodReference>();
        readonly List<MethodReference> _missingAbstractClassMethods = new List<MethodReference>();

        public UnresolvedStubMarking(IMarkStepCallbacks callbacks) : base(callbacks) {}

        public override void DoAdditionalProcessing()
        {
            // Snapshot of marked types, taken once; types marked by the loops below are not added
            // to it.
            var markedTypes = Context.GetAssemblies().SelectMany(asm => asm.AllDefinedTypes()).Where(Annotations.IsMarked).ToArray();

            foreach (var missingInterfaceMethod in _missingInterfaceMethods)
            {
                var interfaceDefinition = ResolveTypeDefinition(missingInterfaceMethod.DeclaringType);

                foreach (var markedType in markedTypes)
                {
                    // Only interfaces listed directly on the type are compared, so a type that
                    // gets the interface solely through a base class is not matched here.
                    if (!markedType.Interfaces.Any(itf => TypeReferenceEqualityComparer.AreEqual(itf.InterfaceType, interfaceDefinition)))
                        continue;

                    // Only the first method that IsInterfaceImplementation accepts is used. It is
                    // marked only if it is neither processed nor marked already.
                    MethodDefinition implementation = markedType.Methods.FirstOrDefault(m => MissingMethodStubber.IsInterfaceImplementation(missingInterfaceMethod, m));
                    if (implementation != null &&
                        !Annotations.IsProcessed(implementation) && !Annotations.IsMarked(implementation))
                    {
                        MarkMethod(implementation);
                    }
                }
            }

            foreach (var missingAbstractClassMethod in _missingAbstractClassMethods)
            {
                // Interfaces have already been handled, so it's safe to always request a resolved abstract class method definition instead of a general definition
                var abstractClassDefinition = ResolveTypeDefinition(missingAbstractClassMethod.DeclaringType);

                foreach (var markedType in markedTypes)
                {
                    // Avoid using ResolveTypeDefinition here, as we don't want to resolve types in non-preserved assemblies
                    if (!markedType.DerivesFrom(abstractClassDefinition))
                        continue;

                    MethodDefinition stub = markedType.Methods.FirstOrDefault(m => MethodReferenceComparer.AreSignaturesEqual(m, missingAbstractClassMethod));

                    if (stub != null && !Annotations.IsProcessed(stub) && !Annotations.IsMarked(stub))
                        MarkMethod(stub);
                }
            }

            // Any stubbed token, or any unresolved method or type, means the exception constructor
            // is needed.
            if (Annotations.StubbedTokens.Any() || Context.UnresolvedMethods.Any() || Context.UnresolvedTypes.Any())
                MarkExceptionConstructor();
        }

        public override void HandleUnresolvedType(TypeReference reference)
        {
            AddUnresolvedStubsStep.MarkAssemblyOfType(Context, reference);
            Context.AddUnresolvedType(reference);
        }

        public override void HandleUnresolvedMethod(MethodReference reference)
        {
            // A missing declaring type is reported as an unresolved type. An interface or abstract
            // declaring type queues the method for DoAdditionalProcessing, while a concrete class
            // queues nothing. In every case the signature types are still marked and the method is
            // recorded.
            TypeDefinition declaringTypeDefinition = ResolveTypeDefinition(reference.DeclaringType);
            if (declaringTypeDefinition is null)
                HandleUnresolvedType(reference.DeclaringType);
            else if (declaringTypeDefinition.IsInterface)
                _missingInterfaceMethods.Add(reference);
            else if (declaringTypeDefinition.IsAbstract)
                _missingAbstractClassMethods.Add(reference);

            ProcessUnresolvedMethod(reference);
            Context.AddUnresolvedMethod(reference);
        }

        void ProcessUnresolvedMethod(MethodReference method)
        {
            MarkType(method.DeclaringType);
            foreach (var parameter in method.Parameters)
                MarkType(parameter.ParameterType);
            MarkType(method.ReturnType);
        }

        void MarkExceptionConstructor()
        {
            if (_exceptionConstructorMarked)
                return;
            _exceptionConstructorMarked = true;

            foreach (var asm in Context.GetAssemblies())
            {
                // Assemblies other than mscorlib are ignored, and namespace and name must match
                // System and Exception exactly.
                if (asm.Name.Name != "mscorlib")
                    continue;

                foreach (var type in asm.MainModule.Types)
                {
                    if (type.Namespace != "System" ||  type.Name != "Exception")
                        continue;

                    foreach (var method in type.Methods)
                    {
                        // The first one-parameter constructor in declaration order is marked, and
                        // the whole search ends there.
                        if (method.Name == ".ctor" && method.Parameters.Count == 1)
                        {
                            MarkMethod(method);
                            return;
                        }
                    }
                }
            }
        }
    }
}
