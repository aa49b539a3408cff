using System.Linq;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    public class WindowsRuntimeAggressiveModeSupportStep : BaseUnityStep
    {
        protected override void Process()
        {
            // Added among the resolution steps, before the references (the .winmd files among them) are loaded: run again after them.
            if (Context.Pipeline.GetSteps().OfType<LoadReferencesStep>().Any())
            {
                Context.Pipeline.AddStepAfter(typeof(LoadReferencesStep), this);
                return;
            }

            foreach (var assembly in Context.GetAssemblies())
            {
                if (!assembly.MainModule.FileName.EndsWith(".winmd"))
                    continue;

                foreach (var type in assembly.MainModule.Types)
                {
                    var projectedType = Context.WindowsRuntimeProjections.ProjectToClr(type);
                    if (projectedType == type)
                        continue;

                    Annotations.Mark(projectedType);
                    Annotations.SetPreserve(projectedType, TypePreserve.All);
                }
            }
        }
    }
}
