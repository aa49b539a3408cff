using System.Linq;
using Mono.Cecil;

namespace AlreTro.Modification.Extensions
{
	public static class MemberExtensions
	{
		// a body that does nothing: only nops and the return
		public static bool EmptyBody(this MethodDefinition method)
		{
			return method.HasBody && method.Body.Instructions.All(ins => ins.IsNoOp() || ins.IsReturn());
		}

		public static bool HasNonEmptyBody(this MethodDefinition method)
		{
			return method.HasBody && !method.EmptyBody();
		}

		public static bool NoOrEmptyBody(this MethodDefinition method)
		{
			return !method.HasNonEmptyBody();
		}

		public static bool IsIntPtr(this TypeReference type)
		{
			return type.MetadataType == MetadataType.IntPtr;
		}

		public static bool IsUIntPtr(this TypeReference type)
		{
			return type.MetadataType == MetadataType.UIntPtr;
		}

		public static bool IsVoidStar(this TypeReference type)
		{
			return type is PointerType pointer && pointer.ElementType.MetadataType == MetadataType.Void;
		}

		public static bool IsInt32(this TypeReference type)
		{
			return type.MetadataType == MetadataType.Int32;
		}

		public static bool IsBool(this TypeReference type)
		{
			return type.MetadataType == MetadataType.Boolean;
		}
	}
}
