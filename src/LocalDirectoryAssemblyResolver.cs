/*
 * Resolves assemblies by name, looking for matching files in the search directories held by the
 * Mono.Linker AssemblyResolver base class. Every Resolve overload leads into
 * Resolve(AssemblyNameReference, ReaderParameters). That method tries SearchDirectory first, then
 * the ResolveFailure handlers, and throws AssemblyResolutionException if both come up empty. The
 * ReaderParameters property supplies default read settings when a caller passes none.
 */
using System;
using System.Collections.Generic;
using IO = System.IO;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro
{
	public abstract class LocalDirectoryAssemblyResolver : AssemblyResolver
	{
		internal ReaderParameters ReaderParameters { get; set; }

		public virtual AssemblyDefinition Resolve(string fullName)
		{
			// This overload builds fresh ReaderParameters rather than using the ReaderParameters
			// property.
			return Resolve(fullName, new ReaderParameters());
		}

		public virtual AssemblyDefinition Resolve(string fullName, ReaderParameters parameters)
		{
			if (fullName == null)
				throw new ArgumentNullException("fullName");

			return Resolve(AssemblyNameReference.Parse(fullName), parameters);
		}

        public event AssemblyResolveEventHandler ResolveFailure;

        private AssemblyDefinition GetAssembly(string file, ReaderParameters parameters)
        {
            // Setting this resolver on the parameters lets the loaded module resolve its own
            // references through the same directories.
            if (parameters.AssemblyResolver == null)
                parameters.AssemblyResolver = this;

            return ModuleDefinition.ReadModule(file, parameters).Assembly;
        }

        public override AssemblyDefinition Resolve(AssemblyNameReference name)
        {
            return this.Resolve(name, ReaderParameters ?? new ReaderParameters());
        }
        public override AssemblyDefinition Resolve (AssemblyNameReference name, ReaderParameters parameters)
        {
            if (name == null)
                throw new ArgumentNullException ("name");
            if (parameters == null)
                parameters = ReaderParameters ?? new ReaderParameters();

            AssemblyDefinition assembly = SearchDirectory(name, base.GetSearchDirectories(), parameters);
            if (assembly != null)
                return assembly;

            if (ResolveFailure != null) {
                // Only the value returned by the last subscribed handler is seen, since invoking a
                // multicast delegate yields that handler's result.
                assembly = ResolveFailure(this, name);

                if (assembly != null)
                    return assembly;
            }

            throw new AssemblyResolutionException (name);
        }

        protected virtual AssemblyDefinition SearchDirectory(AssemblyNameReference name, IEnumerable<string> directories, ReaderParameters parameters)
        {
            // Extensions are tried in order within each directory, so a Windows Runtime name
            // prefers .winmd and other names prefer .exe over .dll. For example, name Foo in
            // directory lib checks lib/Foo.exe and then lib/Foo.dll before moving to the next
            // directory.
            var extensions = name.IsWindowsRuntime ? new[] { ".winmd", ".dll" } : new[] { ".exe", ".dll" };
            foreach (var directory in directories) {
                foreach (var extension in extensions) {
                    string file = IO.Path.Combine(directory, name.Name + extension);
                    if (!IO.File.Exists(file))
                        continue;
                    try {
                        return GetAssembly(file, parameters);
                    } catch (BadImageFormatException) {
                        continue;
                    }
                }
            }

            return null;
        }
    }
}
