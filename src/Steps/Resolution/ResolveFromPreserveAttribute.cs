/*
 * Marks types and members that carry a Preserve attribute, meaning any attribute named
 * PreserveAttribute or derived from one. A type with the attribute is marked together with its
 * parameterless instance constructor and all its nested types, recursively. Every type gets this
 * treatment when its assembly carries the attribute. Methods, fields, properties and events with
 * the attribute are marked individually on every type visited, whether or not the type itself is
 * preserved.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro.Steps.Resolution
{
    internal class ResolveFromPreserveAttribute : BaseResolveStep
    {
        public override void Process(LinkContext context)
        {
            foreach (AssemblyDefinition assembly in context.GetAssemblies())
            {
                // The assembly-level flag is computed once and passed down to every top-level and
                // nested type.
                bool hasPreserveAttribute = HasPreserveAttribute(assembly);

                foreach (var type in assembly.MainModule.Types)
                    ProcessType(type, context, hasPreserveAttribute);
            }
        }

        private void ProcessType(TypeDefinition type, LinkContext context, bool assemblyHasPreserveAttribute)
        {
            if (HasPreserveAttribute(type) || assemblyHasPreserveAttribute)
                MarkTypeForPreserveAttribute(type, context);

            MarkMethods(context, type.Methods.Where(HasPreserveAttribute));
            MarkFields(context, type.Fields.Where(HasPreserveAttribute));
            MarkProperties(context, type.Properties.Where(HasPreserveAttribute));
            MarkEvents(context, type.Events.Where(HasPreserveAttribute));

            // Nested types are visited again here even when MarkTypeForPreserveAttribute already
            // marked them. This way, attributes on their own members are still honoured.
            foreach (var nestedType in type.NestedTypes)
                ProcessType(nestedType, context, assemblyHasPreserveAttribute);
        }

        protected void MarkDefaultConstructor(TypeDefinition type, LinkContext context)
        {
            if (type == null || !type.HasMethods)
                return;

            // Only an instance constructor with no parameters qualifies. A static constructor or
            // one with arguments is left alone.
            MarkMethodsIf(context, type.Methods,
                method => method.IsConstructor && !method.IsStatic && !method.HasParameters);
        }

        private void MarkTypeForPreserveAttribute(TypeDefinition type, LinkContext context)
        {
            context.Annotations.Mark(type);
            MarkDefaultConstructor(type, context);

            foreach (var nested in type.NestedTypes)
                MarkTypeForPreserveAttribute(nested, context);
        }

        private static bool HasPreserveAttribute(ICustomAttributeProvider provider)
        {
            return provider.CustomAttributes.Any(c => IsPreserveAttribute(c.AttributeType));
        }

        /// <summary>
        /// Matches by simple name in any namespace first. Otherwise it resolves the type and walks
        /// up its base types. For example, class KeepAttribute : PreserveAttribute fails the name
        /// test, then its base matches and the result is true. A type that cannot be resolved ends
        /// the walk with false.
        /// </summary>
        public static bool IsPreserveAttribute(TypeReference arg)
        {
            if (arg.Name == "PreserveAttribute")
                return true;

            var td = arg.Resolve();
            if (td == null)
                return false;

            var baseType = td.BaseType;
            return baseType != null && IsPreserveAttribute(baseType);
        }

        /// <summary>
        /// Compares the full name exactly and does not walk base types, unlike IsPreserveAttribute.
        /// </summary>
        public static bool IsRuntimeInitializeOnLoadMethodAttribute(TypeReference arg)
        {
            return arg.FullName == "UnityEngine.RuntimeInitializeOnLoadMethodAttribute";
        }
    }
}
