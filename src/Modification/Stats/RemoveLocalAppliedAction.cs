/*
 * Logs the removal of one local variable by its slot and type. Both counts are zero, so it doesn't
 * change the body edit's Net.
 */
using System.Text;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Actions;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stats
{
    internal class RemoveLocalAppliedAction : BaseAppliedAction
    {
        private readonly VariableDefinition _variable;
        private readonly int _originalIndex;

        public RemoveLocalAppliedAction(IModificationAction action, VariableDefinition variable) : base(action)
        {
            _variable = variable;
            // Reads Index at construction, so the log shows the slot the local held when the
            // action was created.
            _originalIndex = variable.Index;
        }

        public override int TotalAdds => 0;
        public override int TotalRemoves => 0;

        public override void AppendForLogging(StringBuilder builder, int baseIdent)
        {
            builder.AppendLine($"Removed Local [{_originalIndex}] of type {_variable.VariableType}".Indent(baseIdent));
        }
    }
}
