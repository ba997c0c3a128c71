// The host's part: a stand-in for the game's and the loader's startup and the player's hands, written from this project's callers.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace VccHost
{
    /// <summary>
    /// The world and the plug-in, booted once per process as the game and BepInEx do, and the lines a
    /// player types: plain lines go to the game console, lines starting with '/' are the player's hands.
    /// </summary>
    public static class World
    {
        /// <summary>The folder of the config, the plug-in's data folder and the saved character.</summary>
        public static string DataDir { get; private set; }

        /// <summary>True once /quit has logged out.</summary>
        public static bool Quit { get; private set; }

        static Tee s_out;

        /// <summary>
        /// Builds the world, loads every plug-in of VCC.dll, raises OnVanillaPrefabsAvailable, runs
        /// Game.Start, spawns the locations and the local player (loading the saved character).
        /// </summary>
        public static void Boot(string dataDir)
        {
            if (s_out != null) throw new InvalidOperationException("The world boots once per process.");
            s_out = new Tee(System.Console.Out);
            System.Console.SetOut(s_out);
            DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(DataDir);
            Paths.ConfigPath = DataDir;

            Assembly vcc = Assembly.Load("VCC");
            Content.Build(vcc);
            LoadPlugins(vcc);
            Jotunn.Managers.PrefabManager.Instance.RaiseVanillaPrefabsAvailable();

            var profile = new PlayerProfile(Path.Combine(DataDir, "characters", "player.fch"));
            profile.Load();
            var game = new GameObject("_Game").AddComponent<Game>();
            game.m_playerProfile = profile;
            Frames(1);

            ZoneSystem.instance.PlaceLocations();
            ZoneSystem.instance.SpawnLocations();
            Vector3 at = profile.m_logoutPoint != Vector3.zero ? profile.m_logoutPoint : new Vector3(0f, 0f, 4f);
            game.SpawnPlayer(at);
            Frames(1);
            System.Console.WriteLine($"[Host] World ready; data folder {DataDir}");
        }

        // BepInEx: every BaseUnityPlugin type goes onto its own GameObject, recorded in Chainloader.PluginInfos.
        static void LoadPlugins(Assembly asm)
        {
            foreach (Type t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
                var go = new GameObject(meta.Name);
                Object.DontDestroyOnLoad(go);
                go.AddComponent(t);
            }
        }

        /// <summary>Runs n frames.</summary>
        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) EngineLoop.Frame();
        }

        /// <summary>Runs one line as the player types it; prints and returns everything shown meanwhile.</summary>
        public static string RunLine(string line)
        {
            s_out.Clear();
            try
            {
                line = (line ?? "").Trim();
                if (line.StartsWith("/")) Hands(line);
                else if (line.Length > 0)
                {
                    Console.instance.TryRunCommand(line, false, false);
                    Frames(1);
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("[Host] " + line + " failed: " + e);
            }
            return s_out.Kept;
        }

        // The player's hands: each line calls what the game itself would call.
        static void Hands(string line)
        {
            string[] w = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string arg = w.Length > 1 ? w[1].Trim() : "";
            switch (w[0].ToLowerInvariant())
            {
                case "/wait":
                    EngineLoop.Run(float.Parse(arg.Length > 0 ? arg : "1", CultureInfo.InvariantCulture));
                    break;
                case "/key":
                    if (arg.Length == 1 && char.IsDigit(arg[0])) arg = "Digit" + arg;
                    if (!Enum.TryParse(arg, true, out Key key))
                    {
                        System.Console.WriteLine("[Host] no key named '" + arg + "'");
                        break;
                    }
                    EngineLoop.Press(key);
                    Frames(2);
                    break;
                case "/click":
                    // The exact text, else the first drawn text that starts with it ("Party" for "Party (0)").
                    DrawnText hit = EngineLoop.Screen.FirstOrDefault(d => d.Text == arg) ?? EngineLoop.Screen.FirstOrDefault(d => d.Text.StartsWith(arg));
                    if (hit == null) System.Console.WriteLine("[Host] nothing drawn reads '" + arg + "'");
                    EngineLoop.Click(hit?.Text ?? arg);
                    Frames(2);
                    break;
                case "/screen":
                    foreach (DrawnText d in EngineLoop.Screen)
                    {
                        System.Console.WriteLine(FormattableString.Invariant($"  {d.Kind} ({d.Rect.x:0},{d.Rect.y:0},{d.Rect.width:0},{d.Rect.height:0}) {d.Text}"));
                    }
                    break;
                case "/save":
                    Game.instance.SavePlayerProfile(false);
                    System.Console.WriteLine("[Host] Saved");
                    break;
                case "/quit":
                    Game.instance.Logout();
                    Frames(1);
                    Quit = true;
                    break;
                default:
                    System.Console.WriteLine("[Host] unknown line: " + w[0]);
                    break;
            }
        }

        /// <summary>Standard output, also kept so RunLine can return what a line printed.</summary>
        sealed class Tee : TextWriter
        {
            readonly TextWriter m_inner;
            readonly StringBuilder m_kept = new StringBuilder();

            public Tee(TextWriter inner)
            {
                m_inner = inner;
            }

            public override Encoding Encoding => m_inner.Encoding;
            public string Kept => m_kept.ToString();
            public void Clear() => m_kept.Clear();

            public override void Write(char value)
            {
                m_kept.Append(value);
                m_inner.Write(value);
            }

            public override void Write(string value)
            {
                m_kept.Append(value);
                m_inner.Write(value);
            }

            public override void Flush() => m_inner.Flush();
        }
    }
}
