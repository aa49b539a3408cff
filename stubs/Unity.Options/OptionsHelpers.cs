// Stand-in for Unity.Options' OptionsHelpers (Unity's command-line option parser): written from AlreTro's call sites.
using System;
using System.Linq;

namespace Unity.Options
{
	public static class OptionsHelpers
	{
		// Creates the subclass of T, from T's assembly, whose name (case-insensitive) is value.
		public static T CreateInstanceWithName<T>(string value, Func<T, string> nameSelector)
		{
			var instances = typeof(T).Assembly.GetTypes()
				.Where(t => t.IsSubclassOf(typeof(T)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
				.Select(t => (T)Activator.CreateInstance(t))
				.ToList();
			var match = instances.FirstOrDefault(i => string.Equals(nameSelector(i), value, StringComparison.OrdinalIgnoreCase));
			if (match == null)
				throw new ArgumentException($"Unknown {typeof(T).Name} `{value}`, expected one of: {string.Join(", ", instances.Select(nameSelector))}");
			return match;
		}
	}
}
