using NiceIO;

namespace AlreTro.Steps.Diagnostic.Reports
{
    /// <summary>
    /// Records the command line both as given and as rebuilt from processed options. Does this only
    /// when reporting is enabled.
    /// </summary>
    public class EarlyReportGenerationStep : BaseUnityStep
    {
        public const string OriginalArgumentFileName = "Arguments-Original.log";
        public const string FinalArgumentFileName = "Arguments-Final.log";
        
        /// <summary>
        /// Held exactly as passed in, so the Original log shows the input before any processing.
        /// </summary>
        private readonly string[] _originalCommandLineArguments;

        public EarlyReportGenerationStep(string[] originalCommandLineArguments)
        {
            _originalCommandLineArguments = originalCommandLineArguments;
        }

        protected override void Process()
        {
            if (!LinkerOptions.EnableReport)
                return;
            
            Context.DiagnosticsOutputDirectory.EnsureDirectoryExists();
            DumpArgumentsFile(_originalCommandLineArguments, Context.DiagnosticsOutputDirectory.Combine(OriginalArgumentFileName));
            
            // At the time this step is being executed, most command line options have already been processed.  So the arguments the
            // user originally passed in to us are not enough to diagnose problems.  Do a reverse-analysis based on the processed
            // options so we can have a record of what the original LinkerOptions create at this point. 
            DumpArgumentsFile(Unity.Options.OptionsParser.RecreateArgumentsFromCurrentState(typeof(LinkerOptions)), Context.DiagnosticsOutputDirectory.Combine(FinalArgumentFileName));
        }

        /// <summary>
        /// Writes one argument per line; an empty array gives an empty file.
        /// </summary>
        private static void DumpArgumentsFile(string[] args, NPath outputFilePath)
        {
            outputFilePath.WriteAllLines(args);
        }
    }
}
