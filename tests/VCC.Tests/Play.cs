using System;
using System.IO;
using VccHost;

namespace VCC.Tests
{
    /// <summary>
    /// The world and the plug-in, booted once per test process through the host's own code, and the
    /// lines a player types into it.
    /// </summary>
    public static class Play
    {
        static readonly object Gate = new object();
        static bool s_booted;

        /// <summary>The host's data folder (config, plug-in data, saved character).</summary>
        public static string DataDir
        {
            get { Boot(); return World.DataDir; }
        }

        /// <summary>Boots the world once, with dev commands on.</summary>
        public static void Boot()
        {
            lock (Gate)
            {
                if (s_booted) return;
                s_booted = true;
                string dir = Path.Combine(Path.GetTempPath(), "vcc-tests-" + Guid.NewGuid().ToString("N"));
                World.Boot(dir);
                World.RunLine("devcommands");
            }
        }

        /// <summary>Runs each line as the player types it and returns everything shown.</summary>
        public static string Run(params string[] lines)
        {
            Boot();
            var all = new System.Text.StringBuilder();
            foreach (string line in lines) all.Append(World.RunLine(line));
            return all.ToString();
        }
    }
}
