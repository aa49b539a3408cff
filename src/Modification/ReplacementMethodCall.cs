/*
 * Pairs a method definition with a replacement instruction, built from an opcode and operand, from
 * a copy of an existing instruction, or from a ready-made replacement. The field variant also
 * carries the resolved field definition and a MakePublic flag.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
    public class ReplacementMethodCall
    {
        public readonly MethodDefinition Method;
        public readonly ReplacementInstruction ReplacementInstruction;

        public ReplacementMethodCall(MethodDefinition method, OpCode opCode, object operand)
            : this(method, new ReplacementInstruction(opCode, operand))
        {
        }

        public ReplacementMethodCall(MethodDefinition method, Instruction existingInstructionToClone)
            : this(method, new ReplacementInstruction(existingInstructionToClone))
        {
        }

        public ReplacementMethodCall(MethodDefinition method, ReplacementInstruction replacement)
        {
            Method = method;
            ReplacementInstruction = replacement;
        }
    }

    public class ReplacementMethodCallForField : ReplacementMethodCall
    {
        public readonly FieldDefinition ResolvedFieldDefinition;
        public readonly bool MakePublic;

        /// <summary>
        /// The emitted operand is fieldForInstruction, the reference as written, while the resolved
        /// definition is kept separately in ResolvedFieldDefinition.
        /// </summary>
        public ReplacementMethodCallForField(MethodDefinition method, OpCode opCode, FieldDefinition resolvedFieldDefinition, FieldReference fieldForInstruction, bool makePublic) : base(method, opCode, fieldForInstruction)
        {
            ResolvedFieldDefinition = resolvedFieldDefinition;
            MakePublic = makePublic;
        }
    }
}
