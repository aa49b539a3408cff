using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.ExceptionHandlers
{
	public class BetterExceptionHandler
	{
		public BetterExceptionHandler(ExceptionHandler handler)
		{
			Handler = handler;
			Range = new InstructionRange(handler.FilterStart ?? handler.HandlerStart, ExceptionHandlerUtils.LastBefore(handler.HandlerStart, handler.HandlerEnd));
		}

		public ExceptionHandler Handler { get; }

		// the handler's own code: its filter, if any, through the instruction before HandlerEnd
		public InstructionRange Range { get; }

		public bool IsFinally()
		{
			return Handler.IsFinally();
		}
	}
}
