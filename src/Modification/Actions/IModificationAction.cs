/*
 * Named action applied to a method; CaptureAction returns a BaseAppliedAction.
 */
using Mono.Cecil;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    internal interface IModificationAction
    {
        BaseAppliedAction CaptureAction();
        void Apply(MethodDefinition method);
        string Name { get; }
    }
}
