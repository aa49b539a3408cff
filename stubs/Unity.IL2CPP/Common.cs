// Stand-in for IL2CPP's common collection, string and Cecil helpers (Unity.IL2CPP.Common): written from AlreTro's call sites.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Unity.IL2CPP.Common
{
	public class ReadOnlyHashSet<T> : IEnumerable<T>
	{
		readonly HashSet<T> _set;

		public ReadOnlyHashSet(HashSet<T> set)
		{
			_set = set;
		}

		public IEnumerator<T> GetEnumerator()
		{
			return _set.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class ReadOnlyDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
	{
		readonly Dictionary<TKey, TValue> _dictionary;

		public ReadOnlyDictionary(Dictionary<TKey, TValue> dictionary)
		{
			_dictionary = dictionary;
		}

		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
		{
			return _dictionary.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public static class CollectionExtensions
	{
		public static ReadOnlyHashSet<T> AsReadOnly<T>(this HashSet<T> set)
		{
			return new ReadOnlyHashSet<T>(set);
		}

		public static ReadOnlyDictionary<TKey, TValue> AsReadOnly<TKey, TValue>(this Dictionary<TKey, TValue> dict)
		{
			return new ReadOnlyDictionary<TKey, TValue>(dict);
		}
	}

	public static class StringExtensions
	{
		public static string Indent(this string s, int count)
		{
			var padding = new string(' ', count);
			return padding + s.Replace("\n", "\n" + padding);
		}
	}

	public static class CecilExtensions
	{
		public static IEnumerable<TypeDefinition> AllDefinedTypes(this AssemblyDefinition assembly)
		{
			return assembly.Modules.SelectMany(AllDefinedTypes);
		}

		public static IEnumerable<TypeDefinition> AllDefinedTypes(this ModuleDefinition module)
		{
			return module.Types.SelectMany(WithNestedTypes);
		}

		static IEnumerable<TypeDefinition> WithNestedTypes(TypeDefinition type)
		{
			return new[] { type }.Concat(type.NestedTypes.SelectMany(WithNestedTypes));
		}

		public static IEnumerable<MethodDefinition> Overloads(this MethodDefinition method)
		{
			return method.DeclaringType.Methods.Where(m => m.Name == method.Name && m != method);
		}
	}
}
