/*
 * Walks control flow from a method body's first instruction and returns the instructions reached
 * as a set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Extensions
{
	public static class BodyInspectorExtensions
	{
		public static HashSet<Instruction> Follow(this IBodyInspector inspector, Func<Instruction, Instruction, bool> customFollower = null)
		{
			// First() throws if the body has no instructions.
			return inspector.Body.Instructions.First().Follow(inspector, customFollower);
		}
	}
}
