// Stand-in for the Mono linker's API (Mono.Linker.Steps): written from AlreTro's call sites.
using System;

namespace Mono.Linker.Steps
{
	public class RegenerateGuidStep : BaseStep
	{
		protected override void Process()
		{
			foreach (var assembly in Context.GetAssemblies())
			{
				if (OutputStep.IsWritten(Annotations.GetAction(assembly)))
				{
					foreach (var module in assembly.Modules)
						module.Mvid = Guid.NewGuid();
				}
			}
		}
	}
}
