using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Steps.Modification
{
    public class InlineDeterminableCallsStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.Inlining;

        protected override PassResult Process(MethodDefinition method)
        {
            var knowables = Inspector.CallEvaluator.AllNonEmptyKnowableCallsToOtherMethods().ToArray();
            if (knowables.Length == 0)
                return PassResult.NoneAvailable;

            if (EnqueueUnprocessedCalls(method, knowables))
                return PassResult.WaitingOnDependencies;

            using (var pendingEdit = Edit())
            {
                foreach (var knowable in knowables)
                    if (AllowedToRemoveCall(knowable))
                        if (IsCallWithDeterminableValue(knowable, out var info))
                        {
                            StackEvaluationResultForCall se = Inspector.StackEvaluator.EvaluateForCall(knowable);
                            if (!se.Failed && !se.AnyParameterCouldHaveSideEffects && !se.ThisCouldHaveSideEffects && !se.AnyParameterDoesNotHaveInstruction && !se.ThisHasNoInstruction && !se.LoadInstructionOtherThanFirstIsTargeted)
                            {
                                pendingEdit.RemoveInstructionCollection(se.AllLoadInstructions);
                                pendingEdit.Replace(se.CallInstructionItself, info.ReplacementInstruction);
                                return pendingEdit.Apply();
                            }
                        }
            }

            return PassResult.NoneAvailable;
        }

        private bool IsCallWithDeterminableValue(KnowableCallInstruction call, out ReplacementMethodCall info)
        {
            info = null;

            TypeDefinition typeDefinition = call.Known.ReturnType.Resolve();
            if (typeDefinition == null)
                return false;

            Collection<Instruction> instructions = call.Known.Body.Instructions;
            if (instructions.Count != 2)
                return false;

            if (!instructions[1].IsReturn())
                return false;

            switch (typeDefinition.MetadataType)
            {
                case MetadataType.Boolean:
                case MetadataType.Char:
                case MetadataType.Byte:
                case MetadataType.SByte:
                case MetadataType.Int16:
                case MetadataType.Int32:
                case MetadataType.UInt16:
                case MetadataType.UInt32:
                case MetadataType.Int64:
                case MetadataType.UInt64:
                case MetadataType.Single:
                case MetadataType.Double:
                    if (!instructions[0].IsLdcAny())
                        return false;
                    info = new ReplacementMethodCall(call.Known, instructions[0]);

                    return true;

                case MetadataType.String:
                    if (!instructions[0].IsLdStr())
                        return false;
                    info = new ReplacementMethodCall(call.Known, instructions[0]);

                    return true;
            }

            if (Unity.IL2CPP.Extensions.IsEnum(typeDefinition))
            {
                if (!instructions[0].IsLdcIntAny())
                    return false;
                info = new ReplacementMethodCall(call.Known, instructions[0]);

                return true;
            }

            return false;
        }
    }
}
