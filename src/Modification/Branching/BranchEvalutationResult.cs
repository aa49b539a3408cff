using Mono.Cecil.Cil;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification.Branching
{
	public class BranchEvalutationResult
	{
		public BranchEvalutationResult(MethodBody body, BranchInstruction branchInstruction, LegacyStackEvaluationResult stackEvaluation, BranchPath determinedPath)
		{
			Body = body;
			BranchInstruction = branchInstruction;
			StackEvaluation = stackEvaluation;
			DeterminedPath = determinedPath;
		}

		public MethodBody Body { get; }

		public BranchInstruction BranchInstruction { get; }

		public LegacyStackEvaluationResult StackEvaluation { get; }

		public BranchPath DeterminedPath { get; }

		public bool IsPathKnown
		{
			get { return DeterminedPath != null; }
		}
	}
}
