/*
 * Devirtualizes code in assemblies whose linker action is Link, using the override lists kept in
 * the link context's annotations. It first rewrites each callvirt whose target can still be
 * dispatched dynamically and has exactly one possible implementation, so the operand refers to
 * that implementation imported into the caller's module. It then marks final each virtual,
 * non-final method whose only possible implementation is itself. Process stores the context and
 * resets both counters before any helper runs, and the counters are only reported to the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro
{
    internal class DevirtualizeStep : IStep
    {
        /// <summary>
        /// Assigned at the start of Process; every helper that reaches assemblies or annotations
        /// reads it, so they rely on Process having run first.
        /// </summary>
        private LinkContext _context;
        private int _virtualCallsRemoved;
        private int _finalizedMethods;

        public void Process(LinkContext context)
        {
            _virtualCallsRemoved = 0;
            _finalizedMethods = 0;
            _context = context;
            ReplaceOperandOfCallInstructionWithDirectReferenceToOnlyImplementation();
            // Built after the call sites are rewritten; the filter keeps methods that are virtual
            // and not already final.
            var vmethods = MethodsIn(AssembliesToProcess()).Where(InvokingThisMethodCausesDynamicDispatch);
            foreach (var v in vmethods)
            {
                var impl = PossibleImplementationsOf(v).ToArray();
                // Example: a non-abstract method with no recorded overrides yields only itself and
                // is finalized, while an abstract method with one override yields just the
                // override and is left unchanged.
                if ((impl.Count() == 1) && (impl.Single() == v))
                    // If we know that all usable implementations of a virtual method are the method itself - they it's final by definition.
                    FinalizeMethod(v);
            }

            _context.LogMessage("REPORT:");
            _context.LogMessage("finalizedMethods:" + _finalizedMethods);
            _context.LogMessage("virtualCallsRemoved:" + _virtualCallsRemoved);
        }

        private void ReplaceOperandOfCallInstructionWithDirectReferenceToOnlyImplementation()
        {
            // Only bodies are scanned. A target that cannot be resolved, is already final, or has
            // zero or several candidates keeps its operand; the opcode stays callvirt in every
            // case.
            foreach (var method in MethodsIn(AssembliesToProcess()).Where(m => m.HasBody))
                foreach (var instruction in CallVirtsInstructionsIn(method))
                {
                    var methodCalled = (MethodReference)instruction.Operand;
                    var methodDefinition = methodCalled.Resolve();
                    if (methodDefinition == null)
                    {
                        _context.LogMessage("Unable to resolve: " + methodCalled);
                        continue;
                    }
                    if (!InvokingThisMethodCausesDynamicDispatch(methodDefinition))
                        continue;
                    var impl = PossibleImplementationsOf(methodDefinition).ToArray();
                    if (impl.Count() == 1)
                    {
                        var theImplementation = method.Module.ImportReference(impl.Single());
                        if (instruction.Operand != theImplementation)
                            instruction.Operand = theImplementation;
                        // Counted whenever a single implementation was found, including when the
                        // operand already referred to it.
                        _virtualCallsRemoved++;
                    }
                }
        }

        private static bool InvokingThisMethodCausesDynamicDispatch(MethodDefinition methodDefinition)
        {
            return methodDefinition.IsVirtual && !methodDefinition.IsFinal;
        }

        private void FinalizeMethod(MethodDefinition m)
        {
            m.IsFinal = true;
            _finalizedMethods++;
        }

        /// <summary>
        /// The number of yielded items decides both rewrites: the method itself unless abstract,
        /// then any recorded overrides, except that a final method stops after itself and a null
        /// override list adds nothing.
        /// </summary>
        private IEnumerable<MethodDefinition> PossibleImplementationsOf(MethodDefinition methodDefinition)
        {
            if (!methodDefinition.IsAbstract)
                // not abstract methods must be considered
                yield return methodDefinition;

            // final methods have no concrete implementations
            if (methodDefinition.IsFinal)
                yield break;

            var overridingMethods = _context.Annotations.GetOverrides(methodDefinition);
            if (overridingMethods == null)
                yield break;

            foreach (var overrideMethodDefinition in overridingMethods)
                yield return overrideMethodDefinition;
        }

        private IEnumerable<AssemblyDefinition> AssembliesToProcess()
        {
            return _context.GetAssemblies().Where(a => _context.Annotations.GetAction(a) == AssemblyAction.Link);
        }

        private static IEnumerable<Instruction> CallVirtsInstructionsIn(MethodDefinition method)
        {
            return method.Body.Instructions.Where(i => i.OpCode == OpCodes.Callvirt);
        }

        private static IEnumerable<MethodDefinition> MethodsIn(IEnumerable<AssemblyDefinition> assemblies)
        {
            return assemblies.SelectMany(a => a.MainModule.GetTypes()).SelectMany(t => t.Methods);
        }
    }
}
