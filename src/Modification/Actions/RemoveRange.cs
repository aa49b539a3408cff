using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    class RemoveRange : IModificationAction
    {
        private readonly InstructionRange _range;
        private readonly Instruction _newBranchTarget;

        private RemoveRange(InstructionRange range, Instruction newBranchTarget)
        {
            _range = range;
            _newBranchTarget = newBranchTarget;
        }

        public static IModificationAction Create(InstructionRange range, Instruction newBranchTarget)
        {
            return new RemoveRange(range, newBranchTarget);
        }

        public string Name => "RemoveRange";

        public BaseAppliedAction CaptureAction()
        {
            return new AppliedAction(this, _range.Sequence.Select(ins => ins.ToStats()).ToArray(), null, null);
        }

        public void Apply(MethodDefinition method)
        {
            new SmartILProcessor(method.Body).RemoveRange(_range, _newBranchTarget);
        }
    }
}
