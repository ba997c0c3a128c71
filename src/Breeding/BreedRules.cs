using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VCC.Companions;
using VCC.Core;
using VCC.Data;

namespace VCC.Breeding
{
    /// <summary>
    /// Pairing creatures up: the rules, and the moments in an egg's life. Two adult
    /// companions are put together, and the food changes hands then. When the egg is
    /// ready it hatches into a fresh roster entry (a roll of its parents), and both
    /// parents come home. A den whose parents are gone is abandoned, and whoever is
    /// left comes home.
    /// </summary>
    public static class BreedRules
    {
        /// <summary>Roster key for breeding purposes: the fervor form breeds as its base species.</summary>
        public static string KeyOf(RosterEntry e)
        {
            // The catalog's key when the prefab is listed, else the prefab name itself; a null
            // entry gives null.
            return CreatureCatalog.Get(e?.prefab)?.Key ?? e?.prefab;
        }

        /// <summary>
        /// Can this one be put to a pen right now? Resting in the roster (not out, not
        /// fainted, not already at a den, not in a pending trade).
        /// </summary>
        public static bool Available(RosterEntry e, long now)
        {
            // All four must hold: a companion that is out, fainted, already at a den or in a
            // pending trade can't be paired.
            return e != null && !CompanionManager.IsOut(e.id) && !e.IsFainted(now)
                && !e.AtDen && !Companions.Trading.IsPending(e.id);
        }

        /// <summary>Pairs available right now: species with at least two resting companions.</summary>
        public static List<IGrouping<string, RosterEntry>> Candidates()
        {
            // One timestamp for the whole sweep, so every entry is judged at the same moment.
            long now = Codec.Now();
            // Grouped by breeding key, not prefab, so entries sharing a key pair up; a species
            // CanSpecies blocks never appears, however many are resting.
            return Roster.Entries.Where(e => Available(e, now))
                .GroupBy(KeyOf)
                .Where(g => g.Count() >= 2 && CanSpecies(g.Key) == null)
                .OrderBy(g => CreatureNames.Name(g.Key))
                .ToList();
        }

        /// <summary>Why a species can't breed at all, or null.</summary>
        public static string CanSpecies(string key)
        {
            var s = CreatureCatalog.Get(key);
            // Checked in this order: unlisted, then boss (unless the config allows it), then a
            // form that still grows into another.
            if (s == null) return CreatureNames.Name(key) + " can't breed.";
            if (s.Boss && !VccConfig.AllowBossBreeding.Value) return "Bosses don't breed on this world.";
            if (s.GrowsInto != null) return CreatureNames.Plural(CreatureNames.Name(key)) + " are too young to breed: let them grow up first.";
            return null;
        }

        /// <summary>The food a species' pairing costs, or null when it doesn't need any.</summary>
        public static (string Item, int Amount, string Label) Food(string key)
        {
            var s = CreatureCatalog.Get(key);
            // An unlisted species is charged tier 1 food.
            var food = Tables.Items.breeding.FoodFor(s?.Tier ?? 1);
            // An empty result means the pairing is free; callers test Item for null.
            if (food == null || string.IsNullOrEmpty(food.item)) return (null, 0, "");
            // A food amount below 1 counts as 1, and so does a boss multiplier below 1. Amount 3
            // for a boss with multiplier 2 costs 6.
            int n = Mathf.Max(1, food.amount) * (s != null && s.Boss ? Mathf.Max(1, Tables.Items.breeding.bossFoodMultiplier) : 1);
            return (food.item, n, ItemName(food.item));
        }

        public static string ItemName(string prefab)
        {
            // Falls back to the raw prefab name before ObjectDB is up or when the item isn't
            // known.
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
            return item != null ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : prefab;
        }

        /// <summary>The item's localisation key: what the inventory counts by.</summary>
        private static string SharedName(string prefab)
        {
            if (ObjectDB.instance == null) return null;
            return ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name;
        }

        public static int Have(Player p, string itemPrefab)
        {
            var name = SharedName(itemPrefab);
            // No player or an unknown item counts as none held, so a pairing that needs food is
            // refused then.
            return p != null && name != null ? p.GetInventory().CountItems(name) : 0;
        }

        /// <summary>The reason this pairing can't start now, or null when it can.</summary>
        public static string CantBreed(BreedingDen den, RosterEntry a, RosterEntry b, Player p)
        {
            // Den checks first, then the picks, then the food last, so the message names the first
            // thing to put right.
            if (den == null || !den.Valid) return "The den is gone.";
            if (den.Current != BreedingDen.State.Empty) return "This den is in use.";
            if (a == null || b == null) return "Pick two creatures.";
            if (a.id == b.id) return "Pick two different creatures.";
            long now = Codec.Now();
            if (!Available(a, now) || !Available(b, now))
                return "Both must be resting in your party (not out, not fainted, not at another den).";
            string key = KeyOf(a);
            // Compared by breeding key, so different prefabs sharing a key may pair.
            if (key != KeyOf(b)) return "They must be the same kind of creature.";
            string blocked = CanSpecies(key);
            if (blocked != null) return blocked;
            var (item, n, label) = Food(key);
            if (item != null && Have(p, item) < n) return $"They need {n} {label} to breed (you have {Have(p, item)}).";
            return null;
        }

        /// <summary>Start a pairing: the food goes (the creatures don't), both move in, the pen closes.</summary>
        public static string Start(BreedingDen den, RosterEntry a, RosterEntry b)
        {
            var p = Player.m_localPlayer;
            // Everything is checked again here against the local player, so a stale choice in the
            // panel can't start a pairing.
            string blocked = CantBreed(den, a, b, p);
            if (blocked != null) return blocked;
            string key = KeyOf(a);
            var (item, n, label) = Food(key);
            // Removed by shared name, the same name Have counted by.
            if (item != null) p.GetInventory().RemoveItem(SharedName(item), n);

            den.Begin(p, key, a, b, VccConfig.BreedingMinutes.Value * 60.0);
            // From here both entries point at the den's id, which makes them unavailable and is
            // how ParentsAt finds them again; saved at once.
            a.den = b.den = den.Id;
            Roster.Save();

            Fx.All(Tables.Items.fx.heal, den.transform.position + Vector3.up * 0.5f);
            p.Message(MessageHud.MessageType.TopLeft,
                CompanionManager.DisplayName(a) + " and " + CompanionManager.DisplayName(b) + " settle into the den.");
            return null;
        }

        /// <summary>Both parents' roster entries, wherever this replica's file holds them.</summary>
        public static List<RosterEntry> ParentsAt(BreedingDen den)
        {
            var id = den.Id;
            if (string.IsNullOrEmpty(id)) return new List<RosterEntry>();
            var a = den.RidA;
            var b = den.RidB;
            // Both the den id and the pair's own ids must match, so an entry left pointing at this
            // den from another pairing isn't counted.
            return Roster.Entries.Where(e => e.den == id && (e.id == a || e.id == b)).ToList();
        }

        /// <summary>Stop: back to the roster, no egg. The food isn't returned.</summary>
        public static void Cancel(BreedingDen den)
        {
            // Entries are freed and saved before the den clears.
            foreach (var e in ParentsAt(den)) e.den = null;
            Roster.Save();
            den.Clear();
        }

        /// <summary>Bring a companion home from her den: the whole pair leaves, and the den clears if it's ours.</summary>
        public static void BringHome(RosterEntry e)
        {
            if (e == null || !e.AtDen) return;
            var key = e.den;
            // Every entry pointing at that den comes home, not just this one.
            foreach (var x in Roster.Entries.Where(x => x.den == key)) x.den = null;
            Roster.Save();
            var den = BreedingDen.All.FirstOrDefault(d => d.Valid && d.Id == key);
            // Someone else's den is left as it is.
            if (den != null && den.Mine) den.Clear();
        }

        /// <summary>
        /// A den whose parents are missing just stops: nothing to hatch a pair from.
        /// Whoever is left comes home.
        /// </summary>
        public static void Reconcile(BreedingDen den)
        {
            // Only the owner reconciles, and an idle den has nothing to abandon.
            if (den == null || !den.Mine || den.Current == BreedingDen.State.Empty) return;
            if (ParentsAt(den).Count == 2) return;
            foreach (var e in ParentsAt(den)) e.den = null;
            Roster.Save();
            den.Clear();
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "The den was abandoned: its creatures had gone home.");
        }

        /// <summary>
        /// Someone else took the den this pair was at: send them home with their food, once.
        /// </summary>
        public static void TakenOver(string breedingKey)
        {
            // The entries' den field holds the key; once they're freed, a second call finds none
            // and refunds nothing.
            var came = Roster.Entries.Where(e => e.den == breedingKey).ToList();
            if (came.Count == 0) return;
            foreach (var e in came) e.den = null;
            Roster.Save();
            var p = Player.m_localPlayer;
            // The pair still comes home without a local player; only the refund needs one.
            if (p == null) return;
            // The refund is priced from the first entry's species at the current tables.
            var (item, n, _) = Food(KeyOf(came[0]));
            if (item != null && ObjectDB.instance != null)
            {
                var prefab = ObjectDB.instance.GetItemPrefab(item);
                if (prefab != null) p.GetInventory().AddItem(prefab, n);
            }
            p.Message(MessageHud.MessageType.TopLeft, "Someone else settled into that den first: your pair came home, with their food.");
        }

        /// <summary>
        /// The hatch: the parents come home, and the egg becomes one fresh roster entry,
        /// young when the world hatches young, a roll of its parents, not connected to
        /// any pool.
        /// </summary>
        public static string Collect(BreedingDen den)
        {
            var p = Player.m_localPlayer;
            if (p == null || den == null || !den.Valid) return "The den is gone.";
            if (!den.Mine) return "That egg belongs to " + den.OwnerName + ".";
            if (den.Current != BreedingDen.State.Ready) return "The egg isn't ready yet.";
            var parents = ParentsAt(den);
            // Fewer than two: Reconcile clears the den and frees whoever is left.
            if (parents.Count < 2)
            {
                Reconcile(den);
                return "The parents had gone home.";
            }

            var a = parents[0];
            var b = parents[1];
            // The species recorded when the pairing began, not one read from the parents.
            string key = den.SpeciesKey;
            var species = CreatureCatalog.Get(key);

            // The young form when the world hatches young and the species has one, else the species itself.
            string prefab = VccConfig.HatchYoung.Value && species?.YoungKind != null ? species.YoungKind : key;
            // Looked up again for the hatchling's own prefab, so band and biome follow the young
            // form; may be null.
            species = CreatureCatalog.Get(prefab);

            // The hatchling's roll, decided here once.
            int stars = BreedMath.RollStars(a.stars, b.stars, VccConfig.BreedStarInheritChance.Value,
                UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value);
            int pool = BreedMath.ShinyOdds(VccConfig.ShinyOdds.Value, (a.shiny ? 1 : 0) + (b.shiny ? 1 : 0), VccConfig.BreedShinyMultiplier.Value);
            // One chance in pool: a pool of 4096 hatches shiny once in 4096 on average, and a pool
            // of 1 is always shiny.
            bool shiny = UnityEngine.Random.Range(0, pool) == 0;

            // An unlisted species falls back to the lower of the parents' floors.
            int band = species?.BandMin ?? Mathf.Min(a.floor, b.floor);

            // Both parents come home.
            foreach (var e in parents) e.den = null;

            var kid = Roster.Add(prefab, band, band, stars, shiny, species?.BiomeName);
            // The bred flag and bloodlines are set only when the roster took the new entry.
            if (kid != null)
            {
                kid.bred = true;
                VCC.Wild.Bloodlines.Inherit(kid, a, b);
                Roster.Save();
            }

            // Recorded as a catch; isNew tells the toast whether this is a first.
            bool isNew = Compendium.RecordCatch(prefab, stars, shiny, band);
            PlayerStats.Add(s =>
            {
                s.eggsHatched++;
                if (shiny) s.bredShinies++;
            });

            // The den clears only after the parents are freed and the hatchling added.
            den.Clear();
            Fx.All(Tables.Items.fx.catchSuccess, den.transform.position + Vector3.up * 0.5f);
            var name = CreatureNames.Name(prefab);
            p.Message(MessageHud.MessageType.Center, "The egg hatched: " + (shiny ? "<color=#ff9ef5>a shiny</color>" : "a") + " " + name + Text.Stars(stars) + "!");
            UI.Toasts.Hatched(prefab, band, stars, shiny, isNew);
            UI.HuginTips.Show("egg");
            return null;
        }

        /// <summary>The chooser's numbers: (star odds, shiny odds), for the panel.</summary>
        public static (float[] Pct, int Combined) Odds(RosterEntry a, RosterEntry b)
        {
            // Same inputs and config values Collect rolls with, so the panel shows the odds the
            // hatch will use.
            return (BreedMath.StarOdds(a.stars, b.stars, VccConfig.BreedStarInheritChance.Value),
                    BreedMath.ShinyOdds(VccConfig.ShinyOdds.Value, (a.shiny ? 1 : 0) + (b.shiny ? 1 : 0), VccConfig.BreedShinyMultiplier.Value));
        }
    }
}
