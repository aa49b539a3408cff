using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Extensions
{
	public static class MethodBodyExtensions
	{
		public static IEnumerable<TargetedInstruction> TargetedInstructions(this MethodBody body)
		{
			foreach (var ins in body.Instructions)
			{
				var target = ins.Operand as Instruction;
				if (target != null)
				{
					yield return TargetedInstruction.Create(ins, target, -1, null);
				}
				var targets = ins.Operand as Instruction[];
				for (int i = 0; targets != null && i < targets.Length; i++)
				{
					yield return TargetedInstruction.Create(ins, targets[i], i, targets);
				}
			}
		}

		public static IEnumerable<TargetedInstruction> TargetedInstructionsTo(this MethodBody body, Instruction target)
		{
			return body.TargetedInstructions().Where(t => t.Target == target);
		}

		public static VariableDefinition GetVariableDefinitionForLocal(this MethodBody body, Instruction ins)
		{
			return ins.Operand as VariableDefinition ?? body.Variables[ins.GetLoadOrStoreIndex()];
		}
	}
}
