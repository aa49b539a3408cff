/*
 * Records one modification that was given up on a method body: the action, its feature, the
 * partial apply details and the exception that stopped it. It can render all of these as indented
 * log text. Only action and abortedApply are required to be non-null.
 */
using System;
using System.Text;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Modification;
using AlreTro.Modification.Actions;

namespace AlreTro.Modification.Stats
{
	class AbortedAction
	{
		public readonly MethodBody Body;

		public readonly Actions.IModificationAction Action;

		public readonly Feature AssociatedFeature;

		public readonly BaseAppliedAction AbortedApply;

		public readonly AbortedEditException Exception;

		public AbortedAction(MethodBody body, Actions.IModificationAction action, Feature feature, BaseAppliedAction abortedApply, AbortedEditException exception)
		{
			if (action == null)
				throw new ArgumentNullException("action");

			if (abortedApply == null)
				throw new ArgumentNullException("abortedApply");

			Body = body;
			Action = action;
			AssociatedFeature = feature;
			AbortedApply = abortedApply;
			Exception = exception;
		}

		/// <summary>
		/// Builds an optional header line with the method's full name, then the feature and action
		/// indented by 2. After those comes whatever the aborted apply writes at base indent 2.
		/// </summary>
		public string FormatForLogging(bool includeMethodName = true)
		{
			var builder = new StringBuilder();

			if (includeMethodName)
				builder.AppendLine("Aborted Edit Of : " + Body.Method.FullName);

			builder.AppendLine($"Feature : {AssociatedFeature}".Indent(2));
			builder.AppendLine($"Action : {Action.Name}".Indent(2));

			AbortedApply.AppendForLogging(builder, 2);

			return builder.ToString();
		}
	}
}
