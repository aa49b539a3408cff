/*
 * Empties the snapshot's output folder and copies the top-level files and directories of the
 * linker output directory into it. It records the snapshot root, the parent of that folder, in
 * SnapshotLocation.log under the diagnostics directory, then logs where the snapshots went.
 */
using NiceIO;

namespace AlreTro.Steps.Diagnostic
{
    public class CaptureOutputSnapshot : BaseUnityStep
    {
        public const string DirectoryName = "output";
        public const string SnapshotInfoFileName = "SnapshotLocation.log";

        protected override void Process()
        {
            var outputDir = Context.OutputDirectory.ToNPath();
            var snapshotDir = Context.SnapshotOutputDirectory.Combine(DirectoryName).DeleteContents();

            Context.DiagnosticsOutputDirectory.Combine(SnapshotInfoFileName).WriteAllText(snapshotDir.Parent.ToString());

            outputDir.Files(recurse: false).Copy(snapshotDir);
            outputDir.Directories(recurse: false).Copy(snapshotDir);

            Context.LogMessage();
            Context.LogMessage($"Snapshots captured to : {Context.SnapshotOutputDirectory}");
            Context.LogMessage();
        }
    }
}
