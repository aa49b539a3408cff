/*
 * Describes a run of instructions from Start to End, with the covered instructions collected into
 * an array when the range is built. A range with both ends null is Empty and returns false from
 * every containment test. Position checks use OccursBefore and OccursAfter on the live instruction
 * list, while Sequence is the snapshot taken at construction. Two ranges are equal when their
 * Start and End are the same instructions; Sequence is not compared.
 */
using Mono.Cecil.Cil;
using System;
using System.Linq;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification
{
	public class InstructionRange
	{
		private readonly Instruction _start;
		private readonly Instruction _end;
		private readonly Instruction[] _sequence;

		/// <summary>
		/// The only way to create an Empty range; its Sequence is then null.
		/// </summary>
		public InstructionRange()
		{
			_start = null;
			_end = null;
			_sequence = null;
		}

		public InstructionRange(Instruction instruction) : this(instruction, instruction)
		{
		}

		public InstructionRange(Instruction start, Instruction end)
		{
			if (start == null) throw new ArgumentNullException("start");
			if (end == null) throw new ArgumentNullException("end");

			_start = start;
			_end = end;
			// Filled once here, so instructions later inserted into or removed from the body are
			// not reflected in it.
			_sequence = start.CollectForwardUntil(end).ToArray();
		}

		/// <summary>
		/// Start and End come from the first and last elements. The array is used as given, with no
		/// check that it is contiguous.
		/// </summary>
		public InstructionRange(Instruction[] sequence)
		{
			if (sequence == null) throw new ArgumentNullException("sequence");

			_start = sequence[0];
			_end = sequence[sequence.Length - 1];
			_sequence = sequence;
		}

		public Instruction Start { get { return _start; } }
		public Instruction End { get { return _end; } }
		public bool IsSingle { get { return Start != null && Start == End; } }

		/// <summary>
		/// True when this range lies inside the other, with both ends inclusive.
		/// </summary>
		public bool IsWithin(Instruction otherStart, Instruction otherEnd)
		{
			if (Empty) return false;
			return (Start == otherStart || Start.OccursAfter(otherStart)) && (End == otherEnd || End.OccursBefore(otherEnd));
		}

		public bool IsWithin(InstructionRange other)
		{
			if (other.Empty) return false;
			return IsWithin(other.Start, other.End);
		}

		public bool Contains(Instruction otherStart, Instruction otherEnd)
		{
			if (Empty) return false;
			return (Start == otherStart || Start.OccursBefore(otherStart)) && (End == otherEnd || End.OccursAfter(otherEnd));
		}

		public bool Contains(InstructionRange other)
		{
			if (other.Empty) return false;
			return Contains(other.Start, other.End);
		}

		/// <summary>
		/// Searches the stored Sequence, unlike the position-based overloads.
		/// </summary>
		public bool Contains(Instruction ins)
		{
			if (Empty) return false;
			return Sequence.Any(i => i == ins);
		}

		public Instruction[] Sequence
		{
			get
			{
				return Empty ? null : _sequence;
			}
		}

		public bool Empty { get { return _start == null && _end == null; } }

		public override string ToString()
		{
			if (Empty) return "Empty";
			return Start + " ... " + End;
		}

		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			var other = obj as InstructionRange;
			if (other == null) return false;
			return Start == other.Start && End == other.End;
		}

		/// <summary>
		/// Every Empty range hashes the string Empty. This matches Equals, which treats any two
		/// Empty ranges as equal.
		/// </summary>
		public override int GetHashCode()
		{
			if (Empty) return ToString().GetHashCode();
			return (17 * 23 + Start.GetHashCode()) * 23 + End.GetHashCode();
		}

		public static bool operator ==(InstructionRange left, InstructionRange right)
		{
			if ((object)left == null || (object)right == null) return (object)left == (object)right;
			return left.Start == right.Start && left.End == right.End;
		}

		public static bool operator !=(InstructionRange left, InstructionRange right)
		{
			return !(left == right);
		}
	}
}
