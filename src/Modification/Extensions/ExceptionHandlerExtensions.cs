/*
 * Sorts Cecil exception handlers by kind and wraps them as stats or better-handler objects. Each
 * helper stands alone and needs no call order.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using AlreTro.Modification.ExceptionHandlers;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Extensions
{
	public static class ExceptionHandlerExtensions
	{
		public static StatsExceptionHandler ToStats(this ExceptionHandler handler)
		{
			return new StatsExceptionHandler(handler);
		}

		public static IEnumerable<StatsExceptionHandler> ToStats(this IEnumerable<ExceptionHandler> handlers)
		{
			// Select is deferred, so each enumeration builds new StatsExceptionHandler wrappers.
			return handlers.Select(ToStats);
		}

		/// <summary>
		/// Only catch handlers can match. The first instruction must be pop, dropping the caught
		/// exception, and the next must be rethrow. A pop with no following instruction returns
		/// false.
		/// </summary>
		public static bool IsRethrowOnlyCatch(this ExceptionHandler handler)
		{
			if (handler.HandlerType != ExceptionHandlerType.Catch)
			{
				return false;
			}
			if (handler.HandlerStart.OpCode.Code == Code.Pop && handler.HandlerStart.Next != null)
			{
				return handler.HandlerStart.Next.OpCode.Code == Code.Rethrow;
			}
			return false;
		}

		public static bool IsFinally(this ExceptionHandler handler)
		{
			return handler.HandlerType == ExceptionHandlerType.Finally;
		}

		public static bool IsCatch(this ExceptionHandler handler)
		{
			return handler.HandlerType == ExceptionHandlerType.Catch;
		}

		public static bool IsFilter(this ExceptionHandler handler)
		{
			return handler.HandlerType == ExceptionHandlerType.Filter;
		}

		/// <summary>
		/// The whole collection is passed to ExceptionHandlerUtils.CreateBetterHandlers, which
		/// builds the array.
		/// </summary>
		public static BetterExceptionHandler[] ToBetterHandlers(this Collection<ExceptionHandler> handlers)
		{
			return ExceptionHandlerUtils.CreateBetterHandlers(handlers);
		}
	}
}
