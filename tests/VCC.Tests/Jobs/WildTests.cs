/*
 * Checks wild creatures inside the running game: rolled levels and stats, shiny effects and
 * alerts, catch combos and a completed biome raising shiny odds, spawn settings, nameplates, and
 * the despawn and hurt commands. Each test starts from Fresh, which boots the game, waits out any
 * teleport, strips the player's gear, heals them and removes nearby wild creatures. Many tests end
 * by going home and running Fresh again, so the next test meets the same state. Newest picks the
 * creature just spawned, and its ZDO values, read through Stats, are compared with the game's own
 * numbers. Config values a test changes are put back in finally blocks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using VCC.Catching;
using VCC.Companions;
using VCC.Core;
using VCC.Data;
using VCC.Wild;
using Xunit;

namespace VCC.Tests.Jobs
{
    /// <summary>Wild creatures: their rolled stats in a fight, shinies, the shiny boost, the world's spawn settings, nameplates, despawn and hurt.</summary>
    public class WildTests : System.IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test and disposes it afterwards, so Play.Fresh runs
        /// before and after every test.
        /// </summary>
        public WildTests() => Play.Fresh();

        public void Dispose() => Play.Fresh();

        static Player Me => Player.m_localPlayer;

        // The creature of this prefab that woke last (the one just spawned).
        static Character Newest(string prefab) => Character.GetAllCharacters()
            .LastOrDefault(c => c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab);

        // Removes every wild creature within 15 m, as `vcc despawn` does one at a time.
        static void ClearAround()
        {
            // Stops at the first reply without "removed", or after 60 removals.
            for (int i = 0; i < 60 && Play.Run("vcc despawn").Contains("removed"); i++) { }
        }

        // Each test starts with the player landed, bare-handed, at full health, with nothing wild near.
        static void Fresh()
        {
            Play.Boot();
            // Up to ten half-second waits for a teleport to finish.
            for (int i = 0; i < 10 && Me.IsTeleporting(); i++) Play.Run("/wait 0.5");
            Me.UnequipAllItems();
            // Health is restored so damage checks start from full.
            Me.SetHealth(Me.GetMaxHealth());
            ClearAround();
        }

        static string Goto(Vector3 at)
        {
            for (int i = 0; i < 10 && Me.IsTeleporting(); i++) Play.Run("/wait 0.5");
            // Invariant formatting keeps '.' as the decimal separator in any culture.
            return Play.Run(System.FormattableString.Invariant($"/goto {at.x} {at.z}"));
        }

        /// <summary>
        /// Spawns the creature at the given level, throws a catch, then lets 5 s pass for it to
        /// finish. Returns all of that output.
        /// </summary>
        static string Catch(string prefab, int level = 1) => Play.Run($"vcc spawn {prefab} {level}", "vcc catch", "/wait 5");

        [Fact]
        public void WildCreatureRollsItsStatsAndTheyTellInAFight()
        {
            Fresh();
            Vector3 home = Me.transform.position;
            Play.Run("vcc spawn Neck");
            Character neck = Newest("Neck");
            Play.Run("/wait 1");
            ZDO z = Stats.ZdoOf(neck);
            Species sp = CreatureCatalog.Get("Neck");
            int level = Stats.Level(z);
            // The rolled level lies in the species band, and the stored floor is the band's
            // minimum.
            Assert.InRange(level, sp.BandMin, sp.BandMax);
            Assert.Equal(sp.BandMin, z.GetInt(ZdoKeys.Floor));
            Assert.True(Bloodlines.Rolled(z));
            // Max health is the base 5 times the health multiplier. Run speed is the base 20 times
            // the speed multiplier clamped to 0.3–4, checked to three decimals.
            Assert.Equal(5f * Stats.HealthMult(z), neck.GetMaxHealth(), 3);
            Assert.Equal(20f * Mathf.Clamp(Stats.SpeedMult(Stats.Of(neck)), 0.3f, 4f), neck.m_runSpeed, 3);
            Assert.Matches($"Neck \\d+m Lv {level} \\(floor {sp.BandMin}\\) stars 0", Play.Run("vcc near"));
            ClearAround();

            // A forced level 5 Boar with one star.
            Assert.Contains("spawn: Boar Lv 5 stars 1 hp", Play.Run("vcc spawn Boar 5 1"));
            Character boar = Newest("Boar");
            float armor = Stats.Armor(Stats.Of(boar)), atk = Stats.AttackMult(Stats.ZdoOf(boar));
            Assert.True(armor > 0f && atk > 1f);
            // Expected health is 10 × 2 × the boar's health multiplier.
            Assert.Equal(10f * 2 * Stats.HealthMult(Stats.ZdoOf(boar)), boar.GetMaxHealth(), 3);

            // A bare-handed punch (6 blunt) meets its armor; its bite (8 slash) on the player is scaled.
            float mine = Me.GetHealth();
            // Stands 1.5 m from the boar along z, close enough for the punch to land.
            Goto(boar.transform.position - new Vector3(0f, 0f, 1.5f));
            Play.Run("/look Boar");
            float before = boar.GetHealth();
            Play.Run("/attack");
            // The damage taken must equal a 6-point hit after ApplyArmor with the boar's armor.
            Assert.Equal(HitData.DamageTypes.ApplyArmor(6f, armor), before - boar.GetHealth(), 3);
            // Gives the boar up to 40 tenths of a second to bite back.
            for (int i = 0; i < 40 && Me.GetHealth() >= mine; i++) Play.Run("/wait 0.1");
            Assert.Equal(8f * atk, mine - Me.GetHealth(), 3);
            // Fresh runs again after going home, so nothing near home is left over either.
            Fresh();
            Goto(home);
            Fresh();
        }

        [Fact]
        public void ShinyIsTintedSparklesAndAlertsWithAPinThatFollowsIt()
        {
            Fresh();
            Vector3 home = Me.transform.position;
            // The count before the spawn, so exactly one new sighting can be checked.
            int seen = PlayerStats.Now.shiniesSeen;
            Play.Run("vcc spawn Boar 2 0 shiny");
            Character boar = Newest("Boar");
            Assert.Contains("Something rare is near... a shiny Boar!", Play.Run("/wait 2"));
            // Seeing the shiny also marks its tutorial as shown.
            Assert.Contains("vcc_shiny", Me.m_shownTutorials);
            Assert.Equal(seen + 1, PlayerStats.Now.shiniesSeen);
            Assert.NotNull(boar.GetComponent<ShinySparkle>());
            Assert.NotNull(boar.transform.Find("VCC shiny light"));
            // The tint leaves the model's base colour other than white.
            Assert.NotEqual(Color.white, boar.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial.GetColor("_Color"));

            // The player steps 20 m off; the boar comes after them, and its pin with it.
            Goto(Me.transform.position + new Vector3(20f, 0f, 0f));
            // Each pin line gives its distance from the player. The last match is taken as the
            // newest pin.
            MatchCollection pins = Regex.Matches(Play.Run("/wait 3", "vcc pins"), @"Shiny Boar: (\d+) m away, [\d.]+ m from its creature, \d+ s left, on the map True");
            Match pin = pins.LastOrDefault();
            Assert.NotNull(pin);
            // The pin is 0–5 m from the player because the boar followed them.
            Assert.InRange(int.Parse(pin.Groups[1].Value), 0, 5);
            ClearAround();
            // Unity's overloaded == reports a destroyed object as null.
            Assert.True(boar == null);
            // A second and a half after the boar is removed, there are fewer shiny pins.
            Assert.True(Regex.Matches(Play.Run("/wait 1.5", "vcc pins"), "Shiny Boar: ").Count < pins.Count);
            Goto(home);
            Fresh();
        }

        [Fact]
        public void ShinyAlertsOnlyWithin45Metres()
        {
            Fresh();
            Vector3 here = Me.transform.position;
            Play.Run("vcc spawn Neck 1 0 shiny");
            Character neck = Newest("Neck");
            // It chases the player for a moment (20 m/s, for up to 2 s) before it loses them.
            Assert.DoesNotContain("a shiny Neck!", Goto(here + new Vector3(150f, 0f, 0f)) + Play.Run("/wait 4"));
            // At 30 m from the neck the player is within range, so the alert comes.
            Assert.Contains("a shiny Neck!", Goto(neck.transform.position + new Vector3(30f, 0f, 0f)) + Play.Run("/wait 2"));
            Fresh();
            Goto(here);
            Fresh();
        }

        [Fact]
        public void SparkleGalleryAndTheShinySummonBurst()
        {
            Fresh();
            Assert.Contains("sparkle: a shiny's entrance", Play.Run("vcc sparkle"));
            Assert.NotNull(GameObject.Find("VCC shiny burst"));
            string gallery = Play.Run("vcc shinies meadows");
            Assert.Contains("shinies: meadows, left to right", gallery);
            Assert.Contains("Boar (", gallery);
            // At least one gallery renderer uses a material whose name ends in "(VCC shiny)".
            Assert.Contains(GameObject.Find("VCC shiny gallery").GetComponentsInChildren<Renderer>(), r => r.sharedMaterial.name.EndsWith("(VCC shiny)"));
            Assert.Contains("shinies: cleared", Play.Run("vcc shinies clear", "/wait 0.1"));
            Assert.Null(GameObject.Find("VCC shiny gallery"));
            Assert.Contains("no creatures for biome 'Nowhere'", Play.Run("vcc shinies Nowhere"));

            // A shiny companion arrives in a burst.
            Play.Run("/wait 4", "vcc roster clear");
            // Catching leaves no burst behind; only the summon makes one.
            Play.Run("vcc spawn Boar 2 0 shiny", "vcc catch", "/wait 5");
            Assert.Null(GameObject.Find("VCC shiny burst"));
            Assert.Contains("Go, <color=#ff9ef5>shiny</color> Boar!", Play.Run("vcc ui party 0", "vcc summon"));
            Assert.NotNull(GameObject.Find("VCC shiny burst"));
            Play.Run("vcc roster clear");
        }

        [Fact]
        public void CatchComboAndACompletedBiomeRaiseTheShinyOdds()
        {
            Fresh();
            // Roster and dex are both reset so combos and biome completion count from zero.
            Play.Run("vcc roster clear", "vcc dex reset");
            Vector3 here = Me.transform.position;
            Catch("Neck");
            Catch("Deer");
            // Two different species in a row leave the Boar multiplier at 1.
            Assert.Equal(1f, ShinyBoost.MultiplierFor("Boar", here), 3);
            Catch("Boar");
            Assert.Contains("Catch combo: 2 Boar in a row. 3 more and shiny Boar turn up more often.", Catch("Boar"));
            Catch("Boar");
            Catch("Boar");
            // The fifth Boar in a row turns the combo on: 1.1 for Boar and still 1 for Neck.
            Assert.Contains("Catch combo 5! Shiny Boar are 10% likelier while it lasts.", Catch("Boar"));
            Assert.Equal(1.1f, ShinyBoost.MultiplierFor("Boar", here), 3);
            Assert.Equal(1f, ShinyBoost.MultiplierFor("Neck", here), 3);

            // A different prefab breaks the Boar combo, and this catch also completes the Meadows.
            string last = Catch("Boar_piggy");
            Assert.Contains("Your Boar combo (5) is broken.", last);
            Assert.Contains("Meadows complete!", last);
            Assert.Contains("Shinies are 50% likelier in the Meadows from now on.", last);
            // The 1.5 comes from the completed biome, since the combo is gone.
            Assert.Equal(1.5f, ShinyBoost.MultiplierFor("Boar", here), 3);
            // Completion is announced only once.
            Assert.DoesNotContain("complete!", Catch("Neck"));
            Play.Run("vcc roster clear");
        }

        [Fact]
        public void SpawnRateAndStarChanceSettingsChangeWhatSpawns()
        {
            Fresh();
            // The first spawn list of the first spawn system. Its entries are recorded so the test
            // can show the multipliers never write into them.
            List<SpawnSystem.SpawnData> table = SpawnSystem.m_instances[0].m_spawnLists[0].m_spawners;
            var was = table.Select(d => (d.m_spawnChance, d.m_spawnInterval, d.m_maxSpawned)).ToList();
            var before = new HashSet<Character>(Character.GetAllCharacters());
            // New characters since the snapshot, players left out.
            List<Character> Born() => Character.GetAllCharacters().Where(c => c != null && !before.Contains(c) && !c.IsPlayer()).ToList();
            var all = new List<Character>();
            try
            {
                Play.Spawns(true);
                // x1: each meadow entry a turn every 30 s at 50%, at most 2 near; x10: every 4 s (the update), 100%, 20.
                VccConfig.SpawnRateMultiplier.Value = 10f;
                VccConfig.StarChanceMultiplier.Value = 10f;
                Play.Run("/wait 13");
                List<Character> born = Born();
                all.AddRange(born);
                // At least five creatures must be born within 13 s at ten times the rate.
                Assert.True(born.Count >= 5, born.Count + " spawned");
                // At a star multiplier of 10, every newborn has 2 stars.
                Assert.All(born, c => Assert.Equal(2, Stats.Stars(c)));
                Assert.Equal(was, table.Select(d => (d.m_spawnChance, d.m_spawnInterval, d.m_maxSpawned)).ToList());

                VccConfig.StarChanceMultiplier.Value = 0f;
                // The first batch joins the snapshot, so the next check sees only later births.
                before.UnionWith(born);
                Play.Run("/wait 9");
                born = Born();
                all.AddRange(born);
                Assert.NotEmpty(born);
                Assert.All(born, c => Assert.Equal(0, Stats.Stars(c)));
            }
            finally
            {
                Play.Spawns(false);
                VccConfig.SpawnRateMultiplier.Value = 1f;
                VccConfig.StarChanceMultiplier.Value = 1f;
                // Everything spawned is removed even when an assert failed. Entries already
                // destroyed compare equal to null and are skipped.
                foreach (Character c in all.Where(c => c != null)) ZNetScene.instance.Destroy(c.gameObject);
                Play.Run("/wait 0.1");
            }
        }

        [Fact]
        public void ANestsGreydwarfsTakeTheirStarsFromTheStarChanceSetting()
        {
            Fresh();
            // Single fails the test unless exactly one SpawnArea is loaded.
            SpawnArea nest = Object.FindObjectsByType<SpawnArea>(FindObjectsSortMode.None).Single();
            // Stands 20 m from the nest.
            Goto(nest.transform.position + Vector3.right * 20f);
            var seen = new HashSet<Character>(Character.GetAllCharacters());
            // The next one it spawns (one each half minute while the player is near), taken away once its stars are read.
            int NextStars()
            {
                Character got = null;
                // Waits up to 35 s for any character not yet seen. The assignment inside the
                // lambda keeps the one found.
                Assert.True(Play.Until(() => (got = Character.GetAllCharacters().FirstOrDefault(c => c != null && !seen.Contains(c))) != null, 35f));
                seen.Add(got);
                Assert.Equal("Greydwarf", Utils.GetPrefabName(got.gameObject));
                int stars = Stats.Stars(got);
                // Each one read is destroyed and marked seen, so it is never counted twice.
                ZNetScene.instance.Destroy(got.gameObject);
                return stars;
            }
            try
            {
                VccConfig.StarChanceMultiplier.Value = 10f;
                // A star multiplier of 10 gives 2 stars; 0 gives none.
                Assert.Equal(2, NextStars());
                VccConfig.StarChanceMultiplier.Value = 0f;
                Assert.Equal(0, NextStars());
            }
            finally
            {
                VccConfig.StarChanceMultiplier.Value = 1f;
            }
        }

        [Fact]
        public void NameplatesShowLevelShinyChanceBloodlineCaughtBadgeAndTheSeenToast()
        {
            Fresh();
            Play.Run("vcc roster clear", "vcc dex reset");
            Play.Run("vcc spawn Boar 3 0 shiny");
            Character boar = Newest("Boar");
            string screen = Play.Run("/wait 1", "/screen");
            // The plate shows level and Shiny as soon as the boar is in view, and it counts as
            // seen.
            Assert.Contains("Hud (huds/hud Boar(Clone)/Name) Boar Lv 3 Shiny", screen);
            Assert.True(Compendium.Get("Boar").seen > 0);
            // Toasts take turns: the seen toast comes up once those before it are done.
            for (int i = 0; i < 30 && !screen.Contains("Boar seen"); i++) screen = Play.Run("/wait 1", "/screen");
            Assert.Contains("Boar seen", screen);

            Play.Run("vcc give orb 1 1", "/equip VCC_OrbBasic");
            // The plate shows the tier 1 orb's catch chance rounded to a whole percent: 0.374
            // shows as 37.
            int pct = Mathf.RoundToInt(CatchResolver.ChanceFor(boar, Orbs.ForTier(1), "Boar") * 100);
            Assert.Contains($"Boar Lv 3 Shiny [{pct}%]", Play.Run("/wait 0.2", "/screen"));
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("VCC_SeersLens"), 1);
            Play.Run("/equip VCC_SeersLens");
            // With the lens on, the bloodline's name follows the percentage.
            BloodlineDef bl = Bloodlines.Get(Stats.ZdoOf(boar).GetString(ZdoKeys.Bloodline));
            Assert.Contains($"[{pct}%] {bl.name}", Play.Run("/wait 0.2", "/screen"));
            Me.UnequipAllItems();

            // A species already caught wears the caught badge with its count.
            Catch("Boar");
            // A second Boar, after one was caught, wears the badge with x1 and brings no new seen
            // toast.
            string badge = Play.Run("vcc spawn Boar 2", "/wait 0.5", "/look Boar", "/wait 0.2", "/screen");
            Assert.Contains("Name/VCC caught badge/count) x1", badge);
            Assert.DoesNotContain("Boar seen", badge);
            Fresh();
            Play.Run("vcc roster clear");
        }

        [Fact]
        public void NameplateRangeFollowsShowAllHudsAndHudRangeAtOnce()
        {
            Fresh();
            Vector3 here = Me.transform.position;
            Play.Run("vcc spawn Dverger");
            Vector3 d = Newest("Dverger").transform.position;
            // Stands 15 m from the Dverger, on the line back toward the start.
            Goto(d + (here - d).normalized * 15f);
            const string plate = "Hud (huds/hud Dverger(Clone)/Name) Dverger";
            try
            {
                Assert.Contains(plate, Play.Run("/wait 0.5", "/screen"));
                // Clicking the option once turns ShowAllHuds off and hides the plate; the second
                // click turns it back on.
                Play.Run("vcc ui options", "vcc ui search nearby", "/wait 0.1", "/click Show every nearby creature", "/wait 0.1");
                Assert.False(VccConfig.ShowAllHuds.Value);
                Assert.DoesNotContain(plate, Play.Run("/screen"));
                Play.Run("/click Show every nearby creature", "/wait 0.1", "vcc ui close");
                Assert.Contains(plate, Play.Run("/screen"));
                // A 12 m HudRange is shorter than the 15 m distance, so the plate goes.
                VccConfig.HudRange.Value = 12f;
                Assert.DoesNotContain(plate, Play.Run("/wait 0.1", "/screen"));
            }
            finally
            {
                // Put back to the values this test ran with at its start.
                VccConfig.ShowAllHuds.Value = true;
                VccConfig.HudRange.Value = 20f;
                Play.Run("vcc ui close");
                Goto(here);
                Fresh();
            }
        }

        [Fact]
        public void DespawnTakesOnlyAWildOneAndHurtOnlyTheCompanionOut()
        {
            Fresh();
            Play.Run("vcc roster clear");
            // With nothing around, both commands refuse.
            Assert.Contains("despawn: nothing wild within 15 m", Play.Run("vcc despawn"));
            Assert.Contains("hurt: no companion is out", Play.Run("vcc hurt 40"));
            // A level 6 Greydwarf is caught and sent out as the companion.
            Catch("Greydwarf", 6);
            Play.Run("vcc ui party 0", "vcc summon");
            Character pet = CompanionManager.Instance(CompanionManager.OutIds.First());

            // With a companion out, the wild one aimed at offers a battle on its nameplate.
            Assert.Contains("Boar Lv 2 [N] Battle", Play.Run("vcc spawn Boar 2", "/look Boar", "/screen"));

            // The one under the crosshair goes, and a companion there is refused.
            Play.Run("/look Greydwarf");
            // Aimed at the companion, despawn finds nothing wild, even with the Boar nearby.
            Assert.Contains("despawn: nothing wild within 15 m", Play.Run("vcc despawn"));
            Assert.Contains("despawn: Boar removed", Play.Run("/look Boar", "vcc despawn"));
            // The companion survived the despawn attempts.
            Assert.True(pet != null);

            float max = pet.GetMaxHealth();
            // hurt 40 leaves 60% of max: with max 200, that prints 120/200.
            Assert.Contains($"hurt: Greydwarf at {max * 0.6f:0}/{max:0}", Play.Run("vcc hurt 40"));
            // hurt 100 stops at 1 health, never 0.
            Assert.Contains($"hurt: Greydwarf at 1/{max:0}", Play.Run("vcc hurt 100"));
            Play.Run("vcc roster clear");
        }
    }
}
