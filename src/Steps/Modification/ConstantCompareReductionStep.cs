using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
    public class ConstantCompareReductionStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.ConstantCompareReduction;

        protected override PassResult Process(MethodDefinition method)
        {
            using (var editor = Edit())
            {
                foreach (var compare in method.Body.Instructions.Compares())
                {
                    var stackEvaluationResult = Inspector.StackEvaluator.LegacyEvaluate(compare);

                    if (stackEvaluationResult.Unknown || stackEvaluationResult.HasMultipleValues)
                        continue;

                    // we really only know how to deal with integral or bool types
                    if (stackEvaluationResult.Value1.Any(item => !item.ForCompare.IsLdcIntAny()))
                        continue;

                    if (stackEvaluationResult.Value2.Any(item => !item.ForCompare.IsLdcIntAny()))
                        continue;

                    bool result;
                    switch (compare.OpCode.Code)
                    {
                        case Code.Ceq:
                            result = LdcComparison.EvaluateEquals(stackEvaluationResult.Value1[0].ForCompare, stackEvaluationResult.Value2[0].ForCompare);

                            break;
                        case Code.Cgt:
                            result = LdcComparison.EvaluateGreaterThan(stackEvaluationResult.Value1[0].ForCompare, stackEvaluationResult.Value2[0].ForCompare);

                            break;

                        case Code.Cgt_Un:
                            result = LdcComparison.EvaluateGreaterThanUnsigned(stackEvaluationResult.Value1[0].ForCompare, stackEvaluationResult.Value2[0].ForCompare);

                            break;
                        case Code.Clt:
                            result = LdcComparison.EvaluateLessThan(stackEvaluationResult.Value1[0].ForCompare, stackEvaluationResult.Value2[0].ForCompare);

                            break;

                        case Code.Clt_Un:
                            result = LdcComparison.EvaluateLessThanUnsigned(stackEvaluationResult.Value1[0].ForCompare, stackEvaluationResult.Value2[0].ForCompare);

                            break;
                        default:
                            throw new AbortedEditException($"Unhandled comparison op code : {compare}");
                    }

                    editor.ReduceRange(stackEvaluationResult.Value1[0].ForRemove, compare, result.ToOpCode());
                }

                return editor.Apply();
            }
        }
    }
}
