/*
 * Keeps a companion .dll next to output Windows metadata assemblies. The .dll is copied from
 * beside the input when the assembly is written or copied, and removed when the assembly is
 * deleted. It also names output files by module kind and metadata kind.
 */
using System.IO;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    public class UnityOutputStep : OutputStep
    {
        protected override void WriteAssembly(AssemblyDefinition assembly, string directory, WriterParameters writerParameters)
        {
            base.WriteAssembly(assembly, directory, writerParameters);
            CopyDllFileIfNeeded(assembly, directory);
        }

        protected override void CopyAssembly(AssemblyDefinition assembly, string directory)
        {
            base.CopyAssembly(assembly, directory);
            CopyDllFileIfNeeded(assembly, directory);
        }

        protected override void DeleteAssembly(AssemblyDefinition assembly, string directory)
        {
            base.DeleteAssembly(assembly, directory);

            // Applies only to Windows metadata assemblies, and only when the .dll exists. Deleting
            // Foo.winmd also removes Foo.dll.
            if (File.Exists(Path.ChangeExtension(GetAssemblyFileName(assembly, directory), ".dll")) && assembly.MainModule.MetadataKind == MetadataKind.WindowsMetadata)
            {
                File.Delete(Path.ChangeExtension(GetAssemblyFileName(assembly, directory), ".dll"));
            }
        }

        private void CopyDllFileIfNeeded(AssemblyDefinition assembly, string directory)
        {
            if (assembly.MainModule.MetadataKind != MetadataKind.WindowsMetadata)
            {
                return;
            }

            // The source .dll sits beside the file the module was read from.
            var sourceFileName = Path.ChangeExtension(GetOriginalAssemblyFileInfo(assembly).FullName, ".dll");
            if (!File.Exists(sourceFileName))
            {
                return;
            }

            var targetFileName = Path.ChangeExtension(GetAssemblyFileName(assembly, directory), ".dll");
            // When input and output share a directory, the companion is already in place and
            // copying it onto itself is skipped.
            if (Path.GetFullPath(sourceFileName) == Path.GetFullPath(targetFileName))
            {
                return;
            }

            File.Copy(sourceFileName, targetFileName, true);
        }

        private static FileInfo GetOriginalAssemblyFileInfo(AssemblyDefinition assembly)
        {
            return new FileInfo(assembly.MainModule.FileName);
        }

        protected override string GetAssemblyFileName(AssemblyDefinition assembly, string directory)
        {
            // Names come from the assembly name, not the input file name. A Dll module Foo with
            // Windows metadata becomes Foo.winmd, an ECMA-335 one Foo.dll, and any non-Dll module
            // Foo.exe.
            string extension = ".exe";
            if (assembly.MainModule.Kind == ModuleKind.Dll)
            {
                extension = assembly.MainModule.MetadataKind == MetadataKind.Ecma335 ? ".dll" : ".winmd";
            }

            string pathInOutputDirectory = assembly.Name.Name + extension;

            return Path.Combine(directory, pathInOutputDirectory);
        }
    }
}
