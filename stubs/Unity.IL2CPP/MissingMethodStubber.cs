// Stand-in for IL2CPP's missing-method stubber (Unity.IL2CPP.Common): written from AlreTro's call sites.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.ILPreProcessor;

namespace Unity.IL2CPP.Common
{
	// Adds the types and methods that references need but their assemblies lack, so that the output loads;
	// a stubbed method throws.
	public class MissingMethodStubber
	{
		public void AddMethodStubs(IEnumerable<AssemblyDefinition> assemblies, IEnumerable<TypeReference> unresolvedTypes, IEnumerable<MethodReference> unresolvedMethods, string exceptionTypeName, Func<MethodReference, string> messageFor, bool addTypeStubs)
		{
			var assemblyList = assemblies.ToList();
			if (addTypeStubs)
			{
				foreach (var type in unresolvedTypes)
					FindType(type, assemblyList, true);
			}

			foreach (var method in unresolvedMethods)
			{
				var type = FindType(method.DeclaringType, assemblyList, false);
				var reference = method.GetElementMethod();
				if (type != null && !type.Methods.Any(m => MethodReferenceComparer.AreSignaturesEqual(m, reference)))
					AddMethodStub(type, reference, exceptionTypeName, messageFor(method));
			}
		}

		public static ModuleDefinition GetTypeModule(TypeReference type, IEnumerable<AssemblyDefinition> assemblies)
		{
			switch (type.Scope)
			{
				case ModuleDefinition module:
					return module;
				case ModuleReference moduleReference:
					return assemblies.SelectMany(a => a.Modules).FirstOrDefault(m => m.Name == moduleReference.Name);
				case AssemblyNameReference assemblyName:
					return assemblies.FirstOrDefault(a => a.Name.Name == assemblyName.Name)?.MainModule;
			}
			return null;
		}

		public static bool IsInterfaceImplementation(MethodReference interfaceMethod, MethodDefinition candidate)
		{
			if (candidate.Overrides.Any(o => MethodReferenceComparer.AreEqual(o, interfaceMethod)))
				return true;
			if (!candidate.IsVirtual || !candidate.IsPublic || candidate.Name != interfaceMethod.Name || candidate.Parameters.Count != interfaceMethod.Parameters.Count)
				return false;

			// The interface method's signature is written with the interface's generic parameters.
			var resolver = TypeResolver.For(interfaceMethod.DeclaringType, null);
			return TypeReferenceEqualityComparer.AreEqual(resolver.Resolve(interfaceMethod.ReturnType), candidate.ReturnType)
				&& interfaceMethod.Parameters.All(p => TypeReferenceEqualityComparer.AreEqual(resolver.Resolve(p.ParameterType), candidate.Parameters[p.Index].ParameterType));
		}

		// The definition the reference names in the assemblies; when add is set, a missing one is added as an empty public type.
		static TypeDefinition FindType(TypeReference type, List<AssemblyDefinition> assemblies, bool add)
		{
			type = type.GetElementType();
			var module = GetTypeModule(type, assemblies);
			var declaringType = type.IsNested ? FindType(type.DeclaringType, assemblies, add) : null;
			if (module == null || type.IsNested && declaringType == null)
				return null;

			var types = type.IsNested ? declaringType.NestedTypes : module.Types;
			var definition = types.FirstOrDefault(t => t.Name == type.Name && t.Namespace == type.Namespace);
			if (definition != null || !add || type.IsGenericParameter)
				return definition;

			var visibility = type.IsNested ? TypeAttributes.NestedPublic : TypeAttributes.Public;
			var baseType = type.IsValueType ? new TypeReference("System", "ValueType", module, module.TypeSystem.CoreLibrary) : module.TypeSystem.Object;
			definition = new TypeDefinition(type.Namespace, type.Name, visibility | (type.IsValueType ? TypeAttributes.Sealed : 0), baseType);
			var arity = type.Name.IndexOf('`');
			for (int i = 0, n = arity < 0 ? 0 : int.Parse(type.Name.Substring(arity + 1)); i < n; i++)
				definition.GenericParameters.Add(new GenericParameter("T" + i, definition));
			types.Add(definition);
			return definition;
		}

		static void AddMethodStub(TypeDefinition type, MethodReference reference, string exceptionTypeName, string message)
		{
			var attributes = MethodAttributes.Public | MethodAttributes.HideBySig;
			if (!reference.HasThis)
				attributes |= MethodAttributes.Static;
			else if (type.IsInterface)
				attributes |= MethodAttributes.Abstract | MethodAttributes.Virtual | MethodAttributes.NewSlot;
			else if (type.IsAbstract)
				attributes |= MethodAttributes.Virtual | MethodAttributes.NewSlot;
			if (reference.Name == ".ctor" || reference.Name == ".cctor")
				attributes |= MethodAttributes.SpecialName | MethodAttributes.RTSpecialName;

			var module = type.Module;
			var stub = new MethodDefinition(reference.Name, attributes, module.TypeSystem.Void);
			type.Methods.Add(stub);
			foreach (var parameter in reference.GenericParameters)
				stub.GenericParameters.Add(new GenericParameter("T" + parameter.Position, stub));
			// Importing in the stub's context maps the reference's generic parameters onto the stub's and its type's.
			stub.ReturnType = module.ImportReference(reference.ReturnType, stub);
			foreach (var parameter in reference.Parameters)
				stub.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, module.ImportReference(parameter.ParameterType, stub)));
			if (stub.IsAbstract)
				return;

			var separator = exceptionTypeName.LastIndexOf('.');
			var exceptionType = new TypeReference(exceptionTypeName.Substring(0, separator), exceptionTypeName.Substring(separator + 1), module, module.TypeSystem.CoreLibrary);
			var constructor = new MethodReference(".ctor", module.TypeSystem.Void, exceptionType) { HasThis = true };
			constructor.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
			var il = stub.Body.GetILProcessor();
			il.Emit(OpCodes.Ldstr, message);
			il.Emit(OpCodes.Newobj, constructor);
			il.Emit(OpCodes.Throw);
		}
	}
}
