// Stand-in for the Mono linker's API (Mono.Linker.Steps): written from AlreTro's call sites.
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
	// Records, for every virtual method, the methods it overrides or implements (and the reverse).
	public class TypeMapStep : BaseStep
	{
		protected override void Process()
		{
			foreach (var assembly in Context.GetAssemblies())
			{
				foreach (var type in assembly.MainModule.GetTypes())
					MapType(type);
			}
		}

		private void MapType(TypeDefinition type)
		{
			foreach (var method in type.Methods.Where(m => m.IsVirtual))
			{
				foreach (var overridden in method.Overrides)
					Map(overridden.Resolve(), method);
				if (!method.IsNewSlot)
					Map(FindInBaseTypes(type, method), method);
			}
			if (type.IsInterface)
				return;
			foreach (var implementation in type.Interfaces)
			{
				var iface = implementation.InterfaceType.Resolve();
				if (iface == null)
					continue;
				var args = Arguments(implementation.InterfaceType, null);
				foreach (var method in iface.Methods)
				{
					if (!type.Methods.Any(m => m.Overrides.Any(o => o.Resolve() == method)))
						Map(method, FindImplementation(type, Signature(method, args), method.Name));
				}
			}
		}

		private void Map(MethodDefinition @base, MethodDefinition @override)
		{
			if (@base == null || @override == null)
				return;
			Annotations.AddOverride(@base, @override);
			Annotations.AddBaseMethod(@override, @base);
		}

		private static MethodDefinition FindInBaseTypes(TypeDefinition type, MethodDefinition method)
		{
			var signature = Signature(method, null);
			string[] args = null;
			for (var reference = type.BaseType; reference != null; )
			{
				var baseType = reference.Resolve();
				if (baseType == null)
					return null;
				args = Arguments(reference, args);
				var match = baseType.Methods.FirstOrDefault(m => m.IsVirtual && m.Name == method.Name && Signature(m, args) == signature);
				if (match != null)
					return match;
				reference = baseType.BaseType;
			}
			return null;
		}

		// The implementing method is the type's own or an inherited one with the same name and signature.
		private static MethodDefinition FindImplementation(TypeDefinition type, string signature, string name)
		{
			string[] args = null;
			while (type != null)
			{
				var match = type.Methods.FirstOrDefault(m => m.IsVirtual && m.Name == name && Signature(m, args) == signature);
				if (match != null || type.BaseType == null)
					return match;
				args = Arguments(type.BaseType, args);
				type = type.BaseType.Resolve();
			}
			return null;
		}

		// The generic arguments of an instantiated base type, written in the terms of the derived type.
		private static string[] Arguments(TypeReference reference, string[] args)
		{
			var instance = reference as GenericInstanceType;
			return instance?.GenericArguments.Select(a => Name(a, args)).ToArray();
		}

		private static string Signature(MethodDefinition method, string[] args)
		{
			return Name(method.ReturnType, args) + "(" + string.Join(",", method.Parameters.Select(p => Name(p.ParameterType, args))) + ")" + method.GenericParameters.Count;
		}

		private static string Name(TypeReference type, string[] args)
		{
			var parameter = type as GenericParameter;
			if (parameter != null)
				return parameter.Type == GenericParameterType.Method ? "!!" + parameter.Position : args != null ? args[parameter.Position] : "!" + parameter.Position;
			var instance = type as GenericInstanceType;
			if (instance != null)
				return Name(instance.ElementType, args) + "<" + string.Join(",", instance.GenericArguments.Select(a => Name(a, args))) + ">";
			var specification = type as TypeSpecification;
			if (specification != null)
				return Name(specification.ElementType, args) + specification.FullName.Substring(specification.ElementType.FullName.Length);
			return type.FullName;
		}
	}
}
