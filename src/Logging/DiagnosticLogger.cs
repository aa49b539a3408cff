/*
 * Logger that appends each message to Messages.log in the context's diagnostics directory and also
 * echoes it to the console.
 */
using Mono.Linker;
using NiceIO;
using Unity.IL2CPP.Portability;

namespace AlreTro.Logging
{
    public class DiagnosticLogger : BaseLogger
    {
        readonly NPath _logFilePath;

        public DiagnosticLogger(UnityLinkContext context)
        {
            _logFilePath = context.DiagnosticsOutputDirectory.Combine("Messages.log");
        }

        public override void LogMessage(MessageImportance importance, string message, params object[] values)
        {
            // Reopened in append mode for each message; file writes ignore LinkerOptions.Silent.
            using (var w = new StreamWriter(_logFilePath.ToString(), true))
                w.WriteLine(FormatIfNeeded(message, values));

            WriteToStdout(message, values);
        }
    }
}
