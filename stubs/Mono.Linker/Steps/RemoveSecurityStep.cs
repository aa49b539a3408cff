// Stand-in for the Mono linker's API (Mono.Linker.Steps): written from AlreTro's call sites.
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
	public class RemoveSecurityStep : BaseStep
	{
		protected override void Process()
		{
			foreach (var assembly in Context.GetAssemblies())
			{
				if (Annotations.GetAction(assembly) != AssemblyAction.Link)
					continue;
				Clean(assembly);
				foreach (var module in assembly.Modules)
				{
					Clean(module);
					foreach (var type in module.GetTypes())
					{
						Clean(type);
						type.Attributes &= ~TypeAttributes.HasSecurity;
						foreach (var method in type.Methods)
						{
							Clean(method);
							method.Attributes &= ~MethodAttributes.HasSecurity;
						}
						foreach (var member in type.Fields.Cast<ICustomAttributeProvider>().Concat(type.Properties).Concat(type.Events))
							Clean(member);
					}
				}
			}
		}

		private static void Clean(ICustomAttributeProvider provider)
		{
			if (provider.HasCustomAttributes)
			{
				var attributes = provider.CustomAttributes;
				for (int i = attributes.Count - 1; i >= 0; i--)
				{
					if (attributes[i].AttributeType.Namespace.StartsWith("System.Security"))
						attributes.RemoveAt(i);
				}
			}
			var secure = provider as ISecurityDeclarationProvider;
			if (secure != null && secure.HasSecurityDeclarations)
				secure.SecurityDeclarations.Clear();
		}
	}
}
