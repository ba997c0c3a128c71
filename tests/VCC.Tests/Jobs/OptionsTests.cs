/*
 * Drives the Collector window's Guide and Options tabs through the player's own input: console
 * lines, clicks, keys and pad buttons go through Play.Run, and what was drawn is read back from
 * EngineLoop.Screen and /screen. Every test starts and ends with Fresh, which clears both search
 * boxes, unplugs the pad, and puts each non-Dev setting back to its default and saves. That keeps
 * one test's bindings and values out of the next. The helpers find a drawn label's rect, click a
 * slider at a share of its width, and read the saved config file or the output of a second game
 * start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.InputSystem;
using VCC.Companions;
using VCC.Core;
using VCC.Data;
using VCC.UI;
using Xunit;

namespace VCC.Tests.Jobs
{
    /// <summary>The Guide and Options tabs, key and button binding, the controller and typing, driven as the player does.</summary>
    public class OptionsTests
    {
        /// <summary>Closed window, no search anywhere, no pad, every setting at its default.</summary>
        static void Fresh()
        {
            // Opens the Guide and clears its search, then opens the Options tab's All section and
            // clears that search too, so neither box keeps text from an earlier test.
            Play.Run("vcc ui guide", "vcc ui search", "vcc ui options all", "vcc ui search");
            // A plugged pad changes the focus highlight and the hint bar, so each pad test plugs
            // one itself with /pad.
            EngineLoop.UnplugGamepad();
            CollectorTests.Fresh();
            Defaults();
        }

        /// <summary>Every setting back to its default (the Dev ones aside), saved.</summary>
        static void Defaults()
        {
            // The Dev section is skipped, so developer switches such as EnableBridge keep their
            // run-wide value. Only entries that differ from their default are assigned.
            foreach (var kv in Plugin.Instance.Config.ToList())
            {
                if (kv.Key.Section != "Dev" && !Equals(kv.Value.BoxedValue, kv.Value.DefaultValue)) kv.Value.BoxedValue = kv.Value.DefaultValue;
            }
            // Saved at once rather than after the delayed write, so a later Cfg() read already
            // shows the defaults.
            Plugin.Instance.Config.Save();
        }

        /// <summary>
        /// Prints the drawn screen as text. Slide calls it before Drawn so the rects come from the
        /// current frame.
        /// </summary>
        static string Screen() => Play.Run("/screen");

        static bool Open => CollectorPanel.Open;

        /// <summary>
        /// First throws when no drawn item has exactly this text, so a missing label fails the test
        /// right there.
        /// </summary>
        static DrawnText Drawn(string text) => EngineLoop.Screen.First(d => d.Text == text);

        /// <summary>The top of the drawn text that starts so (a chapter's body).</summary>
        static float Top(string start) => EngineLoop.Screen.First(d => d.Text.StartsWith(start)).Rect.y;

        /// <summary>
        /// Reads the file as saved on disk, not the live values, so a test can tell whether the
        /// delayed save has happened yet.
        /// </summary>
        static string Cfg() => File.ReadAllText(Plugin.Instance.Config.ConfigFilePath);

        /// <summary>A click on the slider of the row whose value reads this, at that share of its length.</summary>
        static void Slide(string value, float at)
        {
            // Refreshes the drawn list so the value label's rect is the current one.
            Screen();
            // The value sits at the right of the 290-wide control; the slider takes its left 176.
            Rect v = Drawn(value).Rect;
            // Example: a value label ending at x 900 puts the control's left edge at 610, and at
            // 0.5 the click lands at 610 + 88 = 698, halfway along the slider.
            float x = v.xMax - 290f + 176f * at;
            // The click goes 16 px below the label's top. Invariant formatting keeps a dot as the
            // decimal point whatever the machine's culture, so the click command always parses;
            // the format keeps at most one decimal.
            Play.Run(FormattableString.Invariant($"/click @{x:0.#},{v.y + 16f:0.#}"));
        }

        /// <summary>The game started again on a copy of this config: a host process fed these lines; returns what it printed.</summary>
        static string NextStart(params string[] lines)
        {
            // Each call gets a fresh folder, so repeated or parallel runs never share a config.
            string dir = Path.Combine(Path.GetTempPath(), "vcc-options-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // Only the config file is copied, under its own name, so the second start reads
                // exactly the settings saved so far.
                File.Copy(Plugin.Instance.Config.ConfigFilePath, Path.Combine(dir, Path.GetFileName(Plugin.Instance.Config.ConfigFilePath)));
                // All three streams are redirected so the test can feed lines and collect
                // everything printed; redirection needs UseShellExecute false.
                var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
                foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--data", dir }) info.ArgumentList.Add(a);
                using var proc = Process.Start(info);
                // Both output streams start being read before any input is written. A host that
                // prints a lot then can't block on a full pipe while the test waits on it.
                Task<string> output = proc.StandardOutput.ReadToEndAsync();
                Task<string> errors = proc.StandardError.ReadToEndAsync();
                // devcommands comes first so the vcc and slash lines are allowed, and /quit ends
                // the host. Closing input afterwards gives it end of stream.
                foreach (string l in new[] { "devcommands" }.Concat(lines).Append("/quit")) proc.StandardInput.WriteLine(l);
                proc.StandardInput.Close();
                // Waits at most 90 seconds. On timeout the whole process tree is killed, so no
                // host outlives the test.
                if (!proc.WaitForExit(90000))
                {
                    proc.Kill(true);
                    throw new Xunit.Sdk.XunitException("The second start didn't end in time");
                }
                // Both read tasks finish once the process has exited and closed its pipes. Stderr
                // follows stdout as a block rather than interleaved.
                return output.Result + errors.Result;
            }
            finally
            {
                // The folder is removed even when the host failed. A delete error is swallowed so
                // it can't replace the test's own result.
                try { Directory.Delete(dir, true); } catch (Exception) { }
            }
        }

        // ---- 1. The Guide ----

        [Fact]
        public void GuideChaptersFollowTheSettingsAndSearchFindsAcrossThem()
        {
            Fresh();
            try
            {
                // The /wait 2.1 gives the Guide time to build its chapters before the screen is
                // read.
                Play.Run("/key J", "/click Guide", "/click Overview", "/wait 2.1");
                string s = Screen();
                foreach (string ch in new[] { "Overview", "Catching", "Riding", "Battles", "Champions", "Controls", "Credits" })
                {
                    // Chapters are drawn as toggles, so matching on Kind shows each is a chapter
                    // tab and not a word in body text.
                    Assert.Contains(EngineLoop.Screen, d => d.Text == ch && d.Kind.StartsWith("Toggle"));
                }
                // The Overview names the current menu key, J by default.
                Assert.Contains("Press J to open it.", s);

                // Battles off in Options: the Battles and Champions chapters go at the next rebuild.
                Play.Run("/click Options", "/click Battles", "/click Turn-based battles");
                // One click on the row flips AllowBattles from true to false.
                Assert.False(VccConfig.AllowBattles.Value);
                Play.Run("/click Guide", "/wait 2.1");
                Assert.DoesNotContain(EngineLoop.Screen, d => d.Text == "Battles" || d.Text == "Champions");
                Assert.Contains(EngineLoop.Screen, d => d.Text == "Riding");

                // A search lists the chapters holding every word, with the lines that hold them.
                Play.Run("/click Search...", "/type shiny");
                s = Screen();
                // Matches the Results toggle switched on with a count in brackets, for example
                // "Results (3)".
                Assert.Matches(@"Toggle:on \([^)]*\) Results \(\d+\)", s);
                Assert.Contains("\"shiny\"", s);
                Assert.Contains(EngineLoop.Screen, d => d.Kind == "Button" && d.Text == "Levels and rarity");
                Assert.Contains("1 wild creature in 250 is shiny", s);
                // Credits has no line with the word, so it isn't listed.
                Assert.DoesNotContain(EngineLoop.Screen, d => d.Text == "Credits");
                // A result opens its chapter; the search stays.
                Play.Run("/click Levels and rarity");
                // The opened chapter's toggle is on while Results falls to off but stays drawn;
                // that is how the search is kept.
                Assert.Contains(EngineLoop.Screen, d => d.Kind == "Toggle:on" && d.Text == "Levels and rarity");
                Assert.Contains(EngineLoop.Screen, d => d.Kind == "Toggle:off" && d.Text.StartsWith("Results ("));

                // x empties the box. zzqx matches nothing, so the empty-result message and a zero
                // count show.
                Play.Run("/click x", "/click Search...", "/type zzqx");
                Assert.Contains("Nothing in the Guide has every word of \"zzqx\". Try fewer words, or part of one.", Screen());
                Assert.Contains("Results (0)", Screen());
                // Escape leaves the box, then clears it, then closes the window.
                Play.Run("/key Escape", "/key Escape");
                // After two presses the window is still open, and the chapter list is back in
                // place of the results.
                Assert.True(Open);
                Assert.Contains(EngineLoop.Screen, d => d.Text == "Overview" && d.Kind.StartsWith("Toggle"));
                Play.Run("/key Escape");
                Assert.False(Open);
            }
            finally
            {
                Fresh();
            }
        }

        [Fact]
        public void CreditsAreTextAndALinkAndTheGuideCommandOpensAChapter()
        {
            Fresh();
            // Opens the Guide straight on a chapter by number, here Credits.
            Play.Run("vcc ui guide 99");
            string s = Screen();
            Assert.Contains(EngineLoop.Screen, d => d.Text == "Credits" && d.Kind == "Toggle:on");
            Assert.Contains("Created by Fernhollow.", s);
            // The link is drawn as a button, and a click on it is logged as an OpenURL line.
            Assert.Equal("Button", Drawn("coffee.example/fernhollow").Kind);
            Assert.Contains("[OpenURL] https://coffee.example/fernhollow", Play.Run("/click coffee.example/fernhollow"));

            // Chapter 1 is Catching, so chapters count from 0 with Overview first.
            Assert.Contains("ui: guide 1", Play.Run("vcc ui guide 1"));
            Assert.Contains(EngineLoop.Screen, d => d.Text == "Catching" && d.Kind == "Toggle:on");
            float top = Top("Throw a capture orb");
            // A second number scrolls the opened chapter. At 200 its body moves up, so the top's y
            // gets smaller.
            Play.Run("vcc ui guide 1 200");
            Assert.True(Top("Throw a capture orb") < top);
            Play.Run("vcc ui close");
        }

        [Fact]
        public void TheCreditsChapterDrawsItsPictureUnderTheLink()
        {
            Fresh();
            Play.Run("vcc ui guide 99");
            // Single fails if the picture is drawn twice or not at all. The texture is 64 by 64
            // but is drawn at 160 by 160.
            DrawnText qr = EngineLoop.Screen.Single(d => d.Kind == "Texture" && d.Text == "64x64");
            // The rect is fixed at x 660, 12 px under the link's bottom edge.
            Assert.Equal(new Rect(660f, Drawn("coffee.example/fernhollow").Rect.yMax + 12f, 160f, 160f), qr.Rect);
            Play.Run("vcc ui close");
        }

        // ---- 2. The Options tab ----

        [Fact]
        public void ASliderChangeIsSavedAndReadAtTheNextStart()
        {
            Fresh();
            try
            {
                Play.Run("/key J", "/click Options", "/click World");
                // Clicks halfway along the World slider whose value reads 1 in 250, the default.
                Slide("1 in 250", 0.5f);
                // The halfway click gives 100, shown at once as 1 in 100.
                Assert.Equal(100, VccConfig.ShinyOdds.Value);
                Assert.Contains("1 in 100", Screen());
                // Saved a second after the last change.
                Assert.Contains("ShinyOdds = 250", Cfg());
                Play.Run("/wait 1.2");
                Assert.Contains("ShinyOdds = 100", Cfg());
                // The Guide reads the live value.
                Play.Run("vcc ui guide 2", "/wait 2.1");
                Assert.Contains("1 wild creature in 100 is shiny", Screen());

                // A second game on a copy of the config opens World and prints its screen. A line
                // ending in 1 in 100 shows that the saved value was read at start.
                string next = NextStart("vcc ui options world", "/screen");
                Assert.Contains("[Host] World ready", next);
                Assert.Contains(") 1 in 100\n", next);

                // The file shows 250 within 0.2 s of Reset all, well under the one-second delay of
                // a single change.
                Play.Run("vcc ui options", "/click Reset all to defaults", "/wait 0.2");
                Assert.Equal(250, VccConfig.ShinyOdds.Value);
                Assert.Contains("ShinyOdds = 250", Cfg());
            }
            finally
            {
                Fresh();
            }
        }

        [Fact]
        public void ChipsSearchAdvancedAndChoiceRows()
        {
            Fresh();
            try
            {
                // Display holds the player's own rows, so world rows such as Shiny odds are
                // absent.
                Play.Run("/key J", "/click Options", "/click Display");
                string s = Screen();
                Assert.Contains("Display (yours)", s);
                Assert.DoesNotContain("Shiny odds", s);
                // Scrolling far past the end brings up the section's foot, where the hidden count
                // is.
                s = Play.Run("vcc ui scroll 5000", "/screen");
                // The fine-tuning rows are hidden, and counted.
                Assert.Contains("1 more setting for fine-tuning here is hidden", s);
                Assert.DoesNotContain("Name and level range", s);
                // The foot's button turns ShowAdvancedOptions on. The same setting then shows as
                // the Advanced settings row, and clicking that row turns it back off.
                Play.Run("/click Show advanced settings");
                Assert.True(VccConfig.ShowAdvancedOptions.Value);
                Assert.Contains("Name and level range", Play.Run("vcc ui scroll 0", "/screen"));
                Play.Run("/click Advanced settings");
                Assert.False(VccConfig.ShowAdvancedOptions.Value);

                // A search looks through every section, hidden rows too.
                Play.Run("/click All", "/click Search...", "/type rematch");
                s = Screen();
                Assert.Contains("Rematches", s);
                Assert.Contains("Rematch wait", s);
                Assert.DoesNotContain("Shiny odds", s);
                // /type appends to the box, so the text becomes rematchzzqx and matches nothing.
                Play.Run("/type zzqx");
                Assert.Contains("No setting matches \"rematchzzqx\". Try fewer words, or part of one.", Screen());
                // Within Champions a search for shiny finds nothing, and the message names the
                // section.
                Play.Run("/click x", "/click Champions");
                Assert.Contains("No Champions setting", Play.Run("vcc ui search shiny", "/screen"));
                // An empty search clears the box before the choice rows are clicked.
                Play.Run("vcc ui search");

                // A choice row steps to the next choice.
                Play.Run("/click At the boss altars");
                Assert.Equal(ChampionPlace.StartTemple, VccConfig.ChampionPlacement.Value);
                Play.Run("/click All at the start");
                Assert.Equal(ChampionPlace.BossAltars, VccConfig.ChampionPlacement.Value);

                // An unknown category lists the accepted ones. keyboard opens Controls on its
                // keyboard tab, and c alone picks Catching.
                Assert.Contains("options: no category 'zz'. Try: all, World", Play.Run("vcc ui options zz"));
                Assert.Contains("options: Controls, keyboard tab", Play.Run("vcc ui options keyboard"));
                Assert.Contains("options: Catching", Play.Run("vcc ui options c"));
            }
            finally
            {
                Fresh();
            }
        }

        [Fact]
        public void ServerRowsLockForAPlayerWhoIsNoAdmin()
        {
            Fresh();
            try
            {
                // The world's settings came from a server (a client here), whose odds are 1 in 100.
                VccConfig.ShinyOdds.Value = 100;
                // With m_isServer false the game counts as a client, so the world rows lock.
                ZNet.instance.m_isServer = false;
                Play.Run("vcc ui options world");
                Assert.Contains("This server sets the world and gameplay settings: only an admin can change them.", Screen());
                // A click at 0.9 along the slider is ignored, and the value stays 100.
                Slide("1 in 100", 0.9f);
                Assert.Equal(100, VccConfig.ShinyOdds.Value);
                // The player's own rows still change, and Reset all leaves the server's alone.
                Play.Run("vcc ui options display", "/click Shiny alert");
                Assert.False(VccConfig.ShinyAlert.Value);
                // Reset all brings ShinyAlert back to true but leaves the locked Shiny odds at
                // 100.
                Play.Run("/click Reset all to defaults");
                Assert.True(VccConfig.ShinyAlert.Value);
                Assert.Equal(100, VccConfig.ShinyOdds.Value);

                // An admin may.
                SynchronizationManager.Instance.PlayerIsAdmin = true;
                Play.Run("vcc ui options world");
                Assert.Contains("Changes apply at once.", Screen());
                Slide("1 in 100", 0f);
                Assert.Equal(1, VccConfig.ShinyOdds.Value);
            }
            finally
            {
                // Both switches go back before Fresh, so later tests run as the server with no
                // admin flag.
                SynchronizationManager.Instance.PlayerIsAdmin = false;
                ZNet.instance.m_isServer = true;
                Fresh();
            }
        }

        [Fact]
        public void HuginsTipsComeAgainFromTheOptions()
        {
            Fresh();
            try
            {
                // He tells the tips of what the player carries again.
                Play.Run("vcc give orb 1 1", "/wait 2", "vcc ui options display");
                // After the button the orb's tip is printed again, with the confirming message.
                string told = Play.Run("/click Show them again", "/wait 2");
                Assert.Contains("Hugin will tell you his tips again.", told);
                Assert.Contains("[Tutorial] Capture orbs:", told);
                // With his switch off he stays quiet.
                Play.Run("/click Hugin's tips");
                Assert.False(VccConfig.HuginTips.Value);
                told = Play.Run("/click Show them again", "/wait 2");
                Assert.Contains("Hugin will tell you his tips again.", told);
                Assert.DoesNotContain("[Tutorial]", told);
            }
            finally
            {
                // Switched back on, he tells what the player carries now rather than in another test.
                Fresh();
                Play.Run("/wait 1.1");
            }
        }

        // ---- 3. Key binding ----

        [Fact]
        public void ANewKeyWorksAtOnceButNotOnThePressThatSetIt()
        {
            Fresh();
            try
            {
                // Clicking the menu row's J button starts listening, and its label becomes Press a
                // key....
                Play.Run("/key J", "/click Options", "/click Controls", "/click Keyboard", "/click J");
                Assert.Equal("Button", Drawn("Press a key...").Kind);
                // After a short wait, O is taken as the new key.
                Play.Run("/wait 0.3", "/key O");
                Assert.Equal(Key.O, VccConfig.MenuKey.Value);
                // The O press that set the key didn't toggle the window, which is still open.
                Assert.True(Open);
                Assert.Equal("Button", Drawn("O").Kind);
                // The binding reaches the file after the one-second save delay.
                Play.Run("/wait 1.2");
                Assert.Contains("MenuKey = O", Cfg());

                // From here O toggles and J does nothing: O closes, J leaves it closed, O opens.
                Play.Run("/key O");
                Assert.False(Open);
                Play.Run("/key J");
                Assert.False(Open);
                Play.Run("/key O");
                Assert.True(Open);
            }
            finally
            {
                Fresh();
            }
        }

        [Fact]
        public void EscapeCancelsBackspaceClearsAndClashesShow()
        {
            Fresh();
            try
            {
                // Escape while listening cancels, so the summon key stays H and the window stays
                // open.
                Play.Run("vcc ui options keyboard", "/click H", "/wait 0.3", "/key Escape");
                Assert.Equal(Key.H, VccConfig.SummonKey.Value);
                Assert.True(Open);
                Assert.Equal("Button", Drawn("H").Kind);

                // Summon on J: both rows say so; nothing is refused.
                Play.Run("/click H", "/wait 0.3", "/key J");
                Assert.Equal(Key.J, VccConfig.SummonKey.Value);
                Assert.True(Open);
                string s = Screen();
                Assert.Contains("(also Summon / recall)", s);
                Assert.Contains("(also Open the Collector)", s);

                // Backspace while listening clears the menu key to None, and the clash notes go
                // with it.
                Play.Run("/click J", "/wait 0.3", "/key Backspace");
                Assert.Equal(Key.None, VccConfig.MenuKey.Value);
                Assert.Equal("Button", Drawn("None").Kind);
                Assert.DoesNotContain("(also", Screen());
                // Guide chapter 12 writes the key into its text, here as no key set.
                Play.Run("vcc ui guide 12", "/wait 2.1");
                Assert.Contains("Open the Collector: Your Party, the Compendium, the Champions, Stats, the Guide and the Options. (no key set)", Screen());
            }
            finally
            {
                Fresh();
            }
        }

        // ---- 4. The controller ----

        [Fact]
        public void PadButtonsWithLTAreTheHotkeysAndNavigateTheWindow()
        {
            Fresh();
            try
            {
                // A Boar is added to the party, and its id is used to check summon and recall.
                RosterEntry boar = Roster.Add("Boar", 3, 1, 0, false, "Meadows");
                // With the pad plugged, Y alone doesn't open the window; the hotkeys need LT held
                // by default.
                Play.Run("/pad", "/button buttonNorth");
                Assert.False(Open);
                Play.Run("/button leftTrigger+buttonNorth");
                Assert.True(Open);
                // The shoulders step through the tabs, the D-pad moves the focus, A presses, B backs.
                Play.Run("/button rightShoulder", "/button rightShoulder", "/button rightShoulder", "/button rightShoulder");
                Assert.Equal(CollectorPanel.GuideTabIndex, CollectorPanel.Tab);
                Play.Run("/button leftShoulder");
                Assert.Equal(CollectorPanel.StatsTabIndex, CollectorPanel.Tab);
                // Back on the Guide, the focus moves down the chapter list, and A on it opens
                // Catching.
                Play.Run("/button rightShoulder", "/button dpad/down", "/button dpad/down", "/button dpad/down", "/button buttonSouth");
                Assert.Contains(EngineLoop.Screen, d => d.Text == "Catching" && d.Kind == "Toggle:on");
                // The right stick scrolls the page.
                float top = Top("Throw a capture orb");
                // Pushing the right stick down scrolls the chapter body up, so the top's y
                // shrinks.
                Play.Run("/button rightStick/down 0.3");
                Assert.True(Top("Throw a capture orb") < top);
                // The pad's own box: A asks the game's text prompt.
                Play.Run("/button dpad/up", "/button dpad/up");
                Assert.Equal("Button", Drawn("Search...").Kind);
                // A on the box asks the game's text prompt instead of taking keys, and that is
                // logged as a TextInput line.
                Assert.Contains("[TextInput] Search", Play.Run("/button buttonSouth"));
                Play.Run("/type rune");
                Assert.Contains(EngineLoop.Screen, d => d.Text.StartsWith("Results ("));
                // The typed text comes back into the button's label.
                Assert.Equal("Button", Drawn("Search: rune").Kind);
                // The first B backs out one level with the window still open; the second closes
                // it.
                Play.Run("/button buttonEast");
                Assert.True(Open);
                Play.Run("/button buttonEast");
                Assert.False(Open);

                // Summon, command and ability on X, RB and LB with LT held.
                Play.Run("/button buttonWest", "/wait 1");
                Assert.False(CompanionManager.IsOut(boar.id));
                Play.Run("/button leftTrigger+buttonWest", "/wait 1");
                Assert.True(CompanionManager.IsOut(boar.id));
                // Reads the Boar's mode from its network data, taking 0 when the key is absent.
                CompanionMode Mode() => CompanionModes.Of(Stats.ZdoOf(CompanionManager.Instance(boar.id)).GetInt(ZdoKeys.Mode, 0));
                CompanionMode before = Mode();
                Play.Run("/button rightShoulder", "/wait 0.3");
                Assert.Equal(before, Mode());
                // LT with RB is Command and changes the mode; RB alone left it as it was.
                Play.Run("/button leftTrigger+rightShoulder", "/wait 0.3");
                Assert.NotEqual(before, Mode());
                // LT with X again recalls the Boar.
                Play.Run("/button leftTrigger+buttonWest", "/wait 1");
                Assert.False(CompanionManager.IsOut(boar.id));
            }
            finally
            {
                // Recalls in case an assert failed while the Boar was out.
                Play.Run("vcc recall");
                Fresh();
            }
        }

        [Fact]
        public void LTSilencesTheGamesButtonsOnOursAndAWindowSilencesTheRest()
        {
            Fresh();
            try
            {
                // After the pad is plugged, RB and A are held, and the game reads them as Attack
                // and Jump.
                Play.Run("/pad", "/button buttonSouth");
                EngineLoop.HoldButton("rightShoulder");
                EngineLoop.HoldButton("buttonSouth");
                Play.Run("/wait 0.2");
                Assert.True(ZInput.GetButton("Attack"));
                Assert.True(ZInput.GetButton("Jump"));
                // With LT held, RB is ours (Command): the game's Attack on it goes quiet; A isn't ours.
                EngineLoop.HoldButton("leftTrigger");
                Play.Run("/wait 0.2");
                Assert.False(ZInput.GetButton("Attack"));
                Assert.True(ZInput.GetButton("Jump"));
                EngineLoop.ReleaseButton("leftTrigger");
                Play.Run("/wait 0.2");
                Assert.True(ZInput.GetButton("Attack"));
                // An open window has the whole pad, the game's menu button aside.
                Play.Run("vcc ui guide");
                Assert.False(ZInput.GetButton("Attack"));
                Assert.False(ZInput.GetButton("Jump"));
            }
            finally
            {
                // Held buttons stay down across tests unless they are released here.
                EngineLoop.ReleaseButton("rightShoulder");
                EngineLoop.ReleaseButton("buttonSouth");
                EngineLoop.ReleaseButton("leftTrigger");
                Fresh();
            }
        }

        [Fact]
        public void PadRowsStepThroughTheButtonsAndShowTheirGlyphs()
        {
            Fresh();
            try
            {
                // Opens the Controller section after LT with Y has opened the window.
                Play.Run("/pad", "/button leftTrigger+buttonNorth", "vcc ui options controller");
                string s = Screen();
                // No glyph pack: the glyphs fall back to their names, LT first while Hold LT is on.
                DrawnText lt = EngineLoop.Screen.SkipWhile(d => d.Text != "Open the Collector").First(d => d.Text == "LT");
                DrawnText y = EngineLoop.Screen.SkipWhile(d => d != lt).Skip(1).First();
                Assert.Equal("Y", y.Text);
                // A click on Y's centre steps the menu button forward to LB, which the companion
                // ability also uses.
                Play.Run(FormattableString.Invariant($"/click @{y.Rect.center.x:0},{y.Rect.center.y:0}"));
                Assert.Equal(PadButton.LB, VccConfig.PadMenu.Value);
                Assert.Contains("(also Companion ability)", Screen());

                // Hold LT off: the buttons work alone, and their names lose the LT.
                Play.Run("/click Hold");
                Assert.False(VccConfig.PadModifier.Value);
                Assert.Contains("Press (Hold LT is off in Options):", Play.Run("vcc ui guide 12", "/wait 2.1", "/screen"));
                // B still backs and closes the open window, and then LB alone opens it.
                Play.Run("/button buttonEast");
                Assert.False(Open);
                Play.Run("/button leftShoulder");
                Assert.True(Open);
            }
            finally
            {
                Fresh();
            }
        }

        /// <summary>The focus highlight's rect: the fill drawn just before its 2 px top border.</summary>
        static Rect Focus()
        {
            // Each drawn item is paired with the one after it.
            var s = EngineLoop.Screen;
            // The border is 2 px tall and 2 px wider on each side. For example, a fill at x 100,
            // width 200 pairs with a border at x 98, width 204. The 0.1 tolerance absorbs float
            // rounding.
            return s.Zip(s.Skip(1), (a, b) => (a, b)).First(p => p.a.Kind == "Texture" && p.b.Rect.height == 2f
                && Mathf.Abs(p.b.Rect.x + 2f - p.a.Rect.x) < 0.1f && Mathf.Abs(p.b.Rect.width - 4f - p.a.Rect.width) < 0.1f).a.Rect;
        }

        [Fact]
        public void PadFocusScrollsTheOptionsListDownAndBackUpRowByRow()
        {
            Fresh();
            try
            {
                // Opens with pad focus in the Options' All section.
                Play.Run("/pad", "/button leftTrigger+buttonNorth", "vcc ui options all");
                string Step(string dir)
                {
                    // One D-pad press, then a wait for the list to scroll, then the text under the
                    // focus.
                    Play.Run("/button dpad/" + dir, "/wait 0.3");
                    Rect f = Focus();
                    // The focused control is whole: above the hint bar, and in the list under its heading row.
                    Assert.True(f.yMax <= Drawn("dpad").Rect.y && (f.x < Drawn("Search...").Rect.xMax || f.y >= Drawn("Reset all to defaults").Rect.yMax), f.ToString());
                    // Textures are skipped, so the text under the focus is returned and not its
                    // fill.
                    return EngineLoop.Screen.First(d => d.Kind != "Texture" && f.Contains(d.Rect.center)).Text;
                }
                // Down the categories into the list, then down its rows past the window's foot.
                var down = Enumerable.Range(0, 30).Select(_ => Step("down")).SkipWhile(t => t != "Bloodline growth").ToList();
                // Seventeen different rows were reached, and Shiny odds scrolled off the top.
                Assert.Equal(17, down.Distinct().Count());
                Assert.DoesNotContain(EngineLoop.Screen, d => d.Text == "Shiny odds");
                // Back up, every row in turn, to the list's first.
                var up = Enumerable.Range(0, 21).Select(_ => Step("up")).ToList();
                Assert.Equal(Enumerable.Reverse(down).Skip(1), up.Take(16));
                Assert.Equal(new[] { "Stat variation", "Players can trade creatures", "Starred spawns", "Wild spawn rate", "Shiny odds" }, up.Skip(16));
            }
            finally
            {
                Fresh();
            }
        }

        [Fact]
        public void ARightClickOrShiftStepsAPadButtonBack()
        {
            Fresh();
            try
            {
                // A right click steps the menu button back from Y to X, and a shift-click steps it
                // back again to B.
                Play.Run("vcc ui options controller", "/rclick Y");
                Assert.Equal(PadButton.X, VccConfig.PadMenu.Value);
                Play.Run("/hold LeftShift", "/click X", "/release LeftShift");
                Assert.Equal(PadButton.B, VccConfig.PadMenu.Value);
            }
            finally
            {
                Fresh();
            }
        }

        // ---- 5. Typing ----

        [Fact]
        public void TypedTextLandsInTheBoxWhileTheKeysStaySilent()
        {
            Fresh();
            try
            {
                // Once the Guide's search box is clicked, typing goes into it.
                Play.Run("/key J", "/click Guide", "/click Search...", "/type shiny");
                Assert.Contains(EngineLoop.Screen, d => d.Text.StartsWith("shiny"));
                // The hotkeys and the game's keys are silent while the box has the keyboard.
                Play.Run("/key J");
                Assert.True(Open);
                // W held while the box has the keyboard reaches neither the game's Forward action
                // nor Unity's key state.
                EngineLoop.Hold(Key.W);
                Play.Run("/wait 0.1");
                Assert.False(ZInput.GetButton("Forward"));
                Assert.False(ZInput.GetKey(KeyCode.W));

                // One press removes the last character.
                Play.Run("/key Backspace");
                Assert.Contains(EngineLoop.Screen, d => d.Text.StartsWith("shin") && !d.Text.StartsWith("shiny"));
                // Held, Backspace repeats.
                EngineLoop.Hold(Key.Backspace);
                Play.Run("/wait 1");
                EngineLoop.Release(Key.Backspace);
                Play.Run("/wait 0.1");
                Assert.DoesNotContain(EngineLoop.Screen, d => d.Text.StartsWith("Results ("));

                // Enter lets go of the box: the keys work again.
                Play.Run("/type wolf", "/key Enter", "/wait 0.1");
                Assert.True(ZInput.GetButton("Forward"));
                Assert.Contains("\"wolf\"", Screen());
                Play.Run("/key J");
                Assert.False(Open);
            }
            finally
            {
                // Released even after a failure, so no key stays down in later tests.
                EngineLoop.Release(Key.W);
                EngineLoop.Release(Key.Backspace);
                Fresh();
            }
        }
    }
}
