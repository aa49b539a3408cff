using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using Unity.IL2CPP;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
    /// <summary>
    /// Walks backwards from an instruction, pairing each value-producing instruction with the one
    /// that consumes it, to build the stack items that feed it. Evaluation fails on branches and on
    /// any instruction other than dup that pushes more than one value.
    /// </summary>
    internal class BetterStackEvaluator
    {
        private readonly IBodyInspector _inspector;

        public BetterStackEvaluator(IBodyInspector inspector)
        {
            _inspector = inspector;
        }

        /// <summary>
        /// Try to figure out what the stack for this call is pointing at.
        /// </summary>
        public StackEvaluationResult Evaluate(Instruction instruction)
        {
            if (!Evaluate(instruction, out StackItem result))
            {
                return StackEvaluationResult.CreateFailed(_inspector, instruction);
            }

            return new StackEvaluationResult(_inspector, instruction, result);
        }
        
        /// <summary>
        /// Figure out what the code is pointing at when it calls this method
        /// </summary>
        public StackEvaluationResultForCall EvaluateForCall(KnowableCallInstruction knowableCall)
        {
            return EvaluateForCall(knowableCall.CallInstruction);
        }
        
        public StackEvaluationResultForCall EvaluateForCall(CallInstruction call)
        {
            var start = call.Instruction;
            var callMethod = call.Method;
            // Only call and callvirt are accepted; other instructions throw instead of yielding an
            // unknown result.
            if (!start.IsCallOrCallVirt())
            {
                throw new ArgumentException($"{start} was not a call instruction");
            }

            if (!Evaluate(start, out var items))
            {
                return GetUnknownCallResult(call);
            }

            // TypeSpecification of the calls this, e.g. if we have
            // `List<int> { _myScores... `     this will be `List<int>`
            var classReferenceForThisBasedOnStack = StackItemTypeEvaluator.EvaluateThisOfCall(call, items);
            
            // Add the results of the stack eval
            var result = new StackEvaluationResultForCall(_inspector, call, items, classReferenceForThisBasedOnStack);

            // Let's make sure this makes logical sense
            var pushes = StackCountUtils.NetStackCountFor(result);
            // After evaluation the net stack count must equal what the call leaves behind: 0 for
            // void, 1 otherwise. Any other count means instructions were paired wrongly, so the
            // result is reported as unknown.
            var targetPushCount = callMethod.ReturnType.IsVoid() ? 0 : 1;
            
            if (pushes != targetPushCount)
            {
                return GetUnknownCallResult(call);
            }


            return result;
        }

        private StackEvaluationResultForCall GetUnknownCallResult(CallInstruction call)
        {
            return StackEvaluationResultForCall.GetUnknown(_inspector, call);
        }
        
        private bool Evaluate(Instruction originalStart, out StackItem stackItem)
        {
            var collectionStack = new CollectionStack(_inspector.Body, originalStart);
            if (!Evaluate(collectionStack))
            {
                stackItem = null;
                return false;
            }
            
            stackItem = collectionStack.FinalResult;
            // Every load after the first must not be targeted by the scan, or the evaluation
            // fails. The first load is exempt.
            if (stackItem.HasLoads && stackItem.LoadInstructions.Skip(1).Any(ins => _inspector.Scan.IsTargeted(ins)))
            {
                stackItem = null;
                return false;
            }

            return true; 
            
        }

        /// <summary>
        /// Main Evaluation loop
        /// </summary>
        private bool Evaluate(CollectionStack collectionStack)
        {
            // Each pass either completes a finished collector, handles a handler boundary,
            // finishes a no-pop instruction, or opens a new collector. The loop exits only through
            // a return or a throw.
            while (true)
            {
                // Just to make things a little easier, we don't need to write collectionStack.Needle.XYZ for every call
                var needle = collectionStack.Needle;
                
                if (null == needle.Current)
                {
                    throw new ArgumentNullException(nameof(needle.Current));
                }

                var popCount = collectionStack.Needle.PopCount;
                var pushCount = collectionStack.Needle.PushCount;
                
                // If we just created something (and need to pair with a parent consumer)
                if (collectionStack.ReadyToComplete)
                {
                    // If we were able to complete our parent, continue
                    if (collectionStack.CompleteCurrentCollector())
                    {
                        continue;
                    }
                    
                    // Otherwise, we're done
                    return true;
                }
                
                // Process any meta instructions, there go along with things but generally aren't all that useful to care about
                collectionStack.ProcessMeta();

                // Try to figure out if there's something we don't understand, and to bail if needed
                if (NeedToBail(collectionStack, pushCount))
                {
                    return false;
                }

                // If we're an exception handler, we need to collect that as well as everything we might normally do
                if (NeedExceptionStackItem(needle, out ExceptionHandler matchingHandlerStart))
                {
                    // If we were able to complete, continue
                    if (collectionStack.CompleteException(matchingHandlerStart))
                    {
                        continue;
                    }
                    // Otherwise, we're done
                    return true;
                }
                
                // If we are a push and that pop, we just need to collect ourselves
                if (popCount == 0)
                {
                    // True keeps walking and false ends the evaluation successfully.
                    if (HandleNoPop(collectionStack, pushCount))
                    {
                        continue;
                    }
                    return true;
                }

                // If we have a duplicate instruction, we need to specially handle it
                if (needle.Current.IsDup())
                {
                    // Directions to grab only the duplicated value
                    collectionStack.BeginCollector(CollectorType.Dup, 1);
                }
                // Are we the starting instruction?
                else if (ReferenceEquals(needle.Current, collectionStack.OriginalStart))
                {
                    // The starting instruction always collects all of its pops, including when it
                    // pushes nothing.
                    collectionStack.BeginCollector(CollectorType.Collect, popCount);
                }
                else if (pushCount == 0)
                {
                    // An instruction that pushes nothing feeds no later consumer, so its operands
                    // are consumed and discarded.
                    collectionStack.BeginCollector(CollectorType.Skip, popCount);
                }
                else
                {
                    collectionStack.BeginCollector(CollectorType.Collect, popCount);
                }
            }
        }

        /// <summary>
        /// An instruction that pushes one value becomes a concrete item. Pushing nothing is only
        /// allowed for calls, and every other push count throws.
        /// </summary>
        private bool HandleNoPop(CollectionStack collectionStack, int pushCount)
        {
            var needle = collectionStack.Needle;

            if (pushCount == 1)
            {
                return collectionStack.CompleteConcrete();
            }
            
            if (pushCount == 0)
            {
                if (needle.Current.IsCallAny())
                {
                    if (ReferenceEquals(needle.Current, collectionStack.OriginalStart))
                    {
                        // A starting call with no operands and no result is the whole item;
                        // returning false ends the loop.
                        collectionStack.CompleteConcrete();
                        return false;
                    }

                    // If it's not the call we started on, then we need to skip the return value processing.
                    // We want to look at everything that came before the call
                    collectionStack.SkipAndContinue();
                    // And we're good
                    return true;
                }

                throw new NonFatalNotImplementedEditException($"Unhandled push & pop count of 0 for {needle.Current}");
            }

            throw new NonFatalNotImplementedEditException($"Push count was {pushCount} for {needle.Current}");
        }

        private bool NeedExceptionStackItem(CollectionNeedle needle, out ExceptionHandler matchingHandlerStart)
        {
            // The last instruction has no successor, so it cannot be directly followed by a
            // handler.
            if (needle.Current.Next != null && _inspector.Body.HasExceptionHandlers)
            {
                matchingHandlerStart =
                    _inspector.Body.ExceptionHandlers.FirstOrDefault(h => h.HandlerStart == needle.Current.Next);

                if (null != matchingHandlerStart)
                {
                    return true;
                }
            }

            matchingHandlerStart = null;
            return false;
        }

        private bool NeedToBail(CollectionStack collectionStack, int pushCount)
        {
            // A branch at the current or shifted position ends evaluation, because the stack
            // contents there depend on the path taken.
            if (collectionStack.Needle.Current.IsBranch() || collectionStack.Needle.Shifted.IsBranch())
            {
                return true;
            }

            // Dup is the only instruction allowed to push more than one value.
            if (pushCount > 1 && !collectionStack.Needle.Current.IsDup())
            {
                return true;
            }

            return false;
        }
    }
    
}
