/*
 * Infers the type of a call's 'this' argument by tracing the stack item that supplied it.
 * Exception items give the handler's catch type, and dup items defer to the item they copied.
 * Items with an instruction are matched by operand, then by opcode family. Null means the type is
 * unknown.
 */
using System;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
	public class StackItemTypeEvaluator
	{
		public static TypeReference EvaluateThisOfCall(CallInstruction call, StackItem stackItem)
		{
			// Throws when the item's instruction is not a call of any kind.
			if (!stackItem.Item.IsCallAny())
			{
				throw new ArgumentException($"{stackItem} is not a call instruction.  It is : {stackItem.Item} ");
			}
			if (call.MethodResolved.IsStatic)
			{
				return null;
			}
			// Loads[0] is taken as the receiver; a missing load yields null.
			return AttemptToFigureOutType(stackItem.Loads[0]);
		}

		private static TypeReference AttemptToFigureOutType(StackItem stackItem)
		{
			if (stackItem == null)
			{
				return null;
			}
			if (stackItem is ExceptionStackItem exceptionStackItem)
			{
				return exceptionStackItem.Handler.CatchType;
			}
			if (stackItem is DupStackItem dupStackItem)
			{
				return AttemptToFigureOutType(dupStackItem.OriginalDuplicated);
			}
			if (stackItem.HasInstruction)
			{
				return GetPushTypeOfInstruction(stackItem.Item, stackItem);
			}
			return null;
		}

		private static TypeReference GetPushTypeOfInstruction(Instruction instruction, StackItem stackItem)
		{
			// Instructions that push nothing cannot supply a value.
			if (instruction.StackPushCount() == 0)
			{
				return null;
			}
			// Operands are checked first. A method operand outranks a type token, and a field
			// operand is used only for field loads. Numeric ldc operands match none of these
			// checks and fall through to the opcode tests.
			if (instruction.Operand != null)
			{
				if (instruction.Operand is MethodReference method)
				{
					return GetPushTypeForMethod(instruction, method);
				}
				if (instruction.Operand is TypeReference result)
				{
					return result;
				}
				if (instruction.IsLoadField())
				{
					return ((FieldReference)instruction.Operand).FieldType;
				}
			}
			if (instruction.IsLoadLocal())
			{
				return stackItem.Body.GetVariableDefinitionForLocal(instruction).VariableType;
			}
			if (instruction.IsLoadArg())
			{
				return GetPushTypeForLoadArg(instruction, stackItem);
			}
			if (instruction.IsLdcInt32())
			{
				return stackItem.Body.Method.Module.TypeSystem.Int32;
			}
			if (instruction.IsLdcInt64())
			{
				return stackItem.Body.Method.Module.TypeSystem.Int64;
			}
			if (instruction.IsLdcFloat32())
			{
				return stackItem.Body.Method.Module.TypeSystem.Single;
			}
			if (instruction.IsLdcFloat64())
			{
				return stackItem.Body.Method.Module.TypeSystem.Double;
			}
			if (instruction.IsLdStr())
			{
				return stackItem.Body.Method.Module.TypeSystem.String;
			}
			return null;
		}

		private static TypeReference GetPushTypeForMethod(Instruction instruction, MethodReference sourceOfThisMethod)
		{
			// newobj pushes the new object, so its type is the constructor's declaring type rather
			// than its void return type.
			if (instruction.OpCode.Code == Code.Newobj)
			{
				return sourceOfThisMethod.DeclaringType;
			}
			if (instruction.IsCallOrCallVirt())
			{
				return sourceOfThisMethod.ReturnType;
			}
			return null;
		}

		private static TypeReference GetPushTypeForLoadArg(Instruction instruction, StackItem stackItem)
		{
			if (instruction.Operand is ParameterDefinition pd)
			{
				return pd.ParameterType;
			}
			// Without a ParameterDefinition operand, the index counts 'this' as slot 0 in instance
			// methods. For example, ldarg.2 in an instance method reads Parameters[1].
			int index = instruction.GetLoadOrStoreIndex();
			bool hasThis = stackItem.Body.Method.HasThis;
			if (index == 0 && hasThis)
			{
				return stackItem.Body.Method.DeclaringType;
			}
			if (hasThis)
			{
				index--;
			}
			return stackItem.Body.Method.Parameters[index].ParameterType;
		}
	}
}
