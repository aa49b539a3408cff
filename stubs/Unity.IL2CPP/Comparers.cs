// Stand-in for IL2CPP's Cecil comparers (Unity.IL2CPP.Common, Unity.IL2CPP.Metadata): written from AlreTro's call sites.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace Unity.IL2CPP.Common
{
	// Structural equality: the scope (assembly) a type is referenced through does not matter.
	public class TypeReferenceEqualityComparer : IEqualityComparer<TypeReference>
	{
		public static bool AreEqual(TypeReference a, TypeReference b)
		{
			if (ReferenceEquals(a, b))
				return true;
			if (a == null || b == null || a.GetType() != b.GetType() && (a is TypeSpecification || b is TypeSpecification || a.IsGenericParameter || b.IsGenericParameter))
				return false;

			switch (a)
			{
				case GenericParameter pa:
					var pb = (GenericParameter)b;
					return pa.Type == pb.Type && pa.Position == pb.Position;
				case GenericInstanceType ga:
					var gb = (GenericInstanceType)b;
					return AreEqual(ga.ElementType, gb.ElementType) && AreEqual(ga.GenericArguments, gb.GenericArguments);
				case ArrayType aa:
					return aa.Rank == ((ArrayType)b).Rank && AreEqual(aa.ElementType, ((ArrayType)b).ElementType);
				case IModifierType ma:
					return AreEqual(ma.ModifierType, ((IModifierType)b).ModifierType) && AreEqual(ma.ElementType, ((IModifierType)b).ElementType);
				case FunctionPointerType _:
					return a.FullName == b.FullName;
				case TypeSpecification sa:
					return AreEqual(sa.ElementType, ((TypeSpecification)b).ElementType);
			}
			return a.Name == b.Name && a.Namespace == b.Namespace && AreEqual(a.DeclaringType, b.DeclaringType);
		}

		internal static bool AreEqual(IList<TypeReference> a, IList<TypeReference> b)
		{
			return a.Count == b.Count && a.Zip(b, AreEqual).All(equal => equal);
		}

		public bool Equals(TypeReference x, TypeReference y)
		{
			return AreEqual(x, y);
		}

		public int GetHashCode(TypeReference obj)
		{
			switch (obj)
			{
				case null:
					return 0;
				case GenericParameter p:
					return p.Position * 2 + (int)p.Type;
				case GenericInstanceType g:
					return g.GenericArguments.Aggregate(GetHashCode(g.ElementType), (hash, argument) => hash * 31 + GetHashCode(argument));
				case TypeSpecification s:
					return GetHashCode(s.ElementType) * 31 + (int)s.MetadataType;
			}
			return obj.Name.GetHashCode() * 31 + GetHashCode(obj.DeclaringType);
		}
	}

	public class MethodReferenceComparer : IEqualityComparer<MethodReference>
	{
		public static bool AreSignaturesEqual(MethodReference x, MethodReference y)
		{
			return x.Name == y.Name && SignaturesMatch(x, y, true);
		}

		// Return and parameter types and generic arity; generic arguments of a generic instance method count too.
		internal static bool SignaturesMatch(MethodReference x, MethodReference y, bool compareStaticness)
		{
			var gx = x as GenericInstanceMethod;
			var gy = y as GenericInstanceMethod;
			if ((gx == null) != (gy == null) || gx != null && !TypeReferenceEqualityComparer.AreEqual(gx.GenericArguments, gy.GenericArguments))
				return false;
			x = x.GetElementMethod();
			y = y.GetElementMethod();
			return (!compareStaticness || x.HasThis == y.HasThis)
				&& x.GenericParameters.Count == y.GenericParameters.Count
				&& TypeReferenceEqualityComparer.AreEqual(x.ReturnType, y.ReturnType)
				&& TypeReferenceEqualityComparer.AreEqual(x.Parameters.Select(p => p.ParameterType).ToList(), y.Parameters.Select(p => p.ParameterType).ToList());
		}

		internal static bool AreEqual(MethodReference x, MethodReference y)
		{
			return ReferenceEquals(x, y) || x != null && y != null && TypeReferenceEqualityComparer.AreEqual(x.DeclaringType, y.DeclaringType) && AreSignaturesEqual(x, y);
		}

		public bool Equals(MethodReference x, MethodReference y)
		{
			return AreEqual(x, y);
		}

		public int GetHashCode(MethodReference obj)
		{
			return obj.Name.GetHashCode() * 31 + new TypeReferenceEqualityComparer().GetHashCode(obj.DeclaringType) + obj.Parameters.Count;
		}
	}

	public class AssemblyNameReferenceComparer : IEqualityComparer<AssemblyNameReference>
	{
		public bool Equals(AssemblyNameReference x, AssemblyNameReference y)
		{
			return x?.Name == y?.Name;
		}

		public int GetHashCode(AssemblyNameReference obj)
		{
			return obj.Name.GetHashCode();
		}
	}
}

namespace Unity.IL2CPP.Metadata
{
	public static class VirtualMethodResolution
	{
		public static bool MethodSignaturesMatchIgnoreStaticness(MethodReference a, MethodReference b)
		{
			return MethodReferenceComparer.SignaturesMatch(a, b, false);
		}
	}
}
