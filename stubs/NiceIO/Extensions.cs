// Stand-in for NiceIO's extension methods (Unity's path library): written from AlreTro's call sites.
using System.Collections.Generic;
using System.Linq;

namespace NiceIO
{
	public static class Extensions
	{
		public static NPath ToNPath(this string path)
		{
			return new NPath(path);
		}

		// Copies each path into dest right away and returns the copies.
		public static IEnumerable<NPath> Copy(this IEnumerable<NPath> self, NPath dest)
		{
			return self.Select(p => p.Copy(dest)).ToList();
		}
	}
}
