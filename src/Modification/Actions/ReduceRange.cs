using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    class ReduceRange : IModificationAction
    {
        private readonly InstructionRange _range;
        private readonly ReplacementInstruction _replacement;
        // the caller's own instance, when given
        private readonly Instruction _replacementInstruction;

        private ReduceRange(InstructionRange range, ReplacementInstruction replacement, Instruction replacementInstruction)
        {
            _range = range;
            _replacement = replacement;
            _replacementInstruction = replacementInstruction;
        }

        public static IModificationAction Create(InstructionRange range, OpCode replacementOpCode, object replacementOperand)
        {
            return Create(range, new ReplacementInstruction(replacementOpCode, replacementOperand));
        }

        public static IModificationAction Create(InstructionRange range, ReplacementInstruction replacement)
        {
            return new ReduceRange(range, replacement, null);
        }

        public static IModificationAction Create(InstructionRange range, Instruction replacement)
        {
            return new ReduceRange(range, new ReplacementInstruction(replacement), replacement);
        }

        public string Name => "ReduceRange";

        public BaseAppliedAction CaptureAction()
        {
            return new AppliedAction(this, _range.Sequence.Select(ins => ins.ToStats()).ToArray(), new[] { new StatsInstruction(_replacement) }, null);
        }

        public void Apply(MethodDefinition method)
        {
            var processor = new SmartILProcessor(method.Body);
            processor.ReduceRange(_range, _replacementInstruction ?? processor.Create(_replacement));
        }
    }
}
