/*
 * Extra marking for types that MonoBehaviorUtilities.IsMonoBehaviourOrScriptableObject accepts.
 * The first time such a type is processed, its fields go to MarkField, along with the fields that
 * Utilities.AllFieldsOfPossibleNestedType finds on each field's type. Its methods go to
 * MarkMethod. The _processed set makes each accepted type run at most once.
 */
using System.Linq;
using System.Collections.Generic;
using Mono.Cecil;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Extensions;


namespace AlreTro.Steps.Marking
{
    public class MonoBehaviourMarking : BaseMarkStepExtension
    {
        /// <summary>
        /// Holds types already handled, so a repeated call for the same type returns early.
        /// Rejected types are never stored, so they are checked again on every call.
        /// </summary>
        readonly HashSet<TypeDefinition> _processed = new HashSet<TypeDefinition>();

        public MonoBehaviourMarking(IMarkStepCallbacks callbacks) : base(callbacks) {}

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            if (_processed.Contains(type))
                return;

            if (!MonoBehaviorUtilities.IsMonoBehaviourOrScriptableObject(Context, type))
                return;

            _processed.Add(type);

            MarkNeededFields(type);
            MarkNeededMethods(type);
        }

        void MarkNeededFields(TypeDefinition type)
        {
            foreach (var field in FieldsToMarkFor(type))
                MarkField(field);
        }

        void MarkNeededMethods(TypeDefinition type)
        {
            foreach (var method in MethodsToMarkFor(type))
                MarkMethod(method);
        }

        IEnumerable<FieldDefinition> FieldsToMarkFor(TypeDefinition type)
        {
            return AllPossiblyNeededFields(type).Where(IsFieldNeeded);
        }

        IEnumerable<MethodDefinition> MethodsToMarkFor(TypeDefinition type)
        {
            return AllPossiblyNeededMethods(type).Where(IsMethodNeeded);
        }

        bool IsFieldNeeded(FieldDefinition field)
        {
            return true;
        }

        bool IsMethodNeeded(MethodDefinition method)
        {
            // Under the UltraConservative root strategy every method is kept, including ones with
            // no or empty bodies. Otherwise methods for which NoOrEmptyBody is true are skipped.
            if (Context.UnityRootStrategy == UnityRootResolutionStrategy.UltraConservative)
                return true;

            if (method.NoOrEmptyBody())
                return false;

            return true;
        }

        IEnumerable<FieldDefinition> AllPossiblyNeededFields(TypeDefinition type)
        {
            foreach (var field in type.Fields)
            {
                yield return field;

                // Each field is yielded before the nested fields of its type, so those nested
                // fields are marked right after the field that owns them.
                foreach (var nestedField in Utilities.AllFieldsOfPossibleNestedType(Context, field.FieldType))
                    yield return nestedField;
            }
        }

        IEnumerable<MethodDefinition> AllPossiblyNeededMethods(TypeDefinition type)
        {
            return type.Methods;
        }
    }
}
