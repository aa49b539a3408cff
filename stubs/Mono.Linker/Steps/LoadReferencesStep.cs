// Stand-in for the Mono linker's API (Mono.Linker.Steps): written from AlreTro's call sites.
using System.Collections.Generic;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
	public class LoadReferencesStep : BaseStep
	{
		protected override void Process()
		{
			var pending = new Queue<AssemblyDefinition>(Context.GetAssemblies());
			var seen = new HashSet<AssemblyDefinition>(pending);
			while (pending.Count > 0)
			{
				foreach (var reference in Context.ResolveReferences(pending.Dequeue()))
				{
					if (reference != null && seen.Add(reference))
						pending.Enqueue(reference);
				}
			}
		}
	}
}
