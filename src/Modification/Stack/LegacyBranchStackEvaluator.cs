/*
 * Finds the instructions that produced the operands of a branch, switch or compare by stepping
 * back over the preceding instructions, without simulating the stack. One-operand opcodes take the
 * instruction just before. Two-operand opcodes take the instruction two back as the first operand
 * and the one just before as the second. When unconditional jumps land on the second operand's
 * instruction, the instruction before each jump is added as another source of the first operand.
 * Each source is paired with a compare instruction, found by stepping back over a matching
 * store/load pair or an untargeted dup. A targeted point or a conditional jumper gives an Unknown
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
	using Code = Mono.Cecil.Cil.Code;

	class LegacyBranchStackEvaluator
	{
		public static LegacyStackEvaluationResult Evaluate(Instruction atPoint)
		{
			// If the instruction is a jump target, the instructions just before it are not the
			// only path into it, so no operand is attributed.
			if (atPoint.Targeted())
				return LegacyStackEvaluationResult.GetUnknown();

			var forRemove = new List<Instruction>();
			var forRemoveWithDups = new List<Instruction>();

			// ForRemove1 throws NotSupportedException for any opcode outside the branch, switch
			// and compare lists.
			forRemove.Add(ForRemove1(atPoint));

			var remove2 = ForRemove2(atPoint);
			// A null here means a one-operand opcode, so the result carries only Value1, and
			// Value2 stays null.
			if (remove2 == null)
				return new LegacyStackEvaluationResult(atPoint, CreateStackItems(forRemove));

			forRemoveWithDups.Add(remove2);

			var targeters = forRemoveWithDups[0].TargetedBy().ToArray();

			// Conditional jumpers are not handled by this scheme, and any one of them makes the
			// whole result Unknown.
			if (targeters.Any(b => b.IsConditionalBranch()))
				return LegacyStackEvaluationResult.GetUnknown();

			foreach (var target in targeters)
			{
				// Example: for X; L: Y; beq, with elsewhere W; br L, forRemove becomes [X, W] and
				// forRemoveWithDups becomes [Y].
				forRemove.Add(target.Previous);
			}

			return new LegacyStackEvaluationResult(atPoint, CreateStackItems(forRemove), CreateStackItems(forRemoveWithDups));
		}

		/// <summary>
		/// Keeps input order and pairs each instruction with its compare instruction from
		/// TryCheatBackForCompare.
		/// </summary>
		static LegacyStackItem[] CreateStackItems(IEnumerable<Instruction> forRemove)
		{
			var result = new List<LegacyStackItem>();
			foreach (var ins in forRemove)
			{
				var compare = TryCheatBackForCompare(ins);
				result.Add(new LegacyStackItem(ins, compare));
			}

			return result.ToArray();
		}

		/// <summary>
		/// Treats each preceding instruction as pushing one value. For brtrue, brfalse and switch,
		/// the single operand is the previous instruction. For two-operand branches and compares,
		/// the first operand is the instruction two back.
		/// </summary>
		static Instruction ForRemove1(Instruction operationInstruction)
		{
			switch (operationInstruction.OpCode.Code)
			{
				case Code.Brfalse_S:
				case Code.Brtrue_S:
				case Code.Brfalse:
				case Code.Brtrue:
				case Code.Switch:
					return operationInstruction.Previous;

				case Code.Beq_S:
				case Code.Bge_S:
				case Code.Bgt_S:
				case Code.Ble_S:
				case Code.Blt_S:
				case Code.Bne_Un_S:
				case Code.Bge_Un_S:
				case Code.Bgt_Un_S:
				case Code.Ble_Un_S:
				case Code.Blt_Un_S:

				case Code.Beq:
				case Code.Bge:
				case Code.Bgt:
				case Code.Ble:
				case Code.Blt:
				case Code.Bne_Un:
				case Code.Bge_Un:
				case Code.Bgt_Un:
				case Code.Ble_Un:
				case Code.Blt_Un:

				case Code.Ceq:
				case Code.Cgt:
				case Code.Cgt_Un:
				case Code.Clt:
				case Code.Clt_Un:
					return operationInstruction.Previous.Previous;
			}


			throw new NotSupportedException(string.Format("Unsupported code : {0}", operationInstruction.OpCode.Code));
		}

		/// <summary>
		/// Returns the second operand's producer, which is the previous instruction, for
		/// two-operand opcodes, and null for one-operand ones. It throws for the same unsupported
		/// codes as ForRemove1.
		/// </summary>
		static Instruction ForRemove2(Instruction operationInstruction)
		{
			switch (operationInstruction.OpCode.Code)
			{
				case Code.Brfalse_S:
				case Code.Brtrue_S:
				case Code.Brfalse:
				case Code.Brtrue:
				case Code.Switch:
					return null;

				case Code.Beq_S:
				case Code.Bge_S:
				case Code.Bgt_S:
				case Code.Ble_S:
				case Code.Blt_S:
				case Code.Bne_Un_S:
				case Code.Bge_Un_S:
				case Code.Bgt_Un_S:
				case Code.Ble_Un_S:
				case Code.Blt_Un_S:

				case Code.Beq:
				case Code.Bge:
				case Code.Bgt:
				case Code.Ble:
				case Code.Blt:
				case Code.Bne_Un:
				case Code.Bge_Un:
				case Code.Bgt_Un:
				case Code.Ble_Un:
				case Code.Blt_Un:

				case Code.Ceq:
				case Code.Cgt:
				case Code.Cgt_Un:
				case Code.Clt:
				case Code.Clt_Un:
					return operationInstruction.Previous;
			}

			throw new NotSupportedException(string.Format("Unsupported code : {0}", operationInstruction.OpCode.Code));
		}

		/// <summary>
		/// At most one step back is taken: dup is tried only when the store/load rule left the
		/// instruction unchanged.
		/// </summary>
		static Instruction TryCheatBackForCompare(Instruction instruction)
		{
			var fromLoadAndStore = TryCheatBackFromLoadAndStore(instruction);

			if (fromLoadAndStore != instruction)
				return fromLoadAndStore;

			return TryCheatBackFromDup(instruction);
		}

		static Instruction TryCheatBackFromDup(Instruction instruction)
		{
			if (instruction == null)
				return null;

			// The first instruction of a body has nothing to step back to, so it is returned as
			// is.
			if (instruction.Previous == null)
				return instruction;

			// An untargeted dup copies the value produced just before it, so that earlier
			// instruction is the one to compare.
			if (instruction.OpCode.Code == Code.Dup && !instruction.Targeted())
				return instruction.Previous;

			return instruction;
		}

		static Instruction TryCheatBackFromLoadAndStore(Instruction instruction)
		{
			if (instruction == null)
				return null;

			// Only a load directly after a store qualifies. Example: call F; stloc.0; ldloc.0
			// compares against call F.
			if (!instruction.IsLoad() || instruction.Previous == null || !instruction.Previous.IsStore())
				return instruction;

			// All three instructions must be reached only by falling through. Otherwise the loaded
			// value might not come from this store.
			if (instruction.Previous.AreMatchingStoreAndLoad(instruction) &&
			    !instruction.Targeted() && !instruction.Previous.Targeted() && !instruction.Previous.Previous.Targeted())
				return instruction.Previous.Previous;

			return instruction;
		}
	}

	/// <summary>
	/// An Unknown result has a null Instruction and null values, and only Unknown set. A known
	/// result always has an instruction and Value1, and Value2 only for two-operand opcodes.
	/// </summary>
	public class LegacyStackEvaluationResult
	{
		public readonly Instruction Instruction;
		public readonly LegacyStackItem[] Value1;
		public readonly LegacyStackItem[] Value2;
		public readonly bool Unknown;

		LegacyStackEvaluationResult()
		{
			Unknown = true;
		}

		public LegacyStackEvaluationResult(Instruction instruction, LegacyStackItem[] value1) : this(instruction, value1, null)
		{
		}

		public LegacyStackEvaluationResult(Instruction instruction, LegacyStackItem[] value1, LegacyStackItem[] value2)
		{
			if (instruction == null)
				throw new ArgumentNullException("instruction");

			if (value1 == null)
				throw new ArgumentNullException("value1");

			Instruction = instruction;
			Value1 = value1;
			Value2 = value2;
		}

		public static LegacyStackEvaluationResult GetUnknown()
		{
			return new LegacyStackEvaluationResult();
		}

		public bool HasMultipleValues
		{
			// The lifted comparison with a null Value2 is false. Example: Value1 of length 2, from
			// one added jumper, gives true.
			get { return !Unknown && (Value1.Length > 1 || Value2?.Length > 1); }
		}

		public bool Pops2OrMore
		{
			get
			{
				// Read from the opcode's declared pop behaviour only. Two-operand branches and
				// compares reach 2.
				return Instruction.OpCode.StackBehaviourPop.StackCount() >= 2;
			}
		}
	}
}
