// Stand-in for the Mono linker's API (Mono.Linker.Steps): written from AlreTro's call sites.
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
	// Each link descriptor embedded in a loaded assembly (an .xml resource whose root is <linker>) becomes a resolve step.
	public class BlacklistStep : BaseStep
	{
		protected override void Process()
		{
			foreach (var assembly in Context.GetAssemblies())
			{
				foreach (var resource in assembly.MainModule.Resources.OfType<EmbeddedResource>().Where(r => r.Name.EndsWith(".xml") && IsLinkDescriptor(r)))
					Context.Pipeline.AddStepAfter(GetType(), GetExternalResolveStep(resource, assembly));
			}
		}

		private static bool IsLinkDescriptor(EmbeddedResource resource)
		{
			try
			{
				return GetExternalDescriptor(resource).CreateNavigator().SelectSingleNode("linker") != null;
			}
			catch (XmlException)
			{
				return false;
			}
		}

		protected virtual IStep GetExternalResolveStep(EmbeddedResource resource, AssemblyDefinition assembly)
		{
			return new ResolveFromXmlStep(GetExternalDescriptor(resource), resource.Name, assembly, $"{assembly.Name.Name} Resource: {resource.Name}");
		}

		protected static XPathDocument GetExternalDescriptor(EmbeddedResource resource)
		{
			return new XPathDocument(new MemoryStream(resource.GetResourceData()));
		}
	}
}
