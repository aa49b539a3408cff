// Stand-in for the Mono linker's API (Mono.Linker.Steps): written from AlreTro's call sites.
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
	// Roots the API that a mono-api-info document lists: <assemblies><assembly name=".."><namespaces><namespace name=".."><classes><class name="..">...
	public class ResolveFromXApiStep : BaseStep
	{
		private readonly XPathDocument _document;

		public ResolveFromXApiStep(XPathDocument document)
		{
			_document = document;
		}

		protected override void Process()
		{
			foreach (XPathNavigator nav in _document.CreateNavigator().Select("/assemblies/assembly"))
			{
				var module = Context.Resolve(new AssemblyNameReference(nav.GetAttribute("name", ""), null))?.MainModule;
				if (module == null)
					continue;
				foreach (XPathNavigator ns in nav.Select("namespaces/namespace"))
				{
					var prefix = ns.GetAttribute("name", "");
					foreach (XPathNavigator @class in ns.Select("classes/class"))
						ProcessClass(module, (prefix == "" ? "" : prefix + ".") + @class.GetAttribute("name", ""), @class);
				}
			}
		}

		private void ProcessClass(ModuleDefinition module, string fullName, XPathNavigator nav)
		{
			var type = module.GetType(fullName);
			if (type == null)
				return;
			Annotations.Mark(type);
			foreach (XPathNavigator method in nav.Select("constructors/constructor|methods/method|properties/property/methods/method"))
			{
				var name = Normalize(method.GetAttribute("name", ""));
				foreach (var match in type.Methods.Where(m => Normalize($"{m.Name}({string.Join(",", m.Parameters.Select(p => p.ParameterType.FullName))})") == name))
					Annotations.Mark(match);
			}
			foreach (XPathNavigator member in nav.Select("fields/field|properties/property|events/event"))
			{
				var name = member.GetAttribute("name", "");
				foreach (var match in type.Fields.Cast<IMemberDefinition>().Concat(type.Properties).Concat(type.Events).Where(m => m.Name == name))
					Annotations.Mark(match);
			}
			foreach (XPathNavigator nested in nav.Select("classes/class"))
				ProcessClass(module, fullName + "/" + nested.GetAttribute("name", ""), nested);
		}

		// mono-api-info writes "out " before out parameters and [] around generic arguments.
		private static string Normalize(string signature)
		{
			return Regex.Replace(signature, @"\bout |\s", "").Replace('[', '<').Replace(']', '>');
		}
	}
}
