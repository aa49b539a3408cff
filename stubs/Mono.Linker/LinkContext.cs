// Stand-in for the Mono linker's API (Mono.Linker): written from AlreTro's call sites.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker
{
	public class LinkContext : IDisposable
	{
		public LinkContext(Pipeline pipeline, AssemblyResolver resolver, ReaderParameters readerParameters, UnintializedContextFactory factory)
		{
			Pipeline = pipeline;
			Resolver = resolver;
			ReaderParameters = readerParameters;
			Annotations = factory.CreateAnnotationStore(this);
			Tracer = factory.CreateTracer(this);
		}

		public Pipeline Pipeline { get; }
		public AssemblyResolver Resolver { get; }
		public ReaderParameters ReaderParameters { get; }
		public AnnotationStore Annotations { get; }
		public Tracer Tracer { get; }
		public ILogger Logger { get; set; }
		public bool LogMessages { get; set; }
		public AssemblyAction CoreAction { get; set; }
		public AssemblyAction UserAction { get; set; }
		public IDictionary<string, AssemblyAction> Actions { get; } = new Dictionary<string, AssemblyAction>();
		public string OutputDirectory { get; set; }
		public bool LinkSymbols { get; set; }
		public bool KeepMembersForDebugger { get; set; }
		public bool KeepTypeForwarderOnlyAssemblies { get; set; }
		public bool StripResources { get; set; }
		public bool EnableReducedTracing { get; set; }
		public bool KeepUsedAttributeTypesOnly { get; set; }
		public string[] ExcludedFeatures { get; set; } = new string[0];

		public static bool IsCore(AssemblyNameReference name)
		{
			switch (name.Name)
			{
				case "mscorlib":
				case "Accessibility":
				case "Mono.Security":
				case "System":
					return true;
			}
			return name.Name.StartsWith("System.") || name.Name.StartsWith("Microsoft.");
		}

		public AssemblyDefinition Resolve(string name)
		{
			if (!File.Exists(name))
				return Resolve(new AssemblyNameReference(name, new Version()));
			// Read only: whoever roots the file registers it.
			var assembly = Resolver.CacheAssembly(AssemblyDefinition.ReadAssembly(name, ReaderParameters));
			SafeReadSymbols(assembly);
			return assembly;
		}

		public AssemblyDefinition Resolve(IMetadataScope scope)
		{
			var name = scope as AssemblyNameReference ?? (scope as ModuleDefinition)?.Assembly.Name ?? new AssemblyNameReference(scope.Name, new Version());
			var assembly = Resolver.Resolve(name, ReaderParameters);
			if (assembly != null)
				RegisterAssembly(assembly);
			return assembly;
		}

		public void RegisterAssembly(AssemblyDefinition assembly)
		{
			if (SeenFirstTime(assembly))
			{
				SafeReadSymbols(assembly);
				SetAction(assembly);
			}
		}

		public virtual ICollection<AssemblyDefinition> ResolveReferences(AssemblyDefinition assembly)
		{
			return assembly.Modules.SelectMany(m => m.AssemblyReferences).Select(Resolve).Where(a => a != null).ToList();
		}

		public virtual AssemblyDefinition[] GetAssemblies()
		{
			return Annotations.GetAssemblies().ToArray();
		}

		public TypeDefinition GetType(string fullName)
		{
			var comma = fullName.IndexOf(',');
			if (comma < 0)
				return GetAssemblies().Select(a => a.MainModule.GetType(fullName, true)?.Resolve()).FirstOrDefault(t => t != null);
			var assembly = Resolve(AssemblyNameReference.Parse(fullName.Substring(comma + 1).Trim()));
			return assembly?.MainModule.GetType(fullName.Substring(0, comma).Trim(), true)?.Resolve();
		}

		public void LogMessage(string message)
		{
			LogMessage(MessageImportance.Normal, message);
		}

		public void LogMessage(MessageImportance importance, string message)
		{
			if (LogMessages && Logger != null)
				Logger.LogMessage(importance, message);
		}

		protected bool SeenFirstTime(AssemblyDefinition assembly)
		{
			return !Annotations.HasAction(assembly);
		}

		protected void SafeReadSymbols(AssemblyDefinition assembly)
		{
			if (!LinkSymbols || assembly.MainModule.HasSymbols)
				return;
			try
			{
				var module = assembly.MainModule;
				var reader = new DefaultSymbolReaderProvider(false).GetSymbolReader(module, module.FileName);
				if (reader == null)
					return;
				module.ReadSymbols(reader);
			}
			catch (Exception)
			{
				// Unreadable or mismatched symbols: link without them.
			}
		}

		protected void SetAction(AssemblyDefinition assembly)
		{
			AssemblyAction action;
			if (!Actions.TryGetValue(assembly.Name.Name, out action))
				action = IsCore(assembly.Name) ? CoreAction : UserAction;
			Annotations.SetAction(assembly, action);
		}

		public void Dispose()
		{
			Resolver.Dispose();
		}
	}
}
