// Stand-in for IL2CPP's portability shims (Unity.IL2CPP.Portability): written from AlreTro's call sites.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Unity.IL2CPP.Portability
{
	public static class PortabilityExtensions
	{
		public static ReadOnlyCollection<T> AsReadOnlyPortable<T>(this IList<T> list)
		{
			return new ReadOnlyCollection<T>(list);
		}
	}

	public class StreamWriter : System.IO.StreamWriter
	{
		public StreamWriter(string path, bool append) : base(path, append)
		{
		}
	}
}
