/*
 * Keeps the opcode, operand and offset of an IL instruction and prints them as one line, prefixed
 * by an IL_ hex offset when the offset is known.
 */
using System.Diagnostics.CodeAnalysis;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stats
{
    /// <summary>
    /// A simplification of the CIL instruction class with a
    /// convenient toString() override to write out the instructions in a format that's easy to grep.
    /// </summary>
    public class StatsInstruction
    {
        public readonly int Offset;
        public readonly OpCode OpCode;
        public readonly object Operand;

        private readonly string _cachedOperandToString;

        public StatsInstruction(OpCode opCode)
            : this(opCode, null, -1)
        {
        }
        
        public StatsInstruction(OpCode opCode, object operand, int offset)
        {
            OpCode = opCode;
            Operand = operand;
            Offset = offset;
            // Takes the operand's text once here, so later ToString calls reuse it instead of
            // formatting the operand again.
            _cachedOperandToString = null == operand ? null : $"{operand}";
        }

        public StatsInstruction(Instruction existingInstructionToClone) : this(existingInstructionToClone.OpCode,
            existingInstructionToClone.Operand, existingInstructionToClone.Offset)
        {
        }
        
        /// <summary>
        /// Replacement instructions get offset -1, which ToString and FormattedOffset treat as no
        /// offset.
        /// </summary>
        public StatsInstruction(ReplacementInstruction instructionToClone) : this(
            instructionToClone.OpCode, instructionToClone.Operand, -1)
        {
        }

        public override string ToString()
        {
            if (Offset == -1)
            {
                return Operand == null ? $"{OpCode}" : $"{OpCode} {_cachedOperandToString}";
            }
            return Operand == null ? $"{FormattedOffset}: {OpCode}" : $"{FormattedOffset}: {OpCode} {_cachedOperandToString}";
        }

        /// <summary>
        /// Offset 26 formats as IL_001a: four lowercase hex digits, padded with zeros.
        /// </summary>
        public string FormattedOffset => Offset == -1 ? "None" : ("IL_" + (Offset.ToString("x4")));
    }
}
