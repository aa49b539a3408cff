/*
 * Holds an exception handler's kind and its boundaries as StatsInstruction values, and formats
 * them as a single log line.
 */
using System.Text;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stats
{
    /// <summary>
    /// Simplified version of an <see cref="ExceptionHandler"/> (essentially just the important logging and debugging details). 
    /// </summary>
    public class StatsExceptionHandler
    {
        public readonly StatsInstruction TryStart;
        public readonly StatsInstruction TryEnd;
        public readonly StatsInstruction HandlerStart;
        public readonly StatsInstruction HandlerEnd;
        public readonly StatsInstruction FilterStart;
        public readonly ExceptionHandlerType HandlerType;

        public StatsExceptionHandler(StatsInstruction tryStart, StatsInstruction tryEnd, StatsInstruction handlerStart,
            StatsInstruction handlerEnd, StatsInstruction filterStart, ExceptionHandlerType handlerType)
        {
            TryStart = tryStart;
            TryEnd = tryEnd;
            HandlerStart = handlerStart;
            HandlerEnd = handlerEnd;
            FilterStart = filterStart;
            HandlerType = handlerType;
        }

        /// <summary>
        /// Converts each boundary with ToStats. In Cecil, HandlerEnd is null when the handler runs
        /// to the end of the body, and FilterStart is null for handlers that aren't filters.
        /// </summary>
        public StatsExceptionHandler(ExceptionHandler existingHandler) : this(existingHandler.TryStart.ToStats(),
            existingHandler.TryEnd.ToStats(), existingHandler.HandlerStart.ToStats(), existingHandler.HandlerEnd.ToStats(),
            existingHandler.FilterStart.ToStats(), existingHandler.HandlerType)
        {
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(HandlerType);
            builder.Append(" - Try: ");
            builder.Append(TryStart);
            builder.Append(" - ");
            builder.Append(TryEnd);
            builder.Append(" - Handler: ");
            // Filter handlers print where the filter starts instead of the handler's first
            // instruction.
            if (HandlerType == ExceptionHandlerType.Filter)
            {
                builder.Append(FilterStart);
            }
            else
            {
                builder.Append(HandlerStart);
            }
            builder.Append(" - ");
            // A catch with its try from IL_0000 to IL_0010 and a handler from IL_0010 to the end
            // reads: Catch - Try: IL_0000: ... - IL_0010: ... - Handler: IL_0010: ... -  End of
            // Body.
            if (HandlerEnd == null)
            {
                builder.Append(" End of Body");
            }
            else
            {
                builder.Append(HandlerEnd);
            }
            

            return builder.ToString();
        }
    }
}
