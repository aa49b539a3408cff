/*
 * Copies the linker's inputs into the snapshot's input folder, which is emptied first. For each
 * assembly it copies the main module file, resolving relative paths against the search
 * directories. It then writes out, as text, each embedded .xml resource that the annotations list
 * for removal. Link XML files from the linker options and from the descriptor directory are copied
 * last.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using NiceIO;

namespace AlreTro.Steps.Diagnostic
{
    public class CaptureInputSnapshot : BaseUnityStep
    {
        public const string DirectoryName = "input";

        protected override void Process()
        {
            var outputDir = Context.SnapshotOutputDirectory.Combine(DirectoryName).DeleteContents();

            foreach (var assembly in Context.GetAssemblies())
            {
                var sourcePath = assembly.MainModule.FileName.ToNPath();

                // capture assemblies
                if (!sourcePath.IsRelative) // full path, output
                    sourcePath.Copy(outputDir.Combine(sourcePath.FileName));
                else if (LinkerOptions.SearchDirectory != null) // relative path, look up search directories
                {
                    bool copyDone = false;
                    // Search directories are tried in order, and the first one containing the
                    // relative path is used. If none has it, the step fails with
                    // FileNotFoundException naming the module.
                    foreach (var searchDir in LinkerOptions.SearchDirectory)
                    {
                        var fileToCopy = searchDir.Combine(sourcePath);
                        if (fileToCopy.Exists())
                        {
                            fileToCopy.Copy(outputDir.Combine(sourcePath.FileName));
                            copyDone = true;
                            break;
                        }
                    }

                    if (!copyDone)
                        throw new FileNotFoundException("Unable to locate assembly : " + assembly.MainModule.FileName);
                }

                // capture embedded xml files

                var embeddedXmlFiles = Annotations.GetResourcesToRemove(assembly);

                if (embeddedXmlFiles != null)
                {
                    foreach (var embeddedXmlFile in embeddedXmlFiles)
                    {
                        if (embeddedXmlFile.ToNPath().ExtensionWithDot != ".xml")
                            continue;

                        var resource = assembly.MainModule.Resources.First(r => r.Name == embeddedXmlFile);
                        // For an assembly named Foo and a resource Bar.xml the dump is
                        // Foo-EmbeddedResource-Bar.xml, so resources with the same name in
                        // different assemblies stay apart.
                        var dumpTxtPath = outputDir.Combine($"{assembly.Name.Name}-EmbeddedResource-{embeddedXmlFile}");
                        DumpResource((EmbeddedResource)resource, dumpTxtPath);
                    }
                }
            }

            if (LinkerOptions.IncludeLinkXml != null)
            {
                foreach (var includeXml in LinkerOptions.IncludeLinkXml)
                {
                    includeXml.Copy(outputDir.Combine(includeXml.FileName));
                }
            }

            foreach (var linkFilePath in Context.GetLinkXmlFilesFromDescriptorDirectory())
            {
                // Keeping the path relative to the descriptor root preserves subfolders, so link
                // files with the same name from different descriptor folders get different target
                // paths.
                linkFilePath.Copy(outputDir.Combine(linkFilePath.RelativeTo(DescriptorDirectoryUtils.RootDirectory)));
            }
        }

        static void DumpResource(EmbeddedResource resource, NPath outputPath)
        {
            using (var reader = new StreamReader(resource.GetResourceStream()))
            {
                outputPath.WriteAllText(reader.ReadToEnd());
            }
        }
    }
}
