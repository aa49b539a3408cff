/*
 * Queues edits to one method body and applies them together. Each public mutator only wraps its
 * arguments in an action object and appends it to the queue, so the body stays unchanged until
 * Apply. Overloads that take a start and an end instruction first build a range with CreateRange.
 * Apply runs the queued actions in the order they were added, records the batch with the link
 * context's modification tracker, checks the edited body, then clears the queue and notifies the
 * owning context through its callbacks. If an action aborts, that action is recorded separately
 * and the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Actions;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;
using AlreTro.Steps.Modification;

namespace AlreTro.Modification
{
	public class BodyEditor : IDisposable
	{
		private readonly MethodBody _body;
		private readonly UnityLinkContext _context;
		private readonly BaseMethodModificationStep _step;
		/// <summary>
		/// Only ChangesApplied is called on this, and only after a batch has been applied and
		/// validated.
		/// </summary>
		private readonly MethodModificationContext.IPrivateContextCallbacks _modificationContextCallbacks;

		/// <summary>
		/// Actions are kept in the order they were queued. Apply runs them in that order on the
		/// same method, so later actions operate on the body as earlier ones left it.
		/// </summary>
		private readonly List<IModificationAction> _pendingModifications = new List<IModificationAction>();

		public BodyEditor(MethodModificationContext modificationContext, BaseMethodModificationStep step, MethodModificationContext.IPrivateContextCallbacks callbacks)
		{
			// The body is captured once here. The editor keeps working on this MethodBody even if
			// the method is later given a different one.
			_body = modificationContext.Method.Body;
			_context = modificationContext.Context;
			_step = step;
			_modificationContextCallbacks = callbacks;
		}

		public void RemoveInstructionCollection(IEnumerable<Instruction> collection, Instruction newBranchTarget = null)
		{
			// The instructions are copied to an array once and split into ranges by ToRanges. Each
			// range is queued as its own removal, and all of them share the same newBranchTarget.
			RemoveRangeCollection(collection.ToArray().ToRanges(), newBranchTarget);
		}

		public void RemoveRangeCollection(IEnumerable<InstructionRange> collection, Instruction newBranchTarget = null)
		{
			foreach (var range in collection)
			{
				RemoveRange(range, newBranchTarget);
			}
		}

		public void RemoveRange(Instruction start, Instruction end, Instruction newBranchTarget = null)
		{
			RemoveRange(start.CreateRange(end), newBranchTarget);
		}

		public void RemoveRange(InstructionRange range, Instruction newBranchTarget = null)
		{
			_pendingModifications.Add(Actions.RemoveRange.Create(range, newBranchTarget));
		}

		public void Remove(Instruction ins, Instruction newBranchTarget = null)
		{
			_pendingModifications.Add(Actions.Remove.Create(ins, newBranchTarget));
		}

		/// <summary>
		/// Queues removal of a local variable rather than an instruction. It runs in queue order
		/// alongside the instruction actions.
		/// </summary>
		public void Remove(VariableDefinition variable)
		{
			_pendingModifications.Add(RemoveLocal.Create(variable));
		}

		public void ReduceRange(Instruction start, Instruction end, OpCode replacementOpCode, object replacementOperand = null)
		{
			ReduceRange(start.CreateRange(end), replacementOpCode, replacementOperand);
		}

		public void ReduceRange(InstructionRange range, OpCode replacementOpCode, object replacementOperand = null)
		{
			_pendingModifications.Add(Actions.ReduceRange.Create(range, replacementOpCode, replacementOperand));
		}


		public void ReduceRange(Instruction start, Instruction end, ReplacementInstruction replacement)
		{
			ReduceRange(start.CreateRange(end), replacement);
		}

		public void ReduceRange(InstructionRange range, ReplacementInstruction replacement)
		{
			_pendingModifications.Add(Actions.ReduceRange.Create(range, replacement));
		}

		public void ReduceRange(Instruction start, Instruction end, Instruction replacement)
		{
			ReduceRange(start.CreateRange(end), replacement);
		}

		public void ReduceRange(InstructionRange range, Instruction replacement)
		{
			_pendingModifications.Add(Actions.ReduceRange.Create(range, replacement));
		}

		public void Replace(Instruction start, Instruction end, ReplacementInstruction[] replacementSequence)
		{
			Replace(start.CreateRange(end), replacementSequence);
		}

		public void Replace(InstructionRange range, ReplacementInstruction[] replacementSequence)
		{
			_pendingModifications.Add(Actions.Replace.Create(range, replacementSequence));
		}

		public void Replace(Instruction instruction, OpCode replacement)
		{
			_pendingModifications.Add(Actions.Replace.Create(instruction, replacement));
		}

		public void Replace(Instruction instruction, OpCode[] replacementSequence)
		{
			_pendingModifications.Add(Actions.Replace.Create(instruction, replacementSequence));
		}

		public void Replace(Instruction instruction, ReplacementInstruction replacement)
		{
			_pendingModifications.Add(Actions.Replace.Create(instruction, replacement));
		}

		public void Replace(Instruction instruction, ReplacementInstruction[] replacementSequence)
		{
			_pendingModifications.Add(Actions.Replace.Create(instruction, replacementSequence));
		}

		/// <summary>
		/// The action is built from the captured _body when it is queued, so it targets that body.
		/// </summary>
		public void ReplaceBody(params ReplacementInstruction[] replacementSequence)
		{
			_pendingModifications.Add(Actions.ReplaceBody.Create(_body, replacementSequence));
		}

		public void MakePublic(FieldDefinition field)
		{
			_pendingModifications.Add(Actions.MakePublic.Create(field));
		}

		public PassResult Apply()
		{
			// With nothing queued, no tracker record is made and the callbacks are not invoked.
			if (_pendingModifications.Count == 0)
			{
				return PassResult.NoneAvailable;
			}

			// These are declared outside the try so the catch can report which queued modification
			// and captured action were in progress when the edit aborted.
			IModificationAction currentModification = null;
			BaseAppliedAction currentAction = null;
			try
			{
				var actionsApplied = new List<BaseAppliedAction>();
				bool madeAnyModifications = false;

				foreach (var modification in _pendingModifications)
				{
					currentModification = modification;
					// The action record is taken before Apply runs, so currentAction is already
					// set for this modification if Apply throws.
					currentAction = modification.CaptureAction();
					modification.Apply(_body.Method);
					actionsApplied.Add(currentAction);
					madeAnyModifications = true;
				}

				// The whole batch is recorded before validation. A BadEditException from
				// ValidateBody therefore leaves this record in place, and because Clear is never
				// reached, the queue stays full too.
				_context.ModificationTracker.Record(new AppliedBodyEdit(_body, _step.AssociatedFeature, actionsApplied.ToArray()));

				ValidateBody();

				_pendingModifications.Clear();
				_modificationContextCallbacks.ChangesApplied();

				// The queue was non-empty here, so finishing the loop means at least one action
				// ran and Modified is returned.
				return madeAnyModifications ? PassResult.Modified : PassResult.NoneAvailable;
			}
			catch (AbortedEditException ex)
			{
				// Only AbortedEditException produces an aborted record; any other exception
				// propagates with no tracker entry. In both cases the queue is left uncleared.
				_context.ModificationTracker.RecordAborted(new AbortedAction(_body, currentModification, _step.AssociatedFeature, currentAction, ex));
				throw;
			}
		}

		/// <summary>
		/// Holds no resources. Disposing neither applies nor discards queued actions.
		/// </summary>
		public void Dispose()
		{
		}

		/// <summary>
		/// Runs structural checks on the edited body. Any failed check throws BadEditException
		/// naming the method.
		/// </summary>
		private void ValidateBody()
		{
			foreach (var ins in _body.Instructions)
			{
				if (ins.IsBranch() && ins.Operand == null)
				{
					throw new BadEditException($"Null operand on branch {ins} after editing {_body.Method}");
				}

				if (ins.IsSwitch())
				{
					var targets = (Instruction[])ins.Operand;
					foreach (var target in targets)
					{
						// A target that has neither a previous nor a next instruction is treated
						// as detached from the body.
						if (target.Next == null && target.Previous == null)
						{
							throw new BadEditException($"Switch instruction `{ins}` is still targeting an instrucion that was removed `{target}` after editing {_body.Method}");
						}
					}
				}
			}

			foreach (var handler in _body.ExceptionHandlers)
			{
				if (handler.TryStart == null)
				{
					throw new BadEditException($"Null TryStart after editing {_body.Method}");
				}
				if (handler.TryEnd == null)
				{
					throw new BadEditException($"Null TryEnd after editing {_body.Method}");
				}
				if (handler.HandlerStart == null)
				{
					throw new BadEditException($"Null HandlerStart after editing {_body.Method}");
				}
				// This check means a handler may not begin at the first instruction of the body.
				if (handler.HandlerStart.Previous == null)
				{
					throw new BadEditException($"Null HandlerStart.Previous after editing {_body.Method}");
				}
				// A missing HandlerEnd is accepted for finally handlers and for the last handler
				// in the list, where Cecil reads a null end as running to the end of the body.
				if (handler.HandlerEnd == null && handler.HandlerType != ExceptionHandlerType.Finally && handler != _body.ExceptionHandlers.Last())
				{
					throw new BadEditException($"Null HandlerEnd after editing {_body.Method}");
				}
			}
		}
	}
}
