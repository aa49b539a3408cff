/*
 * Pairs a call instruction with the method definition it resolved to, which may be null, and
 * passes through that instruction's Cecil instruction and originally referenced method.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
    public class KnowableCallInstruction
    {
        public readonly MethodDefinition Known;
        public readonly CallInstruction CallInstruction;

        public KnowableCallInstruction(CallInstruction ins, MethodDefinition known)
        {
            this.CallInstruction = ins;
            this.Known = known;
        }

        public Instruction Instruction => CallInstruction.Instruction;
        
        public MethodReference Original => CallInstruction.Method;

        public override string ToString()
        {
            // A null Known prints as "Unknown" rather than falling back to the original
            // reference's name.
            if (Known != null)
            {
                return Known.ToString();
            }

            return "Unknown";
        }
    }
}
