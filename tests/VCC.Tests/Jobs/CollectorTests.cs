/*
 * Drives the Collector window and the HUD the way a player would. Every step goes through Play.Run
 * as a console command, key press, click or wait, and the result is read back from the drawn text,
 * either as the "/screen" dump string or as the EngineLoop.Screen element list. Each test begins
 * with Fresh(), which clears the battle, window options, roster, battle team and nearby wild
 * creatures. xUnit then calls Dispose after the test. The tests share global state (roster, battle
 * team, dex, stats, champions), so any test that needs a clean dex, stats or champions resets it
 * itself.
 */
using System.Linq;
using UnityEngine;
using VCC.Battle;
using VCC.Companions;
using VCC.Core;
using VCC.Data;
using VCC.UI;
using Xunit;

namespace VCC.Tests.Jobs
{
    /// <summary>The Collector window (Party, Compendium, Champions, Stats) and the HUD, driven as the player does.</summary>
    public class CollectorTests : System.IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and calls Dispose after it, whether the test
        /// passed or not, so every test ends with Play.Fresh. Fresh() runs Play.Fresh again at the
        /// start of the next test.
        /// </summary>
        public void Dispose() => Play.Fresh();

        /// <summary>Closed window, no battle, an empty Party and team, no search or picks, no wild creature near.</summary>
        internal static void Fresh()
        {
            Play.Fresh();
            // A dead player gets three seconds before the window commands below are sent.
            if (Player.m_localPlayer.IsDead()) Play.Run("/wait 3");
            // A battle left running by an earlier test is ended first, because the keys are
            // refused during a battle (see KeysAreRefusedDuringABattle).
            if (BattleManager.Active) Play.Run("vcc battle end", "/wait 3");
            // These commands run in order, so the window is set to the Party tab, its search and
            // pick are reset, it is closed and its scale is set back to 1 before the roster is
            // cleared.
            Play.Run("vcc ui party", "vcc ui search", "vcc ui pick", "vcc ui close", "vcc ui scale 1", "vcc roster clear");
            // A menu can still be up after the window closes, and one Escape takes it down.
            if (Menu.IsVisible()) Play.Run("/key Escape");
            // Walks a copy of the ids, because Remove changes the team while the loop reads it.
            foreach (string id in BattleTeam.Ids.ToList()) BattleTeam.Remove(id);
            // Runs last, after the roster is cleared.
            ClearWild();
        }

        /// <summary>Takes the wild creatures away from around the player.</summary>
        internal static void ClearWild()
        {
            Player me = Player.m_localPlayer;
            // Picks creatures that are non-null, carry a VccCreature component and stand within 25
            // units of the player. The result is copied to a list before anything is destroyed.
            foreach (Character c in Character.GetAllCharacters().Where(c => c != null && c.GetComponent<VCC.Wild.VccCreature>() != null
                && Vector3.Distance(c.transform.position, me.transform.position) < 25f).ToList())
            {
                // A creature with no ZDO is skipped. Champions and companions are kept, so only
                // plain wild ones are removed.
                ZDO z = Stats.ZdoOf(c);
                if (z != null && !Stats.IsChampion(z) && !Stats.IsCompanion(z)) ZNetScene.instance.Destroy(c.gameObject);
            }
            // The short wait lets the removals take effect before the caller spawns or reads the
            // screen.
            Play.Run("/wait 0.2");
        }

        /// <summary>Spawns and catches one, as `vcc catch` forces a three-shake throw.</summary>
        static string Screen() => Play.Run("/screen");

        /// <summary>
        /// Takes a fresh "/screen" dump on every read, so it reflects the window as it is at that
        /// moment.
        /// </summary>
        static bool Open => Screen().Contains("Creature Collector");

        /// <summary>
        /// First throws when no element has exactly this text, so a missing label fails the test at
        /// this point. Callers compare the returned Rect positions to check the order of rows.
        /// </summary>
        static DrawnText Drawn(string text) => EngineLoop.Screen.First(d => d.Text == text);

        /// <summary>Clicks the sort button until it reads this order.</summary>
        static void SortBy(string label)
        {
            // Each click moves the sort button to its next order. The loop stops as soon as the
            // label shows or after five clicks, and the assert below fails if the order was never
            // reached.
            for (int i = 0; i < 5 && !Screen().Contains("Sort: " + label); i++) Play.Run("/click Sort:");
            Assert.Contains("Sort: " + label, Screen());
        }

        // ---- 1. The window ----

        [Fact]
        public void CollectorOpensOnItsKeysAndEscapeBacksOutOneLayerAtATime()
        {
            // Catching one Boar makes the Party count read "Party (1)". The other tabs are matched
            // only up to "(" because their counts differ between runs.
            Fresh();
            Play.Catch("Boar", 2);
            Play.Run("/key J");
            string s = Screen();
            // Every tab, the Close button and the key hint must be on one screen.
            foreach (string tab in new[] { "Party (1)", "Compendium (", "Champions (", "Stats", "Guide", "Options", "Close", "J: this window" })
            {
                Assert.Contains(tab, s);
            }
            Assert.Contains("Boar · Meadows", s);

            // Rename box, then the window: one layer per Escape.
            Play.Run("/click Rename");
            Assert.Contains("Name (leave empty for its species name):", Screen());
            Play.Run("/key Escape");
            Assert.DoesNotContain("Name (leave empty", Screen());
            Assert.True(Open);
            Play.Run("/key Escape");
            Assert.False(Open);
            Assert.False(Menu.IsVisible());

            // The compendium key opens on the Compendium and closes it there; J reopens on the last tab.
            Play.Run("/key L");
            Assert.Contains("Shiny Charm", Screen());
            Play.Run("/key L");
            Assert.False(Open);
            Play.Run("/key J");
            Assert.Contains("Shiny Charm", Screen());
            // Switching to the Party tab and pressing J closes the window, so J closes from any
            // tab it lands on.
            Play.Run("/click Party (", "/key J");
            Assert.False(Open);
        }

        [Fact]
        public void KeysAreRefusedDuringABattle()
        {
            Fresh();
            Play.Catch("Boar", 2);
            // A companion is summoned before the battle is started with the Boar 2 command.
            Play.Run("vcc summon", "/wait 1", "vcc battle Boar 2", "/wait 1");
            Assert.True(BattleManager.Active);
            // Play.Run returns the reply text, which carries the refusal message.
            Assert.Contains("Not during a battle.", Play.Run("/key J"));
            Assert.Contains("Not during a battle.", Play.Run("/key L"));
            Assert.False(Open);
            // Ends the battle so the next test doesn't begin inside one.
            Play.Run("vcc battle end", "/wait 3");
        }

        [Fact]
        public void WhileOpenThePlayerTakesNoInputAndTheCursorIsFree()
        {
            Fresh();
            Player me = Player.m_localPlayer;
            // The baseline with the window closed is: player takes input and the cursor is locked.
            Assert.True(me.TakeInput());
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Play.Run("/key J");
            Assert.False(me.TakeInput());
            // Both the Player and its PlayerController must refuse input while the window is open.
            Assert.False(me.GetComponent<PlayerController>().TakeInput());
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);
            Play.Run("/key Escape");
            Assert.True(me.TakeInput());
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }

        [Fact]
        public void WhileOpenTheWheelDoesNotZoomTheCamera()
        {
            Fresh();
            // The camera starts at distance 4. A wheel notch while the window is open must leave
            // it at 4.
            Play.Run("vcc cam 4", "/key J", "/scroll -1");
            Assert.Equal(4f, GameCamera.instance.m_distance);
            Play.Run("/key Escape", "/scroll -1");
            // With the window closed, the same notch moves the distance from 4 to 3, checked to
            // three decimals.
            Assert.Equal(3f, GameCamera.instance.m_distance, 3);
            // Puts the camera back to 4 for later tests.
            Play.Run("vcc cam 4");
        }

        [Fact]
        public void UiScaleIsHeldToWhatTheScreenAllows()
        {
            Fresh();
            Play.Run("/key J");
            // The Close button's width at scale 1 is the baseline for both checks below.
            float plain = Drawn("Close").Rect.width;
            // A request for scale 2 is capped. The button must still grow by more than 1.3 times,
            // so a 100-pixel button must become wider than 130.
            Assert.Contains("(as big as the screen allows)", Play.Run("vcc ui scale 2"));
            Assert.True(Drawn("Close").Rect.width > plain * 1.3f);
            // A request for 0.5 is raised to 75%, so a 120-pixel button becomes 90, compared to
            // whole pixels.
            Assert.Contains("Window size 75%", Play.Run("vcc ui scale 0.5"));
            Assert.Equal(plain * 0.75f, Drawn("Close").Rect.width, 0);
            Play.Run("vcc ui scale 1", "vcc ui close");
        }

        // ---- 2. The Party tab ----

        [Fact]
        public void PartyTabShowsTheDetailAndRenamesByTyping()
        {
            Fresh();
            Play.Catch("Boar", 2);
            RosterEntry neck = Play.Catch("Neck", 3);
            // The essence count taken before the release prompt must be unchanged after "Keep it".
            int essence = CareTests.Have("VCC_Essence1");
            Play.Run("/key J", "/click Neck");
            string s = Screen();
            Assert.Contains("2 / 200 caught", s);
            Assert.Contains("Neck · Meadows", s);
            // The XP line is checked exactly as drawn: level, current XP and XP needed for the
            // next level.
            Assert.Contains("Level 3   0 / 104 XP to level 4", s);
            foreach (string row in new[] { "Health", "Attack", "Armor", "Speed", "Bloodline", "Passive Water-born", "Ability Slip Away" })
            {
                Assert.Contains(row, s);
            }

            // Types "Nessy", Backspace drops the "y", and "ie" is added, so Enter saves "Nessie".
            // This shows that Backspace edits the box.
            Play.Run("/click Rename", "/type Nessy", "/key Backspace", "/type ie", "/key Enter");
            Assert.Equal("Nessie", neck.nick);
            Assert.Contains("Nessie", Screen());

            // Release asks first; keeping it leaves the Party as it was.
            Play.Run("/click Release");
            Assert.Contains("Release Nessie (Lv 3)? It's gone for good. It leaves 1 Faint Spirit Essence.", Screen());
            Play.Run("/click Keep it");
            // Declining leaves both creatures in the roster, no essence added, and Release still
            // drawn as a Button.
            Assert.Equal(2, Roster.Count);
            Assert.Equal(essence, CareTests.Have("VCC_Essence1"));
            Assert.Contains(EngineLoop.Screen, d => d.Text == "Release" && d.Kind == "Button");
        }

        [Fact]
        public void SearchWordsAndSortOrdersPickTheRows()
        {
            Fresh();
            Play.Catch("Boar", 2);
            Play.Catch("Neck", 4);
            Play.Run("/key J");
            // Level order puts the Lv 4 Neck above the Lv 2 Boar, which means the highest level
            // comes first.
            SortBy("Level");
            Assert.True(Drawn("Neck").Rect.y < Drawn("Boar").Rect.y);
            // Species order is alphabetical: Boar above Neck.
            SortBy("Species");
            Assert.True(Drawn("Boar").Rect.y < Drawn("Neck").Rect.y);

            // Words hit states too: "team" finds the battle team's one only.
            Play.Run("/click Neck", "/click Add to battle team", "/click Search...", "/type team");
            Assert.Contains("1 of 2 shown", Screen());
            Assert.DoesNotContain(EngineLoop.Screen, d => d.Text == "Boar");
            // The "x" button clears the search, and the header goes back to the full caught count.
            Play.Run("/click x");
            Assert.Contains("2 / 200 caught", Screen());
            Play.Run("/click Search...", "/type wolf");
            Assert.Contains("Nothing in your party matches \"wolf\".", Screen());

            // Escape leaves the box first, then the window.
            Play.Run("/key Escape", "/type s");
            Assert.Contains("\"wolf\"", Screen());
            Assert.True(Open);
            Play.Run("/key Escape");
            Assert.False(Open);
        }

        [Fact]
        public void ALockedOneStaysAndPickReleasesTheRestTogether()
        {
            Fresh();
            RosterEntry boar = Play.Catch("Boar", 2);
            Play.Catch("Neck", 3);
            Play.Catch("Greyling", 3);
            int faint = CareTests.Have("VCC_Essence1");
            Play.Run("/key J", "/click Boar");

            // The lock sits at the top right of the detail card, beside the name.
            Rect name = EngineLoop.Screen.Where(d => d.Text == "Boar").Last().Rect;
            // Clicks 22 pixels right of the name's right edge and 16 below its top, with both
            // values rounded to whole numbers and formatted with the invariant culture.
            Play.Run(Inv($"/click @{name.xMax + 22f:0},{name.y + 16f:0}"));
            Assert.True(boar.locked);
            Assert.Contains("Boar is locked: it can't be released.", Screen());
            // Once the creature is locked, Release is drawn with Kind "Style" instead of "Button".
            Assert.Contains(EngineLoop.Screen, d => d.Text == "Release" && d.Kind == "Style");

            Play.Run("/click Pick", "/click All shown");
            string s = Screen();
            // "All shown" picks all three, but the locked Boar is skipped, so the release button
            // counts two.
            Assert.Contains("3 picked   (skipped: 1 locked)", s);
            Assert.Contains("Release 2", s);
            Play.Run("/click Release 2");
            Assert.Contains("Release 2 creatures? They're gone for good", Screen());
            string reply = Play.Run("/click Release");
            Assert.Contains("Released 2 creatures.", reply);
            // Only the locked Boar remains, and releasing the other two added Faint essence.
            Assert.Equal(new[] { boar.id }, Roster.Entries.Select(e => e.id));
            Assert.True(CareTests.Have("VCC_Essence1") > faint);
        }

        [Fact]
        public void BattleTeamHoldsSixInTheirOrder()
        {
            Fresh();
            // Adds seven Boars at levels 2 to 8, so every "Lv n" row label is unique and can be
            // clicked.
            for (int i = 0; i < 7; i++) Roster.Add("Boar", 2 + i, 1, 0, false, "Meadows");
            Play.Run("/key J");
            SortBy("Level");
            // Adds levels 2 to 7 in order, which fills the six team slots.
            for (int lvl = 2; lvl <= 7; lvl++)
            {
                Play.Run("/click Lv " + lvl, "/click Add to battle team");
            }
            Assert.Equal(6, BattleTeam.Count);
            // With the team full, the Lv 8 card shows 6/6 and the add button is drawn as Style
            // instead of Button.
            Play.Run("/click Lv 8");
            Assert.Contains("Battle team: 6/6", Screen());
            Assert.Contains(EngineLoop.Screen, d => d.Text == "Add to battle team" && d.Kind == "Style");

            // Lv 3 was added second. One "Earlier" moves it to slot #1, ahead of Lv 2.
            Play.Run("/click Lv 3", "/click Earlier");
            Assert.Contains("Battle team #1", Screen());
            Assert.Equal(3, Roster.Get(BattleTeam.Ids[0]).lvl);
            // Removes the Lv 3 from the team, leaving 2, 4, 5, 6 and 7 in that order.
            Play.Run("/click Remove");
            Assert.Equal(5, BattleTeam.Count);
            // Battle-team order puts the team's first member, Lv 2, in the top row.
            SortBy("Battle team");
            Assert.Equal("Lv 2", EngineLoop.Screen.First(d => d.Text.StartsWith("Lv ")).Text);
        }

        [Fact]
        public void YoungOnesCanStayYoungOrGrowUp()
        {
            Fresh();
            RosterEntry pig = Play.Catch("Boar_piggy", 2);
            // The Boar_piggy prefab is listed under the name Piglet.
            Play.Run("/key J", "/click Piglet");
            Assert.Contains("Grows up into a Boar at level 11.", Screen());
            Play.Run("/click Stay young");
            Assert.True(pig.stayYoung);
            Assert.Contains("Kept young: it won't grow into a Boar at level 11.", Screen());
            // At level 12 it is past the growth level of 11, yet it keeps its young prefab because
            // it was kept young.
            Play.Run("vcc level 12");
            Assert.Equal("Boar_piggy", pig.prefab);
            Assert.Contains("Kept young. It's old enough to grow into a Boar.", Screen());
            // Growing up changes the prefab to Boar after a short wait.
            Play.Run("/click Grow up", "/wait 1");
            Assert.Equal("Boar", pig.prefab);
        }

        [Fact]
        public void SummonModeButtonsAndStatusesFromTheParty()
        {
            Fresh();
            RosterEntry boar = Play.Catch("Boar", 2);
            Play.Run("/key J", "/click Boar", "/click Summon", "/wait 1");
            Assert.True(CompanionManager.IsOut(boar.id));
            Assert.Contains(EngineLoop.Screen, d => d.Text == "Out");
            Play.Run("/click Attack");
            // Reads the mode integer from the companion's ZDO, with 0 when the key is absent, and
            // maps it through CompanionModes.Of.
            Assert.Equal(CompanionMode.Attack, CompanionModes.Of(Stats.ZdoOf(CompanionManager.Instance(boar.id)).GetInt(ZdoKeys.Mode, 0)));
            Assert.Contains(EngineLoop.Screen, d => d.Text == "Attack" && d.Kind == "Toggle:on");

            // Hurting the companion before recalling it leads to a "Resting" status, and Summon
            // becomes a plain button again.
            Play.Run("vcc hurt 50", "/click Recall", "/wait 1");
            Assert.False(CompanionManager.IsOut(boar.id));
            Assert.Contains(EngineLoop.Screen, d => d.Text.StartsWith("Resting "));
            Assert.Contains(EngineLoop.Screen, d => d.Text == "Summon" && d.Kind == "Button");
        }

        // ---- 3. The Compendium ----

        [Fact]
        public void CompendiumCountsGroupsFiltersAndSpeciesDetail()
        {
            Fresh();
            // Resets the dex so the counts below start from this single catch.
            Play.Run("vcc dex reset");
            Play.Catch("Boar", 2);
            Play.Run("/key L");
            string s = Screen();
            Assert.Contains("Seen 1/11   ·   Caught 1/11   ·   Shiny 0   ·   7 more for the Shiny Charm", s);
            string[] groups = { "Meadows", "Black Forest", "Plains", "Legendary" };
            // Group headers must be drawn top to bottom in the listed order. The list of y values
            // must already be sorted.
            int[] ys = groups.Select(g => (int)Drawn(g).Rect.y).ToArray();
            Assert.Equal(ys.OrderBy(y => y), ys);
            Assert.Contains("Caught 1", s);
            Assert.Contains("???", s);
            Assert.Contains("Catch: Tricky  ·  Capture Orb or better", s);
            foreach (string fact in new[] { "Meadows   ·   Lv 1-5", "hits up to", "Breeds on 5 Raspberry", "Its eggs hatch Piglets", "Uncommon", "Caught 1 in all  ·  1 in your party", "Best level 2" })
            {
                Assert.Contains(fact, s);
            }

            // The Missing filter hides caught species. The Caught filter hides the unseen "???"
            // entries.
            Play.Run("/click Missing");
            Assert.DoesNotContain(EngineLoop.Screen, d => d.Text == "Caught 1");
            Play.Run("/click Caught");
            Assert.DoesNotContain(EngineLoop.Screen, d => d.Text == "???");
            // Opens the Neck page directly, which is unseen after the reset, so it shows the
            // explore hint.
            Play.Run("/click All", "vcc ui compendium Neck");
            Assert.Contains("Not seen yet. Explore its biome to find it.", Screen());
            Play.Run("vcc ui close");
        }

        [Fact]
        public void DexFillAndResetMoveTheCountsAndTheCharm()
        {
            Fresh();
            Play.Run("vcc dex fill", "/key L");
            // Filling the dex catches all eleven species and earns the Shiny Charm.
            Assert.Contains("Caught 11/11   ·   Shiny 0   ·   Shiny Charm earned", Screen());
            Assert.Contains("Complete: shinies +50% here", Screen());
            Play.Run("vcc dex reset");
            Assert.Contains("Compendium (0/11)", Screen());
            Assert.Contains("Seen 0/11", Screen());
            Play.Run("vcc ui close");
        }

        // ---- 4. Champions ----

        [Fact]
        public void ChampionsTabHidesTheUnmetAndShowsRuneHolders()
        {
            Fresh();
            // After the reset, every champion is unmet. Titles and biomes still show, but names
            // and teams are hidden as "???".
            Play.Run("vcc champion reset all", "vcc ui champions");
            string s = Screen();
            Assert.Contains("Runes 0/3", s);
            Assert.Equal(3, EngineLoop.Screen.Count(d => d.Text == "???"));
            Assert.Equal(3, EngineLoop.Screen.Count(d => d.Text == "Meet them to see their team."));
            Assert.Contains("Keeper of the Meadows · Meadows", s);

            // Beating the Meadows champion reveals one name, one rune and a rematch, and leaves
            // two unmet.
            Play.Run("vcc champion win meadows");
            s = Screen();
            Assert.Contains("Runes 1/3", s);
            Assert.Contains("Champions (1/3)", s);
            Assert.Contains("Hild", s);
            Assert.Contains("Meadows Rune", s);
            Assert.Contains("rematch ready", s);
            Assert.Equal(2, EngineLoop.Screen.Count(d => d.Text == "???"));
            Assert.Equal(2, EngineLoop.Screen.Count(d => d.Text == "Meet them to see their team."));
            Play.Run("vcc champion reset all", "vcc ui close");
        }

        // ---- 5. Stats ----

        [Fact]
        public void StatsTabCountsCatchesReleasesAndTheCatchBarPerOrb()
        {
            Fresh();
            Play.Run("vcc stats reset");
            Play.Catch("Boar", 2);
            Play.Catch("Neck", 3);
            Play.Run("vcc ui stats");
            string s = Screen();
            Assert.Contains("Caught", s);
            // The value drawn right after the "Caught" label must be "2", one for each catch made
            // here.
            Assert.Equal("2", EngineLoop.Screen.SkipWhile(d => d.Text != "Caught").Skip(1).First().Text);
            Assert.Contains("Neck Lv 3", s);
            // Scrolls far down to reach the per-orb section.
            Play.Run("vcc ui scroll 5000");
            s = Screen();
            Assert.Contains("Catches by orb", s);
            Assert.Contains("Capture Orb", s);
            // Skips Texture elements (the orb icon) after the Capture Orb label and reads the
            // first text after it.
            Assert.Contains("2", EngineLoop.Screen.SkipWhile(d => !d.Text.StartsWith("Capture Orb")).Skip(1).First(d => d.Kind != "Texture").Text);
            // The stats command replies with JSON, and the reset brings the catch count back to 0.
            Assert.Contains("\"catches\":2", Play.Run("vcc stats"));
            Play.Run("vcc stats reset");
            Assert.Contains("\"catches\":0", Play.Run("vcc stats"));
            Play.Run("vcc ui close");
        }

        // ---- 6. The HUD ----

        [Fact]
        public void CompanionStripXpChipAndKeyHintsFollowTheCompanion()
        {
            Fresh();
            RosterEntry boar = Play.Catch("Boar", 2);
            string s = Screen();
            Assert.Contains("Summon", s);
            Assert.Contains("Boar Lv 2", s);
            Assert.Contains("1 caught", s);

            // H summons the companion, and the hints switch to Recall, Ability and Charge.
            Play.Run("/key H", "/wait 1");
            s = Screen();
            Assert.Contains("Recall", s);
            Assert.Contains("Ability", s);
            Assert.Contains("Charge", s);
            // Returns the text of the element drawn right after the action's label. After
            // "Command" this is the current mode's label.
            string Hint(string action) => EngineLoop.Screen.SkipWhile(d => d.Text != action).Skip(1).First().Text;
            string mode = Hint("Command");
            Assert.Contains("HP · " + mode, s);

            Play.Run("vcc xp 20");
            Assert.Contains("+20 XP", Screen());
            Play.Run("/key K", "/wait 0.3");
            var cycle = CompanionModes.Cycle.Select(CompanionModes.Label).ToList();
            // The expected next mode wraps around the cycle. With three modes and the current one
            // at index 2, the next is (2+1)%3 = 0.
            mode = cycle[(cycle.IndexOf(mode) + 1) % cycle.Count];
            Assert.Contains("HP · " + mode, Screen());
            Assert.Equal(mode, Hint("Command"));
            Play.Run("/key J");
            // The companion strip is not drawn while the window is open.
            Assert.DoesNotContain(EngineLoop.Screen, d => d.Text.EndsWith("HP · " + mode));
            // Closes the window and recalls the companion so the next test starts with none out.
            Play.Run("/key J", "vcc recall");
        }

        [Fact]
        public void ToastsComeOneAtATime()
        {
            Fresh();
            // The dex reset makes both catches below new entries, so each raises a compendium
            // toast.
            Play.Run("vcc dex reset");
            // Waits up to 60 one-second steps while the screen dump still lists a label at that
            // position, so toasts from earlier steps are gone first.
            for (int i = 0; i < 60 && Screen().Contains("  Label (820,126"); i++) Play.Run("/wait 1");
            // Queued while the window is open, shown one at a time once it closes.
            Play.Run("/key J");
            Play.Catch("Boar", 2);
            Play.Catch("Neck", 3);
            Play.Run("/key J");
            var seen = new System.Collections.Generic.List<string>();
            // Samples once a second for 40 seconds. At most one toast may show at a time, and each
            // title is recorded the first time it appears with a toast.
            for (int i = 0; i < 40; i++)
            {
                var toast = EngineLoop.Screen.Where(d => d.Text == "New Compendium entry!").ToList();
                Assert.True(toast.Count <= 1);
                string title = EngineLoop.Screen.FirstOrDefault(d => d.Text == "Boar  Lv 2" || d.Text == "Neck  Lv 3")?.Text;
                if (toast.Count == 1 && title != null && !seen.Contains(title)) seen.Add(title);
                Play.Run("/wait 1", "/screen");
            }
            // Both toasts appeared, in catch order.
            Assert.Equal(new[] { "Boar  Lv 2", "Neck  Lv 3" }, seen);
        }

        [Fact]
        public void HuginTipsShowOnceWhenOrbsEssenceAndCareFirstArrive()
        {
            Fresh();
            // Clears the tips already shown so the three gives below count as first arrivals.
            HuginTips.Reset();
            string reply = Play.Run("vcc give orb 1 1", "vcc give essence 1 1", "vcc give salve Basic 1", "/wait 2");
            Assert.Contains("[Tutorial] Capture orbs:", reply);
            Assert.Contains("[Tutorial] Spirit essence:", reply);
            Assert.Contains("[Tutorial] Salves and draughts:", reply);
            // A second orb gives no tip, because each tip shows only once.
            Assert.DoesNotContain("[Tutorial]", Play.Run("vcc give orb 1 1", "/wait 2"));
        }

        [Fact]
        public void TheHoveredNameplateCarriesTheCaughtBadge()
        {
            Fresh();
            Play.Run("vcc dex reset");
            Play.Catch("Boar", 2);
            // One Boar has been caught, so the spawned Boar's nameplate carries the badge with a
            // count of x1.
            Play.Run("vcc spawn Boar 3", "/look Boar");
            string s = Screen();
            Assert.Contains("/Name) Boar Lv 3", s);
            Assert.Contains("caught badge/count) x1", s);

            // Never caught: the badge shows without a count.
            ClearWild();
            Play.Run("vcc spawn Neck 2", "/look Neck");
            s = Screen();
            Assert.Contains("/Name) Neck Lv 2", s);
            Assert.Contains("/Name/VCC caught badge/icon)", s);
            Assert.DoesNotContain("caught badge/count) x", s);
        }

        /// <summary>
        /// Formats with the invariant culture, so the click coordinates never use a comma as the
        /// decimal mark.
        /// </summary>
        static string Inv(System.FormattableString f) => System.FormattableString.Invariant(f);
    }
}
