/*
 * Indexes a method body in one forward pass. It records which instructions read or write each
 * field, parameter or local, which instructions branch, which branch or switch instructions point
 * at each target, and every local load or store. The tables are filled once in the constructor and
 * never refreshed, so they describe the body as it was when scanned; BodyInspector discards its
 * copy when the body changes. Lookups on absent keys return empty collections rather than
 * throwing.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.ExceptionHandlers;
using Unity.IL2CPP.Portability;

namespace AlreTro.Modification
{
	public class BodyScan
	{
		private readonly MethodBody _body;

		private ReadOnlyCollection<TryBlock> _tryBlocks;

		/// <summary>
		/// Keyed by whatever KeyForLoad returns. That is either the field, parameter or variable
		/// operand, or the parameter or variable that an implicit short opcode refers to.
		/// </summary>
		public readonly Dictionary<object, List<Instruction>> Writes = new Dictionary<object, List<Instruction>>();
		public readonly Dictionary<object, List<Instruction>> Reads = new Dictionary<object, List<Instruction>>();
		/// <summary>
		/// Reverse map from a target instruction to every instruction whose operand points at it.
		/// </summary>
		public readonly Dictionary<Instruction, List<Instruction>> InstructionsTargetted = new Dictionary<Instruction, List<Instruction>>();
		public readonly List<Instruction> Branches = new List<Instruction>();
		public readonly List<Instruction> LocalsUsages = new List<Instruction>();

		public BodyScan(MethodBody body)
		{
			_body = body;

			foreach (var instruction in body.Instructions)
			{
				PopulateReadsAndWrites(instruction);
				PopulateBranches(instruction);
				PopulateBranchTargets(instruction);
				PopulateLocalsUsages(instruction);
			}
		}

		public ReadOnlyCollection<TryBlock> TryBlocks
		{
			// Try blocks are computed on first access and then cached.
			get { return _tryBlocks ?? (_tryBlocks = _body.TryBlocks().AsReadOnlyPortable()); }
		}

		public ReadOnlyCollection<Instruction> TargetedBy(Instruction ins)
		{
			List<Instruction> targets;
			if (InstructionsTargetted.TryGetValue(ins, out targets))
				return targets.AsReadOnly();

			return new Instruction[] { }.AsReadOnlyPortable();
		}

		public bool IsTargeted(Instruction ins)
		{
			return InstructionsTargetted.ContainsKey(ins);
		}

		public List<Instruction> WritesFor(Instruction ins)
		{
			// The key comes from the given instruction's slot, whether that instruction loads or
			// stores. For example, ReadsFor(stloc.1) finds ldloc.1 and ldloc.s uses of
			// Variables[1] alike.
			return GetTableListValue(KeyForLoad(ins), Writes);
		}

		public List<Instruction> ReadsFor(Instruction ins)
		{
			return GetTableListValue(KeyForLoad(ins), Reads);
		}

		/// <summary>
		/// Returns the stored list itself when present, so any changes a caller makes show up in
		/// the scan. A missing or null key gives a fresh empty list.
		/// </summary>
		private List<TValue> GetTableListValue<TKey, TValue>(TKey key, Dictionary<TKey, List<TValue>> table)
		{
			List<TValue> values;
			if (key == null || !table.TryGetValue(key, out values))
				return new List<TValue>();

			return values;
		}

		private void PopulateLocalsUsages(Instruction ins)
		{
			if (ins.IsLoadOrStoreLocal())
				LocalsUsages.Add(ins);
		}

		private void PopulateBranches(Instruction ins)
		{
			if (ins.IsBranch())
				Branches.Add(ins);
		}

		/// <summary>
		/// Any instruction with an Instruction operand counts as targeting it, whatever its opcode.
		/// An Instruction[] operand registers each switch case, so a target listed twice is
		/// recorded twice.
		/// </summary>
		private void PopulateBranchTargets(Instruction ins)
		{
			// conditional seems to capture both cases
			var target = ins.Operand as Instruction;

			if (target != null)
			{
				AddInstructionsTargetted(ins, target);
			}
			else
			{
				var targets = ins.Operand as Instruction[];
				if (targets != null)
				{
					foreach (var switchTarget in targets)
					{
						AddInstructionsTargetted(ins, switchTarget);
					}
				}
			}
		}

		private void AddInstructionsTargetted(Instruction ins, Instruction target)
		{
			List<Instruction> instructions;
			if (!InstructionsTargetted.TryGetValue(target, out instructions))
			{
				InstructionsTargetted[target] = instructions = new List<Instruction>();
			}

			instructions.Add(ins);
		}

		private void PopulateReadsAndWrites(Instruction ins)
		{
			var loadKey = KeyForLoad(ins);
			List<Instruction> list;
			if (loadKey != null && ins.IsLoad())
			{
				if (!Reads.TryGetValue(loadKey, out list))
				{
					Reads[loadKey] = list = new List<Instruction>();
				}

				list.Add(ins);
			}

			if (loadKey != null && ins.IsStore())
			{
				if (!Writes.TryGetValue(loadKey, out list))
				{
					Writes[loadKey] = list = new List<Instruction>();
				}

				list.Add(ins);
			}
		}

		/// <summary>
		/// Returns null for opcodes not listed here, so those instructions never enter Reads or
		/// Writes. Field loads, field address loads and field stores all share the field operand as
		/// their key.
		/// </summary>
		private object KeyForLoad(Instruction ins)
		{
			switch (ins.OpCode.Code)
			{
				case Code.Ldfld:
				case Code.Ldflda:
				case Code.Stfld:
					return ins.Operand;
				case Code.Ldarg_S:
				case Code.Ldarga_S:
				case Code.Ldarg:
				case Code.Ldarga:
					return ins.Operand;
				// For instance methods, argument 0 is the hidden this, so the short ldarg indexes
				// shift down by one. For example, ldarg.1 maps to Parameters[0] when HasThis is
				// set, and to Parameters[1] when it is not.
				case Code.Ldarg_0:
					return _body.Method.HasThis ? _body.ThisParameter : _body.Method.Parameters[0];
				case Code.Ldarg_1:
					return _body.Method.HasThis ? _body.Method.Parameters[0] : _body.Method.Parameters[1];
				case Code.Ldarg_2:
					return _body.Method.HasThis ? _body.Method.Parameters[1] : _body.Method.Parameters[2];
				case Code.Ldarg_3:
					return _body.Method.HasThis ? _body.Method.Parameters[2] : _body.Method.Parameters[3];
				case Code.Starg_S:
				case Code.Starg:
					return ins.Operand;
				case Code.Ldloc_S:
				case Code.Ldloca_S:
				case Code.Ldloc:
				case Code.Ldloca:
					return ins.Operand;
				// Short local opcodes map to the same VariableDefinition that ldloc.s or stloc
				// operands carry, so both forms land under one key.
				case Code.Ldloc_0:
					return _body.Variables[0];
				case Code.Ldloc_1:
					return _body.Variables[1];
				case Code.Ldloc_2:
					return _body.Variables[2];
				case Code.Ldloc_3:
					return _body.Variables[3];
				case Code.Stloc_0:
					return _body.Variables[0];
				case Code.Stloc_1:
					return _body.Variables[1];
				case Code.Stloc_2:
					return _body.Variables[2];
				case Code.Stloc_3:
					return _body.Variables[3];
				case Code.Stloc_S:
				case Code.Stloc:
					return ins.Operand;
			}

			return null;
		}
	}
}
