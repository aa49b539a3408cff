/*
 * Removes conditional forward branches whose outcome is fixed by a single known stack value,
 * together with code that can no longer be reached. Process takes the first such branch and
 * removes its operand loads and the branch itself. It then follows the method's control flow while
 * refusing that branch's other paths, and removes every instruction not reached in contiguous
 * runs. One branch is rewritten per call, and any others are left unedited by that call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
    public class UnreachableBranchRemovalStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.UnreachableBranchRemoval;

        protected override PassResult Process(MethodDefinition method)
        {
            // A branch qualifies only if its path is known and its popped values each have a
            // single possibility.
            var evaluationResults = (from b in Inspector.BranchEvaluator.EvaluateForwardConditionalBranches()
                where b.IsPathKnown && !b.StackEvaluation.HasMultipleValues
                select b).ToArray();

            if (evaluationResults.Length == 0)
                return PassResult.NoneAvailable;

            using (var editor = Edit())
            {
                foreach (var result in evaluationResults)
                {
                    // Reachability is computed before any edit is queued, so it runs on the
                    // unedited body.
                    var range = EvaluateUnreachable(result);

                    // Two-operand branches also have their second value load removed.
                    if (result.StackEvaluation.Pops2OrMore)
                        editor.Remove(result.StackEvaluation.Value2[0].ForRemove);

                    editor.Remove(result.StackEvaluation.Value1[0].ForRemove);
                    // The branch is removed together with the instruction the known path continues
                    // at.
                    editor.Remove(result.BranchInstruction.Instruction, result.DeterminedPath.Next);

                    foreach (var r in range)
                        editor.RemoveRange(r);

                    // Returning inside the loop means only the first result is applied per call.
                    return editor.Apply();
                }
            }
            return PassResult.NoneAvailable;
        }

        private InstructionRange[] EvaluateUnreachable(BranchEvalutationResult evalutationResult)
        {
            // Only known-path results may be passed; any other result throws.
            if (!evalutationResult.IsPathKnown)
                throw new ArgumentException();

            var pathFilter = new UnreachablePaths(evalutationResult);
            // Follow is given the filter as its edge test, and the instructions it returns count
            // as reachable.
            var marked = Inspector.Follow(pathFilter.ShouldFollow);
            return CollectUnmarkedSequences(evalutationResult.Body, marked);
        }

        private static InstructionRange[] CollectUnmarkedSequences(MethodBody body, HashSet<Instruction> marked)
        {
            // When every instruction was reached there is nothing to remove; count equality relies
            // on marked holding only this body's instructions.
            if (body.Instructions.Count == marked.Count)
                return new InstructionRange[0];

            var list = new List<InstructionRange>();
            var sequence = new List<Instruction>();
            // Groups unreached instructions into maximal runs in body order: for A B C D E with B,
            // C and E unreached, the result is [B C] and [E].
            foreach (var instruction in body.Instructions)
            {
                if (!marked.Contains(instruction))
                {
                    sequence.Add(instruction);
                    continue;
                }
                if (sequence.Count <= 0)
                    continue;
                list.Add(new InstructionRange(sequence.ToArray()));
                sequence.Clear();
            }
            // Flushes a run that reaches the end of the body.
            if (sequence.Count > 0)
                list.Add(new InstructionRange(sequence.ToArray()));
            return list.ToArray();
        }

        private class UnreachablePaths
        {
            /// <summary>
            /// Every path of the branch except the determined one.
            /// </summary>
            private readonly BranchPath[] _unreachable;

            public UnreachablePaths(BranchEvalutationResult evalutationResult)
            {
                _unreachable = UnreachablePathsFor(evalutationResult).ToArray();
            }

            public bool ShouldFollow(Instruction source, Instruction next)
            {
                // An edge is followed unless it leaves this branch toward one of its unreachable
                // targets.
                return !Contains(source, next);
            }

            public bool Contains(Instruction source, Instruction next)
            {
                // Both the branch instruction and the target are compared by reference.
                return _unreachable.Any(path => path.Branch == source && path.Next == next);
            }

            private static IEnumerable<BranchPath> UnreachablePathsFor(BranchEvalutationResult branchEvalResult)
            {
                // Paths are compared with !=, so BranchPath equality decides which path is
                // excluded.
                return branchEvalResult.BranchInstruction.AllPaths.Where(p => p != branchEvalResult.DeterminedPath);
            }
        }
    }
}
