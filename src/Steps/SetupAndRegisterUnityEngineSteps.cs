/*
 * Looks up the UnityEngine assembly and inserts follow-up resolution steps after this step in the
 * pipeline; a resolution exception or a null result skips all of them. Unless engine module
 * support is disabled, one native-resolution step is added. Which one depends on whether module
 * stripping is enabled and the main module has exported types. When IncludeUnityEngine is set, a
 * ResolveUnityEngine step is added as well.
 */
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.IL2CPP.Common;
using AlreTro.Steps.Resolution;

namespace AlreTro.Steps
{
    public class SetupAndRegisterUnityEngineSteps : BaseUnityStep
    {
        protected override void Process()
        {
            AssemblyDefinition unityEngineAssembly;
            try
            {
                unityEngineAssembly = Context.Resolve(new AssemblyNameReference("UnityEngine", null));
            }
            catch (AssemblyResolutionException)
            {
                return;
            }

            if (unityEngineAssembly == null)
                return;

            if (!Context.DisableEngineModuleSupport)
            {
                // Both conditions are needed for the stripping-enabled step; otherwise the
                // stripping-disabled step is used, even when stripping is requested.
                if (Context.EnableEngineModuleStripping && unityEngineAssembly.MainModule.HasExportedTypes)
                {
                    // We want to resolve natives and store in the linker state
                    Context.Pipeline.AddStepAfter(
                        typeof(SetupAndRegisterUnityEngineSteps),
                        new ResolveForEngineModuleStrippingEnabledStep(unityEngineAssembly));
                }
                else
                {
                    // We want to resolve natives and store in the linker state
                    Context.Pipeline.AddStepAfter(
                        typeof(SetupAndRegisterUnityEngineSteps),
                        new ResolveForEngineModuleStrippingDisabledStep(unityEngineAssembly));
                }
            }

            if (Context.IncludeUnityEngine)
            {
                Context.Pipeline.AddStepAfter(
                    typeof(SetupAndRegisterUnityEngineSteps),
                    new ResolveUnityEngine(unityEngineAssembly));
            }
        }
    }
}
