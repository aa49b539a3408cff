/*
 * Rewrites two known platform-query methods in mscorlib so they return a constant for the target
 * platform. OperatingSystem.get_Platform returns Win32NT for Windows desktop, WinRT and Xbox One
 * targets and Unix otherwise, and TimeZoneInfo.get_IsWindows returns 1 or 0 on the same test.
 * ProcessOnce gets the value as text, chooses a load opcode from the return type, and replaces the
 * whole body with that load and ret.
 */
using System;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
    public class PlatformFixingStep : BaseOneTimeMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.PlatformFixing;

        protected override PassResult ProcessOnce(MethodDefinition method)
        {
            // A null platform throws instead of falling back to a default.
            if (Context.Platform == null)
                throw new InvalidOperationException("This step should not be added to the pipeline when the platform is not known");

            string value;
            if (!IsPlatformMethodThatShouldBeFixed(method, out value))
                return PassResult.NoneAvailable;

            // A return type that does not resolve leaves the method unchanged.
            TypeDefinition type = method.ReturnType.Resolve();
            if (type == null)
                return PassResult.NoneAvailable;

            // Enums and int32 get an integer load: text that fits in sbyte uses the short form, so
            // "2" becomes ldc.i4.s 2, and larger values use ldc.i4 through int.Parse, which throws
            // on non-numeric text.
            if (type.IsEnum || method.ReturnType.IsInt32())
            {
                sbyte sbyteValue;
                if (sbyte.TryParse(value, out sbyteValue))
                    return FixMethodReturnValue(OpCodes.Ldc_I4_S, sbyteValue);
                return FixMethodReturnValue(OpCodes.Ldc_I4, int.Parse(value));
            }

            // Bool accepts "1" or "0" directly, or anything bool.TryParse takes, such as "true";
            // any other text throws.
            if (method.ReturnType.IsBool())
            {
                if (value == "1")
                    return FixMethodReturnValue(OpCodes.Ldc_I4_1);

                if (value == "0")
                    return FixMethodReturnValue(OpCodes.Ldc_I4_0);

                bool boolValue;
                if (bool.TryParse(value, out boolValue))
                    return FixMethodReturnValue(boolValue ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);

                throw new InvalidOperationException($"Invalid value `{value}` for method `{method}`");
            }

            // Any return type other than enum, int32 or bool throws.
            throw new NotImplementedException($"Support for methods with return values of {type} has not been implemented");
        }

        private bool IsPlatformMethodThatShouldBeFixed(MethodDefinition method, out string value)
        {
            // Matched by the full signature text, and then only when the method's module is
            // mscorlib.dll; any other module falls through to returning false.
            switch (method.FullName)
            {
                case "System.PlatformID System.OperatingSystem::get_Platform()":
                    if (method.Module.Name != "mscorlib.dll")
                        break;

                    // The value is the enum's integer written as decimal text, which ProcessOnce
                    // parses back.
                    if (IsTargetPlatformWindows())
                        value = ((int)PlatformID.Win32NT).ToString();
                    else if (Context.Platform is MacOSXRuntimePlatform)
                        value = ((int)PlatformID.Unix).ToString();
                    else
                        value = ((int)PlatformID.Unix).ToString();

                    return true;

                case "System.Boolean System.TimeZoneInfo::get_IsWindows()":
                    if (method.Module.Name != "mscorlib.dll")
                        break;

                    // "1" or "0" takes the direct bool path in ProcessOnce.
                    value = IsTargetPlatformWindows() ? "1" : "0";

                    return true;

                default:
                    break;
            }

            value = null;
            return false;
        }

        private bool IsTargetPlatformWindows()
        {
            // Windows means the desktop, WinRT or Xbox One platform; any other platform counts as
            // not Windows.
            return Context.Platform is WindowsDesktopRuntimePlatform ||
                   Context.Platform is WinRTRuntimePlatform ||
                   Context.Platform is XboxOneRuntimePlatform;
        }

        /// <summary>
        /// The body becomes exactly two instructions, the load and ret; a null operand suits
        /// opcodes that take none.
        /// </summary>
        private PassResult FixMethodReturnValue(OpCode opCode, object operand = null)
        {
            using (var editor = Edit())
            {
                editor.ReplaceBody(
                    new ReplacementInstruction(opCode, operand),
                    new ReplacementInstruction(OpCodes.Ret)
                );
                return editor.Apply();
            }
        }
    }
}
