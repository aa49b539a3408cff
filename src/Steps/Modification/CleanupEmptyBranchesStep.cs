using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Steps.Modification
{
    public class CleanupEmptyBranchesStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.CleanupEmptyBranches;

        protected override PassResult Process(MethodDefinition method)
        {
            using (var editor = Edit())
            {
                foreach (var branch in Inspector.Scan.Branches)
                {
                    if (branch.Operand != branch.Next)
                        continue;

                    switch (branch.OpCode.Code)
                    {
                        case Code.Leave:
                        case Code.Leave_S:
                            continue;

                        case Code.Br_S:
                        case Code.Br:
                            editor.Remove(branch, null);
                            continue;

                        case Code.Brfalse_S:
                        case Code.Brtrue_S:
                        case Code.Brfalse:
                        case Code.Brtrue:
                            editor.Replace(branch, OpCodes.Pop);
                            continue;
                    }

                    LegacyStackEvaluationResult c = Inspector.StackEvaluator.LegacyEvaluate(branch);
                    var replacementOpCodes = new List<OpCode>();

                    if (!c.Unknown && !c.HasMultipleValues)
                    {
                        if (IsRemovableLoad(c.Value1[0].ForRemove))
                            editor.Remove(c.Value1[0].ForRemove, null);
                        else
                            replacementOpCodes.Add(OpCodes.Pop);

                        if (IsRemovableLoad(c.Value2[0].ForRemove))
                            editor.Remove(c.Value2[0].ForRemove, null);
                        else
                            replacementOpCodes.Add(OpCodes.Pop);
                    }
                    else
                    {
                        replacementOpCodes.Add(OpCodes.Pop);
                        replacementOpCodes.Add(OpCodes.Pop);
                    }

                    if (replacementOpCodes.Count > 0)
                        editor.Replace(branch, replacementOpCodes.ToArray());
                    else
                        editor.Remove(branch, null);
                }

                return editor.Apply();
            }
        }

        private bool IsRemovableLoad(Instruction ins)
        {
            return ins.Pops0Pushes1() || ins.IsDup();
        }
    }
}
