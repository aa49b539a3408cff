// Stand-in for IL2CPP's generic type resolver (Unity.IL2CPP.ILPreProcessor): written from AlreTro's call sites.
using System.Collections.Generic;
using Mono.Cecil;

namespace Unity.IL2CPP.ILPreProcessor
{
	// Substitutes the generic arguments of a generic instance type and method into type references.
	public class TypeResolver
	{
		readonly IList<TypeReference> _typeArguments;
		readonly IList<TypeReference> _methodArguments;

		TypeResolver(IList<TypeReference> typeArguments, IList<TypeReference> methodArguments)
		{
			_typeArguments = typeArguments;
			_methodArguments = methodArguments;
		}

		public static TypeResolver For(TypeReference typeReference, MethodReference methodReference)
		{
			return new TypeResolver((typeReference as GenericInstanceType)?.GenericArguments, (methodReference as GenericInstanceMethod)?.GenericArguments);
		}

		public TypeReference Resolve(TypeReference typeReference)
		{
			switch (typeReference)
			{
				case GenericParameter parameter:
					var arguments = parameter.Type == GenericParameterType.Type ? _typeArguments : _methodArguments;
					return arguments == null ? parameter : arguments[parameter.Position];
				case GenericInstanceType instance:
					var resolved = new GenericInstanceType(instance.ElementType);
					foreach (var argument in instance.GenericArguments)
						resolved.GenericArguments.Add(Resolve(argument));
					return resolved;
				case ArrayType array:
					return new ArrayType(Resolve(array.ElementType), array.Rank);
				case ByReferenceType byReference:
					return new ByReferenceType(Resolve(byReference.ElementType));
				case PointerType pointer:
					return new PointerType(Resolve(pointer.ElementType));
				case RequiredModifierType required:
					return new RequiredModifierType(required.ModifierType, Resolve(required.ElementType));
				case OptionalModifierType optional:
					return new OptionalModifierType(optional.ModifierType, Resolve(optional.ElementType));
			}
			return typeReference;
		}
	}
}
