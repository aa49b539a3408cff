using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification.Branching
{
	public class BranchEvaluator
	{
		private static readonly Instruction Zero = Instruction.Create(OpCodes.Ldc_I4_0);

		private readonly IBodyInspector _inspector;

		public BranchEvaluator(IBodyInspector inspector)
		{
			_inspector = inspector;
		}

		public IEnumerable<BranchEvalutationResult> EvaluateForwardConditionalBranches()
		{
			return _inspector.Body.Instructions
				.Where(ins => ins.IsConditionalBranch() && ins.Operand is Instruction target && target != ins.Next && ins.OccursBefore(target))
				.Select(ins => Evaluate(new BranchInstruction(ins)))
				.ToArray();
		}

		private BranchEvalutationResult Evaluate(BranchInstruction branch)
		{
			var stackEvaluation = _inspector.StackEvaluator.LegacyEvaluate(branch);
			return new BranchEvalutationResult(_inspector.Body, branch, stackEvaluation, DeterminePath(branch, stackEvaluation));
		}

		private static BranchPath DeterminePath(BranchInstruction branch, LegacyStackEvaluationResult stackEvaluation)
		{
			if (stackEvaluation.Unknown || stackEvaluation.HasMultipleValues)
				return null;

			var value1 = stackEvaluation.Value1[0].ForCompare;
			var value2 = stackEvaluation.Value2?[0].ForCompare ?? Zero;
			if (!value1.IsLdcIntAny() || !value2.IsLdcIntAny())
				return null;

			var taken = IsTaken(branch.Instruction.OpCode.Code, value1, value2);
			if (taken == null)
				return null;

			return taken.Value ? branch.TakenPath : branch.FallThroughPath;
		}

		// brtrue/brfalse compare their single value against Zero
		private static bool? IsTaken(Code code, Instruction value1, Instruction value2)
		{
			switch (code)
			{
				case Code.Brfalse:
				case Code.Brfalse_S:
				case Code.Beq:
				case Code.Beq_S:
					return LdcComparison.EvaluateEquals(value1, value2);
				case Code.Brtrue:
				case Code.Brtrue_S:
				case Code.Bne_Un:
				case Code.Bne_Un_S:
					return !LdcComparison.EvaluateEquals(value1, value2);
				case Code.Bgt:
				case Code.Bgt_S:
					return LdcComparison.EvaluateGreaterThan(value1, value2);
				case Code.Ble:
				case Code.Ble_S:
					return !LdcComparison.EvaluateGreaterThan(value1, value2);
				case Code.Blt:
				case Code.Blt_S:
					return LdcComparison.EvaluateLessThan(value1, value2);
				case Code.Bge:
				case Code.Bge_S:
					return !LdcComparison.EvaluateLessThan(value1, value2);
				case Code.Bgt_Un:
				case Code.Bgt_Un_S:
					return LdcComparison.EvaluateGreaterThanUnsigned(value1, value2);
				case Code.Ble_Un:
				case Code.Ble_Un_S:
					return !LdcComparison.EvaluateGreaterThanUnsigned(value1, value2);
				case Code.Blt_Un:
				case Code.Blt_Un_S:
					return LdcComparison.EvaluateLessThanUnsigned(value1, value2);
				case Code.Bge_Un:
				case Code.Bge_Un_S:
					return !LdcComparison.EvaluateLessThanUnsigned(value1, value2);
			}

			return null;
		}
	}
}
