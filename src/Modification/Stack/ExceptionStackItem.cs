/*
 * Stands for the exception object that is already on the stack at the start of a handler, a value
 * that no instruction in the body produced. Every Has* flag is false, so StackItem.AllInstructions
 * yields nothing and never reaches the properties that throw. NetStackCount is 1, for the single
 * object.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
	[DebuggerDisplay("{Handler.CatchType}")]
	public class ExceptionStackItem : StackItem
	{
		readonly ExceptionHandler _handler;

		public ExceptionStackItem(MethodBody body, ExceptionHandler handler)
			: base(body)
		{
			_handler = handler;
		}

		/// <summary>
		/// Callers must check HasLoads, HasInstruction and HasMetaInstructions first. These
		/// accessors, and the three below, throw NotSupportedException.
		/// </summary>
		public override ReadOnlyCollection<StackItem> Loads
		{
			get { throw new NotSupportedException(); }
		}

		public override Instruction Item
		{
			get { throw new NotSupportedException(); }
		}

		public override ReadOnlyCollection<Instruction> LoadInstructions
		{
			get { throw new NotSupportedException(); }
		}

		public override ReadOnlyCollection<Instruction> MetaInstructions
		{
			get { throw new NotSupportedException(); }
		}

		public override bool HasInstruction { get { return false; } }
		public override bool HasLoads { get { return false; } }
		public override bool HasMetaInstructions { get { return false; } }

		public override int NetStackCount
		{
			get { return 1; }
		}

		/// <summary>
		/// The handler whose catch type appears in the debugger display.
		/// </summary>
		public ExceptionHandler Handler { get { return _handler; } }
	}
}
