/*
 * Represents one IL instruction as a node in a tree of stack items, together with the stack items
 * that feed it and any meta instructions attached to it. The constructor that takes loads flattens
 * every load's instructions once, in load order, so LoadInstructions and AllInstructions can be
 * read without walking the tree again. The constructor without loads leaves them null, so HasLoads
 * reports false. NetStackCount sums the per-instruction net stack effect over the loads, the meta
 * instructions and the item itself.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Portability;

namespace AlreTro.Modification.Stack
{
	[DebuggerDisplay("{Item}")]
	public class ConcreteStackItem : StackItem
	{
		readonly ReadOnlyCollection<StackItem> _loads;

		readonly Instruction _item;
		readonly ReadOnlyCollection<Instruction> _allLoadInstructions;

		readonly ReadOnlyCollection<Instruction> _metaInstructions;

		public ConcreteStackItem(MethodBody body, Instruction instruction, Instruction[] metaInstructions) : base(body)
		{
			_item = instruction;

			_metaInstructions = metaInstructions?.AsReadOnlyPortable();
		}

		public ConcreteStackItem(MethodBody body, Instruction instruction, StackItem[] loads, Instruction[] metaInstructions) : base(body)
		{
			_item = instruction;

			_loads = loads?.AsReadOnlyPortable();
			_metaInstructions = metaInstructions?.AsReadOnlyPortable();
			// The flattening is done once here. A null loads array keeps LoadInstructions null and
			// HasLoads false. An empty array gives an empty collection, so HasLoads is true.
			_allLoadInstructions = loads == null ? null : CollectInstructionsForAllLoads(_loads);
		}

		public override ReadOnlyCollection<StackItem> Loads { get { return _loads; } }
		public override Instruction Item { get { return _item; } }

		public override ReadOnlyCollection<Instruction> LoadInstructions
		{
			get { return _allLoadInstructions; }
		}

		public override ReadOnlyCollection<Instruction> MetaInstructions
		{
			get { return _metaInstructions; }
		}

		public override bool HasInstruction { get { return Item != null; } }
		/// <summary>
		/// This tests the flattened list rather than _loads, but both are null together, so the
		/// answer is the same.
		/// </summary>
		public override bool HasLoads { get { return LoadInstructions != null; } }
		public override bool HasMetaInstructions { get { return MetaInstructions != null; } }

		public override int NetStackCount
		{
			get
			{
				// Each instruction's push minus pop is summed. For example, if the loads net +2
				// and the item pops two values and pushes one, the total is +1.
				return AllInstructions.Sum(StackCountUtils.NetStackCountFor);
			}
		}

		/// <summary>
		/// SelectMany keeps load order, and each load's AllInstructions already includes its own
		/// nested loads, so the result is the full subtree in sequence.
		/// </summary>
		static ReadOnlyCollection<Instruction> CollectInstructionsForAllLoads(ReadOnlyCollection<StackItem> loads)
		{
			return
				loads.SelectMany(s => s.AllInstructions)
					.ToArray()
					.AsReadOnlyPortable();
		}
	}
}
