/*
 * In each assembly whose action is Link and which references a test framework, marks every method
 * with an attribute from the NUnit.Framework or UnityEngine.TestTools namespaces. The step also
 * marks those attribute types and the declaring type's parameterless instance constructor.
 * IsTestAssembly is also used by ResolveAssemblyDirectoryStep to keep test assemblies.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps.Resolution
{
    public class ResolveTestsStep : BaseResolveStep
    {
        public override void Process(LinkContext context)
        {
            foreach (AssemblyDefinition assembly in context.GetAssemblies())
            {
                // Assemblies with any other action, such as Copy, are not scanned, even when they
                // are test assemblies.
                if (context.Annotations.GetAction(assembly) == AssemblyAction.Link && IsTestAssembly(assembly))
                {
                    foreach (TypeDefinition type in assembly.MainModule.AllDefinedTypes())
                        ProcessType(context, type);
                }
            }
        }

        public static bool IsTestAssembly(AssemblyDefinition assembly)
        {
            // Reference names are compared exactly and case-sensitively, and the version of the
            // referenced assembly plays no part.
            return assembly.MainModule.AssemblyReferences.Any(asm =>
                {
                    string name = asm.Name;

                    return name == "nunit.framework" ||
                        name == "UnityEngine.TestRunner";
                });
        }

        private void ProcessType(LinkContext context, TypeDefinition type)
        {
            foreach (var method in type.Methods)
                ProcessMethod(context, method);
        }

        private void ProcessMethod(LinkContext context, MethodDefinition method)
        {
            if (!method.HasCustomAttributes)
                return;

            bool hasNunitAttribute = false;

            foreach (var attribute in method.CustomAttributes)
            {
                // The namespace must match exactly, so an attribute from NUnit.Framework.Internal
                // does not count.
                var ns = attribute.AttributeType.Namespace;

                if (ns == "NUnit.Framework" || ns == "UnityEngine.TestTools")
                {
                    hasNunitAttribute = true;
                    // The attribute type is marked only if it resolves. The method is still marked
                    // when none of its attributes resolve.
                    var attributeType = attribute.AttributeType.Resolve();

                    if (attributeType != null)
                        context.Annotations.Mark(attributeType);
                }
            }

            if (hasNunitAttribute)
            {
                // The constructor is kept alongside the method because an instance test method
                // needs an instance of its declaring type.
                MarkDefaultConstructor(context, method.DeclaringType);
                MarkMethod(context, method);
            }
        }

        private void MarkDefaultConstructor(LinkContext context, TypeDefinition type)
        {
            // A type with no such constructor simply gets no constructor marked.
            var ctor = type.Methods.FirstOrDefault(method => method.IsConstructor && !method.IsStatic && !method.HasParameters);

            if (ctor != null)
                MarkMethod(context, ctor);
        }
    }
}
