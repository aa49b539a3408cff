using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using System.Collections.Generic;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification
{
    public class StaticConstructorAnalyzer
    {
        private readonly IBodyInspector _inspector;

        public StaticConstructorAnalyzer(IBodyInspector inspector)
        {
            _inspector = inspector;
        }

        //This presently checks if the call to the static method is the first to trigger the static constructors for the type
        //If the call method is a .ctor, anything prior to the .ctor call could be considered a call.
        public bool CouldBeFirstToTriggerACctor(KnowableCallInstruction knowableCall)
        {
            foreach(var triggerableCctor in GetTriggerableCctors(knowableCall.Known))
            {
                if (MethodHasOtherUsesOfCctor(_inspector.Body.Method, knowableCall, triggerableCctor))
                    continue;

                //at this point we've checked if another method != this could trigger the cctor, or another use in the same method
                return true;
            }

            //CCTor doesn't exist, can't be anything but us(or our base) to trigger it since the call is known....; or every cctor has another use first
            return false;
        }

		public bool CouldBeFirstToTriggerACctor(Instruction callInstruction)
		{
			var knownCall = _inspector.CallEvaluator.Evaluate(callInstruction);

			if (knownCall == null)
				return true;

			return CouldBeFirstToTriggerACctor(knownCall);
		}

        private static bool MethodHasOtherUsesOfCctor(MethodDefinition callingMethod, KnowableCallInstruction knowableCall, MethodDefinition cctor)
        {
			//check the params for our method
			if (callingMethod.HasParameters)
			{
				foreach (var param in callingMethod.Parameters)
				{
					if (ResolvedTypeMatches(param.ParameterType, cctor.DeclaringType))
						return true;
				}
			}

			//check out variables for our method
			if (callingMethod.Body.HasVariables)
			{
				foreach (var variable in callingMethod.Body.Variables)
				{
					if (ResolvedTypeMatches(variable.VariableType, cctor.DeclaringType))
						return true;
				}
			}

			//check to see if another method in the chain could trigger;
			//if we're in an instance method, we could trigger our and our base cctors
			//if we're in a static's cctor, only our cctor need inspection;  our base's cctor would already have been invoked before ours
			//our could also call another cctor that then triggers the ones on our hierarchy
			//we've already checked our cctor appears in the IL, so we don't double count it here
			foreach(var triggerableCctor in GetTriggerableCctors(callingMethod))
			{
				if(triggerableCctor == cctor)
					return true;
			}

			//check our current method's instructions (in IL order) for other cctors
			foreach(var ins in callingMethod.Body.Instructions)
			{
				//if we hit the call in question, we can stop inspecting the instructions since nothing following is run before the cctor would have to be run
				if(ins == knowableCall.Instruction)
					return false;

				//check operands on our IL
				if (ins.Operand is TypeReference tr) // could also be reached through MemberReference, but this could be local var, field, parameter, param array array types, default(X) case, etc
				{
					//if anything refers to our cctor's type, we know it will trigger our cctor if it wasn't already
					if (ResolvedTypeMatches(tr, cctor.DeclaringType))
						return true;
				}
				else if(ins.Operand is MemberReference mr)
				{
					//if member was from our type, the cctor would have been triggered
					if (ResolvedTypeMatches(mr.DeclaringType, cctor.DeclaringType))
						return true;

					if (ins.Operand is FieldReference fr) //could also be reached through TypeReference, but this is a local var or field;  access will force our cctor
					{
						if (ResolvedTypeMatches(fr.FieldType, cctor.DeclaringType))
							return true;
					}
				}
			}

			return false;
        }

        private static bool ResolvedTypeMatches(TypeReference typeToResolve, TypeDefinition expected)
        {
            var resolved = typeToResolve.Resolve();
            return resolved != null && resolved == expected;
        }

        //if a method can trigger a cctor, it will be our declaring type and possibly our base class
        private static IEnumerable<MethodDefinition> GetTriggerableCctors(MethodDefinition method)
        {
			return GetTriggerableCctors(method.DeclaringType);
        }

		static IEnumerable<MethodDefinition> GetTriggerableCctors(TypeDefinition type)
		{
			var cctorForType = type.GetStaticConstructor();
			if (cctorForType != null)
				yield return cctorForType;

			if (type.DeclaringType != null)
			{
				foreach (var md in GetTriggerableCctors(type.DeclaringType))
					yield return md;
			}

			if (type.BaseType != null)
			{
				var baseType = type.BaseType.Resolve();
				if (baseType != null)
				{
					foreach (var md in GetTriggerableCctors(baseType))
						yield return md;
				}
			}
		}
    }
}
