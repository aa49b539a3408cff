/*
 * Tries to load each .dll, .exe and .winmd file that the directory returns and registers only the
 * ones that are test assemblies or carry an always-link assembly attribute.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using NiceIO;

namespace AlreTro.Steps.Resolution
{
    public class ResolveAssemblyDirectoryStep : BaseResolveStep
    {
        private readonly NPath _directory;

        public ResolveAssemblyDirectoryStep(NPath directory)
        {
            _directory = directory;
        }

        public override void Process(LinkContext context)
        {
            foreach (var fileName in _directory.Files(false))
            {
                // The comparison is exact and case-sensitive, so a file ending in ".DLL" is
                // skipped.
                if (fileName.ExtensionWithDot != ".dll" && fileName.ExtensionWithDot != ".exe" && fileName.ExtensionWithDot != ".winmd")
                    continue;

                AssemblyDefinition assembly = null;
                try
                {
                    // Any exception from resolving is swallowed, so an unreadable file is skipped
                    // the same way as a null result.
                    assembly = context.Resolve(fileName);
                }
                catch (Exception)
                {
                }

                if (assembly == null || IgnoreAssembly(assembly))
                    continue;
                context.RegisterAssembly(assembly);
            }
        }

        /// <summary>
        /// Returns false, meaning keep, for test or always-link assemblies. A plain library with
        /// neither is ignored and never registered.
        /// </summary>
        private static bool IgnoreAssembly(AssemblyDefinition assembly)
        {
            if (ResolveTestsStep.IsTestAssembly(assembly))
                return false;
            if (IsAlwaysLinkAssembly(assembly))
                return false;
            return true;
        }

        private static bool IsAlwaysLinkAssembly(AssemblyDefinition assembly)
        {
            return assembly.CustomAttributes.Any(attr => Utilities.IsAlwaysLinkAssemblyAttribute(attr.AttributeType));
        }
    }
}
