// Stand-in for the Mono linker's API (Mono.Linker.Steps): written from AlreTro's call sites.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
	// Roots what a link descriptor names: <linker><assembly fullname=".." preserve=".."><type fullname=".." preserve=".." required=".."><method signature=".."|name=".."/>...
	public class ResolveFromXmlStep : BaseStep
	{
		private readonly XPathDocument _document;
		private readonly string _location;
		private readonly string _resourceName;
		private readonly AssemblyDefinition _resourceAssembly;

		public ResolveFromXmlStep(XPathDocument document, string xmlDocumentLocation)
		{
			_document = document;
			_location = xmlDocumentLocation;
		}

		public ResolveFromXmlStep(XPathDocument document, string resourceName, AssemblyDefinition resourceAssembly, string xmlDocumentLocation) : this(document, xmlDocumentLocation)
		{
			_resourceName = resourceName;
			_resourceAssembly = resourceAssembly;
		}

		protected override void Process()
		{
			if (_resourceName != null && Context.StripResources)
				Annotations.AddResourceToRemove(_resourceAssembly, _resourceName);
			var linker = _document.CreateNavigator().SelectSingleNode("linker");
			if (linker != null && !IsExcluded(linker))
				ProcessAssemblies(Context, linker.SelectChildren("assembly", ""));
		}

		public override string ToString()
		{
			return $"ResolveFromXmlStep({_location})";
		}

		protected virtual void ProcessAssemblies(LinkContext context, XPathNodeIterator iterator)
		{
			while (iterator.MoveNext())
			{
				var assembly = GetAssembly(context, GetAssemblyName(iterator.Current));
				if (assembly != null)
					ProcessAssembly(assembly, iterator);
			}
		}

		protected virtual AssemblyNameReference GetAssemblyName(XPathNavigator nav)
		{
			return AssemblyNameReference.Parse(GetAttribute(nav, "fullname"));
		}

		protected AssemblyDefinition GetAssembly(LinkContext context, AssemblyNameReference assemblyName)
		{
			return context.Resolve(assemblyName);
		}

		protected virtual void ProcessAssembly(AssemblyDefinition assembly, XPathNodeIterator iterator)
		{
			var nav = iterator.Current;
			if (IsExcluded(nav))
				return;
			var types = assembly.Modules.SelectMany(m => m.GetTypes()).ToList();
			var preserve = GetPreserve(nav);
			if (preserve != TypePreserve.Nothing)
				types.ForEach(t => Preserve(t, preserve));
			foreach (XPathNavigator ns in nav.SelectChildren("namespace", ""))
			{
				var name = GetAttribute(ns, "fullname");
				if (!IsExcluded(ns))
					types.Where(t => t.Namespace == name).ToList().ForEach(t => Preserve(t, TypePreserve.All));
			}
			foreach (XPathNavigator element in nav.SelectChildren("type", ""))
			{
				if (IsExcluded(element))
					continue;
				var name = GetAttribute(element, "fullname");
				if (name.Contains("*"))
				{
					var pattern = new Regex("^" + Regex.Escape(name).Replace(@"\*", ".*") + "$");
					foreach (var type in types.Where(t => pattern.IsMatch(t.FullName)))
						ProcessType(type, element);
					continue;
				}
				name = name.Replace('+', '/');
				var match = assembly.MainModule.GetType(name) ?? assembly.MainModule.ExportedTypes.FirstOrDefault(t => t.FullName == name)?.Resolve();
				if (match == null)
					AddUnresolveMarker($"T: {name}");
				else
					ProcessType(match, element);
			}
		}

		private void ProcessType(TypeDefinition type, XPathNavigator nav)
		{
			var preserve = GetPreserve(nav);
			var required = GetAttribute(nav, "required");
			if (required == "0" || string.Equals(required, "false", StringComparison.OrdinalIgnoreCase))
			{
				// Kept only if something uses it; then with what preserve asks.
				if (preserve != TypePreserve.Nothing)
					Annotations.SetPreserve(type, preserve);
				return;
			}
			Preserve(type, preserve);
			ProcessMembers(type, nav, "field", type.Fields, f => f.FieldType.FullName + " " + f.Name);
			ProcessMembers(type, nav, "property", type.Properties, p => p.PropertyType.FullName + " " + p.Name);
			ProcessMembers(type, nav, "event", type.Events, e => e.EventType.FullName + " " + e.Name);
			var methods = nav.SelectChildren("method", "");
			while (methods.MoveNext())
			{
				if (!IsExcluded(methods.Current))
					ProcessMethod(type, methods);
			}
		}

		private void Preserve(TypeDefinition type, TypePreserve preserve)
		{
			Annotations.Mark(type);
			if (preserve != TypePreserve.Nothing)
				Annotations.SetPreserve(type, preserve);
		}

		private void ProcessMembers<T>(TypeDefinition type, XPathNavigator nav, string element, IEnumerable<T> members, Func<T, string> signatureOf) where T : IMemberDefinition
		{
			foreach (XPathNavigator member in nav.SelectChildren(element, ""))
			{
				if (IsExcluded(member))
					continue;
				var signature = GetSignature(member);
				var name = GetAttribute(member, "name");
				var matches = members.Where(m => signature != "" && Normalize(signatureOf(m)) == Normalize(signature) || m.Name == name).ToList();
				if (matches.Count == 0)
					AddUnresolveMarker($"T: {type}; {element}: {signature}{name}");
				matches.ForEach(m => Annotations.Mark(m));
			}
		}

		protected virtual void ProcessMethod(TypeDefinition type, XPathNodeIterator iterator)
		{
			var signature = GetSignature(iterator.Current);
			if (signature != "")
			{
				var method = GetMethod(type, signature);
				if (method != null)
					Annotations.Mark(method);
				else
					AddUnresolveMarker($"T: {type}; M: {signature}");
			}
			var name = GetAttribute(iterator.Current, "name");
			foreach (var method in type.Methods.Where(m => m.Name == name))
				Annotations.Mark(method);
		}

		private static TypePreserve GetPreserve(XPathNavigator nav)
		{
			var preserve = GetAttribute(nav, "preserve");
			if (preserve != "")
				return (TypePreserve)Enum.Parse(typeof(TypePreserve), preserve, true);
			return nav.SelectChildren(XPathNodeType.Element).Count == 0 ? TypePreserve.All : TypePreserve.Nothing;
		}

		private bool IsExcluded(XPathNavigator nav)
		{
			var feature = GetAttribute(nav, "feature");
			return feature != "" && Context.ExcludedFeatures.Contains(feature);
		}

		protected static string GetAttribute(XPathNavigator nav, string attribute)
		{
			return nav.GetAttribute(attribute, "");
		}

		protected static string GetSignature(XPathNavigator nav)
		{
			return GetAttribute(nav, "signature");
		}

		// Signatures read "ReturnType Name(ParameterType,ParameterType)", in Cecil's full names; blanks do not count.
		protected static MethodDefinition GetMethod(TypeDefinition type, string signature)
		{
			signature = Normalize(signature);
			return type.Methods.FirstOrDefault(m => Normalize($"{m.ReturnType.FullName} {m.Name}({string.Join(",", m.Parameters.Select(p => p.ParameterType.FullName))})") == signature);
		}

		private static string Normalize(string signature)
		{
			return Regex.Replace(signature, @"\s", "");
		}

		protected void AddUnresolveMarker(string signature)
		{
			Annotations.Mark(new UnresolvedMarker(signature));
		}

		// Stands in the marked set for a name the descriptor gives but the assemblies lack.
		private class UnresolvedMarker : IMetadataTokenProvider
		{
			private readonly string _signature;

			public UnresolvedMarker(string signature)
			{
				_signature = signature;
			}

			public MetadataToken MetadataToken { get; set; }

			public override string ToString()
			{
				return "Unresolved: " + _signature;
			}
		}
	}
}
