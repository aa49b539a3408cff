using System.Collections.Generic;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Branching
{
	public class BranchInstruction
	{
		public BranchInstruction(Instruction instruction)
		{
			Instruction = instruction;
			TakenPath = new BranchPath(instruction, (Instruction)instruction.Operand);
			FallThroughPath = new BranchPath(instruction, instruction.Next);
		}

		public Instruction Instruction { get; }

		public BranchPath TakenPath { get; }

		public BranchPath FallThroughPath { get; }

		public IEnumerable<BranchPath> AllPaths
		{
			get { return new[] { TakenPath, FallThroughPath }; }
		}
	}
}
