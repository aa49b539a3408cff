using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification
{
    /// <summary>
    /// A conservative check: true means an instruction might have an effect, and false is returned
    /// only for the cases listed below.
    /// </summary>
    public class SideEffectEvaluator
    {
        private readonly IBodyInspector _inspector;

        public SideEffectEvaluator(IBodyInspector inspector)
        {
            _inspector = inspector;
        }

        public bool CouldHaveSideEffects(IEnumerable<StackItem> collection)
        {
            if (collection == null)
            {
                throw new ArgumentNullException("collection");
            }

            return collection.Any(CouldHaveSideEffects);
        }

        public bool CouldHaveSideEffects(StackItem stackItem)
        {
            if (stackItem == null)
            {
                throw new ArgumentNullException("stackItem");
            }

            // The item's own instruction is checked first, then the instructions that feed it.
            if (stackItem.HasInstruction && CouldHaveSideEffects(stackItem.Item))
            {
                return true;
            }

            // Without loads, nothing beyond the item's own instruction is considered.
            if (!stackItem.HasLoads)
                return false;

            return CouldHaveSideEffects(stackItem.AllInstructions);
        }

        public bool CouldHaveSideEffects(IEnumerable<Instruction> collection)
        {
            if (collection == null)
            {
                throw new ArgumentNullException("collection");
            }

            return collection.Any(CouldHaveSideEffects);
        }

        public bool CouldHaveSideEffects(Instruction ins)
        {
            if (ins == null)
            {
                throw new ArgumentNullException("ins");
            }
            if (ins.CallsAMethod())
            {
                // Call-like instructions whose operand is not a MethodReference fall through to
                // the generic checks below.
                if (ins.Operand is MethodReference call)
                {
                    if (IsWhitelisted(call))
                    {
                        return false;
                    }

                    // Must come before the removable-ctor check. Dropping even an empty newobj
                    // could move the point where a static constructor first runs.
                    if (_inspector.StaticConstructorAnalyzer.CouldBeFirstToTriggerACctor(ins))
                    {
                        return true;
                    }

                    // A newobj whose constructor chain does nothing can be dropped.
                    if (ins.IsNewObj() && IsCtorThatCanBeSafelyRemoved(call))
                        return false;
                    
                    return true;
                }
            }

            // Instructions that pop nothing are treated as free of side effects.
            if (ins.StackPopCount() == 0)
            {
                return false;
            }

            // These pop a value but only duplicate, box or unbox it.
            switch (ins.OpCode.Code)
            {
                case Code.Dup:
                case Code.Unbox:
                case Code.Box:
                case Code.Unbox_Any:
                    return false;
                default:
                    break;
            }

            // Remaining loads, as IsLoad classifies them, are treated as free of side effects even
            // though they pop.
            if (ins.IsLoad())
            {
                return false;
            }

            // Any other popping instruction, such as a store or a conditional branch, is assumed
            // to have an effect.
            return true;
        }

        /// <summary>
        /// A ctor is removable if its body is empty, or is exactly ldarg.0, call, ret where the
        /// called ctor is itself removable. A ctor that cannot be resolved or has no body does not
        /// qualify.
        /// </summary>
        static bool IsCtorThatCanBeSafelyRemoved(MethodReference ctorReference)
        {
            if (ctorReference == null || ctorReference.Name != ".ctor")
                return false;
            
            var ctorDefinition = ctorReference.Resolve();
            if (ctorDefinition == null)
                return false;
            
            if (!ctorDefinition.HasBody)
                return false;

            if (ctorDefinition.EmptyBody())
                return true;

            //NOTE: There are a surprising amount of generated classes that derive from ScriptableObject and define a ctor that just calls base().
            // if we can determine that this is just an empty bcl on ourselves, we can safely remove it, since it won't be doing anything
            if (ctorDefinition.Body.Instructions.Count != 3)
                return false;

            // Recurses up the base-call chain. The recursion stops at an empty ctor, at a non-ctor
            // call, or at any body that breaks the three-instruction shape.
            if (ctorDefinition.Body.Instructions[0].IsLdarg0())
                if (ctorDefinition.Body.Instructions[1].OpCode.Code == Code.Call && ctorDefinition.Body.Instructions[2].IsReturn())
                    return IsCtorThatCanBeSafelyRemoved(ctorDefinition.Body.Instructions[1].Operand as MethodReference);
            
            return false;
        }

        /// <summary>
        /// Matches the exact full name only. get_OSVersion is the single entry.
        /// </summary>
        static bool IsWhitelisted(MethodReference method)
        {
            var full = method.FullName;

            //NOTE: old texture code on mobile may call this, which will cause the il2cpp
            // compiler throw method for an unimplemented icall. We do know that this icall was not implemented intentionally anyway, so it's safe to just continue on as long
            // as we make sure it has no side effects
            if (full == "System.OperatingSystem System.Environment::get_OSVersion()")
                return true;
            
            return false;
        }
    }
}
