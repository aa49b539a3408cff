/*
 * Exceptions for types that cannot be resolved during stripping. Each public constructor builds
 * its message, logs it through the context at high importance, and then passes it to the base
 * exception.
 */
using System;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro
{
    public class StrippingResolutionException : Exception
    {
        private static string FormatMessage(TypeReference type, UnityLinkContext context)
        {
            string error = string.Format("ERROR: Failed to resolve type {0} in assembly {1} when linking against the `{2}` profile", type, type.Module.Assembly.FullName, context.DotnetProfile);
            context.LogMessage(MessageImportance.High, error);
            return error;
        }

        public StrippingResolutionException(TypeReference type, UnityLinkContext context) : this(FormatMessage(type, context))
        {
        }

        /// <summary>
        /// Lets a subclass supply its own already-logged message, as
        /// StrippingResolutionBaseTypeException does.
        /// </summary>
        protected StrippingResolutionException(string message) : base(message)
        {
        }
    }

    public class StrippingResolutionBaseTypeException : StrippingResolutionException
    {
        private static string FormatMessage(TypeReference baseType, TypeReference type, UnityLinkContext context)
        {
            // This message names the assembly by its simple name with .dll appended, while the
            // base class uses the assembly's full name.
            string error = string.Format("ERROR: Failed to resolve base type {0} for type {1} in assembly {2}.dll when linking against the {3} profile", baseType, type, type.Module.Assembly.Name.Name, context.DotnetProfile);
            context.LogMessage(MessageImportance.High, error);
            return error;
        }

        public StrippingResolutionBaseTypeException(TypeReference baseType, TypeReference type, UnityLinkContext context) : base(FormatMessage(baseType, type, context))
        {
        }
    }
}
