/*
 * Holds the instructions added and removed and the exception handlers removed by one applied
 * modification action. It reports totals and writes each list as an indented log section.
 */
using System.Text;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Actions;

namespace AlreTro.Modification.Stats
{
	class AppliedAction : BaseAppliedAction
	{
		public readonly StatsInstruction[] Adds;

		public readonly StatsInstruction[] Removes;

		public readonly StatsExceptionHandler[] ExceptionHandlerRemoves;

		public AppliedAction(IModificationAction action, StatsInstruction[] removes, StatsInstruction[] adds, StatsExceptionHandler[] exceptionHandlerRemoves) : base(action)
		{
			Removes = removes;
			Adds = adds;
			ExceptionHandlerRemoves = exceptionHandlerRemoves;
		}

		/// <summary>
		/// A null array counts as 0 adds, so an action that created no list still reports a total.
		/// </summary>
		public override int TotalAdds
		{
			get { return Adds?.Length ?? 0; }
		}

		public override int TotalRemoves
		{
			get { return Removes?.Length ?? 0; }
		}

		/// <summary>
		/// A section is written only when its array is non-null and non-empty. A null array makes
		/// the lifted comparison false, so the section is skipped. Entries go 2 deeper than their
		/// heading; with baseIdent 2, "Removed:" sits at 2 and each entry at 4.
		/// </summary>
		public override void AppendForLogging(StringBuilder builder, int baseIdent)
		{
			if (Removes?.Length > 0)
			{
				builder.AppendLine("Removed:".Indent(baseIdent));
				foreach (var removed in Removes)
					builder.AppendLine($"{removed}".Indent(baseIdent + 2));
			}

			if (Adds?.Length > 0)
			{
				builder.AppendLine("Added:".Indent(baseIdent));
				foreach (var added in Adds)
					builder.AppendLine($"{added}".Indent(baseIdent + 2));
			}

			if (ExceptionHandlerRemoves?.Length > 0)
			{
				builder.AppendLine("Exception Handler Removes:".Indent(baseIdent));
				foreach (var ehRemove in ExceptionHandlerRemoves)
					builder.AppendLine($"{ehRemove}".Indent(baseIdent + 2));
			}
		}
	}
}
