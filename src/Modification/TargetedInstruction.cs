/*
 * Pairs a branching instruction with the instruction it jumps to, so the branch can be pointed
 * somewhere else later. Ordinary branches are updated by replacing the operand; switch cases are
 * updated by writing one slot of the target array.
 */
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
    public class TargetedInstruction
    {
        public readonly Instruction TargetedBy;
        public readonly Instruction Target;

        private TargetedInstruction(Instruction targetedBy, Instruction target)
        {
            TargetedBy = targetedBy;
            Target = target;
        }

        /// <summary>
        /// A switchIndex of -1 means a single-target branch. Any other value selects the slot in
        /// bySwitchTargets that this entry owns.
        /// </summary>
        public static TargetedInstruction Create(Instruction targetedBy, Instruction target, int switchIndex, Instruction[] bySwitchTargets)
        {
            if (switchIndex == -1)
                return new TargetedInstruction(targetedBy, target);

            return new SwitchTargetedInstruction(targetedBy, target, switchIndex, bySwitchTargets);
        }

        public virtual void Update(Instruction newTarget)
        {
            TargetedBy.Operand = newTarget;
        }

        class SwitchTargetedInstruction : TargetedInstruction
        {
            private readonly int _switchIndex;
            private readonly Instruction[] _switchTargets;

            public SwitchTargetedInstruction(Instruction targetedBy, Instruction target, int switchIndex, Instruction[] bySwitchTargets)
                : base(targetedBy, target)
            {
                _switchIndex = switchIndex;
                _switchTargets = bySwitchTargets;
            }

            /// <summary>
            /// Only slot _switchIndex changes, so the other cases of the same switch keep their
            /// targets.
            /// </summary>
            public override void Update(Instruction newTarget)
            {
                _switchTargets[_switchIndex] = newTarget;
            }
        }
    }
}
