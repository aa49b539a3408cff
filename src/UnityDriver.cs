/*
 * Drives a linker run from the command line: the constructor parses arguments into LinkerOptions
 * and exits with code 1 when that fails, and RunDriver runs the pipeline, printing any exception
 * and returning 1, or 0 on success. Run builds the standard pipeline and a context with defaults,
 * then ParseArguments copies options into the context, inserts root-resolution steps before
 * LoadReferencesStep, removes disabled steps and adds a code-modification step when features are
 * enabled. Custom steps and the i18n loader are added after parsing, and the tracer is finished
 * whether processing succeeds or throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using NiceIO;
using Unity.IL2CPP.Common;
using AlreTro.Logging;
using Unity.Options;

namespace AlreTro
{
	public class UnityDriver : Driver
	{
		private const string LinkerName = "Unity CIL Linker";

		private readonly IEqualityComparer<TypeReference> _typeComparer;
		private readonly IEqualityComparer<MethodReference> _methodComparer;
		/// <summary>
		/// Passed to EarlyReportGenerationStep when the standard pipeline is built, which happens
		/// in Run after construction.
		/// </summary>
		private readonly string[] _originalArguments;

		public UnityDriver(string[] args) : this(args, new TypeReferenceEqualityComparer(), new MethodReferenceComparer())
		{
			_originalArguments = args;
		}

		public UnityDriver(string[] args, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer) : base(args)
		{
			// Failed option setup ends the process with code 1 before the comparers are stored.
			if (!LinkerOptions.InitAndSetup(args))
				Environment.Exit(1);

			_typeComparer = typeComparer;
			_methodComparer = methodComparer;
		}

		/// <summary>
		/// Paths that call Environment.Exit, such as Usage and Version, end the process without
		/// reaching either return value.
		/// </summary>
		public int RunDriver()
		{
			try
			{
				RunDriverWithoutErrorHandling();
			}
			catch (Exception e)
			{
				Console.WriteLine("Fatal error in " + LinkerName);
				Console.WriteLine(e);

				return 1;
			}
			
			return 0;
		}

		public void RunDriverWithoutErrorHandling()
		{
			try
			{
				Pauser.StartupPauseIfEnabled();
				Run();
			}
			finally
			{
				// Runs even when Run throws; the exception then still propagates to RunDriver.
				Pauser.ExitPauseIfEnabled();
			}
		}
		
		private void Run()
		{
			var pipeline = GetStandardPipeline();
			using (var context = GetDefaultContext(pipeline))
			{
				// Placeholder only: ParseArguments always assigns the out parameter, defaulting to
				// All unless an i18n option is given.
				I18nAssemblies assemblies = I18nAssemblies.All;
				var custom_steps = new ArrayList();
				ParseArguments(pipeline, context, custom_steps, out assemblies);
				foreach (string custom_step in custom_steps)
					AddCustomStep(pipeline, custom_step);

				// Inserted immediately after LoadReferencesStep, so i18n assemblies load right
				// after references.
				pipeline.AddStepAfter(typeof(LoadReferencesStep), new LoadI18nAssemblies(assemblies));
				
				try
				{
					pipeline.Process(context);
				}
				finally
				{
					// Runs whether processing succeeds or throws, so tracing started in
					// ParseArguments is always finished.
					context.Tracer.Finish();
				}
			}
		}

		/// <summary>
		/// Defaults before options apply: ParseArguments always replaces CoreAction and replaces
		/// OutputDirectory only when an output option is given.
		/// </summary>
		private UnityLinkContext GetDefaultContext(Pipeline pipeline)
		{
			return new UnityLinkContext(pipeline, _typeComparer, _methodComparer)
			{
				CoreAction = AssemblyAction.Skip,
				UserAction = AssemblyAction.Link,
				OutputDirectory = "output"
			};
		}

		private void ParseArguments(Pipeline p, UnityLinkContext context, ArrayList custom_steps, out I18nAssemblies assemblies)
		{
			assemblies = I18nAssemblies.All;

			// Set by any option that supplies roots: link XML, assembly, public assembly, XApi or
			// Unity root assembly; without one, Usage exits near the end.
			bool custom_pipeline = false;

			// Version prints and exits, so no other option is applied.
			if (LinkerOptions.Version)
				Version();

			// Features are read first because Features.AnyEnabled later decides whether the
			// modification step is added.
			context.Features.PopulateFromOptions();

			if (LinkerOptions.SearchDirectory != null)
			{
				foreach (var dir in LinkerOptions.SearchDirectory)
					context.Resolver.AddSearchDirectory(dir.MakeAbsolute().ToString());
			}
			if (LinkerOptions.DescriptorDirectory != null)
				context.DescriptorDirectories = LinkerOptions.DescriptorDirectory.Select(path => path.MakeAbsolute()).ToArray();
			if (LinkerOptions.Out != null)
				context.OutputDirectory = LinkerOptions.Out.MakeAbsolute().ToString();

			// Cleared before any report file is created inside it below.
			context.DiagnosticsOutputDirectory.DeleteIfExists();
			
			context.CoreAction = LinkerOptions.CoreAction;
			if (LinkerOptions.AdditionalAction != null)
			{
				// Values are read as pairs of action name then assembly name, so the array needs
				// an even count; for example ["copy", "Foo"] sets the action for Foo to Copy,
				// matched case-insensitively. An unknown action name makes Enum.Parse throw, which
				// RunDriver turns into exit code 1.
				for (int i = 0; i < LinkerOptions.AdditionalAction.Length; i += 2)
				{
					AssemblyAction action = (AssemblyAction) Enum.Parse(typeof (AssemblyAction), LinkerOptions.AdditionalAction[i], true);
					context.Actions[LinkerOptions.AdditionalAction[i + 1]] = action;
				}
			}

			if (LinkerOptions.CustomStep != null)
			{
				foreach (var cs in LinkerOptions.CustomStep)
					custom_steps.Add(cs);
			}

			if (LinkerOptions.IncludeLinkXml != null)
			{
				foreach (string linkXml in LinkerOptions.IncludeLinkXml)
					AddResolutionStep(p, new AlreTro.Steps.Resolution.UnityResolveFromXmlStep(linkXml));
				custom_pipeline = true;
			}

			if (LinkerOptions.IncludeAssembly != null)
			{
				foreach (string assembly in LinkerOptions.IncludeAssembly)
					AddResolutionStep(p, new ResolveFromAssemblyStep(assembly));
				custom_pipeline = true;
			}

			if (LinkerOptions.IncludePublicAssembly != null)
			{
				foreach (string assembly in LinkerOptions.IncludePublicAssembly)
					AddResolutionStep(p, new ResolveFromAssemblyStep(assembly, ResolveFromAssemblyStep.RootVisibility.PublicAndFamily));
				custom_pipeline = true;
			}

			if (LinkerOptions.IncludeXApi != null)
			{
				foreach (string file in LinkerOptions.IncludeXApi)
				{
					// DTD processing is ignored and no XmlResolver is set, so the reader fetches
					// no external DTDs or entities; XPathDocument loads the whole file before the
					// reader is disposed.
					using (var reader = XmlReader.Create(file, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
						AddResolutionStep(p, new ResolveFromXApiStep(new XPathDocument(reader)));
				}
				custom_pipeline = true;
			}

			if (LinkerOptions.IncludeUnityRootAssembly != null)
			{
				// This option only counts as a root source here; its value is handed to
				// SetupAndRegisterUnityRootsSteps below.
				custom_pipeline = true;
			}

			if (LinkerOptions.IncludeDirectory != null)
			{
				foreach (var directory in LinkerOptions.IncludeDirectory)
					AddResolutionStep(p, new AlreTro.Steps.Resolution.ResolveAssemblyDirectoryStep(directory));
			}

			// Always added, even when the option is null, and after the include steps, so it runs
			// after them.
			AddResolutionStep(p, new AlreTro.Steps.SetupAndRegisterUnityRootsSteps(LinkerOptions.IncludeUnityRootAssembly));

			if (!string.IsNullOrEmpty(LinkerOptions.I18n))
				assemblies = ParseI18n(LinkerOptions.I18n);

			// Any value for this option aborts the run through RunDriver's exception handler.
			if (LinkerOptions.Parameter != null)
				throw new NotImplementedException("Support for " + LinkerOptions.NameFor(nameof(LinkerOptions.Parameter)) + " is not implemented yet");

			context.LinkSymbols = LinkerOptions.LinkSymbols;
			context.KeepMembersForDebugger = LinkerOptions.KeepDebugMembers;
			// These two options are disable flags, so the context values are their negation.
			context.KeepTypeForwarderOnlyAssemblies = !LinkerOptions.DisableKeepFacades;
			context.StripResources = !LinkerOptions.DisableStripResources;
			// Removal is by step type, dropping the step from the pipeline built in
			// GetStandardPipeline.
			if (LinkerOptions.DisableRegenGuid)
				p.RemoveStep(typeof(RegenerateGuidStep));

			if (LinkerOptions.DisableEmbeddedLinkXml)
				p.RemoveStep(typeof(Steps.Resolution.UnityBlacklistStep));

			// Both snapshot steps are removed unless snapshots are enabled, in which case only the
			// output location is configured.
			if (!LinkerOptions.EnableSnapshot)
			{
				p.RemoveStep(typeof(Steps.Diagnostic.CaptureInputSnapshot));
				p.RemoveStep(typeof(Steps.Diagnostic.CaptureOutputSnapshot));

			}
			else
				context.SetupSnapshotOutput(LinkerOptions.SnapshotOut);

			// Usage ends the process with code 1, so no option after this point is applied.
			if (!custom_pipeline)
				Usage("No resolver was created (use " + LinkerOptions.NameFor(nameof(LinkerOptions.IncludeLinkXml)) + ", " + LinkerOptions.NameFor(nameof(LinkerOptions.IncludeAssembly)) + " or " + LinkerOptions.NameFor(nameof(LinkerOptions.IncludeXApi)) + ")");

			if (LinkerOptions.DependenciesFile != null)
				context.Tracer.DependenciesFileName = LinkerOptions.DependenciesFile;

			if (LinkerOptions.EnableReport)
			{
				// With no dependencies file the report is linkreport.xml.gz; a relative name such
				// as deps.xml becomes DiagnosticsOutputDirectory/deps.xml, while a rooted path is
				// used as given. An existing file is deleted before tracing starts into it.
				var fileName = LinkerOptions.DependenciesFile == null ? "linkreport.xml.gz" : LinkerOptions.DependenciesFile;
				NPath file;
				if (Path.IsPathRooted(fileName))
					file = fileName.ToNPath();
				else
					file = context.DiagnosticsOutputDirectory.Combine(fileName);
				file.EnsureParentDirectoryExists();
				file.DeleteIfExists();
				context.Tracer.Start(file);
			}

			context.DotnetRuntime = LinkerOptions.Dotnetruntime;
			context.Architecture = LinkerOptions.Architecture;
			context.Platform = LinkerOptions.Platform;
			context.EnableEngineModuleStripping = LinkerOptions.EnableEngineModuleStripping;
			context.DisableEngineModuleSupport = LinkerOptions.DisableEngineModuleSupport;
			context.KeepOverloadsOfRequiredByNative = LinkerOptions.KeepOverloadsOfRequiredByNative;
			context.DisableRequiredByNativeForFieldsAndProperties = LinkerOptions.DisableRequiredByNativeForFieldsAndProperties;
			context.IncludeUnityEngine = LinkerOptions.IncludeUnityEngine;
			context.NoSweepMode = LinkerOptions.NoSweep;
			context.KeepLinkTimeAttributes = LinkerOptions.KeepLinkTimeAttributes;
			context.UnityRootStrategy = LinkerOptions.UnityRootStrategy;

			if (LinkerOptions.DumpDependencies)
				context.Tracer.Start();

			if (LinkerOptions.ReducedTracing)
				context.EnableReducedTracing = true;

			if (LinkerOptions.UsedAttrsOnly)
				context.KeepUsedAttributeTypesOnly = true;

			// Inserted immediately before UnityMarkStep, after all resolution and type-map steps.
			if (LinkerOptions.StripSecurity)
				p.AddStepBefore(typeof(Steps.UnityMarkStep), new RemoveSecurityStep());

			context.Resolver.IgnoreUnresolved = LinkerOptions.SkipUnresolved;
			context.DotnetProfile = LinkerOptions.Dotnetprofile;

			if (LinkerOptions.NoDefaultSearchDirs)
			{
				// Prevent the LocalDirectoryAssemblyResolver from adding the base folder
				// (-lib)
				context.Resolver.RemoveSearchDirectory(".");
				// (-lib)/bin
				context.Resolver.RemoveSearchDirectory("bin");
			}

			// The logger is chosen only after the report option is known, since that option picks
			// the diagnostic logger.
			SetupLogger(context);

			if (LinkerOptions.DisablePreserveFeature != null)
				context.ExcludedFeatures = LinkerOptions.DisablePreserveFeature.ToArray();

			// Placed right after TypeMapStep, so modification runs before the pre-mark report and
			// marking.
			if (context.Features.AnyEnabled)
			{
				var modificationPipeline = CreateModificationPipeline(context);
				p.AddStepAfter(typeof(TypeMapStep), new Steps.ModificationStep(modificationPipeline));
			}

			// Returning here leaves out only the Windows Runtime aggressive-mode step; every other
			// option has already been applied.
			if (RuleSetExtensions.UseDefaultDescriptorDirectory(LinkerOptions.RuleSet))
				return;

			AddResolutionStep(p, new AlreTro.Steps.WindowsRuntimeAggressiveModeSupportStep());
		}

		/// <summary>
		/// Report mode takes precedence over editor options, and the console logger is the
		/// fallback; message logging is turned on in all three cases.
		/// </summary>
		private static void SetupLogger(UnityLinkContext context)
		{
			if (LinkerOptions.EnableReport)
				context.Logger = new DiagnosticLogger(context);
			else if (LinkerOptions.UseEditorOptions)
				context.Logger = new FilteredLogger(MessageImportance.High);
			else
				context.Logger = new ConsoleLogger();

			context.LogMessages = true;
		}

		/// <summary>
		/// Steps are appended in this fixed order whatever the option order; platform and
		/// architecture fixing also need a platform or architecture set on the context.
		/// </summary>
		private Modification.ModificationPipeline CreateModificationPipeline(UnityLinkContext context)
		{
			var result = new Modification.ModificationPipeline();

			if (context.Features.IsEnabledForAny(Feature.PlatformFixing) && context.Platform != null)
			{
				result.AppendStep(new AlreTro.Steps.Modification.PlatformFixingStep());
			}
			if (context.Features.IsEnabledForAny(Feature.ArchitectureFixing) && context.Architecture != null)
			{
				result.AppendStep(new AlreTro.Steps.Modification.ArchitectureFixingStep());
			}
			if (context.Features.IsEnabledForAny(Feature.EmptyNonReturningMethodRemoval))
			{
				result.AppendStep(new AlreTro.Steps.Modification.RemoveNonReturningEmptyCallsStep());
			}
			if (context.Features.IsEnabledForAny(Feature.Inlining))
			{
				result.AppendStep(new AlreTro.Steps.Modification.InlineDeterminableCallsStep());
			}
			if (context.Features.IsEnabledForAny(Feature.InlineGetters))
			{
				result.AppendStep(new AlreTro.Steps.Modification.InlineGettersStep());
			}
			if (context.Features.IsEnabledForAny(Feature.InlineSetters))
			{
				result.AppendStep(new AlreTro.Steps.Modification.InlineSettersStep());
			}
			if (context.Features.IsEnabledForAny(Feature.ConstantCompareReduction))
			{
				result.AppendStep(new AlreTro.Steps.Modification.ConstantCompareReductionStep());
			}
			if (context.Features.IsEnabledForAny(Feature.UnreachableBranchRemoval))
			{
				result.AppendStep(new AlreTro.Steps.Modification.UnreachableBranchRemovalStep());
			}
			if (context.Features.IsEnabledForAny(Feature.CleanupStrandedUnusedStores))
			{
				result.AppendStep(new AlreTro.Steps.Modification.CleanupStrandedUnusedStoresStep());
			}
			if (context.Features.IsEnabledForAny(Feature.CleanupEmptyBranches))
			{
				result.AppendStep(new AlreTro.Steps.Modification.CleanupEmptyBranchesStep());
			}
			if (context.Features.IsEnabledForAny(Feature.CleanupUnusedLocals))
			{
				result.AppendStep(new AlreTro.Steps.Modification.CleanupUnusedLocalsStep());
			}
			if (context.Features.IsEnabledForAny(Feature.EmptyScopeRemoval))
			{
				result.AppendStep(new AlreTro.Steps.Modification.EmptyScopeRemovalStep());
			}
			return result;
		}

		/// <summary>
		/// Default order: engine setup, reference loading, blacklist, early report and input
		/// snapshot, the test, preserve-attribute and IntPtr-field steps, type map, pre-mark
		/// report, then mark, sweep, clean, stub steps, GUID regeneration and output, ending with
		/// the report and output snapshot. ParseArguments later inserts or removes steps around the
		/// anchors in this list.
		/// </summary>
		private Pipeline GetStandardPipeline()
		{
			var p = new Pipeline();

			p.AppendStep(new Steps.SetupAndRegisterUnityEngineSteps());

			p.AppendStep(new LoadReferencesStep());

			p.AppendStep(new Steps.Resolution.UnityBlacklistStep());
			p.AppendStep(new Steps.Diagnostic.Reports.EarlyReportGenerationStep(_originalArguments));
			p.AppendStep(new Steps.Diagnostic.CaptureInputSnapshot());
			p.AppendStep(new Steps.Resolution.ResolveTestsStep());
			p.AppendStep(new Steps.Resolution.BlacklistImplicitlyFromFilesStep());
			p.AppendStep(new Steps.Resolution.ResolveFromPreserveAttribute());
			p.AppendStep(new Steps.Resolution.PreserveIntPtrFields());

			p.AppendStep(new TypeMapStep());

			p.AppendStep(new Steps.Diagnostic.Reports.BeforeMarkReportGenerationStep());

			p.AppendStep(new Steps.UnityMarkStep());
			p.AppendStep(new Steps.UnitySweepStep());
			p.AppendStep(new CleanStep());
			p.AppendStep(new Steps.StubifyStep());
			p.AppendStep(new Steps.AddUnresolvedStubsStep());
			p.AppendStep(new RegenerateGuidStep());
			p.AppendStep(new Steps.UnityOutputStep());

			p.AppendStep(new Steps.Diagnostic.Reports.ReportGenerationStep());
			p.AppendStep(new Steps.Diagnostic.CaptureOutputSnapshot());

			return p;
		}

		private void AddResolutionStep(Pipeline p, IStep resolveStep)
		{
			// Inserts before every LoadReferencesStep, which the standard pipeline holds once; for
			// example adding A then B to [L] gives [A, L] and then [A, B, L].
			foreach (var step in p.GetSteps().OfType<LoadReferencesStep>())
				p.AddStepBefore(step, resolveStep);
		}
		
		/// <summary>
		/// Prints the linker name, the optional error and the option help, then exits with code 1.
		/// </summary>
		private static void Usage(string msg)
		{
			Console.WriteLine(LinkerName);
			if (msg != null)
				Console.WriteLine("Error: " + msg);
			OptionsParser.DisplayHelp(typeof(LinkerOptions).Assembly, false);
			Environment.Exit(1);

		}

		private static void Version()
		{
			// Exits with code 1 after printing the version of the running assembly.
			Console.WriteLine("{0} Version {1}", LinkerName, Assembly.GetExecutingAssembly().GetName().Version);
			Environment.Exit(1);
		}
	}
}
