using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.ExceptionHandlers
{
	public class TryBlock
	{
		private readonly BetterExceptionHandler[] _handlers;

		public TryBlock(BetterExceptionHandler[] handlers)
		{
			_handlers = handlers;
			var first = handlers[0].Handler;
			TryRange = new InstructionRange(first.TryStart, first.TryEnd.Previous);
			EntireRange = new InstructionRange(first.TryStart, handlers.Last().Range.End);
		}

		public InstructionRange TryRange { get; }

		public InstructionRange EntireRange { get; }

		public IEnumerable<BetterExceptionHandler> Catches
		{
			get { return _handlers.Where(h => !h.IsFinally()); }
		}

		public BetterExceptionHandler Finally
		{
			get { return _handlers.FirstOrDefault(h => h.IsFinally()); }
		}

		public IEnumerable<BetterExceptionHandler> RethrownOnlyCatches
		{
			get { return Catches.Where(h => h.Handler.IsRethrowOnlyCatch()); }
		}

		public bool HasCatches
		{
			get { return Catches.Any(); }
		}

		public bool TryEndsWithLeave
		{
			get { return TryRange.End.IsLeave(); }
		}

		public bool HasEmptyTry
		{
			get { return TryEndsWithLeave && TryRange.Sequence.All(ins => ins == TryRange.End || ins.IsNoOp()); }
		}

		public bool HasEmptyFinally
		{
			get { return Finally != null && Finally.Range.Sequence.All(ins => ins.IsNoOp() || ins.IsEndFinally()); }
		}

		public bool Contains(Instruction ins)
		{
			return EntireRange.Contains(ins);
		}

		public IEnumerable<TryBlock> InnerBlocks(IEnumerable<TryBlock> others)
		{
			return others.Where(b => EntireRange.Contains(b.EntireRange));
		}

		public IEnumerable<TryBlock> OuterBlocks(IEnumerable<TryBlock> others)
		{
			return others.Where(b => b.EntireRange.Contains(EntireRange));
		}

		public bool InnerOrOuter(TryBlock other)
		{
			return EntireRange.Contains(other.EntireRange) || other.EntireRange.Contains(EntireRange);
		}
	}
}
