// Stand-in for the Mono linker's API (Mono.Linker.Steps): written from AlreTro's call sites.
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
	// Roots a whole assembly (or its public and family surface). The assembly keeps the action it has: callers set it.
	public class ResolveFromAssemblyStep : BaseStep
	{
		public enum RootVisibility
		{
			Any,
			PublicAndFamily
		}

		private readonly AssemblyDefinition _assembly;
		private readonly string _file;
		private readonly RootVisibility _rootVisibility;

		public ResolveFromAssemblyStep(AssemblyDefinition assembly)
		{
			_assembly = assembly;
		}

		public ResolveFromAssemblyStep(string assembly) : this(assembly, RootVisibility.Any)
		{
		}

		public ResolveFromAssemblyStep(string assembly, RootVisibility rootVisibility)
		{
			_file = assembly;
			_rootVisibility = rootVisibility;
		}

		protected override void Process()
		{
			var assembly = _assembly ?? Context.Resolve(_file);
			Context.RegisterAssembly(assembly);
			var all = _rootVisibility == RootVisibility.Any;
			foreach (var type in assembly.Modules.SelectMany(m => m.GetTypes()).Where(t => all || IsVisible(t)))
			{
				Annotations.Mark(type);
				foreach (var method in type.Methods.Where(m => all || m.IsPublic || m.IsFamily || m.IsFamilyOrAssembly))
					Annotations.Mark(method);
				foreach (var field in type.Fields.Where(f => all || f.IsPublic || f.IsFamily || f.IsFamilyOrAssembly))
					Annotations.Mark(field);
			}
		}

		private static bool IsVisible(TypeDefinition type)
		{
			return type.IsNested ? (type.IsNestedPublic || type.IsNestedFamily || type.IsNestedFamilyOrAssembly) && IsVisible(type.DeclaringType) : type.IsPublic;
		}
	}
}
