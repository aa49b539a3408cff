/*
 * Resolves assemblies by simple name through a cache, falling back to directory search on a miss.
 * When unresolved names are ignored, each failure is remembered so the same name returns null
 * without another search. An assembly cached directly adds its own folder to the search path, so
 * references lying next to it can be found.
 */
using Mono.Cecil;
using NiceIO;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.IL2CPP.Common;

namespace AlreTro
{
	public class UnityAssemblyResolver : LocalDirectoryAssemblyResolver, Unity.IL2CPP.Common.IAssemblyResolver
	{
		private HashSet<AssemblyNameReference> _unresolvedAssemblies;

		public UnityAssemblyResolver()
		{
			// Prevent the LocalDirectoryAssemblyResolver from adding the base folder
			// (-lib)
			RemoveSearchDirectory(".");
			// (-lib)/bin
			RemoveSearchDirectory("bin");
		}

		public override AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
		{
			AssemblyDefinition asm;
			// The cache is keyed by simple name only, so every version or culture of a name
			// returns the first assembly stored under it.
			if (AssemblyCache.TryGetValue(name.Name, out asm))
				return asm;

			if (_unresolvedAssemblies != null && _unresolvedAssemblies.Contains(name))
				return null;

			try
			{
				asm = base.Resolve(name, parameters);
				AssemblyCache.Add(name.Name, asm);
				return asm;
			}
			catch (AssemblyResolutionException)
			{
				if (!IgnoreUnresolved)
					throw;

				// Created lazily on the first ignored failure; the null check above covers the
				// case where nothing has failed yet.
				if (_unresolvedAssemblies == null)
					_unresolvedAssemblies = new HashSet<AssemblyNameReference>(new AssemblyNameReferenceComparer());

				_unresolvedAssemblies.Add(name);
			}

			return null;
		}

		public override AssemblyDefinition CacheAssembly(AssemblyDefinition assembly)
		{
			AssemblyDefinition cachedAssembly;
			if (AssemblyCache.TryGetValue(assembly.Name.Name, out cachedAssembly))
				return cachedAssembly;

			AssemblyCache.Add(assembly.Name.Name, assembly);
			// Only a newly cached assembly adds its directory; one already cached returns the
			// earlier instance and changes nothing.
			AddSearchDirectory(System.IO.Path.GetDirectoryName(assembly.MainModule.FileName));
			return assembly;
		}
		
		public bool IsAssemblyCached(AssemblyNameReference assemblyName)
		{
			return AssemblyCache.ContainsKey(assemblyName.Name);
		}

		IEnumerable<NPath> Unity.IL2CPP.Common.IAssemblyResolver.GetSearchDirectories()
		{
			return GetSearchDirectories().Select(d => new NPath(d));
		}
	}
}
