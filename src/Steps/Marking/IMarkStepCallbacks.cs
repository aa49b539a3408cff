/*
 * Callbacks through which mark-step code marks attributes, methods, types, fields and properties,
 * reports unresolved references, resolves type definitions and reaches the link context; some
 * members take Cecil references, others definitions.
 */
using Mono.Cecil;

namespace AlreTro.Steps.Marking
{
    public interface IMarkStepCallbacks
    {
        UnityLinkContext Context { get; }
        void MarkCustomAttribute(CustomAttribute attribute);
        void MarkMethod(MethodReference method);
        void MarkType(TypeReference type);
        void MarkMethods(TypeDefinition type);
        void MarkField(FieldReference reference);
        void MarkProperty(PropertyDefinition prop);
        void MarkDefaultConstructor(TypeDefinition type);
        void MarkMethodIfNotNull(MethodReference method);
        void HandleUnresolvedType(TypeReference reference);
        void HandleUnresolvedMethod(MethodReference reference);
        TypeDefinition ResolveTypeDefinition(TypeReference type);
    }
}
