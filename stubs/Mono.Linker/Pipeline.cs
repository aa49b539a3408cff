// Stand-in for the Mono linker's API (Mono.Linker): written from AlreTro's call sites.
using System;
using System.Collections.Generic;
using Mono.Linker.Steps;

namespace Mono.Linker
{
	public class Pipeline
	{
		// Steps leave the list once they have run, so steps added while the pipeline runs are placed among those still to run.
		private readonly List<IStep> _steps = new List<IStep>();

		public void AppendStep(IStep step)
		{
			_steps.Add(step);
		}

		public void AddStepBefore(Type target, IStep step)
		{
			var index = _steps.FindIndex(target.IsInstanceOfType);
			if (index >= 0)
				_steps.Insert(index, step);
		}

		public void AddStepBefore(IStep target, IStep step)
		{
			var index = _steps.IndexOf(target);
			if (index >= 0)
				_steps.Insert(index, step);
		}

		// A target that has already run (and left the list) makes the step run next, after the running one.
		public void AddStepAfter(Type target, IStep step)
		{
			var index = _steps.FindIndex(target.IsInstanceOfType);
			_steps.Insert(index >= 0 ? index + 1 : Math.Min(1, _steps.Count), step);
		}

		public void RemoveStep(Type target)
		{
			_steps.RemoveAll(target.IsInstanceOfType);
		}

		public IEnumerable<IStep> GetSteps()
		{
			return _steps.ToArray();
		}

		public void Process(LinkContext context)
		{
			while (_steps.Count > 0)
			{
				var step = _steps[0];
				context.Tracer.Push(step);
				step.Process(context);
				context.Tracer.Pop();
				_steps.Remove(step);
			}
		}
	}
}
