using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Branching;
using AlreTro.Modification.ExceptionHandlers;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
    public class EmptyScopeRemovalStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.EmptyScopeRemoval;

        protected override PassResult Process(MethodDefinition method)
        {
            var allTryBlocks = Inspector.Scan.TryBlocks;

            foreach (var tryBlock in allTryBlocks)
            {
                var otherTryBlocks = allTryBlocks.Where(b => b != tryBlock).ToArray();

                if (tryBlock.HasEmptyTry && tryBlock.HasCatches)
                    return RemoveEmptyTryWithCatches(tryBlock, otherTryBlocks);
                if (tryBlock.HasEmptyFinally)
                    return RemoveEmptyFinally(tryBlock, otherTryBlocks);
                if (tryBlock.RethrownOnlyCatches.Any())
                    if (RemoveUnnecessaryCatchAndRethrows(tryBlock, otherTryBlocks))
                        return PassResult.Modified;
            }

            return PassResult.NoneAvailable;
        }

        private PassResult RemoveEmptyTryWithCatches(TryBlock tryBlock, TryBlock[] otherTryBlocks)
        {
            using (var pendingEdits = Edit())
            {
                if (CatchHasSharedLeave(tryBlock.Catches.Last(), otherTryBlocks))
                    if (tryBlock.EntireRange.Start.Operand == tryBlock.EntireRange.End.Operand)
                        pendingEdits.RemoveRange(tryBlock.EntireRange.Start.Next, tryBlock.EntireRange.End);
                    else
                        throw new AbortedEditException("Don't know how to safely remove try/catch and leave the shared leave behind");
                else
                    pendingEdits.RemoveRange(tryBlock.EntireRange);

                return pendingEdits.Apply();
            }
        }

        private PassResult RemoveEmptyFinally(TryBlock tryBlock, TryBlock[] otherTryBlocks)
        {
            using (var pendingEdits = Edit())
            {
                BetterExceptionHandler handler = tryBlock.Finally;
                CheckAndAddTrailingNoOpRemovalIfNecessary(pendingEdits, tryBlock);
                CheckAndAddLeadingNoOpRemovalIfNecessary(pendingEdits, tryBlock, otherTryBlocks);
                pendingEdits.RemoveRange(handler.Range);

                foreach (var otherLeave in tryBlock.TryRange.Sequence.Where(ins => ins.IsLeave()))
                    if (otherLeave != tryBlock.TryRange.End)
                        if (!tryBlock.InnerBlocks(otherTryBlocks).Any(b => b.Contains(otherLeave)))
                            if (!tryBlock.OuterBlocks(otherTryBlocks).Any(b => b.Contains(otherLeave) && !b.Contains((Instruction) otherLeave.Operand)))
                            {
                                OpCode replacement = otherLeave.OpCode.Code == Code.Leave_S ? OpCodes.Br_S : OpCodes.Br;
                                var newBranch = new ReplacementInstruction(replacement, otherLeave.Operand);
                                pendingEdits.Replace(otherLeave, newBranch);
                            }

                if (tryBlock.TryEndsWithLeave && !TryRangeHasSharedLeave(tryBlock, otherTryBlocks))
                    pendingEdits.Remove(tryBlock.TryRange.End);

                return pendingEdits.Apply();
            }
        }

        private bool RemoveUnnecessaryCatchAndRethrows(TryBlock tryBlock, TryBlock[] otherTryBlocks)
        {
            return false;
        }

        private static bool CatchHasSharedLeave(BetterExceptionHandler handler, TryBlock[] otherBlocks)
        {
            return otherBlocks.Any(b => b.TryRange.End == handler.Range.End);
        }

        private static bool TryRangeHasSharedLeave(TryBlock tryBlock, TryBlock[] otherBlocks)
        {
            if (otherBlocks.Length == 0)
                return false;

            Instruction candidate = tryBlock.TryRange.End;
            if (!candidate.IsLeave())
                return false;

            if (otherBlocks.SelectMany(b => b.Catches).Where(h => h.Range.End == candidate).Any())
                return true;

            IEnumerable<TryBlock> notEndingWithLeave = otherBlocks.Where(b => !b.TryEndsWithLeave);
            var target = (Instruction) candidate.Operand;

            if (notEndingWithLeave.Where(b => target.IsOutsideOf(b) && b.InnerOrOuter(tryBlock)).Any())
                return true;

            return false;
        }

        private void CheckAndAddTrailingNoOpRemovalIfNecessary(BodyEditor pendingEdits, TryBlock tryBlock)
        {
            if (tryBlock.TryRange.End.IsLeave())
                if (tryBlock.TryRange.End.IsForwardUnconditionalBranch())
                {
                    var target = (Instruction) tryBlock.TryRange.End.Operand;
                    if (target.IsNoOp())
                    {
                        if (Inspector.Scan.TargetedBy(target).Where(branch => !tryBlock.EntireRange.Contains(branch)).Any())
                            return;

                        pendingEdits.Remove(target);
                    }
                }
        }

        private static void CheckAndAddLeadingNoOpRemovalIfNecessary(BodyEditor pendingEdits, TryBlock tryBlock, TryBlock[] otherTryBlocks)
        {
            Instruction possibleNoopSharedByLeaveThatIsNoLongerNeeded = tryBlock.TryRange.Start.Previous;
            if (possibleNoopSharedByLeaveThatIsNoLongerNeeded != null && possibleNoopSharedByLeaveThatIsNoLongerNeeded.IsNoOp())
                if (otherTryBlocks.Where(
                        b => b.TryRange.Contains(tryBlock.TryRange.Start) && !b.TryRange.Contains(possibleNoopSharedByLeaveThatIsNoLongerNeeded)).Any())
                    return;
                else
                    pendingEdits.Remove(possibleNoopSharedByLeaveThatIsNoLongerNeeded);
        }
    }
}
