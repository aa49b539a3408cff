/*
 * Holds every command-line setting of the linker as public static fields and turns a raw argument
 * array into them. InitAndSetup resets all fields to defaults and lets OptionsParser fill them,
 * with CustomOptionParser building profile, path, architecture and platform values. It then
 * rejects blocked options, validates combinations, and finally derives further settings from the
 * editor-options switch and the chosen profile. Other code, such as Pauser, reads these fields as
 * shared state, so their values are only complete after InitAndSetup has returned true. NameFor
 * and FormatArgument turn field names back into option text for messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Linker;
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Common.Profiles;
using Unity.Options;

namespace AlreTro
{
    /// <summary>
    /// Fields carry HelpDetails text and OptionAlias short names. HideFromHelp fields are left out
    /// of the help that InitAndSetup displays with showHidden false.
    /// </summary>
    [ProgramOptions]
    public static class LinkerOptions
    {
        /// <summary>
        /// Null unless passed. When IncludeProfileSearchDirs is set,
        /// SetupOtherArgumentsBasedOnProfile creates the list if needed and appends the profile's
        /// search directories after any user entries.
        /// </summary>
        [HelpDetails("Add a directory where the linker will look for assemblies")]
        [OptionAlias("d")]
        public static List<NPath> SearchDirectory;

        /// <summary>
        /// Null unless passed. When IncludeProfileDescriptors is set, profile setup creates the
        /// list if needed and appends the profile's descriptor directories after user entries.
        /// </summary>
        [HelpDetails("Add a directory where the linker will look for descriptor files")]
        [OptionAlias("f")]
        public static List<NPath> DescriptorDirectory;

        /// <summary>
        /// Left null by SetToDefaults; Pauser does nothing while it is null.
        /// </summary>
        [HelpDetails("Specify the output directory, default to `output'")]
        [OptionAlias("o")]
        public static NPath Out;

        /// <summary>
        /// Skip after SetToDefaults; editor options force it to Link whatever was passed.
        /// </summary>
        [HelpDetails("Action on the core assemblies, skip, copy or link, default to skip")]
        [OptionAlias("c")]
        public static AssemblyAction CoreAction;

        [HelpDetails("Action per assembly")]
        [OptionAlias("p")]
        public static string[] AdditionalAction;

        [HelpDetails("Add a new step to the pipeline.")]
        [OptionAlias("s")]
        public static string[] CustomStep;

        /// <summary>
        /// Whenever a profile is set, SetupOtherArgumentsBasedOnProfile makes this non-null, empty
        /// if nothing was passed.
        /// </summary>
        [HelpDetails("Link from an XML descriptor")]
        [OptionAlias("x")]
        public static List<NPath> IncludeLinkXml;

        [HelpDetails("Link from a list of assemblies")]
        [OptionAlias("a")]
        public static NPath[] IncludeAssembly;

        [HelpDetails("Link public and family members from a list of assemblies")]
        [OptionAlias("r")]
        public static NPath[] IncludePublicAssembly;
        
        [HelpDetails("Assemblies in the directory will be processed for roots")]
        public static NPath[] IncludeDirectory;

        [HelpDetails("Link from an mono-api-info descriptor")]
        [OptionAlias("i")]
        public static string[] IncludeXApi;

        /// <summary>
        /// Editor options replace a null or empty value with "none"; an explicit value is kept.
        /// </summary>
        [HelpDetails(@"List of i18n assemblies to copy to the output directory.  Separated with a comma: none,all,cjk,mideast,other,rare,west.  Default is all")]
        [OptionAlias("l")]
        public static string I18n;

        /// <summary>
        /// Conservative after SetToDefaults. It picks the branch taken by the editor-option setup,
        /// and with a profile that is not for new Mono only Conservative passes validation.
        /// </summary>
        [HelpDetails("How conservative or aggressive to be")]
        public static RuleSet RuleSet;

        [HideFromHelp]
        [OptionAlias("m")]
        public static string[] Parameter;

        [HelpDetails("Enables generation of debug symbols for each linked module")]
        public static bool LinkSymbols;

        /// <summary>
        /// Besides being passed directly, it is turned on in editor mode for the Conservative and
        /// Aggressive rule sets when the editor flags include AllowDebugging or Development.
        /// </summary>
        [HelpDetails("Enables preservation of members used via debugging attributes such as DebuggerDisplayAttribute")]
        public static bool KeepDebugMembers;

        [HelpDetails("Disables generation of a new unique guid for each linked module")]
        public static bool DisableRegenGuid;
        
        [HelpDetails("Disables keeping facade assemblies")]
        public static bool DisableKeepFacades;

        [HelpDetails("Disable processing of link xml files embedded in the assemblies being processed")]
        public static bool DisableEmbeddedLinkXml;

        [HelpDetails("Print the version number")]
        [OptionAlias("v")]
        public static bool Version;

        /// <summary>
        /// A non-empty value here, in B or in T makes BlockLegacyOptionsIfUsed throw, naming the
        /// option to use instead.
        /// </summary>
        [HideFromHelp]
        public static string G;

        [HideFromHelp]
        public static string B;

        [HideFromHelp]
        public static string T;

        [HelpDetails("Enables generation of a preservation report.")]
        public static bool EnableReport;

        [HelpDetails("Enables the reduced tracing feature.  This will result in less verbose tracing output")]
        public static bool ReducedTracing;

        [HelpDetails("Specify the dependencies file path, if unset the default path is used: <output directory>/linker-dependencies.xml.gz")]
        public static string DependenciesFile;

        [HideFromHelp]
        public static bool DumpDependencies;

        [HelpDetails("A copy of the inputs to and outputs of the linker will be copied into a unique directory under --snapshot-out")]
        public static bool EnableSnapshot;

        [HelpDetails("The directory where snapshots should be placed.  Defaults to %TEMP%\\AlreTro//Snapshots")]
        public static string SnapshotOut;

        [HelpDetails("AlreTro will pause at start up until the DeleteToResume.txt file in the output directory is deleted")]
        public static bool EnablePause;

        [HelpDetails("AlreTro will pause before exiting until the DeleteToResume.txt file in the output directory is deleted")]
        public static bool EnableExitPause;

        [HelpDetails("Attributes on types, methods, etc will be removed if the attribute type is not used")]
        public static bool UsedAttrsOnly;

        [HelpDetails("In linked assemblies, attributes on assemblies, types, and methods related to security will be removed")]
        public static bool StripSecurity;

        [HelpDetails("Disables stripping of embedded link xml resources after they have been processed")]
        public static bool DisableStripResources;

        [HideFromHelp]
        public static bool SkipUnresolved;

        /// <summary>
        /// Parsed from its name by Profile.GetRuntimeProfile in CustomOptionParser. Editor options
        /// and both IncludeProfile switches require it, and when it is set InitAndSetup runs
        /// SetupOtherArgumentsBasedOnProfile.
        /// </summary>
        [HelpDetails("The class library profile to link against")]
        public static RuntimeProfile Dotnetprofile;

        /// <summary>
        /// Undefined after SetToDefaults, which validation rejects under editor options. In
        /// Experimental editor mode, Il2Cpp adds the remoting and sre preserve exclusions.
        /// </summary>
        [HelpDetails("The runtime the code will be ran on.  `il2cpp` or `mono`")]
        public static DotnetRuntime Dotnetruntime;

        /// <summary>
        /// Built by name in CustomOptionParser. It is required only for the Experimental editor
        /// setup, and even then not when Platform is an AndroidRuntimePlatform.
        /// </summary>
        [HelpDetails("The target architecture")]
        public static Architecture Architecture;

        /// <summary>
        /// The value current, in any letter case, yields RuntimePlatform.Current. Experimental
        /// editor mode requires it and reads its SupportsCom.
        /// </summary>
        [HelpDetails("The platform being targeted")]
        public static RuntimePlatform Platform;

        [HelpDetails("Enables searching of the profile directories for assemblies")]
        public static bool IncludeProfileSearchDirs;

        [HelpDetails("Enables inclusion of linker descriptors for the specified dotnetprofile")]
        public static bool IncludeProfileDescriptors;

        [HelpDetails(@"Removes the default search directories of `.` and `bin`")]
        public static bool NoDefaultSearchDirs;

        [HelpDetails("Enables the same set of options that the unity editor would use")]
        public static bool UseEditorOptions;

        [HelpDetails("Disables output to stdout")]
        public static bool Silent;

        /// <summary>
        /// Experimental editor mode appends remoting, sre and com to whatever was passed, depending
        /// on runtime, profile and platform.
        /// </summary>
        [HelpDetails("Disables processing of elements in link xml files tagged with the specified `feature` attribute")]
        public static List<string> DisablePreserveFeature;

        [HideFromHelp]
        public static List<Feature> EnableFeature;

        /// <summary>
        /// Experimental editor mode appends ten features after any passed ones; a feature that was
        /// both passed and appended appears twice.
        /// </summary>
        [HideFromHelp]
        public static List<Feature> EnableFeatureForCore;

        [HideFromHelp]
        public static List<Feature> EnableFeatureForUser;

        [HideFromHelp]
        public static List<Feature> EnableFeatureForUnity;

        [HideFromHelp]
        public static bool SkipModificationExceptions;

        [HelpDetails("Allows visibility changes in order to make modifications")]
        public static bool AllowVisibilityChanges;

        /// <summary>
        /// Only AllowDebugging and Development are inspected, by
        /// SetupKeepDebugMembersIfAppropriate; either one is enough.
        /// </summary>
        [HelpDetails("Used to pass along bool settings from UnityEditor's `EditorUserBuildSettings`")]
        public static EditorSettingsFlags EditorSettingsFlag;

        [HelpDetails("Enables removal of entire unused UnityEngine modules")]
        public static bool EnableEngineModuleStripping;

        /// <summary>
        /// This switch and the three below are forced to true when UseEditorOptions is given.
        /// </summary>
        public static bool DisableEngineModuleSupport;

        public static bool KeepOverloadsOfRequiredByNative;

        public static bool DisableRequiredByNativeForFieldsAndProperties;

        public static bool IncludeUnityEngine;
        
        [HelpDetails("Assemblies to process for roots, applying unity specific root resolution logic")]
        public static NPath[] IncludeUnityRootAssembly;

        /// <summary>
        /// UltraConservative after SetToDefaults. Editor mode replaces it with LessConservative for
        /// Aggressive and Experimental and leaves it as passed for Conservative.
        /// </summary>
        [HideFromHelp]
        public static UnityRootResolutionStrategy UnityRootStrategy;

        public static bool NoSweep;
        
        public static bool KeepLinkTimeAttributes;

        /// <summary>
        /// Resets every option field, since static values would otherwise carry over from an
        /// earlier InitAndSetup call in the same process. The non-null defaults are CoreAction
        /// Skip, RuleSet Conservative, Dotnetruntime Undefined, EditorSettingsFlag None and
        /// UnityRootStrategy UltraConservative; lists, paths and strings become null and switches
        /// false.
        /// </summary>
        private static void SetToDefaults()
        {
            SearchDirectory = null;
            DescriptorDirectory = null;
            Out = null;
            CoreAction = AssemblyAction.Skip;
            AdditionalAction = null;
            CustomStep = null;
            IncludeLinkXml = null;
            IncludeAssembly = null;
            IncludePublicAssembly = null;
            IncludeDirectory = null;
            IncludeXApi = null;
            I18n = null;
            RuleSet = RuleSet.Conservative;
            Parameter = null;
            LinkSymbols = false;
            KeepDebugMembers = false;
            DisableRegenGuid = false;
            DisableKeepFacades = false;
            DisableEmbeddedLinkXml = false;
            Version = false;
            EnableReport = false;
            ReducedTracing = false;
            DependenciesFile = null;
            DumpDependencies = false;
            EnableSnapshot = false;
            SnapshotOut = null;
            EnablePause = false;
            EnableExitPause = false;
            UsedAttrsOnly = false;
            StripSecurity = false;
            SkipUnresolved = false;
            DisableStripResources = false;
            Dotnetprofile = null;
            Dotnetruntime = DotnetRuntime.Undefined;
            Architecture = null;
            Platform = null;
            IncludeProfileSearchDirs = false;
            IncludeProfileDescriptors = false;
            UseEditorOptions = false;
            Silent = false; 
            NoDefaultSearchDirs = false;
            DisablePreserveFeature = null;
            EnableFeature = null;
            EnableFeatureForCore = null;
            EnableFeatureForUser = null;
            EnableFeatureForUnity = null;
            SkipModificationExceptions = false;
            AllowVisibilityChanges = false;
            EditorSettingsFlag = EditorSettingsFlags.None;
            EnableEngineModuleStripping = false;
            DisableEngineModuleSupport = false;
            KeepOverloadsOfRequiredByNative = false;
            DisableRequiredByNativeForFieldsAndProperties = false;
            IncludeUnityEngine = false;
            IncludeUnityRootAssembly = null;
            UnityRootStrategy = UnityRootResolutionStrategy.UltraConservative;
            NoSweep = false;
            KeepLinkTimeAttributes = false;
            G = null;
            B = null;
            T = null;
        }
        
        /// <summary>
        /// Returns true only when the arguments parsed cleanly and the derived settings are in
        /// place. It returns false after printing help, for a help request or an empty array, or
        /// after printing unknown arguments. ArgumentException and NotSupportedException from the
        /// checks propagate to the caller.
        /// </summary>
        public static bool InitAndSetup(string[] args)
        {
            SetToDefaults();
            
            // An empty array shows the same help as an explicit help request rather than running
            // with defaults.
            if (OptionsParser.HelpRequested(args) || (args.Length == 0))
            {
                OptionsParser.DisplayHelp(typeof(LinkerOptions).Assembly, showHidden: false);
                return false;
            }
            
            // Prepare returns the arguments it could not match to an option; ToList materialises
            // them so they can be counted and then printed.
            var unknownArgs = OptionsParser.Prepare(args, typeof(LinkerOptions).Assembly, showHidden: false,
                CustomOptionParser).ToList();
            
            if (unknownArgs.Count > 0)
            {
                Console.WriteLine("Unknown arguments : ");
                foreach (var arg in unknownArgs)
                    Console.WriteLine("\t {0}", arg);
                return false;
            }
            
            // Blocked options are reported before validation, so their message comes first even
            // when other settings would also fail.
            BlockLegacyOptionsIfUsed();
            ValidateArguments();

            // Editor setup runs before profile setup because it forces IncludeProfileDescriptors
            // on, which SetupOtherArgumentsBasedOnProfile reads. Both run after validation, which
            // therefore sees only the values the user passed.
            if (UseEditorOptions)
                SetupOtherArgumentsForUseEditorOptions();

            if (Dotnetprofile != null)
                SetupOtherArgumentsBasedOnProfile();

            return true;
        }

        /// <summary>
        /// Converts a raw option value for the four field types that need more than plain parsing,
        /// and returns null for every other type.
        /// </summary>
        static object CustomOptionParser(Type fieldType, string value)
        {
            if (fieldType == typeof(RuntimeProfile))
            {
                return Profile.GetRuntimeProfile(value);
            }

            if (fieldType == typeof(NPath))
            {
                return value.ToNPath();
            }
            
            if (fieldType == typeof(Architecture))
            {
                return OptionsHelpers.CreateInstanceWithName<Architecture>(value, a => a.Name);
            }

            if (fieldType == typeof(RuntimePlatform))
            {
                // ToLower makes the check case-insensitive, so Current or CURRENT also select
                // RuntimePlatform.Current. Any other text goes to CreateInstanceWithName, keyed on
                // the platform's Name.
                if (value.ToLower() == "current")
                    return RuntimePlatform.Current;

                return OptionsHelpers.CreateInstanceWithName<RuntimePlatform>(value, p => p.Name);
            }

            return null;
        }
        
        /// <summary>
        /// Looks up the command-line spelling of a field through OptionsParser, so error messages
        /// name options as the user types them.
        /// </summary>
        public static string NameFor(string fieldName)
        {
            return OptionsParser.OptionNameFor(typeof(LinkerOptions), fieldName);
        }

        /// <summary>
        /// For example, FormatArgument(nameof(RuleSet), RuleSet.Aggressive) gives the RuleSet
        /// option name, an equals sign, then Aggressive.
        /// </summary>
        public static string FormatArgument(string fieldName, object value)
        {
            return $"{NameFor(fieldName)}={value}";
        }

        /// <summary>
        /// Throws an ArgumentException for the first of G, B and T, in that order, that holds a
        /// non-empty value.
        /// </summary>
        private static void BlockLegacyOptionsIfUsed()
        {
            if (!String.IsNullOrEmpty(G))
            {
                throw new ArgumentException($"The -g <bool> argument has changed.  Please use {NameFor(nameof(DisableRegenGuid))} to disable to the guid regeneration step");
            }
            
            if (!String.IsNullOrEmpty(B))
                throw new ArgumentException($"The -b <bool> argument has changed.  Please use {NameFor(nameof(LinkSymbols))} to enable symbol linking");
            
            if (!String.IsNullOrEmpty(T))
                throw new ArgumentException($"The -t <bool> argument has changed.  Please use {NameFor(nameof(DisableKeepFacades))} to disable keeping facade assemblies");
        }

        /// <summary>
        /// Checks option combinations before any derived settings are applied, and throws on the
        /// first rule that is broken.
        /// </summary>
        private static void ValidateArguments()
        {
            if(UseEditorOptions)
            {
                if (Dotnetprofile == null)
                    throw new ArgumentException($"The {NameFor(nameof(Dotnetprofile))} is required when {NameFor(nameof(UseEditorOptions))} is used");
                
                if (Dotnetruntime == DotnetRuntime.Undefined)
                    throw new ArgumentException($"The {NameFor(nameof(Dotnetruntime))} is required when {NameFor(nameof(UseEditorOptions))} is used");

                // Experimental needs a Platform, and an Architecture as well unless the Platform
                // is an AndroidRuntimePlatform. The Architecture check comes first, so when both
                // are missing the message is about Architecture.
                if (RuleSet == RuleSet.Experimental)
                {
                    if( (Architecture == null) && !(Platform is AndroidRuntimePlatform) )
                        throw new ArgumentException($"The {NameFor(nameof(Architecture))} is required when {NameFor(nameof(UseEditorOptions))} and the value of {NameFor(nameof(RuleSet))} is {RuleSet}");
                    
                    if (Platform == null)
                        throw new ArgumentException($"The {NameFor(nameof(Platform))} is required when {NameFor(nameof(UseEditorOptions))} and the value of {NameFor(nameof(RuleSet))} is {RuleSet}");
                }
            }

            // A profile that is not for new Mono accepts only rule sets for which
            // SupportedWithOldMono is true, which means Conservative alone. For example,
            // Aggressive with such a profile throws NotSupportedException.
            if((Dotnetprofile != null) && !Dotnetprofile.IsProfileForNewMono && !RuleSet.SupportedWithOldMono())
            {
                throw new NotSupportedException($"`{RuleSet}` is not a supported value for the {NameFor(nameof(RuleSet))} option with the legacy mono profile `{Dotnetprofile}`");
            }
            
            // Both IncludeProfile switches read Dotnetprofile during setup, so they are rejected
            // without one.
            if ((Dotnetprofile == null) && IncludeProfileSearchDirs)
                throw new ArgumentException($"The {NameFor(nameof(IncludeProfileSearchDirs))} can only be used when the {NameFor(nameof(Dotnetprofile))} option is used");
            
            if ((Dotnetprofile == null) && IncludeProfileDescriptors)
                throw new ArgumentException($"The {NameFor(nameof(IncludeProfileDescriptors))} can only be used when the {NameFor(nameof(Dotnetprofile))} option is used");
        }

        /// <summary>
        /// Runs only when a profile is set. It appends profile entries to the user's lists,
        /// creating each list when it is null, so user entries keep their place ahead of the
        /// profile's.
        /// </summary>
        private static void SetupOtherArgumentsBasedOnProfile()
        {
            if (IncludeProfileDescriptors)
            {
                if (DescriptorDirectory == null)
                    DescriptorDirectory = new List<NPath>();

                // DirectoriesFor chooses the descriptor directories from the profile, runtime and
                // rule set together.
                DescriptorDirectory.AddRange(DescriptorDirectoryUtils.DirectoriesFor(Dotnetprofile, Dotnetruntime, RuleSet));
            }

            if (IncludeLinkXml == null)
                IncludeLinkXml = new List<NPath>();
            
            if (IncludeProfileSearchDirs)
            {
                if (SearchDirectory == null)
                    SearchDirectory = new List<NPath>();
                
                SearchDirectory.AddRange(Dotnetprofile.SearchDirectories);
            }
        }

        /// <summary>
        /// Forces the editor's fixed set of switches whatever the user passed, then branches on
        /// RuleSet. Validation has already ensured that a profile and a runtime exist, and for
        /// Experimental a Platform too.
        /// </summary>
        private static void SetupOtherArgumentsForUseEditorOptions()
        {
            if (String.IsNullOrEmpty(I18n))
                I18n = "none";

            CoreAction = AssemblyAction.Link;
            IncludeProfileDescriptors = true;
            LinkSymbols = true;
            StripSecurity = true;
            SkipUnresolved = true;
            IncludeUnityEngine = true;
            KeepLinkTimeAttributes = true;
            KeepOverloadsOfRequiredByNative = true;
            DisableRequiredByNativeForFieldsAndProperties = true;
            DisableEngineModuleSupport = true;
            
            // Conservative returns here, keeping the root strategy and feature lists as passed.
            if (RuleSet == RuleSet.Conservative)
            {
                SetupKeepDebugMembersIfAppropriate();
                return;
            }
            
            if (RuleSet == RuleSet.Aggressive)
            {
                UnityRootStrategy = UnityRootResolutionStrategy.LessConservative;
                SetupKeepDebugMembersIfAppropriate();
            }
            else if (RuleSet == RuleSet.Experimental)
            {
                // Experimental also turns on DisableKeepFacades and UsedAttrsOnly. It does not
                // call SetupKeepDebugMembersIfAppropriate, so KeepDebugMembers stays as passed.
                DisableKeepFacades = true;
                UsedAttrsOnly = true;
                UnityRootStrategy = UnityRootResolutionStrategy.LessConservative;
                
                if (EnableFeatureForCore == null)
                    EnableFeatureForCore = new List<Feature>();
                
                EnableFeatureForCore.AddRange(new Feature[]
                {
                    Feature.EmptyNonReturningMethodRemoval,
                    Feature.Inlining,
                    Feature.InlineGetters,
                    Feature.InlineSetters,
                    Feature.ConstantCompareReduction,
                    Feature.PlatformFixing,
                    Feature.UnreachableBranchRemoval,
                    Feature.CleanupStrandedUnusedStores,
                    Feature.CleanupEmptyBranches,
                    Feature.EmptyScopeRemoval,
                });

                if (DisablePreserveFeature == null)
                    DisablePreserveFeature = new List<string>();

                // Exclusions accumulate. For example, Il2Cpp on a platform without COM support
                // adds remoting, sre and com, while another runtime with a UnityAotProfile adds
                // only sre, plus com when COM is unsupported.
                if (Dotnetruntime == DotnetRuntime.Il2Cpp)
                {
                    DisablePreserveFeature.Add("remoting");
                }

                if ((Dotnetruntime == DotnetRuntime.Il2Cpp) || (Dotnetprofile is UnityAotProfile))
                {
                    DisablePreserveFeature.Add("sre");
                }

                // Platform is non-null here because validation requires it for Experimental editor
                // mode.
                if (!Platform.SupportsCom)
                {
                    DisablePreserveFeature.Add("com");
                }
            }
            else
            {
                // Any other RuleSet value ends with NotSupportedException, after the fixed
                // switches above have already been changed.
                throw new NotSupportedException($"Unsupported {nameof(RuleSet)} value of {RuleSet}");
            }
        }

        /// <summary>
        /// Only ever turns KeepDebugMembers on, never off, so a value passed directly survives.
        /// </summary>
        private static void SetupKeepDebugMembersIfAppropriate()
        {
            if (EditorSettingsFlag.HasFlag(EditorSettingsFlags.AllowDebugging) || EditorSettingsFlag.HasFlag(EditorSettingsFlags.Development))
                KeepDebugMembers = true;
        }
    }
}
