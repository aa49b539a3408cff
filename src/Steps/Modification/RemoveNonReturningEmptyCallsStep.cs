/*
 * Removes calls to void methods with empty bodies, together with the instructions that load their
 * arguments and target. Self-calls and constructor-to-constructor calls are excluded up front, and
 * the method waits if any remaining callee is unprocessed. Each call that passes
 * AllowedToRemoveCall and whose stack evaluation raises none of the listed flags is removed as one
 * group of instructions.
 */
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Steps.Modification
{
    public class RemoveNonReturningEmptyCallsStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.EmptyNonReturningMethodRemoval;

        protected override PassResult Process(MethodDefinition method)
        {
            // Self-calls and non-void callees are dropped before the dependency check, so they
            // never cause a wait.
            var knowableCalls = (from c in Inspector.CallEvaluator.AllKnowableCalls()
                                where c.Known != method && IsPotentialCandidate(method, c.Known)
                                select c).ToArray();
            if (knowableCalls.Length == 0)
                return PassResult.NoneAvailable;

            if (EnqueueUnprocessedCalls(method, knowableCalls))
                return PassResult.WaitingOnDependencies;

            // Body emptiness is tested only once the dependency wait above has passed.
            var candidateCalls = (from c in knowableCalls
                where c.Known.EmptyBody() && AllowedToRemoveCall(c)
                select c).ToArray();

            using (var editor = Edit())
            {
                foreach (var call in candidateCalls)
                {
                    var evaluation = Inspector.StackEvaluator.EvaluateForCall(call);

                    // A call is kept if evaluation failed, if a branch targets one of its loads
                    // other than the first, if an argument or the target could have side effects,
                    // or if any of them has no instruction to remove.
                    if (evaluation.Failed || evaluation.LoadInstructionOtherThanFirstIsTargeted ||
                        evaluation.AnyParameterCouldHaveSideEffects || evaluation.ThisCouldHaveSideEffects ||
                        evaluation.AnyParameterDoesNotHaveInstruction || evaluation.ThisHasNoInstruction)
                        continue;

                    // The call and all its loads go together, so the stack stays as it was before
                    // the group.
                    editor.RemoveInstructionCollection(evaluation.AllInstructions);
                }

                return editor.Apply();
            }
        }

        private static bool IsPotentialCandidate(MethodDefinition caller, MethodDefinition candidate)
        {
            if (IsBlackListed(caller, candidate))
                return false;

            return candidate.ReturnType.IsVoid();
        }

        private static bool IsBlackListed(MethodDefinition caller, MethodDefinition calle)
        {
            // A constructor calling another constructor is never a candidate, even when the callee
            // is empty.
            if (caller.Name == ".ctor" && calle.Name == ".ctor")
                return true;

            return false;
        }
    }
}
