/*
 * Prints every message to the console regardless of importance, unless LinkerOptions.Silent is
 * set.
 */
using Mono.Linker;

namespace AlreTro.Logging
{
    public class ConsoleLogger : BaseLogger
    {
        public override void LogMessage(MessageImportance importance, string message, params object[] values)
        {
            WriteToStdout(message, values);
        }
    }
}
