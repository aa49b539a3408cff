/*
 * Declares a pass that can requeue a method after given dependencies and answer per-method
 * queries, plus a reset hook for body changes.
 */
using Mono.Cecil;
using System.Collections.Generic;
using AlreTro.Modification.Actions;

namespace AlreTro.Modification
{
    public interface IModificationPass
    {
        void ReenqueueAfter(MethodDefinition method, IEnumerable<MethodDefinition> dependencies);
        bool CouldBeProcessedFurther(MethodDefinition method);
        bool IsLinkableMethod(MethodDefinition method);
    }

    public interface IResetOnBodyChanged
    {
        void ResetOnBodyChanged();
    }
}
