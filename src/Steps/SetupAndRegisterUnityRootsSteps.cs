using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using NiceIO;
using AlreTro.Steps.Resolution;

namespace AlreTro.Steps
{
    public class SetupAndRegisterUnityRootsSteps : BaseUnityStep
    {
        private readonly NPath[] _unityRootAssemblyPaths;

        public SetupAndRegisterUnityRootsSteps(NPath[] unityRootAssemblyPaths)
        {
            _unityRootAssemblyPaths = unityRootAssemblyPaths;
        }

        protected override void Process()
        {
            switch (Context.UnityRootStrategy)
            {
                case UnityRootResolutionStrategy.UltraConservative:
                    ProcessForUltraConservative();
                    break;
                case UnityRootResolutionStrategy.LessConservative:
                    ProcessForLessConservative();
                    break;
                case UnityRootResolutionStrategy.RootMonoBehaviours:
                    ProcessForMonoBehaviours();
                    break;
                case UnityRootResolutionStrategy.TypesInScenes:
                    ProcessForTypesInScenes();
                    break;
                default:
                    throw new ArgumentException($"Unhandled strategy : {Context.UnityRootStrategy}");
            }

            ProcessClassLibraryAssemblies();
        }

        private IEnumerable<AssemblyDefinition> GetCoreAssemblies()
        {
            return GetAssemblies().Where(a => AssemblyUtils.IsCore(a));
        }

        private IEnumerable<AssemblyDefinition> GetNonCoreAssemblies()
        {
            return GetAssemblies().Where(a => !AssemblyUtils.IsCore(a));
        }

        private IEnumerable<AssemblyDefinition> GetAssemblies()
        {
            if (_unityRootAssemblyPaths != null)
            {
                foreach (var assemblyPath in _unityRootAssemblyPaths)
                {
                    var assemblyDefinition = ResolvePath(assemblyPath);
                    yield return assemblyDefinition;
                }
            }
        }

        /// <summary>
        /// Manually add C# class library roots. Action is not set so that class library methods are only kept if they are called by
        /// some method in the chain of calls starting from .cctors, etc.
        /// </summary>
        private void ProcessClassLibraryAssemblies()
        {
            // We process only core assemblies here (such as .NET class library assemblies that ship with the runtime, such as mscorlib, System and the rest).
            foreach (var assembly in GetCoreAssemblies())
            {
                Context.Pipeline.AddStepBefore(typeof(LoadReferencesStep), new ResolveFromAssemblyStep(assembly));
            }
        }

        private void ProcessForUltraConservative()
        {
            // Process MonoBehaviours specially
            AddStepToStartOfResolvePhase(new ResolveMonoBehaviourItselfStep());
            foreach (var assembly in GetNonCoreAssemblies())
            {
                Context.Pipeline.AddStepBefore(typeof(LoadReferencesStep), new ResolveFromAssemblyStep(assembly));
            }
            AddStepToStartOfResolvePhase(new ResolveFromAllUserMonoBehaviours());
        }

        private void ProcessForLessConservative()
        {
            // Process MonoBehaviours specially
            AddStepToStartOfResolvePhase(new ResolveMonoBehaviourItselfStep());

            foreach (var assembly in GetNonCoreAssemblies())
            {
                Context.Annotations.SetAction(assembly, AssemblyAction.Link);
                MarkEntryPointIfPresent(assembly);
            }

            AddStepToStartOfResolvePhase(new ResolveFromAllUserMonoBehaviours());
        }

        private void ProcessForMonoBehaviours()
        {
            // Process MonoBehaviours specially
            AddStepToStartOfResolvePhase(new ResolveMonoBehaviourItselfStep());

            foreach (var assembly in GetNonCoreAssemblies())
            {
                Context.Annotations.SetAction(assembly, AssemblyAction.Link);
                MarkEntryPointIfPresent(assembly);
                AddStepToStartOfResolvePhase(new ResolveFromMonoBehaviours(assembly));
            }
        }

        private void ProcessForTypesInScenes()
        {
            foreach (var assembly in GetNonCoreAssemblies())
            {
                Context.Annotations.SetAction(assembly, AssemblyAction.Link);
                MarkEntryPointIfPresent(assembly);
            }
        }

        private void MarkEntryPointIfPresent(AssemblyDefinition assembly)
        {
            var entryPoint = assembly.EntryPoint;
            if (entryPoint == null)
                return;

            Annotations.Mark(entryPoint.DeclaringType);
            Annotations.Mark(entryPoint);

            Annotations.SetAction(entryPoint, MethodAction.ForceParse);
        }

        private void AddStepToStartOfResolvePhase(IStep newStep)
        {
            // This is a bit hacky. By default, all custom steps are inserted to the
            // end of the requested step phase. In order to perform the custom steps here at the beginning of that phase, we
            // identify the step that is currently first in that phase, then insert the new step before that one.
            // We don't want to add to Mark, as that produces an unstable mark loop, where we get calls and state changes after MarkStep reports termination.
            // The final map file we create is also quite misleading if most of these ResolveXXX step actions are attributed to MarkStep.Also Preserve attribute processing invokes MarkStep through the context, which refreshes the map file.
            Context.Pipeline.AddStepBefore(typeof(ResolveFromPreserveAttribute), newStep);
        }

        private AssemblyDefinition ResolvePath(NPath assemblyPath)
        {
            if (!assemblyPath.IsRelative)
                return Context.Resolve($"{assemblyPath}");

            if (assemblyPath.Depth == 1)
                return Context.Resolve(new AssemblyNameReference(assemblyPath.FileNameWithoutExtension, null));

            throw new NotImplementedException($"Resolving a relative path has not been implemented : {assemblyPath}");
        }
    }
}
