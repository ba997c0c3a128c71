using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using VCC.Breeding;
using VCC.Data;
using VCC.UI;
using Xunit;

namespace VCC.Tests.Jobs
{
    /// <summary>The breeding den: built with the hammer, a pair bred from its panel, the egg collected, takeovers and the console.</summary>
    public class DenTests : IDisposable
    {
        static Player Me => Player.m_localPlayer;
        static Inventory Bag => Me.GetInventory();

        public DenTests()
        {
            Play.Fresh();
            // A spot of its own, with no station, den or creature left near it.
            Play.Run("vcc ui close", "vcc battle end", "/goto -90 -70", "/wait 0.5");
            Clean();
            Play.Run("vcc roster clear", "/wait 0.5");
        }

        public void Dispose()
        {
            Play.Run("vcc ui close", "vcc roster clear");
            Clean();
            Play.Fresh();
        }

        // Every den, the stations, creatures and loot near the player go; the bags lose what the den deals in.
        static void Clean()
        {
            Vector3 here = Me.transform.position;
            var gone = BreedingDen.All.Select(d => d.gameObject)
                .Concat(UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None).Select(s => s.gameObject)
                    .Concat(Character.GetAllCharacters().Where(c => c != null && !c.IsPlayer()).Select(c => c.gameObject))
                    .Concat(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Select(d => d.gameObject))
                    .Where(g => Vector3.Distance(g.transform.position, here) < 60f))
                .ToList();
            foreach (GameObject g in gone) ZNetScene.instance.Destroy(g);
            foreach (string id in new[] { "Wood", "LeatherScraps", "Raspberry" }) Take(id, Have(id));
            Play.Run("/wait 0.1");
        }

        static int Have(string id) => Bag.CountItems(ObjectDB.instance.GetItemPrefab(id).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        static void Give(string id, int n) => Bag.AddItem(ObjectDB.instance.GetItemPrefab(id), n);
        static void Take(string id, int n) => Bag.RemoveItem(ObjectDB.instance.GetItemPrefab(id).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, n);

        // A workbench and a den in front of the player, built with the hammer.
        static BreedingDen Built()
        {
            Give("Wood", 10);
            Give("LeatherScraps", 4);
            Assert.Contains("built VCC_BreedingDen", Play.Run("/build piece_workbench", "/build VCC_BreedingDen", "/wait 1.1"));
            return BreedingDen.All.Single();
        }

        // Two resting Boars caught with the console's tools, the second with a star.
        static List<RosterEntry> Pair(string prefab = "Boar")
        {
            Play.Run($"vcc spawn {prefab} 2", "vcc catch", "/wait 5", $"vcc spawn {prefab} 3 1", "vcc catch", "/wait 5");
            foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)) ZNetScene.instance.Destroy(d.gameObject);
            Play.Run("/wait 0.1");
            Assert.Equal(2, Roster.Entries.Count(e => e.prefab == prefab));
            return Roster.Entries.ToList();
        }

        // The panel opened with the use key, both Boars picked, Breed clicked.
        static string Bred()
        {
            return Play.Run("/look Breeding Den", "/use", "/click Uncommon", "/click Common", "/click Breed", "/wait 1.1");
        }

        static List<string> Shown(BreedingDen den) => den.GetComponentsInChildren<Transform>(true).Select(t => t.name).ToList();

        [Fact]
        public void TheDenIsBuiltWithTheHammerFromItsRequirements()
        {
            string shown = Play.Run("/build VCC_BreedingDen");
            Assert.Contains("Requires $piece_workbench", shown);
            shown = Play.Run("/build piece_workbench", "/build VCC_BreedingDen");
            Assert.Contains("Missing requirements", shown);
            Assert.Empty(BreedingDen.All);

            // Picked up from the ground, then built: the wood and the scraps go into it.
            shown = Play.Run("spawn Wood 10", "spawn LeatherScraps 4", "/wait 1", "/look Wood", "/use", "/look LeatherScraps", "/use",
                "/build VCC_BreedingDen", "/wait 1", "/look Breeding Den");
            Assert.Contains("[Host] built VCC_BreedingDen", shown);
            Assert.Contains("[Hover] Breeding Den | ", shown);
            Assert.Contains("Bring two creatures to breed", shown);
            Assert.Equal(0, Have("Wood"));
            Assert.Equal(0, Have("LeatherScraps"));
            BreedingDen den = Assert.Single(BreedingDen.All);
            Assert.Equal(Me.GetPlayerID(), den.GetComponent<Piece>().GetCreator());
            Assert.Equal(BreedingDen.State.Empty, den.Current);
        }

        [Fact]
        public void BreedFromThePanelTakesTheFoodAndStartsTheTimer()
        {
            BreedingDen den = Built();
            List<RosterEntry> pair = Pair();
            Give("Raspberry", 6);

            string shown = Play.Run("/look Breeding Den", "/use", "/click Uncommon", "/click Common", "/screen");
            Assert.True(DenPanel.Open);
            Assert.Contains("2 resting", shown);
            Assert.Contains("Food: 5 Raspberry  (you have 6)", shown);
            Assert.Contains("Time: 20:00 (world time)", shown);
            Assert.Contains("The young: Lv 1", shown);
            Assert.Contains("Shiny 1 in ", shown);

            shown = Play.Run("/click Breed", "/wait 1.1", "/screen", "/look Breeding Den");
            Assert.Contains("Boar and Boar settle into the den.", shown);
            Assert.Equal(1, Have("Raspberry"));
            Assert.Equal(BreedingDen.State.Breeding, den.Current);
            Assert.Equal("Boar", den.SpeciesKey);
            long span = den.Zdo.GetLong("vcc_den_end") - den.Zdo.GetLong("vcc_den_start");
            Assert.Equal((long)(VccConfig.BreedingMinutes.Value * 60 * TimeSpan.TicksPerSecond), span);
            Assert.All(pair, e => Assert.Equal(den.Id, e.den));
            // The panel follows: the pair rests, the time runs; the hover names what the den holds.
            Assert.Contains("Resting together.", shown);
            Assert.Contains("Take them home", shown);
            Assert.Contains("[Hover] Breeding Den | Boar × Boar · 19:", shown);
            // Both rest on the den as inert copies.
            Assert.Equal(2, Shown(den).Count(n => n == "Boar (VCC display)"));
        }

        [Fact]
        public void BreedingIsRefusedWithoutAPairTheFoodOrAccess()
        {
            BreedingDen den = Built();
            // None yet, then two too young to breed: no pair to pick.
            Assert.Contains("No pair to breed", Play.Run("/look Breeding Den", "/use", "/screen"));
            Pair("Boar_piggy");
            Assert.Contains("No pair to breed", Play.Run("/screen"));
            Assert.Equal("Piglets are too young to breed: let them grow up first.", BreedRules.CanSpecies("Boar_piggy"));

            // A pair, one short on the food: Breed stays shut and says why.
            Play.Run("vcc ui close", "vcc roster clear");
            List<RosterEntry> pair = Pair();
            Give("Raspberry", 4);
            string shown = Play.Run("/look Breeding Den", "/use", "/click Uncommon", "/click Common", "/click Breed", "/wait 0.2", "/screen");
            Assert.Contains("They need 5 Raspberry to breed (you have 4).", shown);
            Assert.Equal(BreedingDen.State.Empty, den.Current);
            Assert.Equal(4, Have("Raspberry"));
            Assert.Equal("Pick two different creatures.", BreedRules.CantBreed(den, pair[0], pair[0], Me));

            // One of them out: no longer a pair.
            Play.Run("vcc ui party 1", "vcc summon", "/wait 0.5", "/look Breeding Den", "/use");
            Assert.Contains("No pair to breed", Play.Run("/screen"));
            Play.Run("vcc recall", "vcc ui close");

            // Inside another player's ward the den won't open.
            var ward = new GameObject("guard_stone");
            ward.transform.position = den.transform.position + Vector3.right * 3f;
            ward.AddComponent<ZNetView>();
            ward.AddComponent<Piece>().SetCreator(777L);
            ward.AddComponent<PrivateArea>().m_nview.GetZDO().Set("enabled", true);
            try
            {
                shown = Play.Run("/look Breeding Den", "/use");
                Assert.Contains("Private area", shown);
                Assert.False(DenPanel.Open);
            }
            finally
            {
                ZNetScene.instance.Destroy(ward);
            }
        }

        [Fact]
        public void TakeThemHomeEndsTheBreedingAndCollectHatchesTheYoung()
        {
            BreedingDen den = Built();
            List<RosterEntry> pair = Pair();
            Give("Raspberry", 15);

            // From the den's panel: both come home, no egg, the food stays eaten.
            Bred();
            string shown = Play.Run("/click Take them home", "/wait 1.1");
            Assert.Equal(BreedingDen.State.Empty, den.Current);
            Assert.All(pair, e => Assert.False(e.AtDen));
            Assert.Equal(10, Have("Raspberry"));
            Assert.DoesNotContain(Shown(den), n => n.EndsWith("(VCC display)"));

            // From the Party tab: "Bring home" takes Release's place.
            Bred();
            shown = Play.Run("/click Close", "vcc ui party 1", "/screen");
            Assert.Contains("At a den", shown);
            Play.Run("/click Bring home", "vcc ui close", "/wait 1.1");
            Assert.Equal(BreedingDen.State.Empty, den.Current);
            Assert.All(pair, e => Assert.False(e.AtDen));

            // Once ready the egg shows; Collect hatches a bred Piglet into the Party.
            Bred();
            int caught = Compendium.All.Where(kv => kv.Key == "Boar_piggy").Select(kv => kv.Value.caught).FirstOrDefault();
            shown = Play.Run("vcc den finish", "/wait 1.1", "/look Breeding Den", "/use", "/screen");
            Assert.Contains("An egg is waiting!", shown);
            Assert.Contains("ChickenEgg (VCC display)", Shown(den));
            shown = Play.Run("/click Collect", "/wait 1.1");
            Assert.Contains("The egg hatched: a", shown);
            Assert.Contains("Piglet", shown);
            RosterEntry kid = Assert.Single(Roster.Entries, e => e.prefab == "Boar_piggy");
            Assert.True(kid.bred);
            Assert.InRange(kid.stars, 0, 2);
            Assert.False(string.IsNullOrEmpty(kid.bloodline));
            Assert.All(pair, e => Assert.False(e.AtDen));
            Assert.Equal(BreedingDen.State.Empty, den.Current);
            Assert.Equal(caught + 1, Compendium.All.Single(kv => kv.Key == "Boar_piggy").Value.caught);
            Assert.Equal(0, Have("Raspberry"));

            // The toast comes once the panel is shut, after any still queued.
            Play.Run("/click Close");
            bool toast = false;
            for (int i = 0; i < 14 && !toast; i++) toast = Play.Run("/wait 3", "/screen").Contains("born at your Breeding Den");
            Assert.True(toast);
        }

        [Fact]
        public void ADenTakenOverRefundsTheFoodAndAnAbandonedOneClears()
        {
            BreedingDen den = Built();
            List<RosterEntry> pair = Pair();
            Give("Raspberry", 10);

            // Another player's client starts its own pair on the same den, writing it as Begin does.
            Bred();
            Play.Run("/click Close");
            ZDO z = den.Zdo;
            z.Set("vcc_den_key", Guid.NewGuid().ToString("N"));
            z.Set("vcc_den_owner", 777L);
            z.Set("vcc_den_ownername", "Other");
            z.Set("vcc_den_rida", "theirs1");
            z.Set("vcc_den_ridb", "theirs2");
            string shown = Play.Run("/wait 1.1", "/look Breeding Den");
            Assert.Contains("Someone else settled into that den first: your pair came home, with their food.", shown);
            Assert.Contains("[Hover] Other's Breeding Den", shown);
            Assert.All(pair, e => Assert.False(e.AtDen));
            Assert.Equal(10, Have("Raspberry"));
            Assert.Equal("This den is in use.", BreedRules.CantBreed(den, pair[0], pair[1], Me));
            Play.Run("vcc den finish", "/wait 1.1");
            Assert.Equal("That egg belongs to Other.", BreedRules.Collect(den));

            // Our own den whose parent left this character's roster: the other comes home, the den clears.
            ZNetScene.instance.Destroy(den.gameObject);
            Play.Run("/wait 0.1");
            Give("Wood", 10);
            Give("LeatherScraps", 4);
            Play.Run("/build VCC_BreedingDen", "/wait 1.1");
            den = BreedingDen.All.Single();
            Bred();
            Play.Run("/click Close");
            Roster.Remove(pair[0].id);
            shown = Play.Run("/wait 5.5");
            Assert.Contains("The den was abandoned: its creatures had gone home.", shown);
            Assert.False(pair[1].AtDen);
            Assert.Equal(BreedingDen.State.Empty, den.Current);
        }

        /// <summary>
        /// Two players start a breeding on one empty den at once, each game before it has the other's write: one
        /// claim wins on both sides, and the other player's pair comes home with its food (TakenOver).
        /// </summary>
        [Fact]
        public void TwoPlayersBreedingOnOneDenAtOnceEndWithOneBreeding()
        {
            using var two = new TradingTests.Linked("Alpha", "Beta");
            TradingTests.Game[] both = { two.A, two.B };
            foreach (TradingTests.Game g in both)
            {
                g.Run("spawn Raspberry 5", "/wait 1", "/look Raspberry", "/use", "vcc spawn Boar 2", "vcc catch", "/wait 5", "vcc spawn Boar 3 1", "vcc catch", "/wait 5");
            }
            Assert.Contains("[Host] built VCC_BreedingDen", two.A.Run("spawn Wood 10", "spawn LeatherScraps 4", "/wait 1", "/look Wood", "/use",
                "/look LeatherScraps", "/use", "/build piece_workbench", "/build VCC_BreedingDen", "/wait 1.1"));
            foreach (TradingTests.Game g in both)
            {
                Assert.Contains("Food: 5 Raspberry  (you have 5)", g.Run("/wait 0.2", "/look Breeding Den", "/use", "/click Uncommon", "/click Common", "/screen"));
            }

            // Both click Breed at once; then each game runs frames with the other's write.
            foreach (TradingTests.Game g in both) g.Send("/click Breed");
            string[] said = both.Select(g => g.Run("/wait 1.1")).ToArray();
            said = both.Select((g, i) => said[i] + g.Run("/wait 1.1")).ToArray();
            const string TakenOver = "Someone else settled into that den first: your pair came home, with their food.";
            Assert.All(said, s => Assert.Contains("Boar and Boar settle into the den.", s));
            int loser = said[0].Contains(TakenOver) ? 0 : 1, winner = 1 - loser;
            Assert.True(said[loser].Contains(TakenOver) && !said[winner].Contains(TakenOver), said[0] + said[1]);

            // One breeding, the same on both sides: the winner's.
            string[] info = both.Select(g => g.Run("/click Close", "vcc den info")).ToArray();
            Assert.All(info, s => Assert.Contains(": Breeding, owner " + both[winner].Name + ", Boar (", s));
            Assert.Equal(Regex.Match(info[0], @"den (\w+) at").Value, Regex.Match(info[1], @"den (\w+) at").Value);
            Assert.Contains("[Hover] " + both[winner].Name + "'s Breeding Den", both[loser].Run("/look Breeding Den"));
            // The winner's pair at the den and its food taken; the loser's pair at home and its food back.
            Assert.Contains("At a den", both[winner].Run("vcc ui party 1", "/screen", "vcc ui close"));
            Assert.DoesNotContain("At a den", both[loser].Run("vcc ui party 1", "/screen", "vcc ui close"));
            Assert.Contains("[Host] no 'Raspberry' in the inventory", both[winner].Run("/consume Raspberry"));
            Assert.DoesNotContain("[Host] no 'Raspberry' in the inventory", both[loser].Run("/consume Raspberry"));
        }

        // A new player's lines: the den built from what it picks up, two Boars caught, bred.
        static readonly string[] BuildAndBreed = { "spawn Wood 10", "spawn LeatherScraps 4", "spawn Raspberry 5", "/wait 1", "/look Wood", "/use",
            "/look LeatherScraps", "/use", "/look Raspberry", "/use", "/build piece_workbench", "/build VCC_BreedingDen", "/wait 1.1", "vcc spawn Boar 2",
            "vcc catch", "/wait 5", "vcc spawn Boar 3 1", "vcc catch", "/wait 5", "/look Breeding Den", "/use", "/click Uncommon", "/click Common",
            "/click Breed", "/wait 1.1", "/click Close", "/wait 20" };

        static int Left(string shown) => int.Parse(Regex.Match(shown, @"(\d+)s left").Groups[1].Value);

        [Fact]
        public void TheDenItsPairAndItsTimerAreThereAfterARestart()
        {
            string data = SaveAndConsoleTests.NewData();
            int left = Left(SaveAndConsoleTests.Host(data, "", BuildAndBreed.Prepend("devcommands").Append("vcc den info").ToArray()));
            string shown = SaveAndConsoleTests.Host(data, "", "devcommands", "vcc den info", "vcc ui party 1", "/screen");
            Assert.Contains(": Breeding, owner Player, Boar (", shown);
            Assert.InRange(Left(shown), left - 2, left);
            Assert.Contains("At a den", shown);
        }

        [Fact]
        public void TwoLinkedPlayersReadOneDenTimer()
        {
            using var two = new TradingTests.Linked("Alpha", "Beta");
            int left = Left(two.A.Run(BuildAndBreed.Append("vcc den info").ToArray()));
            Assert.InRange(Left(two.B.Run("/wait 0.5", "vcc den info")), left - 2, left);
        }

        [Fact]
        public void DenConsoleCommandsWorkOnTheNearestDen()
        {
            Assert.Contains("den: no Breeding Den loaded nearby", Play.Run("vcc den info"));
            BreedingDen den = Built();
            Assert.Contains("Empty", Play.Run("vcc den info"));
            Assert.Contains("den: the den is empty", Play.Run("vcc den finish"));
            string shown = Play.Run("vcc den open", "/screen");
            Assert.Contains("den: open", shown);
            Assert.True(DenPanel.Open);

            Pair();
            Give("Raspberry", 10);
            Play.Run("/click Uncommon", "/click Common", "/click Breed", "/wait 1.1");
            shown = Play.Run("vcc den info");
            Assert.Contains(": Breeding, owner " + Me.GetPlayerName() + ", Boar (", shown);
            Assert.Matches(@"\), 11\d\ds left", shown);
            Play.Run("/click Take them home", "/wait 1.1");
            Assert.Contains(": Empty, owner ,  ( + ), 0s left", Play.Run("vcc den info"));
            Bred();
            shown = Play.Run("vcc den finish", "/wait 1.1", "vcc den info");
            Assert.Contains("den: the egg is ready", shown);
            Assert.Contains(": Ready, owner ", shown);
            Assert.Equal(BreedingDen.State.Ready, den.Current);
        }
    }
}
