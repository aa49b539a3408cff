/*
 * Sorts assemblies, and methods by the assembly of their declaring type's module, into Unity, core
 * and user groups, using assembly names and a module attribute. User means neither Unity nor core.
 * The method checks just reuse the assembly checks. It also tells whether an assembly's linker
 * action allows method bodies to be rewritten.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro
{
	public static class AssemblyUtils
	{
		public static bool IsUnityEngineModuleAttributeType(TypeReference type)
		{
			return type.FullName == "UnityEngine.UnityEngineModuleAssembly";
		}

		public static bool IsUser(this AssemblyDefinition asm)
		{
			return !IsUnity(asm) && !IsCore(asm);
		}

		public static bool IsUnity(this AssemblyDefinition asm)
		{
			return IsUnityEngineFacade(asm) || IsUnityEngineModule(asm) || IsUnityPackage(asm);
		}

		public static bool IsUnityPackage(this AssemblyDefinition asm)
		{
			return asm.Name.Name.StartsWith("Unity.");
		}

		public static bool IsUnityEngineFacade(this AssemblyDefinition asm)
		{
			return asm.Name.Name == "UnityEngine";
		}

		public static bool IsUnityEngineModule(this AssemblyDefinition asm)
		{
			// An assembly counts as an engine module if any of its attributes has that exact full
			// type name; the attribute's arguments are not read.
			return asm.CustomAttributes.Any(attr => AssemblyUtils.IsUnityEngineModuleAttributeType(attr.AttributeType));
		}

		public static bool IsCore(this AssemblyDefinition asm)
		{
			// Names starting with "Microsoft.Xbox" are never core here, even if the linker's own
			// check would say so, so they fall to Unity or user.
			if (asm.Name.Name.StartsWith("Microsoft.Xbox"))
				return false;
			return LinkContext.IsCore(asm.Name) || asm.IsCoreToUs();
		}

		/// <summary>
		/// Adds name rules beyond the linker's core list: a "Mono." or "I18N" prefix, or the exact
		/// name "netstandard".
		/// </summary>
		private static bool IsCoreToUs(this AssemblyDefinition asm)
		{
			if (asm.Name.Name.StartsWith("Mono."))
				return true;
			if (asm.Name.Name.StartsWith("I18N"))
				return true;
			if (asm.Name.Name == "netstandard")
				return true;
			return false;
		}

		public static bool IsDefinedInCore(this MethodDefinition method)
		{
			return method.DeclaringType.Module.Assembly.IsCore();
		}

		public static bool IsDefinedInUnity(this MethodDefinition method)
		{
			return method.DeclaringType.Module.Assembly.IsUnity();
		}

		public static bool IsDefinedInUser(this MethodDefinition method)
		{
			return method.DeclaringType.Module.Assembly.IsUser();
		}

		public static bool AllowBodyModificationForAssemblyAction(LinkContext context, AssemblyDefinition assembly)
		{
			// Only these three actions return true; any other action falls through to false.
			switch (context.Annotations.GetAction(assembly))
			{
				case AssemblyAction.Link:
				case AssemblyAction.AddBypassNGen:
				case AssemblyAction.AddBypassNGenUsed:
					return true;
			}

			return false;
		}
	}
}
