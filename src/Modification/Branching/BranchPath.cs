using Mono.Cecil.Cil;

namespace AlreTro.Modification.Branching
{
	public class BranchPath
	{
		public BranchPath(Instruction branch, Instruction next)
		{
			Branch = branch;
			Next = next;
		}

		public Instruction Branch { get; }

		public Instruction Next { get; }
	}
}
