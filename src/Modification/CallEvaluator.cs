using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification
{
	public class CallEvaluator
	{
		private readonly IBodyInspector _inspector;
		private readonly UnityLinkContext _context;

		public CallEvaluator(IBodyInspector inspector, UnityLinkContext context)
		{
			_inspector = inspector;
			_context = context;
		}

		public IEnumerable<KnowableCallInstruction> AllNonEmptyKnowableCallsToOtherMethods()
		{
			return AllKnowableCalls().Where(
				c => c.Known.HasNonEmptyBody() && c.Known != _inspector.Body.Method
			);
		}

		public IEnumerable<KnowableCallInstruction> AllKnowableCalls()
		{
			return AllKnowableCallsIn(_inspector.Body.Instructions);
		}

		public KnowableCallInstruction Evaluate(Instruction instruction)
		{
			if (instruction == null) throw new ArgumentNullException("instruction");
			if (!instruction.CallsAMethod()) throw new ArgumentException(string.Format("Instruction was not a call instruction : {0}", instruction));
			return EvaluatePrivate(instruction);
		}

		private IEnumerable<KnowableCallInstruction> AllKnowableCallsIn(IEnumerable<Instruction> instructions)
		{
			return instructions
				.Where(ins => ins.IsCallOrCallVirt())
				.Select(EvaluatePrivate)
			.Where(result => result != null);
		}

		private KnowableCallInstruction EvaluatePrivate(Instruction callInstruction)
		{
			var method = callInstruction.Operand as MethodReference;
			if (method == null)
			{
				// constrained call operations may attempt to pass a type because it's unclear if we want to do a boxed or non-boxed call.
				// we can't know what method they'll wind up calling that way from within alretro at the moment, so we can do nothing here.
				return null;
			}

			var resolvedMethod = method.Resolve();
			if (resolvedMethod == null)
			{
				return null;
			}

			var call = new CallInstruction(callInstruction, method, resolvedMethod);

			// not totally sure that we should be checking constrained here. Adding this to support compiler generated boxed calls to ToString in enums.
			if (callInstruction.Previous != null && callInstruction.Previous.IsConstrained())
			{
				var constrainedType = ((TypeReference) callInstruction.Previous.Operand).Resolve();
				if (constrainedType != null) // Resolve() may have returned null (due to an assembly not present). if so, we don't have a candidate for replacing resolvedMethod
				{
					var constrainedSpecificMethod = constrainedType.Methods.FirstOrDefault(m => MethodReferenceComparer.AreSignaturesEqual(m, resolvedMethod));
					if (constrainedSpecificMethod != null)
					{
						resolvedMethod = constrainedSpecificMethod;
					}
				}
			}

			if (resolvedMethod.IsVirtual)
			{
				var overrides = _context.Annotations.GetOverrides(resolvedMethod);
				if (resolvedMethod.IsAbstract && overrides != null && overrides.Count == 1 && _context.Annotations.GetOverrides(overrides[0]) == null)
				{
					resolvedMethod = overrides[0];
				}
				else if (overrides != null && overrides.Count > 0)
				{
					MethodDefinition determinedCall;
					if (TryDetermineCallWithStackEvaluator(call, overrides, out determinedCall))
					{
						resolvedMethod = determinedCall;
					}
					else
					{
						return null;
					}
				}
			}

			return new KnowableCallInstruction(call, resolvedMethod);
		}

		private bool TryDetermineCallWithStackEvaluator(CallInstruction call, List<MethodDefinition> overrides, out MethodDefinition determinedCall)
		{
			var stackResult = _inspector.StackEvaluator.EvaluateForCall(call);
			determinedCall = null;

			if (stackResult.Failed) return false; // could not determine concrete callvirt type

			var calledThisType = stackResult.ThisType;
			if (calledThisType == null) return false;

			var resolvedCallType = calledThisType.Resolve();
			if (resolvedCallType == null) return false;

			if (resolvedCallType == call.MethodResolved.DeclaringType) return false; // no concrete type info

			var concreteOverride = overrides.FirstOrDefault(o => o.DeclaringType == resolvedCallType);
			if (concreteOverride == null) return false; // type wasn't an override for this method. this can happen depending on the structure of the class
			var children = _context.Annotations.GetOverrides(concreteOverride);
			if (children != null && children.Count > 0) return false; // there's still more info to know (eg callvirt Base::Method on Derived, but Derived has Derived2 : Derived and Derived2 implements Method)
			determinedCall = concreteOverride;
			return true;
		}
	}
}
