// Stand-in for IL2CPP's Cecil helper extensions (Unity.IL2CPP): written from AlreTro's call sites.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace Unity.IL2CPP
{
	public static class Extensions
	{
		public static bool IsEnum(TypeDefinition type)
		{
			return type.IsEnum;
		}

		public static bool IsVoid(this TypeReference type)
		{
			return type.MetadataType == MetadataType.Void || type.Namespace == "System" && type.Name == "Void";
		}

		// An open generic base matches any of its instances; a generic instance must match exactly.
		public static bool DerivesFrom(this TypeReference type, TypeReference potentialBaseType, bool checkInterfaces = true)
		{
			var definition = type.Resolve();
			if (definition == null)
				return false;
			if (checkInterfaces && definition.Interfaces.Any(i => Matches(i.InterfaceType, potentialBaseType) || i.InterfaceType.DerivesFrom(potentialBaseType)))
				return true;
			var baseType = definition.BaseType;
			return baseType != null && (Matches(baseType, potentialBaseType) || baseType.DerivesFrom(potentialBaseType, checkInterfaces));
		}

		static bool Matches(TypeReference type, TypeReference potentialBaseType)
		{
			return TypeReferenceEqualityComparer.AreEqual(potentialBaseType is GenericInstanceType ? type : type.GetElementType(), potentialBaseType);
		}

		public static bool IsNestedTypeUnder(this TypeReference type, TypeReference potentialOuterType)
		{
			for (var outer = type.DeclaringType; outer != null; outer = outer.DeclaringType)
			{
				if (TypeReferenceEqualityComparer.AreEqual(outer, potentialOuterType))
					return true;
			}
			return false;
		}

		public static bool IsAttribute(this TypeDefinition type)
		{
			for (var baseType = type.BaseType; baseType != null; baseType = baseType.Resolve()?.BaseType)
			{
				if (baseType.FullName == "System.Attribute")
					return true;
			}
			return false;
		}

		// Cecil definitions print as their full names, which gives a stable order.
		public static IEnumerable<KeyValuePair<TKey, TValue>> ItemsSortedByKey<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> dict)
		{
			return dict.OrderBy(pair => pair.Key.ToString(), StringComparer.Ordinal);
		}

		public static ReadOnlyCollection<T> ToSortedCollection<T>(this IEnumerable<T> items)
		{
			return items.OrderBy(item => item.ToString(), StringComparer.Ordinal).ToList().AsReadOnly();
		}
	}

	public static class CompilerServicesSupport
	{
		public static bool IsSetOptionAttribute(CustomAttribute ca)
		{
			return ca.AttributeType.Name == "Il2CppSetOptionAttribute";
		}
	}
}
