/*
 * Rewrites each `sizeof` instruction in a method whose operand is IntPtr, UIntPtr or void* into a
 * constant load of the target's pointer size, so those sizes become fixed numbers. Each method is
 * handled at most once. The context must supply an architecture of 32 or 64 bits, or the step
 * throws. All replacements go through one body editor, and the result of its Apply is the step's
 * pass result.
 */
using System;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
    public class ArchitectureFixingStep : BaseOneTimeMethodModificationStep
    {
        public override Feature AssociatedFeature
        {
            get { return Feature.ArchitectureFixing; }
        }

        protected override PassResult ProcessOnce(MethodDefinition method)
        {
            if (Context.Architecture == null)
                throw new InvalidOperationException($"This step should not be added to the pipeline when the architecture is not known");

            if (Context.Architecture.Bits != 32 && Context.Architecture.Bits != 64)
                throw new NotSupportedException($"Architecture `{Context.Architecture}` is of a bitness that is not supported `{Context.Architecture.Bits}`");

            // A 32-bit target loads the constant 4 and a 64-bit target loads 8, the byte width of
            // a pointer on each.
            OpCode ldcI4Replacement = Context.Architecture.Bits == 32 ? OpCodes.Ldc_I4_4 : OpCodes.Ldc_I4_8;

            using (var body = Edit())
            {
                foreach (var instruction in method.Body.Instructions)
                {
                    if (instruction.OpCode.Code != Code.Sizeof)
                        continue;

                    // The cast holds because the IL `sizeof` opcode always takes a type token as
                    // its operand.
                    var sizeBasedType = (TypeReference)instruction.Operand;

                    if (sizeBasedType.IsIntPtr() || sizeBasedType.IsUIntPtr() || sizeBasedType.IsVoidStar())
                    {
                        body.Replace(instruction, ldcI4Replacement);
                    }
                }

                return body.Apply();
            }
        }
    }
}
