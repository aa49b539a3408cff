/*
 * Bundles a method body with a scan and several evaluators and analyzers as read-only properties,
 * so analysis code reaches them through one object.
 */
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification
{
    public interface IBodyInspector
    {
        MethodBody Body { get; }
        BodyScan Scan { get; }
        StackEvaluator StackEvaluator { get; }
        CallEvaluator CallEvaluator { get; }
        BranchEvaluator BranchEvaluator { get; }
        StaticConstructorAnalyzer StaticConstructorAnalyzer { get; }
        SideEffectEvaluator SideEffectEvaluator { get; }
    }
}
