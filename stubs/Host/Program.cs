// The host's part: a stand-in for the game's and the loader's startup, written from this project's callers.
// Usage: Host [--data DIR] [--name NAME] [--towerdefense] [--listen PORT | --join 127.0.0.1:PORT]; reads standard input a line at a time (see World.RunLine).
using System.IO;

namespace VccHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string data = null, name = null, join = null;
            int listen = 0;
            bool towerDefense = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--towerdefense") towerDefense = true;
                if (i + 1 >= args.Length) break;
                if (args[i] == "--data") data = args[++i];
                else if (args[i] == "--name") name = args[++i];
                else if (args[i] == "--listen") listen = int.Parse(args[++i]);
                else if (args[i] == "--join") join = args[++i];
            }
            // The link is loopback only: no other address is ever used.
            if (join != null && !join.StartsWith("127.0.0.1:"))
            {
                System.Console.WriteLine("[Host] --join takes 127.0.0.1:PORT");
                return 1;
            }
            data ??= Path.Combine(Path.GetTempPath(), "vcc-host-" + System.Guid.NewGuid().ToString("N").Substring(0, 8));
            World.Boot(data, towerDefense, name, join != null);
            if (listen > 0) Link.Listen(listen);
            if (join != null)
            {
                ZNet.instance.m_isServer = false;
                if (!Link.Join(int.Parse(join.Substring("127.0.0.1:".Length)))) return 1;
            }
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
