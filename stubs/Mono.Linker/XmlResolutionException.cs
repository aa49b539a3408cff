// Stand-in for the Mono linker's API (Mono.Linker): written from AlreTro's call sites.
using System;

namespace Mono.Linker
{
	public class XmlResolutionException : Exception
	{
		public XmlResolutionException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
