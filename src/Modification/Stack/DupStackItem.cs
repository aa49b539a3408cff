/*
 * A stack item for a dup instruction that remembers which stack item it copies. OriginalDuplicated
 * follows a chain of dups back to the first item that is not itself a dup.
 */
using System.Diagnostics;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
	[DebuggerDisplay("{Item} ({_duplicated})")]
	public class DupStackItem : ConcreteStackItem
	{
		readonly StackItem _duplicated;

		/// <summary>
		/// This goes through the base constructor without loads, so HasLoads is false for a dup
		/// item.
		/// </summary>
		public DupStackItem(MethodBody body, Instruction instruction, Instruction[] metaInstructions, StackItem duplicated) : base(body, instruction, metaInstructions)
		{
			_duplicated = duplicated;
		}

		public StackItem Duplicated { get { return _duplicated; } }

		public StackItem OriginalDuplicated
		{
			get
			{
				var candidate = _duplicated;

				// The loop stops at the first candidate that is not a DupStackItem. A null
				// _duplicated is returned as null.
				while (true)
				{
					var asDup = candidate as DupStackItem;
					if (asDup == null)
						break;

					candidate = asDup.Duplicated;
				}

				return candidate;
			}
		}
	}
}
