/*
 * Extends the linker's LinkContext with the state this tool's steps share: a Unity assembly
 * resolver wired into the reader parameters, sets of references that failed to resolve,
 * per-assembly dependency data, and option properties set by callers. Assemblies enter through
 * Load, which reads the file, caches it in the resolver and, when SeenFirstTime reports a new
 * assembly, reads symbols and sets its action. GetAssemblies and HasAssembly read from the
 * annotation store. SnapshotOutputDirectory stays null until SetupSnapshotOutput is called, so
 * that call must come first.
 */
using System.Collections.Generic;
using Mono.Cecil;
using System;
using Mono.Linker;
using System.Linq;
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Common.Profiles;
using AlreTro.Modification.Stats;

namespace AlreTro
{
    public class UnityLinkContext : LinkContext, IAssemblyLoader
    {
        /// <summary>
        /// Combined with the system temp directory by SetupSnapshotOutput when the caller passes no
        /// output path.
        /// </summary>
        internal const string DefaultSnapshotDirectoryUnderTemp = "AlreTro//Snapshots";
        public const string DiagnosticsDirectoryName = "AlreTro_Diagnostics";
        /// <summary>
        /// Kept as the concrete type so Load can cache assemblies in it and the projections can be
        /// built from it.
        /// </summary>
        private readonly UnityAssemblyResolver _unityResolver;
        private WindowsRuntimeProjections _windowsRuntimeProjections;
        /// <summary>
        /// Filled by AddUnresolvedType and AddUnresolvedMethod; the comparers passed to the
        /// constructor decide which references count as duplicates.
        /// </summary>
        private HashSet<TypeReference> _unresolvedTypes;
        private HashSet<MethodReference> _unresolvedMethods;
        private readonly AssemblyDependenciesComponent _assemblyDependencies;

        /// <summary>
        /// Overload that builds a fresh UnityAssemblyResolver and passes it to the full
        /// constructor.
        /// </summary>
        public UnityLinkContext(Pipeline pipeline, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer) : this(pipeline, new UnityAssemblyResolver(), typeComparer, methodComparer)
        {
        }

        /// <summary>
        /// One resolver is both the context's resolver and the reader's assembly resolver, while
        /// metadata goes through a Windows Runtime aware wrapper and projections are applied on
        /// read. The factory supplies the annotation store and tracer that the Annotations and
        /// Tracer casts below rely on.
        /// </summary>
        public UnityLinkContext(Pipeline pipeline, UnityAssemblyResolver resolver, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer) : base(pipeline, resolver, new ReaderParameters
        {
            AssemblyResolver = resolver,
            MetadataResolver = new WindowsRuntimeAwareMetadataResolver(resolver),
            ApplyWindowsRuntimeProjections = true
        }, new UnityUnintializedContextFactory())
        {
            _unityResolver = resolver;
            _assemblyDependencies = new AssemblyDependenciesComponent();
            _unresolvedTypes = new HashSet<TypeReference>(typeComparer);
            _unresolvedMethods = new HashSet<MethodReference>(methodComparer);
            // Gives the resolver the same reader parameters, so assemblies it reads itself get the
            // same projection settings.
            resolver.ReaderParameters = ReaderParameters;
            Features = new Features();
            ModificationTracker = new ModificationTracker(this);
        }

        public WindowsRuntimeProjections WindowsRuntimeProjections
        {
            get
            {
                // Built on first access and reused afterwards.
                if (_windowsRuntimeProjections == null)
                {
                    _windowsRuntimeProjections = new WindowsRuntimeProjections(_unityResolver);
                }
                return _windowsRuntimeProjections;
            }
        }

        /// <summary>
        /// This cast holds because UnityUnintializedContextFactory creates a UnityAnnotationStore
        /// for every context.
        /// </summary>
        public new UnityAnnotationStore Annotations => (UnityAnnotationStore)base.Annotations;
        public new UnityTracer Tracer => (UnityTracer)base.Tracer;
        public NPath[] DescriptorDirectories { get; set; }

        public Features Features { get; private set; }

        public ModificationTracker ModificationTracker { get; private set; }

        public IEnumerable<TypeReference> UnresolvedTypes => _unresolvedTypes;
        public IEnumerable<MethodReference> UnresolvedMethods => _unresolvedMethods;
        public AssemblyDependenciesComponent AssemblyDependencies => _assemblyDependencies;
        public NPath SnapshotOutputDirectory { get; private set; }
        /// <summary>
        /// Recomputed on each access, e.g. an output directory of out gives
        /// out/AlreTro_Diagnostics.
        /// </summary>
        public NPath DiagnosticsOutputDirectory => OutputDirectory.ToNPath().Combine(DiagnosticsDirectoryName);


        public DotnetRuntime DotnetRuntime { get; set; }
        public RuntimeProfile DotnetProfile { get; set; }
        public Architecture Architecture { get; set; }
        public RuntimePlatform Platform { get; set; }
        public bool EnableEngineModuleStripping { get; set; }
        public bool DisableEngineModuleSupport { get; set; }
        public bool KeepOverloadsOfRequiredByNative { get; set; }
        public bool DisableRequiredByNativeForFieldsAndProperties { get; set; }
        public bool IncludeUnityEngine { get; set; }
        public bool NoSweepMode { get; set; }
        public bool KeepLinkTimeAttributes { get; set; }
        public UnityRootResolutionStrategy UnityRootStrategy { get; set; }

        public void AddUnresolvedType(TypeReference type)
        {
            _unresolvedTypes.Add(type);
        }

        public void AddUnresolvedMethod(MethodReference method)
        {
            _unresolvedMethods.Add(method);
        }
        
        /// <summary>
        /// Keeps the .xml files whose name without extension equals a loaded assembly's simple
        /// name, e.g. Foo.xml only when an assembly named Foo is loaded. Returns an empty sequence
        /// when no directories are set.
        /// </summary>
        public IEnumerable<NPath> GetLinkXmlFilesFromDescriptorDirectory()
        {
            if (DescriptorDirectories == null || DescriptorDirectories.Length == 0)
                return Enumerable.Empty<NPath>();

            var assemblyNames = new HashSet<string>(GetAssemblies().Select(asm => asm.Name.Name));
            // The result is lazy: the name set is fixed now, but the directories are listed only
            // when the caller enumerates.
            return DescriptorDirectories.SelectMany(d => d.Files("*.xml")).Where(f => assemblyNames.Contains(f.FileNameWithoutExtension));
        }

        public override ICollection<AssemblyDefinition> ResolveReferences(AssemblyDefinition assembly)
        {
            // Takes references from AssemblyDependencies, not from the assembly's own reference
            // table, and resolves each by name into a list built right away.
            return AssemblyDependencies.GetReferencedAssembliesFor(assembly).Select(reference => Resolve(reference.Name)).ToList();
        }

        /// <summary>
        /// Environment variables in a user path are expanded first, e.g. %TEMP%\snaps. Each call
        /// picks a new subdirectory named from local time plus a random suffix.
        /// </summary>
        public void SetupSnapshotOutput(string userDefinedOutput)
        {
            NPath snapshotOutput;
            if (!string.IsNullOrEmpty(userDefinedOutput))
            {
                snapshotOutput = Environment.ExpandEnvironmentVariables(userDefinedOutput).ToNPath();
            }
            else
            {
                snapshotOutput = NPath.SystemTemp.Combine(DefaultSnapshotDirectoryUnderTemp);
            }

            snapshotOutput.EnsureDirectoryExists();

            // The random part keeps folders distinct for runs within the same second; its dot is
            // removed from the name.
            var tempString = System.IO.Path.GetRandomFileName().Replace(".", "");
            var snapshotDirName = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + "-" + tempString;

            // DeleteContents is applied to the chosen subdirectory, and the path it returns is
            // stored.
            SnapshotOutputDirectory = snapshotOutput.Combine(snapshotDirName).DeleteContents();
        }

        public bool HasAssembly(String name)
        {
            // Compares simple names with ordinal, case-sensitive equality.
            return Annotations.GetAssemblies().Any(n => n.Name.Name == name);
        }

        /// <summary>
        /// Copies the store's assemblies into a new array, so changing the array leaves the store
        /// as it is.
        /// </summary>
        public override AssemblyDefinition[] GetAssemblies()
        {
            ICollection<AssemblyDefinition> assemblies = Annotations.GetAssemblies();
            AssemblyDefinition[] result = new AssemblyDefinition[assemblies.Count];
            assemblies.CopyTo(result, 0);
            return result;
        }

        /// <summary>
        /// Reads from a file path with the shared reader parameters and caches the result in the
        /// resolver on every call. Symbols and the action are handled only the first time, so
        /// loading again does not repeat them.
        /// </summary>
        public AssemblyDefinition Load(string name)
        {
            AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(name, ReaderParameters);

            _unityResolver.CacheAssembly(assembly);
            if (SeenFirstTime(assembly))
            {
                SafeReadSymbols(assembly);
                SetAction(assembly);
            }
            return assembly;
        }

        public void LogMessage()
        {
            // Passes an empty string to the base LogMessage overload.
            LogMessage(string.Empty);
        }
    }
}
