/*
 * Drives the game through console and UI commands to check the champion feature end to end: where
 * champions stand, their greetings and hover text, battles that earn runes, the rune gate on
 * catching a boss, the wares trade and rematches, and the console helpers. Each test starts with
 * Fresh, which resets the player, settings and champions, and xUnit calls Dispose after each one
 * to end any battle and send the player back by the start. Until polls the game in quarter-second
 * waits and gathers everything shown, so callers join its text with Play.Run output and search it
 * with Has. Tests that rewrite champions.json through Override undo it with NoOverride in a
 * finally block, because the written file stays in the data folder after the test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VCC.Battle;
using VCC.Companions;
using VCC.Core;
using VCC.Data;
using VCC.Wild;
using Xunit;

namespace VCC.Tests.Jobs
{
    /// <summary>Champions: where they stand, talking to them, their battles, runes and wares.</summary>
    public class ChampionTests : IDisposable
    {
        /// <summary>After each test: no battle, no champion creature, and the player back by the start, out of the wilds.</summary>
        public void Dispose()
        {
            // The battle is ended before the wait; otherwise Until would run to its 40 s limit and
            // fail the teardown.
            if (BattleManager.Active) Play.Run("vcc battle end");
            Until(() => !BattleManager.Active);
            VCC.UI.WaresPanel.Close();
            // The wait after the goto gives the move time to finish before Clear removes what is
            // near the start.
            Play.Run("vcc ui close", "vcc roster clear", "/goto 0 4", "/wait 2.1");
            Clear();
            Play.Fresh();
        }

        // No creature about (the world's own spawns included) but the companions, and nothing lying on the ground.
        static void Clear()
        {
            // Companions are kept by checking their ZDO. The list is copied with ToList first, so
            // destroying does not change the sequence being walked.
            foreach (Character c in Character.GetAllCharacters().Where(c => !c.IsPlayer() && !Stats.IsCompanion(Stats.ZdoOf(c))).ToList())
            {
                ZNetScene.instance.Destroy(c.gameObject);
            }
            // Only drops with a valid net view are destroyed through ZNetScene; the others are
            // left alone.
            foreach (ItemDrop i in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(i => i.m_nview != null && i.m_nview.IsValid()))
            {
                ZNetScene.instance.Destroy(i.gameObject);
            }
        }

        /// <summary>
        /// Single throws when no champion or more than one has the id, so asking for one while
        /// champions are off fails the test.
        /// </summary>
        static ChampionNpc Npc(string id) => ChampionNpc.All.Single(n => n.Def.id == id);

        /// <summary>Champions on, at their altars, no battle running, and fresh champions (who greet again).</summary>
        static void Fresh()
        {
            Play.Fresh();
            // Healing and moving start only once the player is alive and not teleporting.
            Until(() => !Player.m_localPlayer.IsDead() && !Player.m_localPlayer.IsTeleporting());
            // Whole, with nothing lingering from earlier tests.
            Player me = Player.m_localPlayer;
            me.GetSEMan().RemoveAllStatusEffects(true);
            // Heals exactly the missing amount: with 40 of 100 health it heals 60, bringing health
            // to the maximum.
            me.Heal(me.GetMaxHealth() - me.GetHealth(), false);
            // Away from them all, by the start.
            Play.Run("/goto 0 4", "/wait 2.1");
            if (BattleManager.Active) Play.Run("vcc battle end");
            Until(() => !BattleManager.Active);
            VCC.UI.WaresPanel.Close();
            Play.Run("vcc roster clear");
            Clear();
            // Every setting as the mod ships, and no search left in the Options.
            Play.Run("vcc ui options all", "/wait 0.1", "/click Reset all to defaults", "/wait 0.1");
            // The x entry is clicked only when the screen shows one.
            if (EngineLoop.Screen.Any(d => d.Text == "x")) Play.Run("/click x");
            // Off and on again: each champion made anew.
            Play.Run("vcc ui close");
            // The 0.1 s wait lets the off take effect before the on. The 1 s wait afterwards gives
            // the champions time to appear.
            VccConfig.ChampionsOn.Value = false;
            Play.Run("/wait 0.1");
            VccConfig.ChampionsOn.Value = true;
            Play.Run("/wait 1");
        }

        /// <summary>A Party of one freshly caught creature.</summary>
        static RosterEntry Companion(string spawn = "Boar 9")
        {
            // The catch gets 6 s. Clear then removes every creature that is not a companion, and
            // Single fails unless exactly one creature joined the roster.
            Play.Run("vcc roster clear", "vcc spawn " + spawn, "vcc catch", "/wait 6");
            Clear();
            return Roster.Entries.Single();
        }

        /// <summary>Runs frames until done() holds (at most the given seconds); returns all shown meanwhile.</summary>
        static string Until(Func<bool> done, float seconds = 40f, string before = "")
        {
            // Starts from before, so output from the commands that began the wait is kept at the
            // front.
            var shown = new StringBuilder(before);
            // Each pass waits a quarter second and adds what was shown. With the default 40 s that
            // is at most 160 passes.
            for (float t = 0f; t < seconds && !done(); t += 0.25f) shown.Append(Play.Run("/wait 0.25"));
            // done is checked once more after the loop, so a condition met during the last wait
            // still passes.
            Assert.True(done(), "timed out; shown:\n" + shown);
            return shown.ToString();
        }

        // The creature that `vcc spawn` puts in front of the player.
        static Character Spawn(string prefab)
        {
            Transform me = Player.m_localPlayer.transform;
            Play.Run("vcc spawn " + prefab);
            // Several creatures of the prefab may exist. The one nearest the point 5 m ahead of
            // the player is taken, and First throws when none is found.
            return Character.GetAllCharacters().Where(c => Utils.GetPrefabName(c.gameObject) == prefab)
                .OrderBy(c => Vector3.Distance(c.transform.position, me.position + me.forward * 5f)).First();
        }

        /// <summary>
        /// False when no battle runs, because the null-conditional gives null and null is not equal
        /// to true.
        /// </summary>
        static bool MyTurn => BattleManager.Current?.WaitingForPlayer == true;

        /// <summary>Stands before the champion and uses him, then waits for the first choice.</summary>
        static string Challenge(string id, bool alt = false)
        {
            // alt uses Shift + use, which on a beaten champion starts a rematch.
            string shown = Play.Run("vcc champion goto " + id, "/wait 1", "/look " + Npc(id).Def.name, alt ? "/use alt" : "/use");
            // The commands' output is passed as before, so the challenge line is part of what is
            // returned.
            return Until(() => MyTurn, 40f, shown);
        }

        /// <summary>Downs the champion's creature out and takes the turn; waits for the next choice or the end.</summary>
        static string Down()
        {
            // battle win takes the foe's creature down, and move 1 spends the player's turn so the
            // champion acts. The wait also ends when the battle is over, as happens after his last
            // creature.
            string shown = Play.Run("vcc battle win", "vcc battle do move 1");
            return Until(() => MyTurn || !BattleManager.Active, 40f, shown);
        }

        static void Override(Action<JObject> change)
        {
            // Starts from the embedded data rather than any file on disk, so each override changes
            // only the shipped champions.
            JObject data = JObject.Parse(DataLoader.Embedded("champions.json"));
            change(data);
            // The changed copy goes to the data folder, and the reload that follows reads it.
            File.WriteAllText(Path.Combine(VccLog.DataDir, "champions.json"), data.ToString());
            Play.Run("vcc reload", "/wait 1");
        }

        static void NoOverride()
        {
            // Deleting the copy and reloading returns to the embedded data, and Fresh then
            // rebuilds the champions from it.
            File.Delete(Path.Combine(VccLog.DataDir, "champions.json"));
            Play.Run("vcc reload");
            Fresh();
        }

        /// <summary>
        /// On failure the message carries the whole text that was searched.
        /// </summary>
        static void Has(string part, string shown) => Assert.True(shown.Contains(part), "no '" + part + "' in:\n" + shown);

        /// <summary>
        /// Distance on the ground plane only, with heights ignored: (0,5,0) and (3,0,4) are 5
        /// apart.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        // ---- placement ----

        [Fact]
        public void ChampionsStandAtTheirAltarsOrAllAtTheStartAsSet()
        {
            Fresh();
            foreach (ChampionDef d in Champions.All)
            {
                ChampionNpc npc = Npc(d.id);
                // Each champion's parent transform is named after his altar's location.
                Assert.Equal(d.altar.location, npc.transform.parent.name);
                // The offset is in the altar's local space; TransformPoint turns it into world
                // space.
                var want = npc.transform.parent.TransformPoint(new Vector3(d.altar.offset[0], d.altar.offset[1], d.altar.offset[2]));
                Assert.True(Flat(want, npc.transform.position) < 0.1f);
            }

            // The Options tab: "Where they stand" flips to the start, and back.
            string opts = Play.Run("vcc ui options champions", "/wait 0.2", "/screen", "/click At the boss altars", "/wait 1");
            // The button shows the current value, so clicking "At the boss altars" switches it to
            // StartTemple. The screen output serves as the failure message.
            Assert.True(ChampionPlace.StartTemple == VccConfig.ChampionPlacement.Value, opts);
            Assert.Equal(3, ChampionNpc.All.Count);
            foreach (ChampionNpc npc in ChampionNpc.All)
            {
                Assert.Equal("StartTemple", npc.transform.parent.name);
                // At the start they stand on a circle, each Tables.Champions.start.radius from the
                // temple, compared to one decimal place.
                Assert.Equal(Tables.Champions.start.radius, Flat(npc.transform.parent.position, npc.transform.position), 1);
            }
            Play.Run("/click All at the start", "/wait 1");
            Assert.All(ChampionNpc.All, n => Assert.Equal(n.Def.altar.location, n.transform.parent.name));

            // Champions off: nobody stands anywhere; on again: all back.
            Play.Run("/click A champion for each biome", "/wait 1");
            // The label does not change, so the same click turns champions off and then back on.
            Assert.False(VccConfig.ChampionsOn.Value);
            Assert.Empty(ChampionNpc.All);
            Play.Run("/click A champion for each biome", "/wait 1");
            Assert.Equal(3, ChampionNpc.All.Count);
            Play.Run("vcc ui close");
        }

        [Fact]
        public void AChampionWhoseAltarIsMissingStandsAtTheStartAfterReload()
        {
            Fresh();
            try
            {
                // The first entry in the data is meadows; its altar is pointed at a location the
                // world does not have.
                Override(data => data["champions"][0]["altar"]["location"] = "NoSuchAltar");
                // After the reload alone, he already stands at the start.
                Assert.Equal("StartTemple", Npc("meadows").transform.parent.name);
                // The others, made anew, stand on their own spots again.
                ChampionNpc vali = Npc("blackforest");
                Assert.Equal("GDKing", vali.transform.parent.name);
                // Vali stands 12 m behind GDKing's origin, in its local space.
                Assert.True(Flat(vali.transform.parent.TransformPoint(new Vector3(0f, 0f, -12f)), vali.transform.position) < 0.1f);
                Has("champion meadows: no location 'NoSuchAltar' in this game (they stand at the start)", Play.Run("vcc validate"));
                // All to the start: the one already there is made again with the others.
                VccConfig.ChampionPlacement.Value = ChampionPlace.StartTemple;
                Play.Run("/wait 1");
                // All three, meadows included, now stand at the start.
                Assert.Equal(3, ChampionNpc.All.Count(n => n.transform.parent.name == "StartTemple"));
            }
            finally
            {
                NoOverride();
            }
            // Once the override is gone he is back at Eikthyrnir.
            Assert.Equal("Eikthyrnir", Npc("meadows").transform.parent.name);
        }

        // ---- the champion ----

        [Fact]
        public void TheChampionSettlesWithHisCampFacesAndGreetsThePlayer()
        {
            Fresh();
            // The reset lets him greet again when the player arrives.
            Play.Run("vcc champion reset meadows");
            string shown = Play.Run("vcc champion goto meadows", "/wait 2");
            ChampionNpc hild = Npc("meadows");
            // The greeting comes just from walking up, before any use.
            Assert.Contains("[Say VCC champion meadows] " + hild.Def.lines.greet, shown);

            // On the ground, his camp (the fire lit, the rug) under the altar with him.
            Assert.Equal(0f, hild.transform.position.y, 2);
            Transform camp = hild.transform.parent.Find("VCC camp meadows");
            Assert.NotNull(camp);
            Assert.NotNull(camp.Find("fire_pit (VCC display)"));
            Assert.NotNull(camp.Find("rug_straw (VCC display)"));
            // A Light somewhere under the camp shows that the fire is lit.
            Assert.NotNull(camp.GetComponentInChildren<Light>());

            // He turns to face a player who walks round him.
            Vector3 side = hild.transform.position + hild.transform.right * 6f;
            // Invariant formatting keeps a dot as the decimal separator in the goto coordinates.
            Play.Run(FormattableString.Invariant($"/goto {side.x} {side.z}"), "/wait 2");
            Vector3 to = Player.m_localPlayer.transform.position - hild.transform.position;
            to.y = 0f;
            // Only the ground direction counts, since to.y is zeroed. Within 5 degrees counts as
            // facing.
            Assert.True(Vector3.Angle(hild.transform.forward, to) < 5f);

            // His hover text names the use key (battle); once beaten, use is wares and Shift + use a rematch.
            Play.Run("vcc champion goto meadows", "/wait 1");
            Assert.Contains("[E] Battle", Hover("Hild"));
            // With no rest time the Rematch action shows right after the win. The value is set
            // back to 60 at the end.
            VccConfig.ChampionRematchMinutes.Value = 0f;
            Play.Run("vcc champion win meadows");
            string owned = Hover("Hild");
            Assert.Contains("(Meadows Rune)", owned);
            Assert.Contains("[E] Wares", owned);
            Assert.Contains("[Left Shift + E] Rematch", owned);
            Play.Run("vcc champion reset meadows");
            VccConfig.ChampionRematchMinutes.Value = 60f;
        }

        // ---- battles and runes ----

        static string Log => Regex.Replace(string.Join("\n", BattleManager.Current?.Log ?? new System.Collections.Generic.List<string>()), "<.*?>", "");

        [Fact]
        public void BeatingAChampionsTeamEarnsHisRune()
        {
            Fresh();
            Play.Run("vcc champion reset all");
            RosterEntry mine = Companion();
            ChampionDef hild = Champions.Get("meadows");
            string shown = Challenge("meadows");
            Has("[Say VCC champion meadows] " + hild.lines.challenge, shown);

            // His opener: the band's top level plus its offset, spawned for this battle only.
            Character bristle = BattleManager.Current.Wild.C;
            ZDO z = bristle.m_nview.GetZDO();
            // Not persistent: the creature is not saved with the world.
            Assert.False(z.Persistent);
            Assert.Equal(Roles.Champion, z.GetInt(ZdoKeys.Role));
            Assert.Equal(Player.m_localPlayer.GetPlayerID(), z.GetLong(ZdoKeys.Owner));
            // The team entry's offset here is -1.
            Assert.Equal(CreatureCatalog.BandNamed("Meadows").max - 1, z.GetInt(ZdoKeys.Level));
            Assert.Equal("Bristle", z.GetString(ZDOVars.s_overrideHoverName));

            // Each of his creatures that faints pays XP; the ace comes last.
            long xp = Roster.Get(mine.id).xp;
            Down();
            Has("Bristle fainted!", Log);
            // Unity's overloaded == makes a destroyed creature compare equal to null, so this
            // shows Bristle was removed.
            Assert.True(bristle == null);
            Assert.True(Roster.Get(mine.id).xp > xp);
            Has("Hild sends out Ripple", Log);
            Down();
            Has("Hild sends out their best, Snapjaw Lv 5!", Log);

            // The third Down ends the battle. Until's output is added so the end-of-battle
            // messages are searched too.
            shown = Down() + Until(() => !BattleManager.Active);
            // Tags are stripped before searching, as in Log.
            Has("[Message Center] You earned the Meadows Rune!", Regex.Replace(shown, "<.*?>", ""));
            Has("[Tutorial] A Rune:", shown);
            Has("[Say VCC champion meadows] " + hild.lines.lose, shown);
            // The rune's toast, once those before it have had their turn.
            Until(() => Play.Run("/screen").Contains("Rune earned!"), 30f);
            // The list shows one win, no losses and no rematches won.
            Has("meadows: Hild, Keeper of the Meadows (Meadows, 3 creatures) rune yes won 1 lost 0 rematches won 0", Play.Run("vcc champion list"));
            // No champion creature is left in the world after the battle.
            Assert.DoesNotContain(Character.GetAllCharacters(), c => Stats.IsChampion(Stats.ZdoOf(c)));

            // The rune mask reaches the player's ZDO, where the boss-catch gate reads it.
            Play.Run("/wait 1.5");
            // Only meadows was won, so the mask holds rune 1's bit alone.
            Assert.Equal(ChampionRules.RuneBit(1), Player.m_localPlayer.m_nview.GetZDO().GetInt(ZdoKeys.Runes));
        }

        [Fact]
        public void AChampionWithoutLinesWishesTheWinnerWell()
        {
            Fresh();
            try
            {
                // With lines removed, every line falls back to a default.
                Override(data => ((JObject)data["champions"][0]).Remove("lines"));
                Play.Run("vcc champion reset meadows");
                Companion();
                // Three Downs empty his team of three.
                string shown = Challenge("meadows") + Down() + Down() + Down() + Until(() => !BattleManager.Active);
                Has("[Say VCC champion meadows] Well met, traveller.\n", shown);
                Has("[Say VCC champion meadows] Show me what your creatures can do!", shown);
                Has("[Say VCC champion meadows] Well fought. You've earned this.", shown);
                // The line for a player's loss must not appear, since the player won.
                Assert.DoesNotContain("Come back when you're stronger.", shown);
            }
            finally
            {
                NoOverride();
            }
        }

        [Fact]
        public void ALossIsRecordedWithoutARuneAndTheBossStaysUncatchable()
        {
            Fresh();
            Play.Run("vcc champion reset all");
            Companion();
            ChampionDef hild = Champions.Get("meadows");
            // Running from a champion is giving up: a loss.
            string shown = Challenge("meadows") + Play.Run("vcc battle do run") + Until(() => !BattleManager.Active);
            // lines.win is what he says when he wins, which means the player lost.
            Has("[Say VCC champion meadows] " + hild.lines.win, shown);
            Assert.DoesNotContain(hild.lines.lose, shown);
            Assert.False(Champions.HasRune(hild));
            // The run is counted as one loss.
            Assert.Equal(1, Champions.Record(hild).losses);

            Play.Run("vcc roster clear", "vcc spawn Eikthyr");
            // Without the rune, the catch is refused and names both Hild and the boss.
            Has("Earn the Meadows Rune from Hild first: only then can Eikthyr be caught.", Play.Run("vcc catch", "/wait 1"));
            // The console win gives the rune. The 1.5 s wait lets the mask reach the player's ZDO,
            // as in the rune test.
            Play.Run("vcc champion win meadows", "/wait 1.5");
            Has("Gotcha! Eikthyr", Play.Run("vcc catch", "/wait 6"));
            Play.Run("vcc roster clear", "vcc champion reset all");
        }

        [Fact]
        public void AChampionBattleIsRefusedWhenItCantBe()
        {
            Fresh();
            Play.Run("vcc champion reset all", "vcc roster clear");
            // With an empty roster the battle is refused before anything else.
            Has("None of your creatures can fight right now (fainted, or at a den).", Play.Run("vcc champion battle meadows"));
            Companion();
            // A rematch needs a win first.
            Has("Beat Hild first.", Play.Run("vcc champion battle meadows rematch"));
            // An unknown id gets the usage line.
            Has("usage: vcc champion battle <id|biome> [rematch]", Play.Run("vcc champion battle nobody"));
            VccConfig.ChampionsOn.Value = false;
            Has("Champions are off on this world.", Play.Run("vcc champion battle meadows"));
            VccConfig.ChampionsOn.Value = true;

            // By biome name too; a second one waits for the first to end.
            Has("champion: battling Vali", Play.Run("vcc champion battle BlackForest"));
            // A second battle is refused while one is running.
            Has("You're already in a battle.", Play.Run("vcc champion battle meadows"));
            Play.Run("vcc battle end");
            Until(() => !BattleManager.Active);
        }

        [Fact]
        public void HisMindSwitchesOutOfABadMatchupHealsTheAceAndKeepsItForLast()
        {
            Fresh();
            try
            {
                // Three creatures, the ace listed first; the stone-thrower opens.
                Override(data => data["champions"][0]["team"] = JArray.Parse(
                    "[{ 'prefab': 'Neck', 'lvl': 0, 'ace': true, 'nick': 'Snapjaw' }, { 'prefab': 'Greydwarf', 'lvl': -1, 'nick': 'Gravel' },"
                    + " { 'prefab': 'Boar', 'lvl': -1, 'nick': 'Bristle' }]"));
                // The reset clears his record, so the new team fights from scratch.
                Play.Run("vcc champion reset meadows");
                RosterEntry mine = Companion();
                Challenge("meadows");
                Has("Hild sends out Gravel", Log);

                // Stones barely scratch a hide this thick: Gravel is called back for Bristle.
                CompanionManager.Instance(mine.id).m_damageModifiers.m_blunt = HitData.DamageModifier.VeryResistant;
                Play.Run("vcc battle do move 1");
                Until(() => MyTurn);
                Has("Hild calls back Gravel!", Log);
                Has("Hild sends out Bristle", Log);

                // Gravel before the ace, though the matchup is worse.
                Down();
                // Searching only after "Bristle fainted!" skips the Gravel line from the opening.
                Has("Hild sends out Gravel", Log.Substring(Log.IndexOf("Bristle fainted!")));
                Down();
                Has("Hild sends out their best, Snapjaw", Log);

                // Low on health, the ace gets his salve.
                Play.Run("vcc battle hp 20", "vcc battle do move 1");
                Until(() => MyTurn || !BattleManager.Active);
                Has("Hild uses a Mending Salve on Snapjaw!", Log);
                Play.Run("vcc battle end");
                Until(() => !BattleManager.Active);
            }
            finally
            {
                NoOverride();
            }
        }

        [Fact]
        public void HerCalfIsCalledBackFromALoxItCannotHurt()
        {
            Fresh();
            Play.Run("vcc champion reset all");
            // A level 3 Lox for the calf to face.
            Companion("Lox 3");
            Challenge("plains");
            // One turn from the player lets her choose to switch.
            Play.Run("vcc battle do move 1");
            Until(() => MyTurn);
            Has("Ragna calls back Little Hoof!", Log);
            Has("Ragna sends out Gorehorn", Log);
        }

        // ---- wares and rematches ----

        static int Have(string id) => Player.m_localPlayer.GetInventory().GetAllItems()
            .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == id).Sum(i => i.m_stack);

        static void Empty(string id)
        {
            // Items are copied with ToList before removal, so the inventory is not changed while
            // it is being walked.
            Inventory inv = Player.m_localPlayer.GetInventory();
            foreach (ItemDrop.ItemData i in inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == id).ToList())
            {
                inv.RemoveItem(i);
            }
        }

        [Fact]
        public void HisWaresTradeForEssenceOnceHisRuneIsHeld()
        {
            Fresh();
            // The console win gives the rune, so use opens the wares.
            Play.Run("vcc champion reset all", "vcc champion win meadows");
            Empty("VCC_OrbBasic");
            Empty("VCC_Essence1");
            Empty("Feathers");
            // Three essence of kind 1, matching the "You have 3" line below.
            Play.Run("vcc give essence 1 3");

            // Use on a champion whose rune is held opens the wares and plays his wares line.
            string shown = Play.Run("vcc champion goto meadows", "/wait 1", "/look Hild", "/use", "/wait 0.2");
            Has("[Say VCC champion meadows] " + Champions.Get("meadows").lines.wares, shown);
            string screen = Play.Run("/screen");
            Has("Hild's wares", screen);
            Has("You have 3 Faint Spirit Essence.", screen);
            Has("Capture Orb ×5", screen);
            Has("2 Faint Spirit Essence", screen);

            // The first row: five orbs for two essence.
            Play.Run("/click Trade", "/wait 0.2");
            // 3 essence minus the price of 2 leaves 1.
            Assert.Equal(5, Have("VCC_OrbBasic"));
            Assert.Equal(1, Have("VCC_Essence1"));
            Has("Traded 2 Faint Spirit Essence for Capture Orb ×5.", Play.Run("/screen"));
            Empty("VCC_OrbBasic");

            // At half price the orbs cost one.
            VccConfig.ChampionPriceMultiplier.Value = 0.5f;
            try
            {
                Play.Run("/wait 0.1");
                // 0.5 × 2 makes a price of 1.
                Has("1 Faint Spirit Essence", Play.Run("/screen"));
                // Full bags: refused, and the essence kept.
                Inventory inv = Player.m_localPlayer.GetInventory();
                GameObject wood = ObjectDB.instance.GetItemPrefab("Wood");
                while (inv.CanAddItem(wood, 50)) inv.AddItem(wood, 50);
                // Wood fills every slot, so the orbs cannot fit.
                Play.Run("/click Trade", "/wait 0.2");
                Has("Your bags are full.", Play.Run("/screen"));
                // The refused trade keeps the essence.
                Assert.Equal(1, Have("VCC_Essence1"));
                Empty("Wood");
                Play.Run("/click Trade", "/wait 0.2");
                Assert.Equal(5, Have("VCC_OrbBasic"));
                // The last essence pays for this trade.
                Assert.Equal(0, Have("VCC_Essence1"));
                // No essence left: no trade answers.
                Play.Run("/click Trade", "/wait 0.2");
                Assert.Equal(5, Have("VCC_OrbBasic"));
                Assert.Equal(0, Have("Feathers"));
            }
            finally
            {
                // The price is restored even if a check above fails.
                VccConfig.ChampionPriceMultiplier.Value = 1f;
            }

            // No rematches on this world: no Rematch button.
            Has("Rematch", Play.Run("/screen"));
            // Once turned off, the button is gone at the next refresh.
            VccConfig.ChampionRematches.Value = false;
            Assert.DoesNotContain("Rematch", Play.Run("/wait 0.1", "/screen"));
            VccConfig.ChampionRematches.Value = true;

            // Walking off past 6 m closes it.
            Vector3 away = Npc("meadows").transform.position + Vector3.right * 7f;
            // 7 m to the right is past the 6 m limit.
            Play.Run(FormattableString.Invariant($"/goto {away.x} {away.z}"), "/wait 0.2");
            Assert.False(VCC.UI.WaresPanel.Open);
            Assert.DoesNotContain("Hild's wares", Play.Run("/screen"));
            Empty("VCC_OrbBasic");
            Play.Run("vcc champion reset all");
        }

        [Fact]
        public void ARematchFromHisWaresIsHarderAndPaysEssence()
        {
            Fresh();
            Play.Run("vcc champion reset all");
            Companion();
            Challenge("meadows");
            Down();
            Down();
            Down();
            Until(() => !BattleManager.Active);
            // Right after a win the 60-minute rest blocks a rematch, shown as 1 h.
            Has("Hild wants a rest first: come back in 1 h.", Play.Run("vcc champion battle meadows rematch"));

            // No rest time lets the rematch start at once.
            VccConfig.ChampionRematchMinutes.Value = 0f;
            Empty("VCC_Essence1");
            Play.Run("/look Hild", "/use", "/wait 0.2");
            string shown = Play.Run("/click Rematch") + Until(() => MyTurn);
            Has("[Say VCC champion meadows] " + Champions.Get("meadows").lines.rematch, shown);
            // The foe is marked as a rematch.
            Assert.True(BattleManager.Current.Foe.Rematch);
            // No rematch won yet: his team as before.
            Has("Hild sends out Bristle Lv 4!", Log);
            // Winning the rematch pays 3 essence, starting from none.
            shown = Down() + Down() + Down() + Until(() => !BattleManager.Active);
            Has("[Message TopLeft] Hild gives you 3 Faint Spirit Essence.", shown);
            Assert.Equal(3, Have("VCC_Essence1"));
            // Two wins in all: the first battle and this rematch.
            Has("rune yes won 2 lost 0 rematches won 1", Play.Run("vcc champion list"));

            // The next rematch, by Shift + use: his team a level step stronger.
            Play.Run("/look Hild", "/use alt");
            Until(() => MyTurn);
            // Bristle is levelStep above his Lv 4.
            Has("Hild sends out Bristle Lv " + (4 + Tables.Champions.rematch.levelStep) + "!", Log);
            Play.Run("vcc battle end");
            Until(() => !BattleManager.Active);
            // The settings, essence and record are set back for later tests.
            VccConfig.ChampionRematchMinutes.Value = 60f;
            Empty("VCC_Essence1");
            Play.Run("vcc champion reset all");
        }

        // ---- leftovers and the console ----

        [Fact]
        public void LeftoverChampionCreaturesOfThisPlayerAreSweptAway()
        {
            Fresh();
            // Three creatures: one left as this player's, one as another's, and one wild.
            Character mine = Spawn("Boar"), others = Spawn("Neck"), wild = Spawn("Greyling");
            // Left behind by a battle that never ended: marked as a champion's, for this player or another.
            Stats.ZdoOf(mine).Set(ZdoKeys.Role, Roles.Champion);
            Stats.ZdoOf(mine).Set(ZdoKeys.Owner, Player.m_localPlayer.GetPlayerID());
            Stats.ZdoOf(others).Set(ZdoKeys.Role, Roles.Champion);
            // An owner that is not the local player, so this one must stay.
            Stats.ZdoOf(others).Set(ZdoKeys.Owner, 12345L);
            // The wait gives the sweep time to run.
            Play.Run("/wait 3.5");
            // Destroyed, so it compares equal to null.
            Assert.True(mine == null);
            Assert.False(others == null);
            // The unmarked creature is untouched.
            Assert.False(wild == null);
        }

        [Fact]
        public void TheChampionConsoleFindsPlacesAndMovesThePlayer()
        {
            Fresh();
            // The search also writes the location table to locations.txt.
            Has("locations: 1 matching 'Eik'", Play.Run("vcc champion locations Eik"));
            // The rows are tab-separated.
            Has("Eikthyrnir\tMeadows\tunique True\tquantity 1", File.ReadAllText(Path.Combine(VccLog.DataDir, "locations.txt")));

            Has("champion goto: in front of Vali", Play.Run("vcc champion goto blackforest", "/wait 1"));
            Has("Vali: 5.0 m ahead, 0.0 m over the terrain, altar 12.0 m away  (good spot)", Play.Run("vcc champion near"));
            Has("offset: in GDKing, \"offset\": [ 0.0, 0.3, -7.0 ], \"yaw\": 0 (facing you)", Play.Run("vcc champion offset"));
            Has("champion view: Vali from 0 deg round from their camp's front", Play.Run("vcc champion view", "/wait 1"));
            // view leaves the player 7 m from Vali on the ground plane.
            Assert.Equal(7f, Flat(Player.m_localPlayer.transform.position, Npc("blackforest").transform.position), 1);

            Has("champion: Ragna stands in front of you for 5 minutes (ok)", Play.Run("vcc champion spawn plains"));
            // The test champion stands under his own parent, named after the champion id.
            ChampionNpc test = ChampionNpc.All.Single(n => n.transform.parent.name == "VCC test champion plains");
            Assert.Equal(5f, Flat(Player.m_localPlayer.transform.position, test.transform.parent.position), 1);
            // Destroying the parent removes the test champion. The wait lets the destroy happen
            // before the next command.
            UnityEngine.Object.Destroy(test.transform.parent.gameObject);
            Play.Run("/wait 0.1");

            // Missing ids get the usage lines.
            Has("usage: vcc champion spawn <id>", Play.Run("vcc champion spawn"));
            Has("usage: vcc champion win <id|all>", Play.Run("vcc champion win"));
        }

        static string Hover(string who)
        {
            string shown = Play.Run("/look " + who);
            // Takes the single hover line from the look output and strips its tags. Single fails
            // if there is no hover line or more than one.
            return System.Text.RegularExpressions.Regex.Replace(shown.Split('\n').Single(l => l.StartsWith("[Hover]")), "<.*?>", "");
        }
    }
}
