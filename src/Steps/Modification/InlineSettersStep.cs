/*
 * Replaces calls to trivial setters with the field store they perform. A callee qualifies when its
 * body is exactly ldarg.0, stsfld, ret or exactly ldarg.0, ldarg.1, stfld, ret; the shared
 * InlineGettersStep check then makes the final decision and builds the replacement. Process waits
 * if any called method is still unprocessed. For each qualifying call whose stack evaluation
 * succeeds, it swaps the call instruction for the store and, when required, makes the field
 * public.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;

namespace AlreTro.Steps.Modification
{
    public class InlineSettersStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.InlineSetters;

        protected override PassResult Process(MethodDefinition method)
        {
            // Only calls to other methods with non-empty bodies whose target can be determined are
            // considered.
            var knowableCalls = Inspector.CallEvaluator.AllNonEmptyKnowableCallsToOtherMethods().ToArray();

            if (knowableCalls.Length == 0)
                return PassResult.NoneAvailable;

            // When any callee still needs processing, the whole method is deferred and nothing is
            // edited.
            if (EnqueueUnprocessedCalls(method, knowableCalls))
                return PassResult.WaitingOnDependencies;

            using (var editor = Edit())
            {
                foreach (var call in knowableCalls)
                {
                    ReplacementMethodCallForField info;
                    if (IsModifiableCall(call, method, out info))
                    {
                        var evaluation = Inspector.StackEvaluator.EvaluateForCall(call);
                        if (!evaluation.Failed)
                        {
                            // Only the call is replaced; the argument loads before it stay and
                            // feed the field store directly.
                            editor.Replace(evaluation.CallInstructionItself, info.ReplacementInstruction);
                            if (info.MakePublic)
                                editor.MakePublic(info.ResolvedFieldDefinition);
                        }
                    }
                }
                return editor.Apply();
            }
        }

        private bool IsModifiableCall(KnowableCallInstruction call, MethodDefinition caller, out ReplacementMethodCallForField info)
        {
            info = null;
            // Exactly one parameter is required; callees with zero or two or more parameters are
            // rejected.
            if (call.Known.Parameters.Count > 1)
                return false;

            if (!call.Known.HasParameters)
                return false;

            var instructions = call.Known.Body.Instructions;
            Instruction targetStSfld = null;
            // Static form: the single argument is arg 0, so ldarg.0 loads the value that stsfld
            // stores.
            if (instructions.Count == 3 &&
                instructions[0].OpCode == OpCodes.Ldarg_0 &&
                instructions[1].OpCode == OpCodes.Stsfld &&
                instructions[2].OpCode == OpCodes.Ret)
            {
                targetStSfld = instructions[1];
            }
            else if (instructions.Count == 4 &&
                instructions[0].OpCode == OpCodes.Ldarg_0 &&
                instructions[1].OpCode == OpCodes.Ldarg_1 &&
                instructions[2].OpCode == OpCodes.Stfld &&
                instructions[3].OpCode == OpCodes.Ret)
            {
                // Instance form: arg 0 is the object and arg 1 the value, so the store sits at
                // index 2.
                targetStSfld = instructions[2];
            }

            // targetStSfld is still null when neither shape matches, and it is passed on as null.
            return InlineGettersStep.IsModifiableCallCommon(call, caller, targetStSfld, out info);
        }
    }
}
