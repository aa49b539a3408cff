using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using AlreTro.Modification.ExceptionHandlers;
using AlreTro.Modification.Stack;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Extensions
{
	public static class InstructionExtensions
	{
		public static bool IsBranch(this Instruction ins)
		{
			return ins.IsUnconditionalBranch() || ins.IsConditionalBranch();
		}

		public static bool IsConditionalBranch(this Instruction ins)
		{
			return ins.OpCode.FlowControl == FlowControl.Cond_Branch;
		}

		public static bool IsUnconditionalBranch(this Instruction ins)
		{
			return ins.OpCode.FlowControl == FlowControl.Branch;
		}

		public static bool IsForwardUnconditionalBranch(this Instruction ins)
		{
			return ins.IsUnconditionalBranch() && ins.OccursBefore((Instruction)ins.Operand);
		}

		public static bool IsSwitch(this Instruction ins)
		{
			return ins.OpCode.Code == Code.Switch;
		}

		public static bool IsLeave(this Instruction ins)
		{
			return ins.OpCode.Code == Code.Leave || ins.OpCode.Code == Code.Leave_S;
		}

		public static bool IsReturn(this Instruction ins)
		{
			return ins.OpCode.Code == Code.Ret;
		}

		public static bool IsEndFinally(this Instruction ins)
		{
			return ins.OpCode.Code == Code.Endfinally;
		}

		public static bool IsNoOp(this Instruction ins)
		{
			return ins.OpCode.Code == Code.Nop;
		}

		public static bool IsDup(this Instruction ins)
		{
			return ins.OpCode.Code == Code.Dup;
		}

		public static bool IsConstrained(this Instruction ins)
		{
			return ins.OpCode.Code == Code.Constrained;
		}

		public static bool IsNewObj(this Instruction ins)
		{
			return ins.OpCode.Code == Code.Newobj;
		}

		public static bool CallsAMethod(this Instruction ins)
		{
			return ins.IsCallAny() || ins.IsNewObj();
		}

		public static bool IsCallAny(this Instruction ins)
		{
			return ins.IsCallOrCallVirt() || ins.OpCode.Code == Code.Calli;
		}

		public static bool IsCallOrCallVirt(this Instruction ins)
		{
			return ins.OpCode.Code == Code.Call || ins.OpCode.Code == Code.Callvirt;
		}

		public static bool IsLoad(this Instruction ins)
		{
			return ins.IsLoadLocal() || ins.IsLoadArg() || ins.IsLoadField() || ins.IsLoadAddress();
		}

		public static bool IsStore(this Instruction ins)
		{
			return ins.IsStoreLocal() || ins.IsStoreArg() || ins.OpCode.Code == Code.Stfld || ins.OpCode.Code == Code.Stsfld;
		}

		public static bool IsLoadArg(this Instruction ins)
		{
			var code = ins.OpCode.Code;
			return (code >= Code.Ldarg_0 && code <= Code.Ldarg_3) || code == Code.Ldarg_S || code == Code.Ldarg;
		}

		public static bool IsLdarg0(this Instruction ins)
		{
			return ins.IsLoadArg() && ins.GetLoadOrStoreIndex() == 0;
		}

		public static bool IsStoreArg(this Instruction ins)
		{
			return ins.OpCode.Code == Code.Starg_S || ins.OpCode.Code == Code.Starg;
		}

		public static bool IsLoadLocal(this Instruction ins)
		{
			var code = ins.OpCode.Code;
			return code.IsLoadLocalIndexed() || code == Code.Ldloc_S || code == Code.Ldloc;
		}

		public static bool IsStoreLocal(this Instruction ins)
		{
			var code = ins.OpCode.Code;
			return code.IsStoreLocalIndexed() || code == Code.Stloc_S || code == Code.Stloc;
		}

		public static bool IsLoadOrStoreLocal(this Instruction ins)
		{
			return ins.IsLoadLocal() || ins.IsStoreLocal() || ins.OpCode.Code == Code.Ldloca_S || ins.OpCode.Code == Code.Ldloca;
		}

		public static bool IsLoadAddress(this Instruction ins)
		{
			switch (ins.OpCode.Code)
			{
				case Code.Ldloca_S:
				case Code.Ldloca:
				case Code.Ldarga_S:
				case Code.Ldarga:
				case Code.Ldflda:
				case Code.Ldsflda:
					return true;
			}
			return false;
		}

		public static bool IsLoadField(this Instruction ins)
		{
			return ins.OpCode.Code == Code.Ldfld || ins.OpCode.Code == Code.Ldsfld;
		}

		public static bool IsLdStr(this Instruction ins)
		{
			return ins.OpCode.Code == Code.Ldstr;
		}

		public static bool IsLdcAny(this Instruction ins)
		{
			return ins.IsLdcIntAny() || ins.IsLdcFloat32() || ins.IsLdcFloat64();
		}

		public static bool IsLdcIntAny(this Instruction ins)
		{
			return ins.IsLdcInt32() || ins.IsLdcInt64();
		}

		public static bool IsLdcInt32(this Instruction ins)
		{
			return ins.OpCode.Code >= Code.Ldc_I4_M1 && ins.OpCode.Code <= Code.Ldc_I4;
		}

		public static bool IsLdcInt64(this Instruction ins)
		{
			return ins.OpCode.Code == Code.Ldc_I8;
		}

		public static bool IsLdcFloat32(this Instruction ins)
		{
			return ins.OpCode.Code == Code.Ldc_R4;
		}

		public static bool IsLdcFloat64(this Instruction ins)
		{
			return ins.OpCode.Code == Code.Ldc_R8;
		}

		// by the opcode alone: a call without arguments is not a plain load
		public static bool Pops0Pushes1(this Instruction ins)
		{
			return ins.OpCode.StackBehaviourPop == StackBehaviour.Pop0 && ins.OpCode.StackBehaviourPush.StackCount() == 1;
		}

		public static int StackPopCount(this Instruction ins)
		{
			return StackCountUtils.PopCountFor(ins);
		}

		public static int StackPushCount(this Instruction ins)
		{
			return StackCountUtils.PushCountFor(ins);
		}

		// the IL index: of the local, or of the argument (counting `this`)
		public static int GetLoadOrStoreIndex(this Instruction ins)
		{
			var code = ins.OpCode.Code;
			if (code >= Code.Ldarg_0 && code <= Code.Ldarg_3)
			{
				return code - Code.Ldarg_0;
			}
			if (code.IsLoadLocalIndexed())
			{
				return code - Code.Ldloc_0;
			}
			if (code.IsStoreLocalIndexed())
			{
				return code - Code.Stloc_0;
			}
			var variable = ins.Operand as VariableDefinition;
			if (variable != null)
			{
				return variable.Index;
			}
			return ((ParameterDefinition)ins.Operand).Sequence;
		}

		public static bool AreMatchingStoreAndLoad(this Instruction store, Instruction load)
		{
			if ((store.IsStoreLocal() && load.IsLoadLocal()) || (store.IsStoreArg() && load.IsLoadArg()))
			{
				return store.GetLoadOrStoreIndex() == load.GetLoadOrStoreIndex();
			}
			return false;
		}

		public static bool TryGetOperandAsInt(this Instruction ins, out int value)
		{
			var code = ins.OpCode.Code;
			value = 0;
			if (code >= Code.Ldc_I4_M1 && code <= Code.Ldc_I4_8)
			{
				// ldc.i4.m1 .. ldc.i4.8 follow each other in Code
				value = code - Code.Ldc_I4_0;
			}
			else if (code == Code.Ldc_I4_S)
			{
				value = (sbyte)ins.Operand;
			}
			else if (code == Code.Ldc_I4)
			{
				value = (int)ins.Operand;
			}
			else
			{
				return false;
			}
			return true;
		}

		public static bool TryGetOperandAsLong(this Instruction ins, out long value)
		{
			if (ins.IsLdcInt64())
			{
				value = (long)ins.Operand;
				return true;
			}
			value = 0;
			return false;
		}

		public static bool TryGetOperandAsUInt(this Instruction ins, out uint value)
		{
			var found = ins.TryGetOperandAsInt(out var signed);
			value = (uint)signed;
			return found;
		}

		public static bool TryGetOperandAsULong(this Instruction ins, out ulong value)
		{
			var found = ins.TryGetOperandAsLong(out var signed);
			value = (ulong)signed;
			return found;
		}

		public static bool Targeted(this Instruction ins)
		{
			return ins.TargetedBy().Any();
		}

		public static IEnumerable<Instruction> TargetedBy(this Instruction ins)
		{
			return FirstOfBody(ins).CollectForwardUntil(null).Where(other => BranchTargets(other).Contains(ins));
		}

		public static bool OccursBefore(this Instruction ins, Instruction other)
		{
			return ins.Next != null && ins.Next.CollectForwardUntil(other).Contains(other);
		}

		public static bool OccursAfter(this Instruction ins, Instruction other)
		{
			return other.OccursBefore(ins);
		}

		// start to end, both included (to the end of the body when end does not follow start)
		public static IEnumerable<Instruction> CollectForwardUntil(this Instruction start, Instruction end)
		{
			for (var ins = start; ins != null; ins = ins.Next)
			{
				yield return ins;
				if (ins == end)
				{
					yield break;
				}
			}
		}

		public static InstructionRange CreateRange(this Instruction start, Instruction end)
		{
			return new InstructionRange(start, end);
		}

		// an instruction does not know its body: look for what only try blocks and their handlers hold
		public static bool RangeContainsTry(this Instruction start, Instruction end)
		{
			return start.CollectForwardUntil(end).Any(ins => ins.IsLeave() || ins.IsEndFinally() || ins.OpCode.Code == Code.Endfilter || ins.OpCode.Code == Code.Rethrow);
		}

		public static bool IsOutsideOf(this Instruction ins, TryBlock block)
		{
			return !block.Contains(ins);
		}

		public static HashSet<Instruction> Follow(this Instruction start, IBodyInspector inspector, Func<Instruction, Instruction, bool> customFollower)
		{
			var reached = new HashSet<Instruction>();
			var pending = new Stack<Instruction>();
			pending.Push(start);
			while (pending.Count > 0)
			{
				var ins = pending.Pop();
				if (!reached.Add(ins))
				{
					continue;
				}
				foreach (var next in Successors(ins, inspector.Body))
				{
					if (customFollower == null || customFollower(ins, next))
					{
						pending.Push(next);
					}
				}
			}
			return reached;
		}

		public static StatsInstruction ToStats(this Instruction ins)
		{
			return ins == null ? null : new StatsInstruction(ins);
		}

		// the runs of neighbouring instructions, in body order
		public static IEnumerable<InstructionRange> ToRanges(this Instruction[] instructions)
		{
			if (instructions.Length == 0)
			{
				yield break;
			}
			var members = new HashSet<Instruction>(instructions);
			var run = new List<Instruction>();
			foreach (var ins in FirstOfBody(instructions[0]).CollectForwardUntil(null))
			{
				if (members.Contains(ins))
				{
					run.Add(ins);
					continue;
				}
				if (run.Count > 0)
				{
					yield return new InstructionRange(run.ToArray());
					run.Clear();
				}
			}
			if (run.Count > 0)
			{
				yield return new InstructionRange(run.ToArray());
			}
		}

		public static IEnumerable<Instruction> Compares(this Collection<Instruction> instructions)
		{
			// ceq, cgt, cgt.un, clt, clt.un follow each other in Code
			return instructions.Where(ins => ins.OpCode.Code >= Code.Ceq && ins.OpCode.Code <= Code.Clt_Un);
		}

		public static bool IsStoreLocalIndexed(this Code code)
		{
			return code >= Code.Stloc_0 && code <= Code.Stloc_3;
		}

		public static bool IsLoadLocalIndexed(this Code code)
		{
			return code >= Code.Ldloc_0 && code <= Code.Ldloc_3;
		}

		public static int StackCount(this StackBehaviour behaviour)
		{
			switch (behaviour)
			{
				case StackBehaviour.Pop0:
				case StackBehaviour.PopAll:
				case StackBehaviour.Push0:
					return 0;
				case StackBehaviour.Pop1_pop1:
				case StackBehaviour.Popi_pop1:
				case StackBehaviour.Popi_popi:
				case StackBehaviour.Popi_popi8:
				case StackBehaviour.Popi_popr4:
				case StackBehaviour.Popi_popr8:
				case StackBehaviour.Popref_pop1:
				case StackBehaviour.Popref_popi:
				case StackBehaviour.Push1_push1:
					return 2;
				case StackBehaviour.Popi_popi_popi:
				case StackBehaviour.Popref_popi_popi:
				case StackBehaviour.Popref_popi_popi8:
				case StackBehaviour.Popref_popi_popr4:
				case StackBehaviour.Popref_popi_popr8:
				case StackBehaviour.Popref_popi_popref:
					return 3;
				default:
					// one item, and for Varpop/Varpush the one a call's own adjustment starts from
					return 1;
			}
		}

		public static OpCode ToOpCode(this bool value)
		{
			return value ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0;
		}

		private static Instruction FirstOfBody(Instruction ins)
		{
			while (ins.Previous != null)
			{
				ins = ins.Previous;
			}
			return ins;
		}

		private static IEnumerable<Instruction> BranchTargets(Instruction ins)
		{
			var target = ins.Operand as Instruction;
			if (target != null)
			{
				return new[] { target };
			}
			return ins.Operand as Instruction[] ?? Enumerable.Empty<Instruction>();
		}

		// through branches and switches, into the next instruction unless control leaves here, and from a try's start into its handlers
		private static IEnumerable<Instruction> Successors(Instruction ins, MethodBody body)
		{
			var successors = BranchTargets(ins).ToList();
			var flow = ins.OpCode.FlowControl;
			if (ins.Next != null && flow != FlowControl.Branch && flow != FlowControl.Return && flow != FlowControl.Throw)
			{
				successors.Add(ins.Next);
			}
			foreach (var handler in body.ExceptionHandlers.Where(h => h.TryStart == ins))
			{
				if (handler.FilterStart != null)
				{
					successors.Add(handler.FilterStart);
				}
				successors.Add(handler.HandlerStart);
			}
			return successors;
		}
	}
}
