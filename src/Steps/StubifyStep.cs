/*
 * Rewrites the body of each method annotated with a stub action so that it throws System.Exception
 * with a fixed message. ProcessStubbedMethods filters the annotated tokens, and StubifyMethod
 * replaces the body. GetImportedExceptionCtor supplies the constructor reference, cached per
 * module. Process resets that cache on each run before any stubbing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    internal class StubifyStep : BaseUnityStep
    {
        /// <summary>
        /// Keyed by module, so each module imports the Exception constructor at most once per run.
        /// </summary>
        private Dictionary<ModuleDefinition, MethodReference> _importedExceptionCtors;

        protected override void Process()
        {
            // Must come first: GetImportedExceptionCtor reads this dictionary.
            Initialize();
            ProcessStubbedMethods();
        }

        private void Initialize()
        {
            _importedExceptionCtors = new Dictionary<ModuleDefinition, MethodReference>();
        }

        private void ProcessStubbedMethods()
        {
            foreach (var entry in Annotations.StubbedTokens.Where(token => token.Key is MethodDefinition))
            {
                // An IfNotUsed method that marking reached keeps its body. An unmarked IfNotUsed
                // method, or a Force one, falls through to be stubbed.
                if (Annotations.IsMarked(entry.Key) && entry.Value == StubAction.IfNotUsed)
                    continue;

                if (entry.Value == StubAction.None)
                {
                    continue;
                }

                var method = (MethodDefinition) entry.Key;

                // The first preserved type found, walking outward through enclosing types,
                // decides. Preserving all members or methods wins over the stub request.
                switch (GetFirstPreservation(method.DeclaringType))
                {
                    case TypePreserve.All:
                    case TypePreserve.Methods:
                        // Don't try to stubify methods whose type preserves its methods
                        continue;
                }

                StubifyMethod(method);
            }
        }

        private void StubifyMethod(MethodDefinition method)
        {
            if (!method.HasBody)
            {
                return;
            }

            // empty the body first
            method.Body.Instructions.Clear();
            // Handlers and locals referred to the removed instructions, so they are cleared to
            // keep the body consistent with the three new ones.
            method.Body.ExceptionHandlers.Clear();
            method.Body.Variables.Clear();

            // Sequence points and scope data pointed into the old instructions, so they are
            // dropped as well.
            if (method.DebugInformation != null)
            {
                method.DebugInformation.SequencePoints.Clear();
                if (method.DebugInformation.Scope != null)
                {
                    method.DebugInformation.Scope.Variables.Clear();
                    method.DebugInformation.Scope.Constants.Clear();
                    method.DebugInformation.Scope = null;
                }
            }

            var il = method.Body.GetILProcessor();
            // The new body pushes the message, constructs the exception from it and throws, so the
            // method never returns and needs no return value whatever its return type.
            method.Body.Instructions.Add(il.Create(OpCodes.Ldstr, "Error: called method that was explicitly stubbed by a link xml file"));
            method.Body.Instructions.Add(il.Create(OpCodes.Newobj, GetImportedExceptionCtor(method.DeclaringType)));
            method.Body.Instructions.Add(il.Create(OpCodes.Throw));
        }

        private MethodReference GetImportedExceptionCtor(TypeDefinition type)
        {
            if (_importedExceptionCtors.TryGetValue(type.Module, out var value))
            {
                return value;
            }

            // The core library is found through the module's own type system, so each module gets
            // the Exception type its references expect.
            var systemCoreLibrary = Context.Resolve(type.Module.TypeSystem.CoreLibrary);
            var exception = systemCoreLibrary.MainModule.GetType("System.Exception");

            if (exception == null)
                throw new InvalidOperationException("Unable to resolve System.Exception in " + systemCoreLibrary.Name.Name);

            // The single-parameter constructor pairs with the one string pushed by Ldstr. First
            // throws if none exists.
            var exceptionCtor = exception.Methods.First(m => m.Name == ".ctor" && m.Parameters.Count == 1);

            // Inside the core library itself the definition is usable directly. Any other module
            // needs an imported reference.
            if (exceptionCtor.DeclaringType.Module == type.Module)
            {
                _importedExceptionCtors.Add(type.Module, exceptionCtor);
                return exceptionCtor;
            }
            value = type.Module.ImportReference(exceptionCtor);
            _importedExceptionCtors.Add(type.Module, value);

            return value;
        }

        /// <summary>
        /// For example, with Inner nested in Outer, where only Outer is preserved with Methods, the
        /// call on Inner finds nothing, recurses to Outer and returns Methods. An unpreserved
        /// top-level type yields Nothing.
        /// </summary>
        private TypePreserve GetFirstPreservation(TypeDefinition type)
        {
            if (Annotations.IsPreserved(type))
                return Annotations.GetPreserve(type);

            if (type.DeclaringType == null)
                return TypePreserve.Nothing;

            return GetFirstPreservation(type.DeclaringType);
        }
    }
}
