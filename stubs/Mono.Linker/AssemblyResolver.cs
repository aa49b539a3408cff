// Stand-in for the Mono linker's API (Mono.Linker): written from AlreTro's call sites.
using System.Collections.Generic;
using Mono.Cecil;

namespace Mono.Linker
{
	public class AssemblyResolver : BaseAssemblyResolver
	{
		public IDictionary<string, AssemblyDefinition> AssemblyCache { get; } = new Dictionary<string, AssemblyDefinition>();

		public bool IgnoreUnresolved { get; set; }

		public virtual AssemblyDefinition CacheAssembly(AssemblyDefinition assembly)
		{
			AssemblyDefinition cached;
			if (AssemblyCache.TryGetValue(assembly.Name.Name, out cached))
				return cached;
			AssemblyCache.Add(assembly.Name.Name, assembly);
			return assembly;
		}

		protected override void Dispose(bool disposing)
		{
			foreach (var assembly in AssemblyCache.Values)
				assembly.Dispose();
			AssemblyCache.Clear();
			base.Dispose(disposing);
		}
	}
}
