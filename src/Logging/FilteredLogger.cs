/*
 * Prints a message to the console only if its importance is among the levels given at
 * construction; other messages are dropped.
 */
using System.Collections.Generic;
using Mono.Linker;

namespace AlreTro.Logging
{
    public class FilteredLogger : BaseLogger
    {
        readonly HashSet<MessageImportance> _importantanceLevelsToInclude;

        /// <summary>
        /// Passes the single level on as a one-element array.
        /// </summary>
        public FilteredLogger(MessageImportance importantanceLevelToInclude)
            : this(new[] { importantanceLevelToInclude })
        {
        }

        public FilteredLogger(IEnumerable<MessageImportance> importantanceLevelsToInclude)
        {
            // Duplicate levels collapse; an empty sequence drops every message.
            _importantanceLevelsToInclude = new HashSet<MessageImportance>(importantanceLevelsToInclude);
        }

        public override void LogMessage(MessageImportance importance, string message, params object[] values)
        {
            if (!_importantanceLevelsToInclude.Contains(importance))
                return;

            WriteToStdout(message, values);
        }
    }
}
