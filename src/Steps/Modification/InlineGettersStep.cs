using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;
using Unity.IL2CPP.ILPreProcessor;

namespace AlreTro.Steps.Modification
{
    public class InlineGettersStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.InlineGetters;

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
                    if (IsModifiableCall(knowable, method, out var info))
                    {
                        StackEvaluationResultForCall se = Inspector.StackEvaluator.EvaluateForCall(knowable);
                        if (!se.Failed && !se.AnyParameterCouldHaveSideEffects && !se.AnyParameterDoesNotHaveInstruction)
                        {
                            bool validUseBecauseImplicitThisValue = !info.ResolvedFieldDefinition.IsStatic && info.Method.IsStatic && info.Method.Parameters.Count == 1;
                            bool validUseBecauseNoThisValue = info.ResolvedFieldDefinition.IsStatic && !info.Method.IsStatic;

                            if (validUseBecauseNoThisValue && se.LoadInstructionOtherThanFirstIsTargeted)
                                continue;

                            if (!validUseBecauseImplicitThisValue && se.ParameterInstructionOtherThanFirstIsTargeted)
                                continue;

                            if (validUseBecauseNoThisValue)
                            {
                                if (se.ThisCouldHaveSideEffects || se.ThisHasNoInstruction)
                                    continue;

                                pendingEdit.RemoveInstructionCollection(se.AllThisInstructions);
                            }

                            if (!validUseBecauseImplicitThisValue)
                                pendingEdit.RemoveInstructionCollection(se.AllParameterInstructions);

                            if (se.HasMetaInstructions)
                                pendingEdit.RemoveInstructionCollection(se.MetaInstructions);

                            pendingEdit.Replace(se.CallInstructionItself, info.ReplacementInstruction);
                            if (info.MakePublic)
                                pendingEdit.MakePublic(info.ResolvedFieldDefinition);
                        }
                    }

                return pendingEdit.Apply();
            }
        }

        private bool IsModifiableCall(KnowableCallInstruction call, MethodDefinition caller, out ReplacementMethodCallForField info)
        {
            info = null;

            // Methods that look like the copy below, but operate on a static field and don't take `this` as an argument.
            //  public static <type> <name>()
            //  {
            //      return <declaringtype>.<fieldname>;
            //  }
            Collection<Instruction> instructions = call.Known.Body.Instructions;
            Instruction fieldInstruction = null;

            if (instructions.Count == 2 &&
                instructions[0].OpCode == OpCodes.Ldsfld &&
                instructions[1].OpCode == OpCodes.Ret)
                fieldInstruction = instructions[0];

            // Methods that look like this, which just copies a field on the same object.
            //  public <type> <name>()
            //  {
            //      return this.<fieldname>;
            //  }
            else if (instructions.Count == 3 &&
                     instructions[0].OpCode == OpCodes.Ldarg_0 &&
                     instructions[1].OpCode == OpCodes.Ldfld &&
                     instructions[2].OpCode == OpCodes.Ret)
                fieldInstruction = instructions[1];

            return IsModifiableCallCommon(call, caller, fieldInstruction, out info);
        }

        internal static bool IsModifiableCallCommon(KnowableCallInstruction call, MethodDefinition caller, Instruction fieldInstruction, out ReplacementMethodCallForField info)
        {
            info = null;
            if (fieldInstruction == null)
                return false;

            var fieldReference = (FieldReference)fieldInstruction.Operand;
            var resolvedFieldDefinition = fieldReference.Resolve();
            if (resolvedFieldDefinition == null)
                return false;

            FieldReference importedFieldReference;
            if (fieldReference.DeclaringType.IsGenericInstance)
            {
                if (call.Known.DeclaringType != call.Original.DeclaringType.Resolve())
                    return false;
                var fieldDeclaringTypeInKnownMethod = TypeResolver.For(call.CallInstruction.Method.DeclaringType, call.Original).Resolve(fieldReference.DeclaringType);
                var importedDeclaringType = caller.Module.ImportReference(fieldDeclaringTypeInKnownMethod, caller);
                importedFieldReference = caller.Module.ImportReference(new FieldReference(fieldReference.Name, caller.Module.ImportReference(fieldReference.FieldType, importedDeclaringType), fieldDeclaringTypeInKnownMethod), caller);
            }
            else
                importedFieldReference = caller.Module.ImportReference(fieldReference);

            var makePublic = false;
            if (LinkerOptions.Dotnetruntime != DotnetRuntime.Il2Cpp && !resolvedFieldDefinition.IsPublic && !resolvedFieldDefinition.IsVisibileTo(caller))
            {
                if (!LinkerOptions.AllowVisibilityChanges)
                    return false;
                makePublic = true;
            }

            info = new ReplacementMethodCallForField(call.Known, fieldInstruction.OpCode, resolvedFieldDefinition, importedFieldReference, makePublic);
            return true;
        }
    }
}
