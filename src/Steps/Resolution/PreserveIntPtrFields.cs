/*
 * Marks each IntPtr-typed field, and the IntPtr type itself, in marked top-level types whose
 * namespace starts with UnityEngine or UnityEditor. The namespace and mark checks apply only to
 * top-level types of each assembly's main module. Their nested types are then visited recursively
 * without either check.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps.Resolution
{
    public class PreserveIntPtrFields : BaseResolveStep
    {
        public override void Process(LinkContext context)
        {
            foreach (var assembly in context.GetAssemblies())
            {
                foreach (var type in assembly.MainModule.Types.Where(IsInUnityNamespace))
                {
                    if (context.Annotations.IsMarked(type))
                        PreserveIntPtrFieldsInType(context, type);
                }
            }
        }

        private static void PreserveIntPtrFieldsInType(LinkContext context, TypeDefinition type)
        {
            // Fields of the type itself are handled before recursing, so every nesting level is
            // covered through the same path.
            PreserveAllIntPtrFields(context, type);
            foreach (var nested in type.NestedTypes)
                PreserveIntPtrFieldsInType(context, nested);
        }

        private static void PreserveAllIntPtrFields(LinkContext context, TypeDefinition type)
        {
            foreach (var field in type.Fields)
            {
                // Only the IntPtr metadata type matches, so UIntPtr or pointer-typed fields are
                // not kept by this step.
                if (field.FieldType.MetadataType == MetadataType.IntPtr)
                {
                    context.Annotations.Mark(field);
                    context.Annotations.Mark(field.FieldType);
                }
            }
        }

        private bool IsInUnityNamespace(TypeDefinition type)
        {
            // The prefix test is case-sensitive and also matches longer names, for example both
            // UnityEngine.UI and UnityEditorInternal.
            return type.Namespace.StartsWith("UnityEngine") || type.Namespace.StartsWith("UnityEditor");
        }
    }
}
