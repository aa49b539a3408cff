using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.ExceptionHandlers
{
	public static class ExceptionHandlerUtils
	{
		public static BetterExceptionHandler[] CreateBetterHandlers(Collection<ExceptionHandler> handlers)
		{
			return handlers.Select(h => new BetterExceptionHandler(h)).ToArray();
		}

		// the handlers sharing one try range make one block
		public static IList<TryBlock> TryBlocks(this MethodBody body)
		{
			return body.ExceptionHandlers.ToBetterHandlers()
				.GroupBy(h => new { h.Handler.TryStart, h.Handler.TryEnd })
				.Select(g => new TryBlock(g.ToArray()))
				.ToArray();
		}

		// the instruction before the exclusive end, or the last one of the body when there is no end
		internal static Instruction LastBefore(Instruction start, Instruction end)
		{
			if (end != null)
				return end.Previous;

			while (start.Next != null)
				start = start.Next;
			return start;
		}
	}
}
