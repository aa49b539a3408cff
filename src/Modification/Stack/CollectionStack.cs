/*
 * Rebuilds the operand tree of one instruction by walking its method body backwards from it. Each
 * instruction that pops operands opens a collector sized to its pop count. Each item built by the
 * factory is recorded into the topmost collector, and once a collector holds enough items it is
 * popped and turned into an item for the collector below. ProcessMeta pushes the prefixes in front
 * of the current position onto a second stack, and CompleteAndRecord pops one entry each time it
 * finishes an item. The walk ends when finishing an item leaves no collector open, and that item
 * is FinalResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
    /// <summary>
    /// The main logic used by the BetterStackEvaluator<br/>
    /// Tracks the status of tracking what we're collecting/collected
    /// </summary>
    [DebuggerDisplay("{CurrentCollectorType} ({StatusForDebugging}) (Collector Stack: {StackCount}) ")]
    internal class CollectionStack
    {
        /// <summary>
        /// The top is the innermost consumer still gathering operands; when OriginalStart pops
        /// operands, its collector sits at the bottom.
        /// </summary>
        private readonly Stack<CollectionStackCollector> _collectorStack = new Stack<CollectionStackCollector>();
        /// <summary>
        /// Holds one entry per ProcessMeta call: the prefixes skipped there, or null when there
        /// were none.
        /// </summary>
        private readonly Stack<Instruction[]> _metaStack = new Stack<Instruction[]>();
        private readonly Instruction _originalStart;
        private readonly CollectionNeedle _needle;
        private readonly StackItemFactory _factory;

        /// <summary>
        /// Holds the item completed most recently, so once the walk ends it is the tree for
        /// OriginalStart; SkipAndContinue resets it to null.
        /// </summary>
        private StackItem _finalResult;

        public CollectionStack(MethodBody body, Instruction originalStart)
        {
            _originalStart = originalStart;
            _needle = new CollectionNeedle(originalStart);
            _factory = new StackItemFactory(body, this);
        }

        public StackItemFactory Factory => _factory;
        public Instruction OriginalStart => _originalStart;
        public CollectionNeedle Needle => _needle;
        private bool CurrentCollectionComplete => _collectorStack.Count > 0 && _collectorStack.Peek().Complete;
        private CollectorType CurrentCollectorType => _collectorStack.Count == 0
            ? CollectorType.None
            : _collectorStack.Peek().CollectorType;

        private int StackCount => _collectorStack.Count;

        private string StatusForDebugging
        {
            get
            {
                if (_collectorStack.Count == 0)
                {
                    return "Init/Done";
                }
                
                if (CurrentCollectionComplete)
                {
                    return "Ready";
                }

                var peek = _collectorStack.Peek();
                return $"Iterating {peek.CurrentCount} of {peek.TotalCount}";
            }
        }

        public StackItem FinalResult => _finalResult;

        private bool NeedToContinue => _collectorStack.Count > 0;

        public bool ReadyToComplete => CurrentCollectionComplete;

        public Instruction[] PeekMeta() => _metaStack.Peek();
        
        public void ProcessMeta()
        {
            if(_collectorStack.Count > 0 &&  _collectorStack.Peek().Complete)
            {
                //The Meta is part of our instructions to copy, so don't process meta if we are reading the 
                //instructions we want to copy 
                return;
            }

            Instruction[] shifted;
            // For ldarg.0; constrained. T; callvirt M with the needle at callvirt, newCurrent is
            // the constrained. prefix and shifted holds it, so the next Advance lands on ldarg.0.
            var newCurrent = ShiftOverMetaInstructions(Needle.Current, out shifted);
            _metaStack.Push(shifted);
            Needle.SetShifted(newCurrent);
        }

        /// <summary>
        /// Used for a call that pushes nothing and isn't OriginalStart. The needle moves past it
        /// without opening a collector, and nothing is recorded.
        /// </summary>
        public void SkipAndContinue()
        {
            Needle.Advance();
            //Should never want to record when skipping, as this is just used to skip over
            _finalResult = null;
        }


        /// <summary>
        /// Turns the instruction under the needle, which pops nothing, into a leaf item for the top
        /// collector.
        /// </summary>
        public bool CompleteConcrete()
        {
            return CompleteAndRecord(Factory.CreateConcrete(Needle.Current), true);
        }
        /// <summary>
        /// Used when the next instruction starts a handler; the item stands for the value the
        /// handler receives on the stack.
        /// </summary>
        public bool CompleteException(ExceptionHandler matchingHandlerStart)
        {
            return CompleteAndRecord(Factory.CreateException(matchingHandlerStart), true);
        }

        /// <summary>
        /// Called once the top collector holds its full count. The collector type was chosen in
        /// BetterStackEvaluator: Dup for dup, Skip for consumers that push nothing, and Collect
        /// otherwise.
        /// </summary>
        public bool CompleteCurrentCollector()
        {
            var collector = _collectorStack.Peek();

            switch(collector.CollectorType)
            {
            
                case CollectorType.Dup:
                    return CompleteDupCollector(collector);
                case CollectorType.Skip:
                    return CompleteSkipCollector(collector);
            
                case CollectorType.Collect:
                    return CompleteCollectCollector(collector);

                default:
                    throw new ArgumentException($"Unhandled collector type : {collector.CollectorType}");
            }
        }

        /// <summary>
        /// Opens a collector for the instruction under the needle, then steps back to the
        /// instruction that produced its last popped operand.
        /// </summary>
        public void BeginCollector(CollectorType collectorType, int count)
        {
            _collectorStack.Push(new CollectionStackCollector(Needle.Current, count, collectorType));
            Needle.Advance();
        }

        /// <summary>
        /// Returns false only when no collector is left, which ends the main loop in
        /// BetterStackEvaluator.
        /// </summary>
        private bool CompleteAndRecord(StackItem stackItem, bool shouldRecord = true)
        {
            _finalResult = stackItem;
            if (shouldRecord)
            {
                Record(stackItem);
            }
            _metaStack.Pop();

            if (NeedToContinue)
            {
                if(NeedToAdvance()) 
                {
                    Needle.Advance();
                }
                return true;
            }
            return false;

        }

        /// <summary>
        /// When the item just recorded filled the top collector, the needle stays put so the next
        /// loop pass completes that collector instead of reading past an instruction.
        /// </summary>
        private bool NeedToAdvance()
        {
            //Don't advance if there isn't a current collector - i.e we're the last item to collect
            if (_collectorStack.Count == 0)
            {
                return false;
            }
            //Adds a check to not advance after a skip when the collection is complete
            if (CurrentCollectionComplete)
            {
                return false;
            }
            return true;
        }



        /// <summary>
        /// Moves the needle to the instruction the new dup item reports as Item, so the advance
        /// during completion continues from there.
        /// </summary>
        private bool CompleteDupCollector(CollectionStackCollector collector)
        {
            if (collector.Items.Count != 1)
            {
                throw new AbortedEditException("Something went wrong, expected only 1 item for dup");
            }
            var item = Factory.CreateDup(collector.Start, collector.Items.Peek());
            Needle.SetCurrent(item.Item);
            return CompleteCollector(item, true);
        }

        /// <summary>
        /// A skip collector gathers the operands of an instruction that pushes nothing, such as a
        /// store. Its result isn't recorded, so the parent collector keeps waiting for a real value
        /// further back.
        /// </summary>
        private bool CompleteSkipCollector(CollectionStackCollector collector)
        {
            var item = collector.Items.Peek();

            if(item is DupStackItem duplicate)
            {
                return CompleteSkipCollectorEndingInDup(duplicate);
            }

            
            if (item.HasLoads)
            {
                if (item.Loads[0] is DupStackItem loadItemDup)
                {
                    return CompleteSkipCollectorWhenFirstLoadOfFirstLoadIsADup(loadItemDup);
                }
            }

            // A false result here would mean the skipped consumer was the last collector, leaving
            // no value for OriginalStart, so it aborts.
            if (!(CompleteCollector(item, false)))
            {
                throw new AbortedEditException("Something went wrong in the stack evaluator.  Expect to always continue after collecting a skip");
            }

            return true;
        }

        /// <summary>
        /// Records the dup item into the collector below and continues from before the first
        /// instruction of the duplicated value, so those instructions are not read twice.
        /// </summary>
        private bool CompleteSkipCollectorEndingInDup(DupStackItem stackItem)
        {
            var firstOfOriginal = stackItem.OriginalDuplicated.AllInstructions.First();
            Needle.SetCurrent(firstOfOriginal);
            return CompleteCollector(stackItem, true);

        }

        /// <summary>
        /// Places the needle just after the dup, so the advance during completion lands back on the
        /// dup; the dup item is not recorded. When no collector is left CompleteAndRecord skips
        /// that advance, hence the explicit Advance below.
        /// </summary>
        private bool CompleteSkipCollectorWhenFirstLoadOfFirstLoadIsADup(DupStackItem item)
        {
            var nextStart = item.Item.Next;
            Needle.SetCurrent(nextStart);
            //Don't record the skip
            CompleteCollector(item, false);

            //If our collector stack is now empty, we've gone past the start and we no longer want it to advance
            if (_collectorStack.Count == 0)
            {
                Needle.Advance();
            }
            return true;
        }


        /// <summary>
        /// Stack.ToArray returns the last recorded item first, and that item is the earliest in IL
        /// order. For ldarg.0; ldc.i4.1; call instance void C::M(int32) started at the call,
        /// ldc.i4.1 is recorded before ldarg.0, and the operands come out as [ldarg.0, ldc.i4.1].
        /// </summary>
        private bool CompleteCollectCollector(CollectionStackCollector collector)
        {
            return CompleteCollector(Factory.CreateConcrete(collector.Start, collector.Items.ToArray()), true);
        }
        private bool CompleteCollector(StackItem stackItem, bool shouldRecord)
        {
            if (_collectorStack.Count == 0)
            {
                throw new AbortedEditException("Something went wrong.  There is no collector to complete");
            }

            _collectorStack.Pop();

            return CompleteAndRecord(stackItem, shouldRecord);
        }
        

        /// <summary>
        /// Nothing is open when the item completes the outermost collector.
        /// </summary>
        private void Record(StackItem item)
        {
            if (_collectorStack.Count == 0)
            {
                return;
            }

            _collectorStack.Peek().Record(item);
        }

        /// <summary>
        /// Walks back over the volatile., constrained. and readonly. prefixes in front of current
        /// and returns the earliest one, or current itself when none precede it. shiftedOver lists
        /// them nearest first, or is null when there are none.
        /// </summary>
        private static Instruction ShiftOverMetaInstructions(Instruction current, out Instruction[] shiftedOver)
        {
            var list = new List<Instruction>();
            while (true)
            {
                if(current.Previous == null)
                {
                    break;
                }
                switch(current.Previous.OpCode.Code)
                {    
                    case Mono.Cecil.Cil.Code.Volatile:
                    case Mono.Cecil.Cil.Code.Constrained:
                    case Mono.Cecil.Cil.Code.Readonly:
                        list.Add(current.Previous);
                        current = current.Previous;
                        continue;

                    default:
                        shiftedOver = (list.Count == 0) ? null : list.ToArray();
                        return current;
                }
            }
            shiftedOver = (list.Count == 0) ? null : list.ToArray();
            return current;
        }
    }
}
