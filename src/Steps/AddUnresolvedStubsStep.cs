/*
 * Asks MissingMethodStubber to add stubs for the context's unresolved types and methods across its
 * assemblies, passing System.Exception and a message naming the method's full name; a helper
 * marks, in the annotations, whatever GetTypeModule returns for a type.
 */
using System;
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps
{
    class AddUnresolvedStubsStep : BaseUnityStep
    {
        protected override void Process()
        {
            var stubber = new MissingMethodStubber();
            stubber.AddMethodStubs(Context.GetAssemblies(), Context.UnresolvedTypes, Context.UnresolvedMethods, "System.Exception", UnresolvedMethodExceptionMessageFor, true);
        }

        internal static void MarkAssemblyOfType(UnityLinkContext context, TypeReference type)
        {
            context.Annotations.Mark(MissingMethodStubber.GetTypeModule(type, context.GetAssemblies()));
        }

        string UnresolvedMethodExceptionMessageFor(MethodReference method)
        {
            return String.Format("Error: called non-existent method {0}", method.FullName);
        }
    }
}
