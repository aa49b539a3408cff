// Stand-in for the Mono linker's API (Mono.Linker.Steps): written from AlreTro's call sites.
using Mono.Cecil;

namespace Mono.Linker.Steps
{
	// Drops accessor links to methods the sweep removed, and properties and events left without accessors.
	public class CleanStep : BaseStep
	{
		protected override void Process()
		{
			foreach (var assembly in Context.GetAssemblies())
			{
				if (!SweepStep.IsSwept(Annotations.GetAction(assembly)))
					continue;
				foreach (var type in assembly.MainModule.GetTypes())
				{
					for (int i = type.Properties.Count - 1; i >= 0; i--)
					{
						var property = type.Properties[i];
						property.GetMethod = Kept(property.GetMethod);
						property.SetMethod = Kept(property.SetMethod);
						if (property.GetMethod == null && property.SetMethod == null)
							type.Properties.RemoveAt(i);
					}
					for (int i = type.Events.Count - 1; i >= 0; i--)
					{
						var @event = type.Events[i];
						@event.AddMethod = Kept(@event.AddMethod);
						@event.RemoveMethod = Kept(@event.RemoveMethod);
						@event.InvokeMethod = Kept(@event.InvokeMethod);
						if (@event.AddMethod == null && @event.RemoveMethod == null)
							type.Events.RemoveAt(i);
					}
				}
			}
		}

		private static MethodDefinition Kept(MethodDefinition method)
		{
			return method?.DeclaringType == null ? null : method;
		}
	}
}
