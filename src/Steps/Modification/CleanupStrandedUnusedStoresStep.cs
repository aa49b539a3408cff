using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Steps.Modification
{
    public class CleanupStrandedUnusedStoresStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.CleanupStrandedUnusedStores;

        protected override PassResult Process(Mono.Cecil.MethodDefinition method)
        {
            using (var editor = Edit())
            {
                foreach (var instruction in method.Body.Instructions)
                    if (instruction.IsStoreLocal() || instruction.IsStoreArg())
                        if (Inspector.Scan.WritesFor(instruction)?.Count == 1)
                            if (Inspector.Scan.ReadsFor(instruction)?.Count == 0)
                            {
                                StackEvaluationResult stackEvaluationResult = Inspector.StackEvaluator.Evaluate(instruction);
                                if (!(stackEvaluationResult.Failed || stackEvaluationResult.LoadCouldHaveSideEffects))
                                {
                                    if (stackEvaluationResult.InstructionOtherThanFirstIsTargeted)
                                        editor.Replace(instruction, OpCodes.Pop);
                                    else
                                        editor.RemoveInstructionCollection(stackEvaluationResult.StackItem.AllInstructions);
                                }
                            }

                return editor.Apply();
            }
        }
    }
}
