/*
 * Tracks the position of the stack evaluator's backwards walk through a method body. Current is
 * the instruction being examined. Shifted, set from CollectionStack.ProcessMeta, is the earliest
 * prefix in front of Current, and SetCurrent clears it so an old shift never applies to a new
 * position.
 */
using System;
using System.Diagnostics;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
    /// <summary>
    /// Used by the stack evaluator to track the current and previous instructions it is looking at
    /// </summary>
    [DebuggerDisplay("{Current}")]
    public class CollectionNeedle
    {
        private Instruction _current;
        private Instruction _shifted;
    
        public CollectionNeedle(Instruction start)
        {
            _current = start;
        }

        public Instruction Current => _current;
        public Instruction Shifted => _shifted;
    
        public int PopCount => StackCountUtils.PopCountFor(_current);
        public int PushCount => StackCountUtils.PushCountFor(_current);

        public void SetShifted(Instruction shifted) => _shifted = shifted;
    
        /// <summary>
        /// Moves to the instruction before Shifted when it is set, otherwise before Current, so
        /// prefixes are stepped over. At the body's first instruction Previous is null and
        /// SetCurrent throws.
        /// </summary>
        public void Advance()
        {
            var next = _shifted ?? _current;
            SetCurrent(next.Previous);
        }

        public void SetCurrent(Instruction ins)
        {
            if (null == ins)
            {
                throw new ArgumentNullException(nameof(ins));
            }
            _current = ins;
            _shifted = null;
        }
    }
}
