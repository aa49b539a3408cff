// Stand-in for the Mono linker's API (Mono.Linker): written from AlreTro's call sites.
using System;
using System.Linq;
using System.Reflection;
using Mono.Linker.Steps;

namespace Mono.Linker
{
	public class Driver
	{
		public Driver(string[] args)
		{
		}

		// "[StepName:]Type[,AssemblyPath]": before the named step, else before the output step.
		protected void AddCustomStep(Pipeline pipeline, string arg)
		{
			var colon = arg.IndexOf(':');
			var target = colon < 0 ? null : arg.Substring(0, colon);
			var spec = arg.Substring(colon + 1).Split(new[] { ',' }, 2);
			var typeName = spec[0].Trim();
			var type = spec.Length > 1
				? Assembly.LoadFrom(spec[1].Trim()).GetType(typeName)
				: Type.GetType(typeName) ?? Assembly.GetEntryAssembly()?.GetType(typeName);
			if (type == null)
				throw new ArgumentException("Custom step type not found: " + arg);
			var step = (IStep)Activator.CreateInstance(type, true);
			var before = pipeline.GetSteps().FirstOrDefault(s => target == null ? s is OutputStep : IsNamed(s.GetType(), target));
			if (before == null)
				throw new ArgumentException("No step to insert the custom step before: " + arg);
			pipeline.AddStepBefore(before, step);
		}

		private static bool IsNamed(Type type, string name)
		{
			for (; type != null; type = type.BaseType)
				if (type.Name == name || type.FullName == name)
					return true;
			return false;
		}

		protected static I18nAssemblies ParseI18n(string str)
		{
			var assemblies = I18nAssemblies.None;
			foreach (var name in str.Split(','))
				assemblies |= (I18nAssemblies)Enum.Parse(typeof(I18nAssemblies), name.Trim(), true);
			return assemblies;
		}
	}
}
