// Stand-in for the Mono linker's API (Mono.Linker.Steps): written from AlreTro's call sites.
using System.IO;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
	public class OutputStep : BaseStep
	{
		internal static bool IsWritten(AssemblyAction action)
		{
			return action == AssemblyAction.Link || action == AssemblyAction.Save || action == AssemblyAction.AddBypassNGen || action == AssemblyAction.AddBypassNGenUsed;
		}

		protected override void Process()
		{
			var directory = Context.OutputDirectory;
			Directory.CreateDirectory(directory);
			foreach (var assembly in Context.GetAssemblies())
			{
				var action = Annotations.GetAction(assembly);
				if (IsWritten(action))
				{
					var resources = Annotations.GetResourcesToRemove(assembly);
					if (resources != null)
					{
						foreach (var module in assembly.Modules)
						{
							for (int i = module.Resources.Count - 1; i >= 0; i--)
							{
								if (resources.Contains(module.Resources[i].Name))
									module.Resources.RemoveAt(i);
							}
						}
					}
					WriteAssembly(assembly, directory, new WriterParameters { WriteSymbols = Context.LinkSymbols && assembly.MainModule.HasSymbols });
				}
				else if (action == AssemblyAction.Copy)
					CopyAssembly(assembly, directory);
				else if (action == AssemblyAction.Delete)
					DeleteAssembly(assembly, directory);
			}
		}

		protected virtual void WriteAssembly(AssemblyDefinition assembly, string directory, WriterParameters writerParameters)
		{
			assembly.Write(GetAssemblyFileName(assembly, directory), writerParameters);
		}

		protected virtual void CopyAssembly(AssemblyDefinition assembly, string directory)
		{
			var source = assembly.MainModule.FileName;
			var target = GetAssemblyFileName(assembly, directory);
			if (Path.GetFullPath(source) == Path.GetFullPath(target))
				return;
			File.Copy(source, target, true);
			if (!Context.LinkSymbols)
				return;
			foreach (var symbols in new[] { Path.ChangeExtension(source, ".pdb"), source + ".mdb" })
			{
				if (File.Exists(symbols))
					File.Copy(symbols, Path.Combine(directory, Path.GetFileName(symbols)), true);
			}
		}

		protected virtual void DeleteAssembly(AssemblyDefinition assembly, string directory)
		{
			var target = GetAssemblyFileName(assembly, directory);
			if (File.Exists(target))
				File.Delete(target);
		}

		protected virtual string GetAssemblyFileName(AssemblyDefinition assembly, string directory)
		{
			return Path.Combine(directory, Path.GetFileName(assembly.MainModule.FileName));
		}
	}
}
