// Stand-in for Unity.Options' attributes (Unity's command-line option parser): written from AlreTro's call sites.
using System;

namespace Unity.Options
{
	[AttributeUsage(AttributeTargets.Class)]
	public class ProgramOptionsAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class HelpDetailsAttribute : Attribute
	{
		public HelpDetailsAttribute(string summary)
		{
			Summary = summary;
		}

		public string Summary { get; }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class OptionAliasAttribute : Attribute
	{
		public OptionAliasAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class HideFromHelpAttribute : Attribute
	{
	}
}
