/*
 * Represents one pending consumer in CollectionStack: the instruction that pops operands, how many
 * it needs, and the items recorded for it during the backwards walk, so the newest item is the
 * earliest in IL order.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
    /// <summary>
    /// Track our status when attempting to collect the something with a different <see cref="CollectorType"/>
    /// </summary>
    [DebuggerDisplay("{CollectorType}({CurrentCount} of {TotalCount}): {Start}")]
    internal class CollectionStackCollector
    {
        public readonly int TotalCount;
        public readonly CollectorType CollectorType;
        public readonly Stack<StackItem> Items;
        public readonly Instruction Start;

        public CollectionStackCollector(Instruction start, int totalCount, CollectorType collectorType)
        {
            TotalCount = totalCount;
            Start = start;
            CollectorType = collectorType;
            Items = new Stack<StackItem>(totalCount);
        }
        public int CurrentCount => Items.Count;
        /// <summary>
        /// Uses &gt;= so a full collector reads as complete, and a TotalCount of 0 is complete at
        /// once.
        /// </summary>
        public bool Complete => CurrentCount >= TotalCount;

        
        public void Record(StackItem item)
        {
            Items.Push(item);
        }
        
    }  
}
