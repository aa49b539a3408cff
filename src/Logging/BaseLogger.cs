/*
 * Base for loggers that leaves LogMessage to subclasses and gives them formatting and console
 * printing that LinkerOptions.Silent can switch off.
 */
using Mono.Linker;

namespace AlreTro.Logging
{
    public abstract class BaseLogger : ILogger
    {
        public abstract void LogMessage(MessageImportance importance, string message, params object[] values);

        protected string FormatIfNeeded(string message, params object[] values)
        {
            // With no values, braces in message stay literal.
            if (values.Length == 0)
                return message;

            return string.Format(message, values);
        }

        protected void WriteToStdout(string message, params object[] values)
        {
            if (!LinkerOptions.Silent)
                System.Console.WriteLine(FormatIfNeeded(message, values));
        }
    }
}
