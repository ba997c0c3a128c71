// The host's part: a stand-in for the game's and the loader's startup, written from this project's callers.
// Usage: Host [--data DIR]; reads standard input a line at a time (see World.RunLine).
using System.IO;

namespace VccHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string data = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--data") data = args[++i];
            }
            data ??= Path.Combine(Path.GetTempPath(), "vcc-host-" + System.Guid.NewGuid().ToString("N").Substring(0, 8));
            World.Boot(data);
            string line;
            while (!World.Quit && (line = System.Console.ReadLine()) != null)
            {
                World.RunLine(line);
            }
            if (!World.Quit) World.RunLine("/quit");
            return 0;
        }
    }
}
