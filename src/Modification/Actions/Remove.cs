using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    class Remove : IModificationAction
    {
        private readonly Instruction _instruction;
        private readonly Instruction _newBranchTarget;

        private Remove(Instruction instruction, Instruction newBranchTarget)
        {
            _instruction = instruction;
            _newBranchTarget = newBranchTarget;
        }

        public static IModificationAction Create(Instruction ins, Instruction newBranchTarget)
        {
            return new Remove(ins, newBranchTarget);
        }

        public string Name => "Remove";

        public BaseAppliedAction CaptureAction()
        {
            return new AppliedAction(this, new[] { _instruction.ToStats() }, null, null);
        }

        public void Apply(MethodDefinition method)
        {
            new SmartILProcessor(method.Body).Remove(_instruction, _newBranchTarget);
        }
    }
}
