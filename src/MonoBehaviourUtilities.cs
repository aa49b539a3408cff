/*
 * Identifies types deriving from the UnityEngine MonoBehaviour or ScriptableObject classes, and
 * finds the MonoBehaviour type itself among the context's assemblies, in both cases by comparing
 * full type names.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace AlreTro
{
    internal static class MonoBehaviorUtilities
    {
        public const string MonoBehaviourFullName = "UnityEngine.MonoBehaviour";

        /// <summary>
        /// Walks the base-type chain recursively until it reaches one of the two names or a type
        /// without a base. A base that cannot be resolved throws
        /// StrippingResolutionBaseTypeException instead of returning false.
        /// </summary>
        public static bool IsMonoBehaviourOrScriptableObject(UnityLinkContext context, TypeDefinition type)
        {
            if (type.FullName == MonoBehaviourFullName)
                return true;
            if (type.BaseType == null)
                return false;
            if (type.BaseType.FullName == MonoBehaviourFullName ||
                type.BaseType.FullName == "UnityEngine.ScriptableObject")
                return true;
            if (type.BaseType.Resolve() == null)
                throw new StrippingResolutionBaseTypeException(type.BaseType, type, context);
            return IsMonoBehaviourOrScriptableObject(context, type.BaseType.Resolve());
        }

        public static TypeDefinition FindMonoBehaviour(UnityLinkContext context)
        {
            var seenAssemblies = new HashSet<AssemblyDefinition>();
            foreach (var assembly in context.GetAssemblies())
            {
                seenAssemblies.Add(assembly);

                // Only each main module's top-level types are searched, and the first assembly
                // that contains the name wins; null means no assembly defines it.
                TypeDefinition monoBehaviour = assembly.MainModule.Types.FirstOrDefault(t => t.FullName == MonoBehaviourFullName);
                
                if (monoBehaviour != null)
                    return monoBehaviour;
            }

            return null;
        }
    }
}
