/*
 * Checks what outlives a restart and what the console offers. Tests that need a clean save start
 * their own host processes through Host on new temporary data folders, feed them console lines,
 * and assert on everything printed or left on disk. The rest run in the shared game through
 * Play.Run and undo their changes in finally blocks. Covered are per-character saves, a spoiled
 * blob set aside, the five-second write delay, the vcc subcommands and their refusals, the
 * file-watching command bridge, live settings, hotkeys muted while another input has the keyboard,
 * the --towerdefense mode and arena creatures.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using VCC.Battle;
using VCC.Data;
using VCC.UI;
using Xunit;

namespace VCC.Tests.Jobs
{
    /// <summary>Save data across starts, the vcc console command, the command bridge, settings that apply at once, silent hotkeys, Tower Defense coexistence.</summary>
    public class SaveAndConsoleTests
    {
        static Player Me => Player.m_localPlayer;

        // A host process of its own on this data folder, fed these lines (then /quit); returns all it printed.
        internal static string Host(string data, string flags, params string[] lines) => Host(data, flags, null, lines);

        // The same, with something done once its world is ready (before the lines).
        static string Host(string data, string flags, Action ready, params string[] lines)
        {
            // Launches the host like the Options tests' second start, but gathers output line by
            // line into one shared buffer as it arrives.
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            // Arguments are the host dll, the data folder, then the flags split on spaces; an
            // empty flags string adds nothing.
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--data", data }
                .Concat(flags.Split(' ', StringSplitOptions.RemoveEmptyEntries))) info.ArgumentList.Add(a);
            var shown = new StringBuilder();
            using Process proc = Process.Start(info);
            // Both handlers run on pool threads, so every append and read of the buffer takes its
            // lock. Data is null at end of stream, which adds an empty line.
            proc.OutputDataReceived += (_, e) => { lock (shown) shown.Append(e.Data).Append('\n'); };
            proc.ErrorDataReceived += (_, e) => { lock (shown) shown.Append(e.Data).Append('\n'); };
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            var clock = Stopwatch.StartNew();
            // Only when a ready action is given, polls every 100 ms, for up to 60 s, for the World
            // ready line, and stops early if the host exits.
            while (ready != null && clock.Elapsed.TotalSeconds < 60 && !proc.HasExited)
            {
                lock (shown)
                {
                    if (shown.ToString().Contains("[Host] World ready")) break;
                }
                System.Threading.Thread.Sleep(100);
            }
            ready?.Invoke();
            // The lines go in after the ready action, followed by /quit.
            foreach (string l in lines.Append("/quit")) proc.StandardInput.WriteLine(l);
            proc.StandardInput.Close();
            // On timeout the process tree is killed, and the output so far goes into the failure
            // message.
            if (!proc.WaitForExit(90000))
            {
                proc.Kill(true);
                throw new Xunit.Sdk.XunitException("the host never finished:\n" + shown);
            }
            // The wait without a timeout returns only after the redirected output has been fully
            // handled, so the last lines are in the buffer.
            proc.WaitForExit();
            lock (shown) return shown.ToString();
        }

        /// <summary>
        /// Eight hex characters of a new GUID keep each folder distinct.
        /// </summary>
        internal static string NewData() => Path.Combine(Path.GetTempPath(), "vcc-save-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        // The plug-in's own folder and config file inside a data folder.
        static string Own(string data) => Path.Combine(data, Plugin.PluginName);
        /// <summary>
        /// The config file is named after the plug-in's GUID and sits directly in the data folder.
        /// </summary>
        static string Cfg(string data) => Path.Combine(data, Plugin.PluginGuid + ".cfg");

        [Fact]
        public void SavedDataComesBackOnTheNextStart()
        {
            string data = NewData();
            // The first start catches a Boar, fills the dex, wins the meadows champion and saves.
            string first = Host(data, "", "devcommands", "vcc spawn Boar 1", "/look Boar", "vcc catch", "/wait 6",
                "vcc dex fill", "vcc champion win meadows", "/save");
            Assert.Contains("was caught!", first);
            Assert.Contains("[Host] Saved", first);

            string second = Host(data, "", "devcommands", "vcc roster list", "vcc dex", "vcc stats", "vcc champion list");
            Assert.Contains("roster (1):", second);
            // Expects a 12-character id, the species, an empty nickname and level 1.
            Assert.Matches(@"\w{12} Boar '' Lv 1", second);
            // The backreference forces all four numbers to be equal, for example seen 40/40,
            // caught 40/40, as dex fill left them.
            Assert.Matches(@"dex: seen (\d+)/\1, caught \1/\1", second);
            Assert.Contains("\"catches\":1,", second);
            Assert.Matches("meadows: .* rune yes", second);
        }

        [Fact]
        public void EachCharacterNameHasItsOwnSave()
        {
            string data = NewData();
            // Both starts share one data folder. The second name's roster starts empty, and the
            // first name's Boar is still there afterwards.
            Host(data, "--name Alice", "devcommands", "vcc spawn Boar 1", "vcc catch", "/wait 6");
            Assert.Contains("roster (0):", Host(data, "--name Bob", "devcommands", "vcc roster list", "vcc spawn Neck 1", "vcc catch", "/wait 6"));
            string alice = Host(data, "--name Alice", "devcommands", "vcc roster list");
            Assert.Matches(@"roster \(1\):\n\w{12} Boar '' Lv 1", alice);
        }

        [Fact]
        public void AnUnreadableBlobIsKeptAsideAndAFreshOneStarted()
        {
            string data = NewData();
            Host(data, "", "devcommands", "vcc stats reset", "/save");
            // The stats blob spoiled on disk, byte for byte the same length.
            string fch = Path.Combine(data, "characters", "player.fch");
            // Latin1 maps each byte to one char and back, so the file round-trips unchanged apart
            // from the edit.
            string raw = Encoding.Latin1.GetString(File.ReadAllBytes(fch));
            Assert.Contains("{\"v\":1,\"firstPlayed\"", raw);
            // Swapping the opening brace for a bracket keeps the length but makes the JSON
            // unreadable.
            File.WriteAllBytes(fch, Encoding.Latin1.GetBytes(raw.Replace("{\"v\":1,\"firstPlayed\"", "[\"v\":1,\"firstPlayed\"")));

            string shown = Host(data, "", "devcommands", "vcc stats", "/save");
            Assert.Contains("Stats: couldn't read the saved data (", shown);
            // The spoiled text is kept under a key ending in a 14-digit timestamp, and the stats
            // restart at zero.
            Assert.Matches(@"it was kept as vcc_stats_unreadable_\d{14} and a new one started", shown);
            Assert.Contains("\"catches\":0,", shown);
            // After the save both the set-aside copy and the spoiled text are still in the file.
            string saved = Encoding.Latin1.GetString(File.ReadAllBytes(fch));
            Assert.Contains("vcc_stats_unreadable_", saved);
            Assert.Contains("[\"v\":1,\"firstPlayed\"", saved);
        }

        [Fact]
        public void WritesWaitFiveSecondsButSavingFlushesAtOnce()
        {
            // Reset writes the stats blob, which is then read back as the baseline.
            Play.Run("vcc stats reset");
            string written = Me.m_customData["vcc_stats"];
            // A change isn't written for five seconds: the text is unchanged at 2 s and written by
            // 6 s.
            PlayerStats.Add(f => f.heals++);
            Play.Run("/wait 2");
            Assert.Equal(written, Me.m_customData["vcc_stats"]);
            Play.Run("/wait 4");
            Assert.Contains("\"heals\":1,", Me.m_customData["vcc_stats"]);

            PlayerStats.Add(f => f.heals++);
            // /save writes the pending change at once.
            Play.Run("/save");
            Assert.Contains("\"heals\":2,", Me.m_customData["vcc_stats"]);

            // Only the three newest unreadable copies of a key are kept.
            for (int i = 1; i <= 3; i++) Me.m_customData["vcc_test_unreadable_2000010100000" + i] = "old";
            try
            {
                SaveBackup.Unreadable(Me, "vcc_test", "{bad", "Test", "bad json");
                // Fixed-width digit stamps sort in time order, so kept[2] is the newest and holds
                // the text just set aside.
                string[] kept = Me.m_customData.Keys.Where(k => k.StartsWith("vcc_test_unreadable_")).OrderBy(k => k).ToArray();
                Assert.Equal(3, kept.Length);
                Assert.DoesNotContain("vcc_test_unreadable_20000101000001", kept);
                Assert.Equal("{bad", Me.m_customData[kept[2]]);
            }
            finally
            {
                // ToList copies the keys, so removing entries doesn't break the enumeration.
                foreach (string k in Me.m_customData.Keys.Where(k => k.StartsWith("vcc_test")).ToList()) Me.m_customData.Remove(k);
            }
        }

        [Fact]
        public void TheConsoleCommandsDoTheirWork()
        {
            // Dumps, shots and exports land in the plug-in's folder under the shared game's data
            // directory.
            string dir = Own(Play.DataDir);
            string shown = Play.Run("vcc version", "vcc dumpstate", "vcc dumpitem VCC_OrbBasic", "vcc dumpcreatures", "vcc dumpprefabs Boar",
                "vcc prefabs Orb", "vcc screenshot savetest", "vcc validate", "vcc reload", "vcc data export", "vcc cam 6", "vcc stats reset");
            // Expects the version, then other fields, then the Unity version.
            Assert.Matches(@"1\.0\.0 \| .* \| Unity ", shown);
            Assert.Contains("\"inWorld\": true", File.ReadAllText(Path.Combine(dir, "status.json")));
            Assert.Contains("projectile VCC_OrbBasic_projectile", shown);
            Assert.Contains("Boar", File.ReadAllText(Path.Combine(dir, "creatures.txt")));
            Assert.Contains("Boar", File.ReadAllText(Path.Combine(dir, "prefabs_Boar.txt")));
            Assert.Contains("prefabs: 6 matching 'Orb'", shown);
            Assert.True(File.Exists(Path.Combine(dir, "shots", "savetest.png")));
            Assert.Contains("validate: OK", shown);
            Assert.Contains("Reloaded bands, creatures and champions", shown);
            Assert.True(File.Exists(Path.Combine(dir, "creatures.json.default")));
            Assert.Contains("cam: 6.0 m", shown);
            Assert.Contains("stats: reset", shown);

            Assert.Contains("hud: hidden", Play.Run("vcc hud off"));
            Assert.True(Hud.instance.m_userHidden);
            Play.Run("vcc hud");
            Assert.False(Hud.instance.m_userHidden);

            // Despawns until nothing is left, at most 60 times, so the next despawn can only
            // remove the Boar just spawned.
            for (int i = 0; i < 60 && Play.Run("vcc despawn").Contains("removed"); i++) { }
            Play.Run("vcc spawn Boar 1");
            Assert.Contains("despawn: Boar removed", Play.Run("vcc despawn"));
            Play.Run("vcc spawn Boar 1", "/look Boar", "vcc catch", "/wait 6");
            Assert.Matches(@"roster \(\d+\)", Play.Run("vcc roster list"));
            // Clears the roster and the dex, and their listings then show empty.
            Assert.Contains("roster (0):", Play.Run("vcc roster clear", "vcc roster list"));
            Assert.Contains("dex: seen 0/", Play.Run("vcc dex reset", "vcc dex"));
        }

        [Fact]
        public void TheConsoleRefusesPlainlyAndNeverThrows()
        {
            try
            {
                // devcommands toggles; the shared game has cheats on, so this call turns them off.
                Assert.Contains("Dev commands: False", Play.Run("devcommands"));
                Assert.Contains("'vcc' is a cheat command", Play.Run("vcc version"));
            }
            finally
            {
                // Turned back on even if an assert failed, since the later console tests need
                // cheats.
                if (!Terminal.m_cheat) Play.Run("devcommands");
            }
            string help = Play.Run("vcc");
            Assert.Contains("vcc version | spawn", help);
            // An unknown subcommand prints the same help as vcc alone.
            Assert.Equal(help, Play.Run("vcc frobnicate"));

            // Bad names and missing or malformed arguments each get a one-line reply and never an
            // exception.
            string shown = Play.Run("vcc spawn Nope", "vcc dumpitem Nope", "vcc level", "vcc champion win", "vcc xp abc");
            Assert.Contains("spawn: no prefab 'Nope'", shown);
            Assert.Contains("dumpitem: no item 'Nope'", shown);
            Assert.Contains("usage: vcc level <n>", shown);
            Assert.Contains("usage: vcc champion win <id|all>", shown);
            Assert.DoesNotContain("Command failed", shown);
            Assert.DoesNotContain("Exception", shown);
        }

        [Fact]
        public void TheBridgeRunsTheLinesOfCommandsTxt()
        {
            string data = NewData();
            Directory.CreateDirectory(Own(data));
            // As a user turns it on: the setting in the config file, before the start.
            File.WriteAllText(Cfg(data), "[Dev]\nEnableBridge = true\n");
            string commands = Path.Combine(Own(data), "commands.txt");
            // Lines left from before the start run at once, outside a world: each fails as one reply.
            File.WriteAllText(commands, "devcommands\nvcc roster list\n");

            // Once the world is ready the file is replaced: the blank line and the # line are
            // skipped, and the two commands run.
            string shown = Host(data, "", () => File.WriteAllText(commands, "\n# a note\nvcc spawn Boar 1\nvcc roster list\n"), "/wait 1");
            Assert.Contains("DevBridge watching", shown);
            Assert.Contains("spawn: Boar Lv 1", shown);
            string log = File.ReadAllText(Path.Combine(Own(data), "bridge.log"));
            // The lines left from before the world ran too, and the roster list failed as a single
            // reply.
            Assert.Contains("vcc roster failed: InvalidOperationException: not in a world", log);
            Assert.Contains("> devcommands", log);
            Assert.Matches(@"> vcc spawn Boar 1\n.*spawn: Boar Lv 1", log);
            Assert.Matches(@"> vcc roster list\n.*roster \(0\):", log);
            Assert.DoesNotContain("a note", log);
            // The file is left empty once its lines are taken.
            Assert.Equal("", File.ReadAllText(commands));
        }

        [Fact]
        public void TheBridgeStaysOffUnlessTurnedOn()
        {
            // The shared game's config has the bridge off, so this file must stay as written.
            string commands = Path.Combine(Own(Play.DataDir), "commands.txt");
            File.WriteAllText(commands, "vcc spawn Boar 1\n");
            try
            {
                Assert.DoesNotContain("spawn: Boar", Play.Run("/wait 1.5"));
                Assert.Equal("vcc spawn Boar 1\n", File.ReadAllText(commands));
            }
            finally
            {
                // Deleted so that no later start on this data folder runs it.
                File.Delete(commands);
            }
        }

        [Fact]
        public void SettingsTakeEffectAtOnce()
        {
            // Boot makes sure the shared game is up before the HUD is taken.
            Play.Boot();
            EnemyHud hud = EnemyHud.instance;
            float range = VccConfig.HudRange.Value;
            try
            {
                // As BepInEx's own settings menu sets them.
                VccConfig.HudRange.Value = 33f;
                Assert.Equal(33f, hud.m_maxShowDistance);
                Play.Run("/wait 1");
                Assert.Contains("HudRange = 33", File.ReadAllText(Cfg(Play.DataDir)));
                VccConfig.ShowAllHuds.Value = false;
                // With ShowAllHuds off the range no longer applies, so the distance moves off 33.
                Assert.NotEqual(33f, hud.m_maxShowDistance);

                // Three champions are placed. Turning them off removes them all within half a
                // second, and turning them on brings the three back.
                Assert.Equal(3, ChampionNpc.All.Count(n => n != null));
                VccConfig.ChampionsOn.Value = false;
                Play.Run("/wait 0.5");
                Assert.DoesNotContain(ChampionNpc.All, n => n != null);
                VccConfig.ChampionsOn.Value = true;
                Play.Run("/wait 0.5");
                Assert.Equal(3, ChampionNpc.All.Count(n => n != null));
                VccConfig.ChampionPlacement.Value = ChampionPlace.StartTemple;
                Play.Run("/wait 0.5");
                // With StartTemple, each champion's parent is a StartTemple prefab.
                Assert.All(ChampionNpc.All.Where(n => n != null), n => Assert.Equal("StartTemple", Utils.GetPrefabName(n.transform.parent.gameObject)));
            }
            finally
            {
                // Every value is restored, then a second passes for the save and the champions'
                // move back; the count is checked again after the finally.
                VccConfig.ShowAllHuds.Value = true;
                VccConfig.HudRange.Value = range;
                VccConfig.ChampionsOn.Value = true;
                VccConfig.ChampionPlacement.Value = ChampionPlace.BossAltars;
                Play.Run("/wait 1");
            }
            Assert.Equal(3, ChampionNpc.All.Count(n => n != null));
        }

        [Fact]
        public void HotkeysAreSilentWhileSomethingElseHasTheKeyboard()
        {
            Play.Run("vcc ui close");
            try
            {
                // F5 opens the console, and J while it shows doesn't open the window.
                Play.Run("/key F5");
                Assert.True(global::Console.IsVisible());
                Play.Run("/key J");
                Assert.False(CollectorPanel.Open);
                // F5 hides the console and Escape opens the game menu, which also mutes J.
                Play.Run("/key F5", "/key Escape");
                Assert.True(Menu.IsVisible());
                Play.Run("/key J");
                Assert.False(CollectorPanel.Open);
                Play.Run("/key Escape");
                Assert.False(Menu.IsVisible());
                // The game's text prompt, the map's pin name and the chat each mute J as well.
                TextInput.instance.RequestText(null, "Name", 10);
                Play.Run("/key J");
                Assert.False(CollectorPanel.Open);
                TextInput.instance.Hide();
                // The map's pin name, as the game sets it while typing.
                Minimap.instance.m_inTextInput = true;
                Play.Run("/key J");
                Assert.False(CollectorPanel.Open);
                Minimap.instance.m_inTextInput = false;
                // The chat: Enter opens its input, Enter sends the typed line.
                Play.Run("/key Enter", "/type hi", "/key J");
                Assert.False(CollectorPanel.Open);
                // Enter sends the chat line, and it is printed with the player's name.
                Assert.Contains("[Chat] " + Me.GetPlayerName() + ": hi", Play.Run("/key Enter"));

                // With nothing else holding the keyboard, J opens the window again.
                Play.Run("/key J");
                Assert.True(CollectorPanel.Open);
            }
            finally
            {
                // Every input is freed even after a failure, so later tests get the keyboard.
                Minimap.instance.m_inTextInput = false;
                Chat.instance.m_focused = false;
                TextInput.instance.Hide();
                if (global::Console.IsVisible()) Play.Run("/key F5");
                if (Menu.IsVisible()) Play.Run("/key Escape");
                Play.Run("vcc ui close");
            }
        }

        [Fact]
        public void TowerDefenseModeClosesThePanelsRecallsAndSilencesTheKeys()
        {
            // A separate host with --towerdefense catches and summons a Boar, then presses keys
            // before, during and after the mode is on.
            string shown = Host(NewData(), "--towerdefense", "devcommands", "vcc spawn Boar 1", "/look Boar", "vcc catch", "/wait 6",
                "vcc summon", "/key J", "/screen", "/m1", "/td on", "/wait 1", "/screen", "/key J", "/key H", "/screen", "/m2",
                "/td off", "/key J", "/screen");
            // /m1 and /m2 aren't host commands, so the host reports them as unknown lines, and
            // they split the output into before, during and after.
            string[] part = shown.Split("[Host] unknown line: /m");
            Assert.Contains("Tower Defense found", part[0]);
            Assert.Contains("Go, Boar!", part[0]);
            Assert.Contains("Creature Collector", part[0]);
            Assert.Contains("Your companions rest in your Party while you play Tower Defense.", part[1]);
            Assert.DoesNotContain("Creature Collector", part[1]);
            // In the middle part only the text after the mode came on is checked, so the J and H
            // presses then brought nothing back.
            Assert.DoesNotContain("Go, Boar!", part[1].Substring(part[1].IndexOf("[Host] Tower Defense mode on")));
            Assert.Contains("Creature Collector", part[2]);
        }

        [Fact]
        public void ArenaCreaturesAreLeftAlone()
        {
            // Starts from a clean world; a Greydwarf is caught, selected and summoned with H.
            Play.Fresh();
            Roster.Selected = Play.Catch("Greydwarf", 1);
            Play.Run("/key H", "/wait 0.5");
            // Attack mode is set so that an empty target means the arena Boar was passed over.
            Companions.CompanionManager.SetMode(Core.CompanionMode.Attack);
            // Marks the Boar as an arena creature, then throws an orb at it.
            string shown = Play.Run("/td arena Boar", "vcc give orb 1 1", "/equip VCC_OrbBasic", "/look Boar", "/attack", "/wait 2");
            Assert.Contains("arena creatures can't be caught. The orb comes back to you.", shown);
            Assert.Null(Companions.CompanionManager.Instance(Roster.Selected.id).GetComponent<MonsterAI>().m_targetCreature);
            // The mode goes back to Defend, and the world is made clean again for the next test.
            Companions.CompanionManager.SetMode(Core.CompanionMode.Defend);
            Play.Fresh();
        }
    }
}
