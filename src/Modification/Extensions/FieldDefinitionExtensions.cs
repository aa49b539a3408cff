/*
 * Decides whether a method may access a field. Public fields pass, as do callers in the field's
 * own type or, per IsNestedTypeUnder, nested under it. Other callers must pass the protected or
 * internal check.
 */
using Mono.Cecil;
using Unity.IL2CPP;

namespace AlreTro.Modification.Extensions
{
	public static class FieldDefinitionExtensions
	{
		public static bool IsVisibileTo(this FieldDefinition field, MethodDefinition caller)
		{
			if (!field.IsPublic && caller.DeclaringType != field.DeclaringType && !caller.DeclaringType.IsNestedTypeUnder(field.DeclaringType))
			{
				if (field.IsProtected() && caller.DeclaringType.DerivesFrom(field.DeclaringType, false))
				{
					return true;
				}
				if (field.IsInternal() && field.DeclaringType.Module == caller.DeclaringType.Module)
				{
					return true;
				}
				return false;
			}
			return true;
		}

		public static bool IsProtected(this FieldDefinition field)
		{
			// FieldAttributes.Family is 4, so HasFlag also matches FamORAssem (5) and Public (6),
			// but not Assembly (3).
			return field.Attributes.HasFlag(FieldAttributes.Family);
		}

		public static bool IsInternal(this FieldDefinition field)
		{
			return field.IsAssembly || field.IsFamilyOrAssembly;
		}
	}
}
