/*
 * Blocks the process at startup or at exit, when the matching option is on, until a marker file in
 * the output's diagnostics directory is deleted.
 */
using System;
using System.Threading;

namespace AlreTro
{
	internal static class Pauser
	{
		internal const string PauseFileName = "DeleteToResume.txt";
		private const int FilePollInterval = 1000;

		internal static void StartupPauseIfEnabled()
		{
			if (!LinkerOptions.EnablePause)
				return;
			Pause();
		}

		internal static void ExitPauseIfEnabled()
		{
			if (!LinkerOptions.EnableExitPause)
				return;
			Pause();
		}

		internal static void Pause()
		{
			if (LinkerOptions.Out == null)
				return;

			var pauseFilePath = LinkerOptions.Out.Combine(UnityLinkContext.DiagnosticsDirectoryName, PauseFileName);
			
			// Deleting and then rewriting gives a fresh marker each time. The loop below checks
			// for it once every FilePollInterval, one second, with no timeout.
			pauseFilePath.DeleteIfExists();
			
			pauseFilePath.WriteAllText("AlreTro is paused.  Delete this file to resume execution.");
            
            Console.WriteLine($"AlreTro is paused.  To resume, delete {pauseFilePath}");
            
            while (pauseFilePath.FileExists())
            {
	            Thread.Sleep(FilePollInterval);
            }
		}
	}
}
