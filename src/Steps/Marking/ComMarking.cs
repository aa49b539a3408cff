/*
 * Takes each processed type that is neither imported nor Windows Runtime and has methods. For
 * every interface it implements that resolves to an imported or Windows Runtime type, it marks all
 * of that interface's methods. Interfaces that cannot be resolved are skipped, and types without
 * methods are left alone even if they implement such interfaces.
 */
using Mono.Cecil;

namespace AlreTro.Steps.Marking
{
    public class ComMarking : BaseMarkStepExtension
    {
        public ComMarking(IMarkStepCallbacks callbacks) : base(callbacks) {}

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            DoAdditionalTypeProcessingForOverridenInteropMethods(type);
        }

        private void DoAdditionalTypeProcessingForOverridenInteropMethods(TypeDefinition type)
        {
            if (type.IsImport || type.IsWindowsRuntime)
                return;

            if (!type.HasMethods)
                return;

            if (type.HasInterfaces)
            {
                foreach (var iface in type.Interfaces)
                {
                    var resolvedInterface = ResolveTypeDefinition(iface.InterfaceType);
                    if (resolvedInterface == null)
                        continue;

                    if (!resolvedInterface.IsImport && !resolvedInterface.IsWindowsRuntime)
                        continue;

                    MarkMethods(resolvedInterface);
                }
            }
        }
    }
}
