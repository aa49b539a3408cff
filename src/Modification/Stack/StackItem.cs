/*
 * Base for the nodes of the stack item tree. Each node holds its method body and reports whether
 * it has loads, meta instructions and an instruction of its own. AllInstructions lists loads, then
 * meta instructions, then the item, and checks each Has flag before reading. Subclasses whose
 * accessors throw for absent parts are therefore never read there.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
	public abstract class StackItem
	{
		readonly MethodBody _body;

		protected StackItem(MethodBody body)
		{
			_body = body;
		}

		public MethodBody Body { get { return _body; } }

		public abstract ReadOnlyCollection<StackItem> Loads { get; }
		public abstract Instruction Item { get; }
		public abstract ReadOnlyCollection<Instruction> LoadInstructions { get; }
		public abstract ReadOnlyCollection<Instruction> MetaInstructions { get; }
		public abstract bool HasInstruction { get; }
		public abstract bool HasLoads { get; }
		public abstract bool HasMetaInstructions { get; }
		public abstract int NetStackCount { get; }

		/// <summary>
		/// Example: with loads [ldarg.0], meta [constrained.] and item callvirt, this yields
		/// ldarg.0, constrained., callvirt.
		/// </summary>
		public IEnumerable<Instruction> AllInstructions
		{
			get
			{
				if (HasLoads)
				{
					foreach (var load in LoadInstructions)
					{
						yield return load;
					}
				}

				if (HasMetaInstructions)
				{
					foreach (var meta in MetaInstructions)
					{
						yield return meta;
					}
				}

				if (HasInstruction)
					yield return Item;
			}
		}
	}
}
