// Stand-in for the Unity engine's UnityEngine.dll: only the types AlreTro names by full name, as input for runs and tests.
using System;
using UnityEngine.Scripting;

namespace UnityEngine
{
	public class MonoBehaviour
	{
	}

	public class ScriptableObject
	{
	}

	public interface ISubsystem
	{
	}

	public interface ISubsystemDescriptor
	{
	}

	[AttributeUsage(AttributeTargets.Assembly)]
	public class UnityEngineModuleAssembly : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class RuntimeInitializeOnLoadMethodAttribute : Attribute
	{
	}

	public static class Debug
	{
		[RequiredByNativeCode]
		public static void Log(object message)
		{
			Console.WriteLine(message);
		}

		public static void LogWarning(object message)
		{
			Console.WriteLine(message);
		}
	}

	[UsedByNativeCode]
	public static class Application
	{
		[RequiredByNativeCode(Optional = true)]
		private static void CallLogCallback(string message)
		{
			Debug.Log(message);
		}
	}
}

namespace UnityEngine.Scripting
{
	public class PreserveAttribute : Attribute
	{
	}

	public class RequiredByNativeCodeAttribute : Attribute
	{
		public bool Optional { get; set; }
	}

	public class UsedByNativeCodeAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Assembly)]
	public class AlwaysLinkAssemblyAttribute : Attribute
	{
	}
}
