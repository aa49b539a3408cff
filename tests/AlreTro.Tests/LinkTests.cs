using System.Linq;
using Xunit;

namespace AlreTro.Tests
{
	public class LinkTests
	{
		[Fact]
		public void LinkXmlKeepsWhatItsRootReachesAndDropsTheRest()
		{
			using (var h = new Harness())
			{
				h.Compile("Game", @"
public class Root { public void Run() { Helper.Help(); } }
public static class Helper { public static void Help() { System.Console.WriteLine(1); } }
public class Unused { }");
				var xml = h.Write("link.xml", "<linker><assembly fullname=\"Game\"><type fullname=\"Root\" /></assembly></linker>");

				h.LinkOk($"-x={xml}");

				var types = h.Output("Game").MainModule.Types.Select(t => t.FullName).ToList();
				Assert.Contains("Root", types);
				Assert.Contains("Helper", types);
				Assert.DoesNotContain("Unused", types);
			}
		}
	}
}
