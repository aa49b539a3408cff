using System.Collections.Generic;
using Mono.Cecil;
using System.Linq;
using System;
using AlreTro.Steps.Resolution;
using AlreTro.Steps;

namespace AlreTro
{
    static class Utilities
    {
        public static bool IsWindowsRuntimeAttribute(CustomAttribute ca)
        {
            var fullName = ca.AttributeType.FullName;
            if (fullName == "Windows.Foundation.Metadata.ActivatableAttribute" ||
                fullName == "Windows.Foundation.Metadata.ComposableAttribute" ||
                fullName == "Windows.Foundation.Metadata.DefaultAttribute" ||
                fullName == "Windows.Foundation.Metadata.GuidAttribute" ||
                fullName == "Windows.Foundation.Metadata.OverridableAttribute" ||
                fullName == "Windows.Foundation.Metadata.StaticAttribute")
                return true;

            return false;
        }
        
        public static bool IsLinkTimeAttribute(CustomAttribute ca)
        {
            if (ResolveFromPreserveAttribute.IsRuntimeInitializeOnLoadMethodAttribute(ca.AttributeType))
                return true;

            if (ResolveFromPreserveAttribute.IsPreserveAttribute(ca.AttributeType) ||
                ModificationStep.IsPreserveBodyAttribute(ca.AttributeType) || 
                IsRequiredByNativeAttribute(ca.AttributeType) || 
                IsUsedByNativeAttribute(ca.AttributeType) || 
                IsAlwaysLinkAssemblyAttribute(ca.AttributeType))
                return true;
            
            return false;
        }

        public static IEnumerable<T> WithRequiredByNative<T>(this IEnumerable<T> collection) where T : ICustomAttributeProvider
        {
            return collection.Where(item => HasRequiredByNative(item));
        }

        public static bool HasUsedByNative(ICustomAttributeProvider provider)
        {
            return provider.CustomAttributes.Any(attr => IsUsedByNativeAttribute(attr.AttributeType));
        }

        public static bool HasRequiredByNative(this ICustomAttributeProvider provider)
        {
            var attr = provider.CustomAttributes.FirstOrDefault(ca => IsRequiredByNativeAttribute(ca.AttributeType));
            if (attr == null)
                return false;

            if (!attr.HasConstructorArguments && !attr.HasProperties)
                return true;

            if (attr.ConstructorArguments.Count == 1)
            {
                // An attempt at keeping this as backards compatible as possible.
                // With the cpp backend the old behavior was to include required by native unless the single bool param was set to false
                // With the new .net api and runtime, the default behavior when RequiredByNative has a single param, it is a string: why it is required.
                // If you encounter a single bool parameter 'false', it's also unintentional since the API was for it to default to false but the runtime treats it as true
                // so we mimic the runtimes behavior: if 'it is specified AND it is false' you don't get the required by native behavior
                if (attr.ConstructorArguments[0].Value is bool)
                {
                    return !(bool)attr.ConstructorArguments[0].Value;
                }

                // We are missing support for the "Reason" string as a ConstructorArgument. it should be a no op
                if (attr.ConstructorArguments[0].Value is string && attr.Properties.Count == 0)
                {
                    return true;
                }

                if (attr.Properties.Count == 0)
                {
                    throw new InvalidOperationException(string.Format("Unhandled RequireByNativeCodeAttribute one parameter constructor.  : {0}", attr.Constructor));
                }
            }
            else if (attr.ConstructorArguments.Count == 2)
            {
                if (attr.ConstructorArguments[1].Value is bool)
                {
                    return !(bool)attr.ConstructorArguments[1].Value;
                }
                throw new InvalidOperationException(string.Format("Unhandled RequireByNativeCodeAttribute two parameter constructor : {0}", attr.Constructor));
            }
            else if (attr.ConstructorArguments.Count > 2)
            {
                throw new InvalidOperationException(string.Format("Unhandled RequireByNativeCodeAttribute constructor with {0} parameters : {1}", attr.ConstructorArguments.Count, attr.Constructor));
            }

            // RequiredByNativeAttribute can no longer be constructed with named parameters, but just the attribute is an implicit 'true'
            // this should probably be an invalid state in tragets that ignore this rule.
            foreach (var property in attr.Properties)
            {
                if (property.Name == "Optional")
                    return !(bool)property.Argument.Value;
            }

            return true;
        }

        public static bool IsRequiredByNativeAttribute(TypeReference type)
        {
            return type.FullName == "UnityEngine.Scripting.RequiredByNativeCodeAttribute";
        }

        public static bool IsUsedByNativeAttribute(TypeReference type)
        {
            return type.FullName == "UnityEngine.Scripting.UsedByNativeCodeAttribute";
        }

        public static bool IsAlwaysLinkAssemblyAttribute(TypeReference type)
        {
            return type.FullName == "UnityEngine.Scripting.AlwaysLinkAssemblyAttribute";
        }

        public static IEnumerable<FieldDefinition> AllFieldsOfPossibleNestedType(UnityLinkContext context, TypeReference fieldType, HashSet<TypeDefinition> processed = null)
        {
            if (fieldType is GenericInstanceType genericInstanceType)
            {
                foreach (var type in genericInstanceType.GenericArguments)
                {
                    foreach (var innerField in AllFieldsOfPossibleNestedType(context, type, processed))
                        yield return innerField;
                }
            }
            foreach (var fieldDefinition in AllFieldsOf(context, fieldType.Resolve(), processed))
                yield return fieldDefinition;
        }

        public static IEnumerable<FieldDefinition> AllFieldsOf(UnityLinkContext context, TypeDefinition typeDefinition, HashSet<TypeDefinition> processed = null)
        {
            if (processed == null)
                processed = new HashSet<TypeDefinition>();

            if (processed.Contains(typeDefinition))
                yield break;
            
            processed.Add(typeDefinition);

            foreach (var type in HierarchyChainFor(context, typeDefinition))
            {
                foreach (var fieldDefinition in type.Fields)
                    yield return fieldDefinition;
            }
        }

        static IEnumerable<TypeDefinition> HierarchyChainFor(UnityLinkContext context, TypeDefinition typeDefinition)
        {
            if (typeDefinition == null)
                yield break;

            yield return typeDefinition;

            if (typeDefinition.BaseType == null)
                yield break;

            var baseType = typeDefinition.BaseType.Resolve();
            if (baseType == null)
                throw new StrippingResolutionException(typeDefinition, context);

            foreach (var type in HierarchyChainFor(context, baseType))
            {
                yield return type;
            }
        }
    }
}
