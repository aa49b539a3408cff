// Stand-in for the Mono linker's API (Mono.Linker): written from AlreTro's call sites.
namespace Mono.Linker
{
	public interface ILogger
	{
		void LogMessage(MessageImportance importance, string message, params object[] values);
	}

	public interface IAssemblyLoader
	{
	}
}
