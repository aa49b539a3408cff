/*
 * Marks primitive types that IL uses without naming them in a token. Any type whose MetadataType
 * is Boolean pulls in SByte. Each method body is scanned for conversion, indirect load/store and
 * ldlen opcodes, and the primitive each one produces or stores is taken from the module's
 * TypeSystem and marked.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;


namespace AlreTro.Steps.Marking
{
    public class PrimitiveMarking : BaseMarkStepExtension
    {
        public PrimitiveMarking(IMarkStepCallbacks callbacks) : base(callbacks) {}

        /// <summary>
        /// Only Boolean triggers anything here; every other type passes through with no extra
        /// marking.
        /// </summary>
        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            if (type.MetadataType == MetadataType.Boolean)
                MarkType(type.Module.TypeSystem.SByte);
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            // Abstract, extern and other bodiless methods have no instructions to scan.
            if (!method.HasBody)
                return;

            var typeSystem = method.DeclaringType.Module.TypeSystem;
            foreach (var instruction in method.Body.Instructions)
            {
                // Every opcode mapped below takes no operand, so instructions that carry an
                // operand are skipped before the switch. For example, ldind.i4 reaches the switch,
                // while ldfld is skipped.
                if (instruction.OpCode.OperandType != OperandType.InlineNone)
                    continue;

                var type = TypeUsedInConvOpcode(typeSystem, instruction);
                if (type != null)
                    MarkType(type);
            }
        }

        /// <summary>
        /// Maps an operand-less opcode to the primitive it produces or stores, or returns null for
        /// anything else. Checked, unchecked and unsigned-source forms share one target: conv.i2,
        /// conv.ovf.i2 and conv.ovf.i2.un all give Int16. The stind family has only signed forms,
        /// so the unsigned groups list only conv and ldind cases.
        /// </summary>
        TypeReference TypeUsedInConvOpcode(TypeSystem typeSystem, Instruction instruction)
        {
            var op = instruction.OpCode;

            switch (op.Code)
            {
                case Code.Conv_I1:
                case Code.Conv_Ovf_I1:
                case Code.Conv_Ovf_I1_Un:
                case Code.Ldind_I1:
                case Code.Stind_I1:
                    return typeSystem.SByte;

                case Code.Conv_U1:
                case Code.Conv_Ovf_U1:
                case Code.Conv_Ovf_U1_Un:
                case Code.Ldind_U1:
                    return typeSystem.Byte;

                case Code.Conv_I2:
                case Code.Conv_Ovf_I2:
                case Code.Conv_Ovf_I2_Un:
                case Code.Ldind_I2:
                case Code.Stind_I2:
                    return typeSystem.Int16;

                case Code.Conv_U2:
                case Code.Conv_Ovf_U2:
                case Code.Conv_Ovf_U2_Un:
                case Code.Ldind_U2:
                    return typeSystem.UInt16;

                case Code.Conv_I4:
                case Code.Conv_Ovf_I4:
                case Code.Conv_Ovf_I4_Un:
                case Code.Ldind_I4:
                case Code.Stind_I4:
                    return typeSystem.Int32;

                case Code.Conv_U4:
                case Code.Conv_Ovf_U4:
                case Code.Conv_Ovf_U4_Un:
                // ldlen is grouped with the 32-bit unsigned cases, so reading an array length
                // marks UInt32.
                case Code.Ldlen:
                case Code.Ldind_U4:
                    return typeSystem.UInt32;

                case Code.Conv_I8:
                case Code.Conv_Ovf_I8:
                case Code.Conv_Ovf_I8_Un:
                case Code.Ldind_I8:
                case Code.Stind_I8:
                    return typeSystem.Int64;

                case Code.Conv_U8:
                case Code.Conv_Ovf_U8:
                case Code.Conv_Ovf_U8_Un:
                    return typeSystem.UInt64;

                case Code.Conv_R4:
                case Code.Ldind_R4:
                case Code.Stind_R4:
                    return typeSystem.Single;

                case Code.Conv_R8:
                // conv.r.un converts an unsigned integer to floating point and is mapped to
                // Double, the same as conv.r8.
                case Code.Conv_R_Un:
                case Code.Ldind_R8:
                case Code.Stind_R8:
                    return typeSystem.Double;

                case Code.Conv_I:
                case Code.Conv_Ovf_I:
                case Code.Conv_Ovf_I_Un:
                case Code.Ldind_I:
                    return typeSystem.IntPtr;

                case Code.Conv_U:
                case Code.Conv_Ovf_U:
                case Code.Conv_Ovf_U_Un:
                    return typeSystem.UIntPtr;

                default:
                    return null;
            }
        }
    }
}
