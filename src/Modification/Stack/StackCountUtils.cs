/*
 * Computes how many stack slots an IL instruction pops, pushes or changes in net. It starts from
 * the opcode's declared stack behaviour and corrects calls using the called method's this,
 * parameter count and return type. The net counts are what stack items and call results sum over
 * their instructions.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using Unity.IL2CPP;

namespace AlreTro.Modification.Stack
{
	static class StackCountUtils
	{
		public static int PopCountFor(Instruction ins)
		{
			var count = ins.OpCode.StackBehaviourPop.StackCount();

			if (ins.CallsAMethod())
			{
				var method = ins.Operand as MethodReference;
				if (method != null)
				{
					// newobj creates its object rather than popping one, so the this slot is
					// removed.
					if (method.HasThis && ins.IsNewObj())  { count--; }
					// A static method has no this on the stack.
					if (!method.HasThis) { count--; }
					if (method.HasParameters) { count += method.Parameters.Count; }
				}
			}

			return count;
		}

		public static int PushCountFor(Instruction ins)
		{
			var count = ins.OpCode.StackBehaviourPush.StackCount();

			if (ins.CallsAMethod())
			{
				var method = ins.Operand as MethodReference;
				// A call to a void method pushes nothing.
				if (method != null && ins.IsCallAny() && method.ReturnType.IsVoid())
					count--;
			}

			return count;
		}

		public static int NetStackCountFor(StackEvaluationResultForCall evalResult)
		{
			// Adds the call instruction's own effect to the net effect of the this item and of
			// each parameter item.
			var result = NetStackCountFor(evalResult.CallInstructionItself);
			if (evalResult.HasParameters)
				result += evalResult.Parameters.Sum(p => p.NetStackCount);
			if (evalResult.HasThis)
				result += evalResult.This.NetStackCount;

			return result;
		}

		public static int NetStackCountFor(Instruction ins)
		{
			if (ins == null)
				throw new ArgumentNullException("ins");

			var push = ins.OpCode.StackBehaviourPush.StackCount();
			var pop = ins.OpCode.StackBehaviourPop.StackCount();

			var result = push - pop;

			if (ins.CallsAMethod())
			{
				var method = ins.Operand as MethodReference;
				if (method != null)
				{
					// This adjustment is added on top of the opcode's declared push minus pop.
					result += NetStackCountForCall(ins, method);
				}
			}

			return result;
		}

		/// <summary>
		/// Example: an instance method with two parameters returning int gives -1 -2 +1 = -2. A
		/// newobj of a one-parameter constructor gives 0 -1 +1 = 0.
		/// </summary>
		public static int NetStackCountForCall(Instruction ins, MethodReference method)
		{
			int result = 0;
			if (method.HasThis && ins.OpCode.Code != Code.Newobj)
				result -= 1;

			if (method.HasParameters)
				result -= method.Parameters.Count;

			if (!method.ReturnType.IsVoid() || ins.OpCode.Code == Code.Newobj)
				result += 1;

			return result;
		}
	}
}
