/*
 * Pairs the instruction that produced an operand (ForRemove) with the instruction whose value it
 * carries (ForCompare). The two are the same unless a store/load pair or a dup was stepped over.
 */
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
	public class LegacyStackItem
	{
		public readonly Instruction ForRemove;
		public readonly Instruction ForCompare;

		public LegacyStackItem(Instruction remove, Instruction compare)
		{
			ForRemove = remove;
			ForCompare = compare;
		}
	}
}
