// Stand-in for Unity.Options' OptionsParser (Unity's command-line option parser): written from AlreTro's call sites.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Unity.Options
{
	// Each public static field of a [ProgramOptions] class is the option --kebab-case-of-field (or -alias).
	public static class OptionsParser
	{
		static readonly string[] HelpArguments = { "--help", "-h", "-?" };

		public static bool HelpRequested(string[] args)
		{
			return args.Any(HelpArguments.Contains);
		}

		public static void DisplayHelp(Assembly assembly, bool showHidden)
		{
			var options = OptionFields(assembly).Where(f => showHidden || !f.IsDefined(typeof(HideFromHelpAttribute))).ToList();
			Console.WriteLine("Options:");
			foreach (var field in options)
			{
				var names = NameFor(field) + (Alias(field) == null ? "" : ", -" + Alias(field));
				Console.WriteLine(("  " + names.PadRight(30) + "  " + field.GetCustomAttribute<HelpDetailsAttribute>()?.Summary).TrimEnd());
			}
		}

		// Sets the options of every [ProgramOptions] class in the assembly; returns the arguments not recognised.
		public static string[] Prepare(string[] args, Assembly assembly, bool showHidden, Func<Type, string, object> customValueParser)
		{
			var fields = OptionFields(assembly).ToList();
			var unknown = new List<string>();
			for (int i = 0; i < args.Length; i++)
			{
				var arg = args[i];
				var separator = arg.IndexOf('=');
				var name = separator < 0 ? arg : arg.Substring(0, separator);
				var field = name.StartsWith("-") ? fields.FirstOrDefault(f => Matches(f, name.TrimStart('-'))) : null;
				var value = separator < 0 ? null : arg.Substring(separator + 1);
				if (field != null && value == null && field.FieldType != typeof(bool) && i + 1 < args.Length)
					value = args[++i];
				if (field == null || value == null && field.FieldType != typeof(bool))
				{
					unknown.Add(arg);
					continue;
				}

				try
				{
					Set(field, value, customValueParser);
				}
				catch (Exception e)
				{
					throw new ArgumentException($"Invalid value `{value}` for {NameFor(field)}", e);
				}
			}
			return unknown.ToArray();
		}

		public static string OptionNameFor(Type type, string fieldName)
		{
			return "--" + Regex.Replace(fieldName, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", "-").ToLowerInvariant();
		}

		// One --name=value for each option whose value is not its type's default (nor an empty collection).
		public static string[] RecreateArgumentsFromCurrentState(Type type)
		{
			return type.GetFields(BindingFlags.Public | BindingFlags.Static)
				.Select(f => new { Field = f, Value = f.GetValue(null) })
				.Where(o => !Equals(o.Value, o.Field.FieldType.IsValueType ? Activator.CreateInstance(o.Field.FieldType) : null))
				.Where(o => !(o.Value is ICollection collection && collection.Count == 0))
				.Select(o => NameFor(o.Field) + "=" + (o.Value is IEnumerable items && !(o.Value is string) ? string.Join(",", items.Cast<object>()) : o.Value))
				.ToArray();
		}

		static IEnumerable<FieldInfo> OptionFields(Assembly assembly)
		{
			return assembly.GetTypes()
				.Where(t => t.IsDefined(typeof(ProgramOptionsAttribute)))
				.SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static));
		}

		static string NameFor(FieldInfo field)
		{
			return OptionNameFor(field.DeclaringType, field.Name);
		}

		static string Alias(FieldInfo field)
		{
			return field.GetCustomAttribute<OptionAliasAttribute>()?.Name;
		}

		// Either dash form finds a name or an alias, so legacy single-dash options (-g) are still recognised.
		static bool Matches(FieldInfo field, string name)
		{
			return name == NameFor(field).Substring(2) || name == Alias(field);
		}

		static void Set(FieldInfo field, string value, Func<Type, string, object> customValueParser)
		{
			var type = field.FieldType;
			var current = field.GetValue(null);
			if (type == typeof(bool))
			{
				field.SetValue(null, value == null || bool.Parse(value));
			}
			else if (type.IsArray)
			{
				var element = type.GetElementType();
				var items = ((IEnumerable)current ?? new object[0]).Cast<object>().Concat(Split(value).Select(v => Parse(element, v, customValueParser))).ToArray();
				var array = Array.CreateInstance(element, items.Length);
				Array.Copy(items, array, items.Length);
				field.SetValue(null, array);
			}
			else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				var list = (IList)current ?? (IList)Activator.CreateInstance(type);
				foreach (var item in Split(value))
					list.Add(Parse(type.GetGenericArguments()[0], item, customValueParser));
				field.SetValue(null, list);
			}
			else if (type.IsEnum && type.IsDefined(typeof(FlagsAttribute)))
			{
				field.SetValue(null, Enum.ToObject(type, Convert.ToInt64(current) | Convert.ToInt64(Parse(type, value, customValueParser))));
			}
			else
			{
				field.SetValue(null, Parse(type, value, customValueParser));
			}
		}

		// A comma followed by a space does not separate values: "Type, Assembly.dll" stays one value.
		static string[] Split(string value)
		{
			return Regex.Split(value, @",(?!\s)").Where(v => v.Length > 0).ToArray();
		}

		static object Parse(Type type, string value, Func<Type, string, object> customValueParser)
		{
			if (type == typeof(string))
				return value;
			if (type.IsEnum)
				return Enum.Parse(type, value, true);
			return customValueParser(type, value);
		}
	}
}
