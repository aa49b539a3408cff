/*
 * Defines one applied action within a body edit: it holds the action and reports how many
 * instructions it added and removed, along with its own log lines. MakePublicAppliedAction reports
 * zero for both counts, so it never changes a method's Net, and it only logs the field.
 */
using System.Text;
using AlreTro.Modification.Actions;
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace AlreTro.Modification.Stats
{
    internal abstract class BaseAppliedAction
    {
        public readonly IModificationAction Action;

        public abstract int TotalAdds { get; }
        public abstract int TotalRemoves { get; }
        
        public abstract void AppendForLogging(StringBuilder builder, int baseIdent);
        
        protected BaseAppliedAction(IModificationAction action)
        {
            Action = action;
        }
    }

    internal class MakePublicAppliedAction : BaseAppliedAction
    {
        private readonly FieldDefinition _field;

        public MakePublicAppliedAction(IModificationAction action, FieldDefinition field) : base(action)
        {
            _field = field;
        }

        public override int TotalAdds => 0;
        public override int TotalRemoves => 0;

        public override void AppendForLogging(StringBuilder builder, int baseIdent)
        {
            builder.AppendLine($"Field Made Public {_field}".Indent(baseIdent));
        }
    }
}
