// Stand-in for the Mono linker's API (Mono.Linker.Steps): written from AlreTro's call sites.
using System;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
	public class LoadI18nAssemblies : BaseStep
	{
		private readonly I18nAssemblies _assemblies;

		public LoadI18nAssemblies(I18nAssemblies assemblies)
		{
			_assemblies = assemblies;
		}

		protected override void Process()
		{
			if (_assemblies == I18nAssemblies.None)
				return;
			Load("I18N");
			foreach (I18nAssemblies flag in Enum.GetValues(typeof(I18nAssemblies)))
			{
				if (flag != I18nAssemblies.None && flag != I18nAssemblies.All && (_assemblies & flag) != 0)
					Load("I18N." + flag);
			}
		}

		// The encodings are loaded by reflection, so a linked I18N assembly is kept whole.
		private void Load(string name)
		{
			AssemblyDefinition assembly;
			try
			{
				assembly = Context.Resolve(new AssemblyNameReference(name, new Version()));
			}
			catch (AssemblyResolutionException)
			{
				return;
			}
			if (assembly == null)
				return;
			if (!Context.Actions.ContainsKey(name))
				Annotations.SetAction(assembly, Context.CoreAction);
			if (Annotations.GetAction(assembly) != AssemblyAction.Link)
				return;
			foreach (var type in assembly.MainModule.GetTypes())
			{
				Annotations.Mark(type);
				Annotations.SetPreserve(type, TypePreserve.All);
			}
		}
	}
}
