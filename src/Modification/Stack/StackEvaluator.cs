/*
 * Entry point for stack evaluation. Call and instruction queries go to a BetterStackEvaluator
 * built from the inspector. Legacy queries go to the static LegacyBranchStackEvaluator, which uses
 * no inspector.
 */
using Mono.Cecil.Cil;
using AlreTro.Modification.Branching;

namespace AlreTro.Modification.Stack
{
	public class StackEvaluator
	{
		readonly BetterStackEvaluator _betterStackEvaluator;

		public StackEvaluator(IBodyInspector inspector)
		{
			_betterStackEvaluator = new BetterStackEvaluator(inspector);
		}

		public StackEvaluationResultForCall EvaluateForCall(KnowableCallInstruction knowableCall)
		{
			return _betterStackEvaluator.EvaluateForCall(knowableCall);
		}

		public StackEvaluationResultForCall EvaluateForCall(CallInstruction callInstruction)
		{
			return _betterStackEvaluator.EvaluateForCall(callInstruction);
		}

		public StackEvaluationResult Evaluate(Instruction atPoint)
		{
			return _betterStackEvaluator.Evaluate(atPoint);
		}

		/// <summary>
		/// Evaluates the branch's underlying instruction, as the overload below does for a plain
		/// instruction.
		/// </summary>
		public LegacyStackEvaluationResult LegacyEvaluate(BranchInstruction branch)
		{
			return LegacyBranchStackEvaluator.Evaluate(branch.Instruction);
		}

		public LegacyStackEvaluationResult LegacyEvaluate(Instruction atPoint)
		{
			return LegacyBranchStackEvaluator.Evaluate(atPoint);
		}
	}
}
