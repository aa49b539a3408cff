/*
 * Entry point: hands the arguments to UnityDriver and returns RunDriver's result as the exit code.
 */
namespace AlreTro
{
    public class Program
    {
        public static int Main(string[] args)
        {
            var driver = new UnityDriver(args);
            return driver.RunDriver();
        }
    }
}
