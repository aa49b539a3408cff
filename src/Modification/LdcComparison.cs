/*
 * Compares the constants pushed by two load-constant instructions without running them, giving
 * signed and unsigned greater-than and less-than results, plus equality. Each method tries operand
 * shapes in a fixed order and returns from the first pairing that both instructions satisfy. The
 * signed and equality methods try the sbyte short form first, then int, then long, then the two
 * mixed int/long pairings. A NotImplementedException is thrown when no pairing matches, and the
 * less-than variants only swap their arguments into the greater-than ones.
 */
using System;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification
{
    public static class LdcComparison
    {
        public static bool EvaluateGreaterThan(Instruction ins1, Instruction ins2)
        {
            if (ins1.Operand == null && ins2.Operand == null)
            {
                // Neither instruction has an operand, as with short forms that encode the value in
                // the opcode, so their Code values are compared directly; this is only meaningful
                // while those codes are ordered like the constants they push.
                return ins1.OpCode.Code > ins2.OpCode.Code;
            }
            
            // The ldc.i4.s form carries an sbyte operand; if only ins1 is sbyte, control falls
            // through to the helper-based attempts below.
            if (ins1.Operand is sbyte)
            {
                var lhsb = (sbyte)ins1.Operand;
                if (ins2.Operand is sbyte)
                {
                    var rhsb = (sbyte)ins2.Operand;
                    return lhsb > rhsb;
                }
            }
            // Each branch needs both conversions to succeed, so the mixed int/long branches only
            // see pairs that the same-width tests rejected.
            if (ins1.TryGetOperandAsInt(out var lhsi) && ins2.TryGetOperandAsInt(out var rhsi))
            {
                return lhsi > rhsi;
            }
            if (ins1.TryGetOperandAsLong(out var lhsl) && ins2.TryGetOperandAsLong(out var rhsl))
            {
                return lhsl > rhsl;
            }
            if (ins1.TryGetOperandAsInt(out var lhsf) && ins2.TryGetOperandAsLong(out var rhsf))
            {
                return lhsf > rhsf;
            }
            if (ins1.TryGetOperandAsLong(out var lhsf2) && ins2.TryGetOperandAsInt(out var rhsf2))
            {
                return lhsf2 > rhsf2;
            }
            // No pairing matched, so callers get an exception rather than a guessed ordering.
            throw new NotImplementedException($"Unhandled comparison between : {ins1} to {ins2}");
        }

        public static bool EvaluateLessThan(Instruction ins1, Instruction ins2)
        {
            // a < b is evaluated as b > a, so it shares every operand rule and the same exception.
            return EvaluateGreaterThan(ins2, ins1);
        }

        public static bool EvaluateGreaterThanUnsigned(Instruction ins1, Instruction ins2)
        {
            // Unlike the signed version, there is no operand-free or sbyte shortcut, so both
            // instructions must pass the unsigned helpers in one of the four width pairings.
            if (ins1.TryGetOperandAsUInt(out var lhsui) && ins2.TryGetOperandAsUInt(out var rhsui))
            {
                return lhsui > rhsui;
            }
            if (ins1.TryGetOperandAsULong(out var lhsul) && ins2.TryGetOperandAsULong(out var rhsul))
            {
                return lhsul > rhsul;
            }
            if (ins1.TryGetOperandAsUInt(out var lhsf) && ins2.TryGetOperandAsULong(out var rhsf))
            {
                return lhsf > rhsf;
            }
            if (ins1.TryGetOperandAsULong(out var lhsf2) && ins2.TryGetOperandAsUInt(out var rhsf2))
            {
                return lhsf2 > rhsf2;
            }
            throw new NotImplementedException($"Unhandled comparison between : {ins1} to {ins2}");
        }

        public static bool EvaluateLessThanUnsigned(Instruction ins1, Instruction ins2)
        {
            return EvaluateGreaterThanUnsigned(ins2, ins1);
        }

        public static bool EvaluateEquals(Instruction ins1, Instruction ins2)
        {
            // Operand-free forms are equal exactly when their opcodes are equal; if only one
            // operand is null, the checks below decide.
            if (ins1.Operand == null && ins2.Operand == null)
            {
                return ins1.OpCode.Code == ins2.OpCode.Code;
            }

            if (ins1.Operand is sbyte)
            {
                var lhsb = (sbyte)ins1.Operand;
                if (ins2.Operand is sbyte)
                {
                    var rhsb = (sbyte)ins2.Operand;
                    return lhsb == rhsb;
                }
            }
            if (ins1.TryGetOperandAsInt(out var lhsi) && ins2.TryGetOperandAsInt(out var rhsi))
            {
                return lhsi == rhsi;
            }
            if (ins1.TryGetOperandAsLong(out var lhsl) && ins2.TryGetOperandAsLong(out var rhsl))
            {
                return lhsl == rhsl;
            }
            if (ins1.TryGetOperandAsInt(out var lhsf) && ins2.TryGetOperandAsLong(out var rhsf))
            {
                return lhsf == rhsf;
            }
            if (ins1.TryGetOperandAsLong(out var lhsf2) && ins2.TryGetOperandAsInt(out var rhsf2))
            {
                return lhsf2 == rhsf2;
            }
            throw new NotImplementedException($"Unhandled comparison between : {ins1} to {ins2}");
        }
    }
}
