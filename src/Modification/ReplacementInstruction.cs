/*
 * An opcode and optional operand describing an instruction to emit, built from an opcode alone,
 * from an opcode with an operand, or by copying an existing instruction's opcode and operand.
 */
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
    public class ReplacementInstruction
    {
        public readonly OpCode OpCode;
        public readonly object Operand;

        public ReplacementInstruction(OpCode opCode) 
            : this(opCode, null)
        {
        }
        
        public ReplacementInstruction(OpCode opCode, object operand)
        {
            OpCode = opCode;
            Operand = operand;
        }

        public ReplacementInstruction(Instruction existingInstructionToClone)
            : this(existingInstructionToClone.OpCode, existingInstructionToClone.Operand)
        {
        }

        public override string ToString()
        {
            return $"{OpCode}";
        }
    }
}
