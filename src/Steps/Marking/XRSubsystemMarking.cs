using System.Collections.Generic;
using Mono.Cecil;

namespace AlreTro.Steps.Marking
{
    public class XRSubsystemMarking : BaseMarkStepExtension
    {
        private readonly HashSet<TypeDefinition> _processed = new HashSet<TypeDefinition>();

        public XRSubsystemMarking(IMarkStepCallbacks callbacks)
            : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            // if type has already processed, do nothing
            if (_processed.Contains(type))
            {
                return;
            }

            // process only if the type implements or inherits ISubsystem or ISubsystemDescriptor
            if (!ImplementsOrInheritsISubsystemOrISubsystemDescriptor(type))
            {
                return;
            }

            // keep track of processed type
            _processed.Add(type);

            // be sure to preserve type's default constructor.
            MarkDefaultConstructor(type);
        }

        private static bool ImplementsOrInheritsISubsystemOrISubsystemDescriptor(TypeDefinition type)
        {
            // if there's no inheritance left, return false
            if (type == null || type.BaseType == null)
            {
                return false;
            }

            if (ImplementsISubsystemOrISubsystemDescriptor(type))
            {
                return true;
            }

            // then check inheritance
            return ImplementsOrInheritsISubsystemOrISubsystemDescriptor(type.BaseType.Resolve());
        }

        private static bool ImplementsISubsystemOrISubsystemDescriptor(TypeDefinition type)
        {
            // if there are no declared interfaces, return false
            if (!type.HasInterfaces)
            {
                return false;
            }

            foreach (var iface in type.Interfaces)
            {
                var interfaceName = iface.InterfaceType.FullName;

                // check if implements directly.
                if (interfaceName == "UnityEngine.Experimental.ISubsystem" ||
                    interfaceName == "UnityEngine.Experimental.ISubsystemDescriptor" ||
                    interfaceName == "UnityEngine.ISubsystem" ||
                    interfaceName == "UnityEngine.ISubsystemDescriptor")
                {
                    return true;
                }
            }

            return false;
        }
    }
}
