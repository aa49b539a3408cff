using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    class Replace : IModificationAction
    {
        private readonly InstructionRange _range;
        private readonly ReplacementInstruction[] _replacementSequence;

        private Replace(InstructionRange range, ReplacementInstruction[] replacementSequence)
        {
            _range = range;
            _replacementSequence = replacementSequence;
        }

        public static IModificationAction Create(InstructionRange range, ReplacementInstruction[] replacementSequence)
        {
            return new Replace(range, replacementSequence);
        }

        public static IModificationAction Create(Instruction instruction, OpCode replacement)
        {
            return Create(instruction, new[] { replacement });
        }

        public static IModificationAction Create(Instruction instruction, OpCode[] replacementSequence)
        {
            return Create(instruction, replacementSequence.Select(opCode => new ReplacementInstruction(opCode)).ToArray());
        }

        public static IModificationAction Create(Instruction instruction, ReplacementInstruction replacement)
        {
            return Create(instruction, new[] { replacement });
        }

        public static IModificationAction Create(Instruction instruction, ReplacementInstruction[] replacementSequence)
        {
            return new Replace(new InstructionRange(instruction), replacementSequence);
        }

        public string Name => "Replace";

        public BaseAppliedAction CaptureAction()
        {
            return new AppliedAction(this, _range.Sequence.Select(ins => ins.ToStats()).ToArray(), _replacementSequence.Select(r => new StatsInstruction(r)).ToArray(), null);
        }

        public void Apply(MethodDefinition method)
        {
            // reduce the range to a placeholder first: branches and exception handlers then move on to the new sequence
            var processor = new SmartILProcessor(method.Body);
            var placeholder = processor.Create(OpCodes.Nop);
            processor.ReduceRange(_range, placeholder);
            processor.Replace(placeholder, _replacementSequence);
        }
    }
}
