/*
 * Records the actions applied to one method body for one feature, and sums their instruction
 * counts for the report and the log.
 */
using System;
using System.Linq;
using System.Text;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;

namespace AlreTro.Modification.Stats
{
    internal class AppliedBodyEdit
    {
        public readonly MethodBody Body;
        public readonly Feature AssociatedFeature;
        public readonly BaseAppliedAction[] AppliedActions;

        public AppliedBodyEdit(MethodBody body, Feature feature, BaseAppliedAction[] appliedActions)
        {
            Body = body;
            AssociatedFeature = feature;
            AppliedActions = appliedActions;
        }

        public Mono.Cecil.MethodDefinition Method => Body.Method;
        
        /// <summary>
        /// Sums over all actions. With 3 adds and 5 removes, Net is -2, which
        /// ModificationTracker.CalculateNetInstructionsRemoved counts as 2 instructions removed.
        /// </summary>
        public int TotalAdds => AppliedActions.Sum(a => a.TotalAdds);
        public int TotalRemoves => AppliedActions.Sum(a => a.TotalRemoves);

        /// <summary>
        /// The difference between adds and removes.  A positive value indicates we grew the method, negative indicates reduction.
        /// </summary>
        public int Net => TotalAdds - TotalRemoves;


        /// <summary>
        /// Header lines are indented by 2. Each action's own details get 2+2, one level deeper than
        /// its Action line.
        /// </summary>
        public string FormatForLogging(bool includeMethodName = true)
        {
            var builder = new StringBuilder();
            
            if (includeMethodName)
            {
                builder.AppendLine($"Modified : {Method.FullName}");
            }
            
            builder.AppendLine($"Feature : {AssociatedFeature}".Indent(2));
            builder.AppendLine($"Net Change in # of Instruction  : {Net}".Indent(2));
            
            foreach (var a in AppliedActions)
            {
                builder.AppendLine(("Action: " + a.Action.Name).Indent(2));
                a.AppendForLogging(builder, 2+2);
            }

            return builder.ToString();

        }
    }
}
