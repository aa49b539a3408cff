// Stand-in for the Mono linker's API (Mono.Linker): written from AlreTro's call sites.
using System;

namespace Mono.Linker
{
	public enum AssemblyAction
	{
		Skip,
		Copy,
		Link,
		Delete,
		Save,
		AddBypassNGen,
		AddBypassNGenUsed
	}

	public enum MethodAction
	{
		Nothing,
		Parse,
		ForceParse
	}

	public enum TypePreserve
	{
		Nothing,
		All,
		Fields,
		Methods
	}

	public enum MessageImportance
	{
		High,
		Low,
		Normal
	}

	[Flags]
	public enum I18nAssemblies
	{
		None = 0,
		CJK = 1,
		MidEast = 2,
		Other = 4,
		Rare = 8,
		West = 16,
		All = CJK | MidEast | Other | Rare | West
	}
}
