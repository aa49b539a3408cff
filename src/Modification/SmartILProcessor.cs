/*
 * Edits a Mono.Cecil method body (replacing, collapsing and removing instructions, dropping
 * locals, rewriting the whole body) while keeping other instructions' branch targets and the
 * exception handlers' boundaries pointing at instructions still in the body. Each edit goes
 * through the body's ILProcessor, then incoming branches are redirected with
 * TargetedInstruction.Update and handler boundaries are rewritten. Edits that cannot be redirected
 * unambiguously, such as a branch into the middle of a range or a range holding a try block, throw
 * AbortedEditException. Some of these checks run before any instruction is touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification
{
	public class SmartILProcessor
	{
		/// <summary>
		/// All later edits act on the body given here, through its own ILProcessor.
		/// </summary>
		public SmartILProcessor(MethodBody body)
		{
			Processor = body.GetILProcessor();
		}

		public ILProcessor Processor { get; private set; }

		public void Replace(Instruction target, ReplacementInstruction replacement)
		{
			Replace(target, Create(replacement));
		}

		/// <summary>
		/// Replaces one instruction with another. Branches and handler boundaries that pointed at
		/// the old instruction are moved to the new one.
		/// </summary>
		public void Replace(Instruction target, Instruction replacement)
		{
			Processor.Replace(target, replacement);
			UpdateBranchTargets(target, replacement);
			UpdateExceptionHandlers(target, replacement);
		}

		/// <summary>
		/// Replaces one instruction with a chain. For target T and sequence [A, B]: A goes in after
		/// T, B after A, then T is removed. Branches and handler boundaries that pointed at T move
		/// to A. An empty sequence leaves firstNewInstruction null.
		/// </summary>
		public void Replace(Instruction target, ReplacementInstruction[] replacementSequence)
		{
			var trackingInstruction = target;
			Instruction firstNewInstruction = null;

			foreach (var replacement in replacementSequence)
			{
				var newInstruction = Create(replacement);
				if (firstNewInstruction == null)
					firstNewInstruction = newInstruction;

				Processor.InsertAfter(trackingInstruction, newInstruction);
				trackingInstruction = newInstruction;
			}

			// T is removed only after the whole chain is linked behind it, so the chain is placed
			// at T's old position.
			Processor.Remove(target);
			UpdateBranchTargets(target, firstNewInstruction);
			UpdateExceptionHandlers(target, firstNewInstruction);
		}

		public void ReduceRange(InstructionRange range, OpCode replacementOpCode, object replacementOperand = null)
		{
			ReduceRange(range, Create(replacementOpCode, replacementOperand));
		}

		public void ReduceRange(InstructionRange range, ReplacementInstruction replacement)
		{
			ReduceRange(range, Create(replacement));
		}

		/// <summary>
		/// Collapses a range of two or more instructions into one replacement. Branches that target
		/// the first or last instruction are kept and moved to the replacement. A branch to any
		/// instruction strictly inside the range aborts the edit.
		/// </summary>
		public void ReduceRange(InstructionRange range, Instruction replacement)
		{
			if (range == null)
				throw new ArgumentNullException("range");

			if (range.Empty)
				throw new ArgumentException("Cannot reduce empty ranges");

			if (range.IsSingle)
			{
				Replace(range.Start, replacement);
				return;
			}

			var originalFirst = range.Start;
			var originalLast = range.End;

			var sequence = range.Sequence;

			var targetedInstructions = new List<TargetedInstruction>();

			// This scan runs before anything is removed, so an abort leaves the body unchanged.
			foreach (var target in Processor.Body.TargetedInstructions())
			{
				if (target.Target == originalFirst || target.Target == originalLast)
				{
					targetedInstructions.Add(target);
					continue;
				}

				if (sequence.Contains(target.Target))
					throw new AbortedEditException("Attempting to remove a block of instructions when a branch exists to an instruction inbetween the start and end");
			}

			if (originalFirst.RangeContainsTry(originalLast))
				throw new AbortedEditException("Removing a range of instructions that contains a try/catch or try/finally is not support yet");


			// Removes the inner instructions from End.Previous back toward Start. For range [I1,
			// I2, I3, I4], I3 and I2 go first, then I1. With only two instructions this loop does
			// not run.
			var current = originalLast.Previous;
			while (current != originalFirst)
			{
				var tmp = current;
				current = current.Previous;
				Processor.Remove(tmp);
			}

			Processor.Remove(originalFirst);

			// The last instruction is replaced, not removed, so the replacement takes the range's
			// place in the body.
			Processor.Replace(originalLast, replacement);

			UpdateBranchTargets(targetedInstructions.ToArray(), replacement);

			// Handler boundaries can only have pointed at the first or last instruction, since
			// inner instructions were checked above.
			UpdateExceptionHandlers(originalFirst, replacement);
			UpdateExceptionHandlers(originalLast, replacement);
		}

		/// <summary>
		/// Removes one instruction. If other instructions branch to it and no newBranchTarget is
		/// given, a target is derived. A non-branch uses its Next. An unconditional branch uses its
		/// own operand. A conditional branch whose operand equals its Next also uses Next. Any
		/// other conditional branch needs an explicit target.
		/// </summary>
		public void Remove(Instruction instruction, Instruction newBranchTarget)
		{
			if (instruction == null) throw new ArgumentNullException("instruction");

			var targetingInstructions = Processor.Body.TargetedInstructionsTo(instruction).ToArray();

			if (targetingInstructions.Length > 0)
			{
				if (newBranchTarget == null)
				{
					if (!instruction.IsBranch())
					{
						if (instruction.Next == null)
							throw new AbortedEditException(string.Format("Attempting to remove {0} which is targeted by other instructions.  Unable to automatically determine the new branch target because the next instruction is null", instruction));

						newBranchTarget = instruction.Next;
					}
					else if (instruction.IsUnconditionalBranch())
						newBranchTarget = (Instruction)instruction.Operand;
					else if (instruction.Operand == instruction.Next)
						newBranchTarget = instruction.Next;
				}


				if (newBranchTarget == null)
					throw new AbortedEditException(string.Format("Attempting to remove {0} which is targeted by other instructions.  A new target for these branches must be supplied", instruction));
			}

			// Handlers are collected while the instruction is still in the body, because the range
			// checks depend on its position.
			var exceptionHandlersToRemove = CollectExceptionHandlersToRemove(instruction);

			// Read before the removal. Handler boundaries that pointed at the removed instruction
			// move to its follower, or to null if it was last.
			var newCatchHandlerStart = instruction.Next;
			Processor.Remove(instruction);

			UpdateBranchTargets(targetingInstructions, newBranchTarget);
			RemoveExceptionHandlers(exceptionHandlersToRemove);
			UpdateExceptionHandlers(instruction, newCatchHandlerStart);
		}

		/// <summary>
		/// Drops a local variable that no load or store uses anymore, then rewrites local accesses
		/// whose index changed.
		/// </summary>
		public void RemoveLocal(VariableDefinition variable)
		{
			// Both arrays are built before the removal, so each entry in variableDefinitions still
			// pairs with the instruction at the same position.
			var localLoadAndStores = Processor.Body.Instructions.Where(ins => ins.IsLoadOrStoreLocal()).ToArray();
			var variableDefinitions = localLoadAndStores.Select(ins => Processor.Body.GetVariableDefinitionForLocal(ins)).ToArray();

			if (variableDefinitions.Contains(variable))
				throw new AbortedEditException(string.Format("Attempting to remove local {0} that is still used by one or more instructions", variable));

			Processor.Body.Variables.Remove(variable);

			for (int i = 0; i < localLoadAndStores.Length; i++) // iterate rather than foreach so we know what index is being removed
			{
				var load = localLoadAndStores[i];
				// Short forms (ldloc.0 to stloc.3) encode the index in the opcode itself. The
				// definition's current Index is compared with the encoded one, and the opcode is
				// swapped when they differ, for example ldloc.2 becoming ldloc.1.
				if (load.OpCode.Code.IsStoreLocalIndexed() || load.OpCode.Code.IsLoadLocalIndexed())
				{
					int indexToUse = variableDefinitions[i].Index;
					if (indexToUse != load.GetLoadOrStoreIndex())
					{
						switch (indexToUse)
						{
						case 0:
							if (load.IsStoreLocal())
								load.OpCode = OpCodes.Stloc_0;
							else
								load.OpCode = OpCodes.Ldloc_0;
							break;
						case 1:
							if (load.IsStoreLocal())
								load.OpCode = OpCodes.Stloc_1;
							else
								load.OpCode = OpCodes.Ldloc_1;
							break;
						case 2:
							if (load.IsStoreLocal())
								load.OpCode = OpCodes.Stloc_2;
							else
								load.OpCode = OpCodes.Ldloc_2;
							break;
						case 3:
							if(load.IsStoreLocal())
								load.OpCode = OpCodes.Stloc_3;
							else
								load.OpCode = OpCodes.Ldloc_3;
							break;
						// A short-form access whose new index is above 3 cannot stay operand-free,
						// so the edit aborts.
						default:
							throw new AbortedEditException(string.Format("Don't know how to handle new local variable index of {0}", indexToUse));
						}
					}
				}
				else if (load.Operand is VariableDefinition && !load.IsLoadAddress()) // Ldloc_S 0x3 with the index of 3 now uses ldloc.3
				{
					// Operand-carrying accesses still point at their definition. One whose index
					// is now 0 to 3 is rewritten to the short form and loses its operand. Higher
					// indexes and address loads are left as they are.
					var nonStandardLocal = (VariableDefinition)load.Operand;

					switch (nonStandardLocal.Index)
					{
					case 0:
						if(load.IsStoreLocal())
							load.OpCode = OpCodes.Stloc_0;
						else
							load.OpCode = OpCodes.Ldloc_0;
						load.Operand = null;
						break;
					case 1:
						if(load.IsStoreLocal())
							load.OpCode = OpCodes.Stloc_1;
						else
							load.OpCode = OpCodes.Ldloc_1;
						load.Operand = null;
						break;
					case 2:
						if(load.IsStoreLocal())
							load.OpCode = OpCodes.Stloc_2;
						else
							load.OpCode = OpCodes.Ldloc_2;
						load.Operand = null;
						break;
					case 3:
						if(load.IsStoreLocal())
							load.OpCode = OpCodes.Stloc_3;
						else
							load.OpCode = OpCodes.Ldloc_3;		
						load.Operand = null;
						break;
					}
				}
			}
		}

		/// <summary>
		/// Removes a whole range. Only branches from outside the range into it are redirected;
		/// branches inside the range disappear with it.
		/// </summary>
		public void RemoveRange(InstructionRange range, Instruction newBranchTarget)
		{
			if (range == null)
				throw new ArgumentNullException("range");

			if (range.Empty)
				throw new ArgumentException("Cannot remove empty ranges");

			if (range.IsSingle)
			{
				Remove(range.Start, newBranchTarget);
				return;
			}

			var firstInstruction = range.Start;
			var lastInstruction = range.End;

			var instructionsBeingRemoved = range.Sequence;

			var targetingInstructions = Processor.Body.TargetedInstructions().Where(ins => instructionsBeingRemoved.Contains(ins.Target) && !instructionsBeingRemoved.Contains(ins.TargetedBy)).ToArray();

			foreach (var targeting in targetingInstructions)
			{
				// A branch to the final instruction cannot default to its follower when that final
				// instruction is itself a branch, so a target must be supplied.
				if (newBranchTarget == null && targeting.Target == lastInstruction && lastInstruction.IsBranch())
					throw new AbortedEditException("Cannot automatically determine the new target to use for branches when they target the last instruction in the range and the last instruction is a branch.  A new target must be supplied");
			}

			// Otherwise the default target is the instruction right after the range.
			if (targetingInstructions.Length > 0 && newBranchTarget == null)
			{
				if (lastInstruction.Next == null)
					throw new AbortedEditException("Unable to automatically determine the new branch target because the next instruction is null");

				newBranchTarget = lastInstruction.Next;
			}

			var exceptionHandlersToRemove = CollectExceptionHandlersToRemove(range);

			// Walks forward from Start, taking Next before each removal, up to but not including
			// End.
			var current = firstInstruction;
			while (current != lastInstruction)
			{
				var tmp = current;
				current = current.Next;
				Processor.Remove(tmp);
			}

			// Read before End is removed, so handler boundaries move to whatever follows the
			// range.
			var newCatchHandlerStart = lastInstruction.Next;
			Processor.Remove(lastInstruction);

			RemoveExceptionHandlers(exceptionHandlersToRemove);
			UpdateBranchTargets(targetingInstructions, newBranchTarget);

			UpdateExceptionHandlers(firstInstruction, newCatchHandlerStart);
			UpdateExceptionHandlers(lastInstruction, newCatchHandlerStart);
		}

		/// <summary>
		/// Clears all instructions and exception handlers and adds a new instruction for each
		/// replacement, in order. Variables are not touched.
		/// </summary>
		public void ReplaceBody(ReplacementInstruction[] replacementInstructions)
		{
			Processor.Body.Instructions.Clear();
			Processor.Body.ExceptionHandlers.Clear();
			foreach (var ins in replacementInstructions)
				Processor.Body.Instructions.Add(Create(ins));
		}

		public Instruction Create(ReplacementInstruction replacementInstruction)
		{
			return Create(replacementInstruction.OpCode, replacementInstruction.Operand);
		}

		/// <summary>
		/// Picks the ILProcessor.Create overload from the operand's runtime type. A null operand
		/// gives an operand-free instruction, for example a nop.
		/// </summary>
		public Instruction Create(OpCode opCode, object operand = null)
		{
			if (operand == null)
				return Processor.Create(opCode);

			switch (operand)
			{
			case sbyte op:
				return Processor.Create(opCode, op);
			case int op:
				return Processor.Create(opCode, op);
			case long op:
				return Processor.Create(opCode, op);
			case float op:
				return Processor.Create(opCode, op);
			case double op:
				return Processor.Create(opCode, op);
			case string op:
				return Processor.Create(opCode, op);
			case FieldReference op:
				return Processor.Create(opCode, op);
			case Instruction op:
				return Processor.Create(opCode, op);
			// Other operand types, such as method or type references, reach this exception.
			default:
				throw new NotImplementedException(string.Format("Creating an Instruction with a non-null operand and OpCode of `{0}` has not been implemented yet", opCode));
			}
		}

		private List<ExceptionHandler> CollectExceptionHandlersToRemove(Instruction instructionBeingRemoved)
		{
			return CollectExceptionHandlersToRemove(new InstructionRange(instructionBeingRemoved, instructionBeingRemoved));
		}

		/// <summary>
		/// For each instruction in the range, finds the handlers whose range contains it. It
		/// returns a handler when its whole range lies inside the removed range, or when the
		/// endfinally closing a finally handler is removed. Other touched handlers are not
		/// returned.
		/// </summary>
		private List<ExceptionHandler> CollectExceptionHandlersToRemove(InstructionRange rangeBeingRemoved)
		{
			var bodyHandlers = Processor.Body.ExceptionHandlers.ToBetterHandlers();
			var handlersToRemove = new HashSet<ExceptionHandlers.BetterExceptionHandler>();
			var handlersToRemoveCatchBlocksOn = new List<ExceptionHandler>();

			foreach (var instructionBeingRemoved in rangeBeingRemoved.Sequence)
			{
				var exceptionHandlersRemovingFrom = bodyHandlers.Where(b => b.Range.Contains(instructionBeingRemoved));
				foreach (var removed in exceptionHandlersRemovingFrom)
				{
					handlersToRemove.Add(removed);

					//if the endfinally is being removed, mark the finally block for removal as well
					//this covers the case where we might be deleting an entire finally block, but we want to remove the catch
					//condition entirely as well
					if (instructionBeingRemoved.IsEndFinally() && removed.IsFinally() && removed.Range.End == instructionBeingRemoved)
						handlersToRemoveCatchBlocksOn.Add(removed.Handler);
				}
			}

			foreach (var handlerToRemove in handlersToRemove)
			{
				//if we are removing the entire range, a try block can be removed entirely
				//if TryStart is still used by other exception handlers, Unity chokes at runtime
				if (handlerToRemove.Range.IsWithin(rangeBeingRemoved))
				{
					if (!handlersToRemoveCatchBlocksOn.Contains(handlerToRemove.Handler))
						handlersToRemoveCatchBlocksOn.Add(handlerToRemove.Handler);
				}
			}
			return handlersToRemoveCatchBlocksOn;
		}

		private void RemoveExceptionHandlers(List<ExceptionHandler> handlersToRemove)
		{
			if (handlersToRemove.Count == 0)
				return;

			foreach (var handler in handlersToRemove)
				Processor.Body.ExceptionHandlers.Remove(handler);
		}

		/// <summary>
		/// With nothing to redirect, a null target is accepted. Otherwise a null target throws
		/// before any branch changes.
		/// </summary>
		private void UpdateBranchTargets(TargetedInstruction[] instructionsToUpdate, Instruction newTarget)
		{
			if (instructionsToUpdate.Length == 0)
				return;

			if (newTarget == null) throw new ArgumentNullException("newTarget");

			foreach (var inst in instructionsToUpdate)
				inst.Update(newTarget);
		}

		private void UpdateBranchTargets(Instruction original, Instruction newTarget)
		{
			UpdateBranchTargets(Processor.Body.TargetedInstructionsTo(original).ToArray(), newTarget);
		}

		/// <summary>
		/// Rewrites every handler boundary (try, handler, filter) that still names the removed
		/// instruction. newTarget may be null, which leaves that boundary null.
		/// </summary>
		private void UpdateExceptionHandlers(Instruction instructionBeingRemoved, Instruction newTarget)
		{
			foreach (var handler in Processor.Body.ExceptionHandlers)
			{
				if (handler.TryStart == instructionBeingRemoved)
					handler.TryStart = newTarget;
				if (handler.TryEnd == instructionBeingRemoved)
					handler.TryEnd = newTarget;
				if (handler.HandlerStart == instructionBeingRemoved)
					handler.HandlerStart = newTarget;
				if (handler.HandlerEnd == instructionBeingRemoved)
					handler.HandlerEnd = newTarget;
				if (handler.FilterStart == instructionBeingRemoved)
					handler.FilterStart = newTarget;
			}
		}
	}
}
