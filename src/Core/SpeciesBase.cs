using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VCC.Core
{
    /// <summary>
    /// A species' base numbers, read from its prefab before any levels apply. They are cached by
    /// prefab name until Clear.
    /// </summary>
    public static class SpeciesBase
    {
        /// <summary>
        /// The default Info has Found false and every number zero. That is what an unknown or
        /// unloaded prefab gives.
        /// </summary>
        public struct Info
        {
            public bool Found;
            public float Health;
            public float Hit;
            public float RunSpeed;
            public bool Flying;
            public Character.Faction Faction;
        }

        /// <summary>
        /// Holds only found species. A cached Hit also keeps the stat table's value from when it
        /// was first read, until Clear is called.
        /// </summary>
        static readonly Dictionary<string, Info> _cache = new Dictionary<string, Info>();
        public static void Clear() => _cache.Clear();

        public static Info Of(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return default;
            if (_cache.TryGetValue(prefab, out var cached)) return cached;

            // With no ZNetScene instance there is no prefab to read, so the result is default and
            // nothing is cached.
            var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            var character = go != null ? go.GetComponent<Character>() : null;
            if (character == null) return default;   // not loaded yet: don't cache this

            // A flyer's RunSpeed is the greater of its fast-flight and run speeds.
            var info = new Info
            {
                Found = true,
                Health = character.m_health,
                // An animal's bite is not on any item it carries, so its
                // table value is asked as well.
                Hit = go.GetComponent<AnimalAI>() != null
                    ? Mathf.Max(BestHit(go.GetComponent<Humanoid>()), Stats.AnimalHit(prefab))
                    : BestHit(go.GetComponent<Humanoid>()),
                RunSpeed = character.m_flying ? Mathf.Max(character.m_flyFastSpeed, character.m_runSpeed) : character.m_runSpeed,
                Flying = character.m_flying,
                Faction = character.m_faction,
            };
            _cache[prefab] = info;
            return info;
        }

        // The strongest single item in a humanoid's kit, by its damage summed
        // over every type.
        public static float BestHit(Humanoid h)
        {
            if (h == null) return 0f;
            // Default items, random weapons and every random set's items are searched together.
            // Any null array reads as empty.
            var items = (h.m_defaultItems ?? new GameObject[0])
                .Concat(h.m_randomWeapon ?? new GameObject[0])
                .Concat((h.m_randomSets ?? new Humanoid.ItemSet[0]).SelectMany(set => set.m_items ?? new GameObject[0]));
            float best = 0f;
            foreach (var item in items.Where(i => i != null))
            {
                var data = item.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (data == null) continue;
                var d = data.m_damages;
                // Every damage type plus the plain damage is added up. Example: blunt 10 and fire
                // 5 make 15.
                float sum = d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost
                    + d.m_lightning + d.m_poison + d.m_spirit + d.m_damage;
                // Strictly greater, so a tie keeps the first item found. With no usable item the
                // result stays 0.
                if (sum > best) best = sum;
            }
            return best;
        }
    }

    /// <summary>
    /// Level-based stats for caught and wild creatures. Level 0 leaves every multiplier at 1 and
    /// armor at 0.
    /// </summary>
    public static class Stats
    {
        // A caught companion, a wild creature. Nothing else has stats at all.
        public struct Source { public int Level; public int Floor; public bool Companion; public bool Shiny; public BloodlineDef Bloodline; public int[] Var; public string Species; }

        /// <summary>
        /// A foreign ZDO reads as level 0, so it gets no level bonus at all.
        /// </summary>
        public static int Level(ZDO zdo)
            => zdo != null && !Compat.Foreign(zdo) ? zdo.GetInt(ZdoKeys.Level, 0) : 0;
        /// <summary>
        /// A missing role reads as Wild. Champions are not companions here, though Source.Companion
        /// counts both.
        /// </summary>
        public static bool IsCompanion(ZDO zdo)
            => zdo != null && zdo.GetInt(ZdoKeys.Role, Roles.Wild) == Roles.Companion;
        // A promoted companion; its stats grow as a companion's do.
        public static bool IsChampion(ZDO zdo)
            => zdo != null && zdo.GetInt(ZdoKeys.Role, Roles.Wild) == Roles.Champion;
        /// <summary>
        /// Only IsWild and IsShiny exclude foreign ZDOs; the role checks above do not.
        /// </summary>
        public static bool IsWild(ZDO zdo)
            => zdo != null && zdo.GetInt(ZdoKeys.Role, Roles.Wild) == Roles.Wild && !Compat.Foreign(zdo);
        public static bool IsShiny(ZDO zdo)
            => zdo != null && zdo.GetBool(ZdoKeys.Shiny, false) && !Compat.Foreign(zdo);

        // The ZDO behind a Character, or null when its view is missing or not
        // valid; callers read null as "no bonus".
        public static ZDO ZdoOf(Character c)
        {
            if (c == null) return null;
            var view = c.m_nview;
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        /// <summary>
        /// With no ZDO the level is 0, so nothing scales. Var still gets one slot each for Health,
        /// Attack, Armor and Speed, because the stat methods index it by Stat.
        /// </summary>
        public static Source Of(ZDO zdo, string prefab = null) => zdo == null
            ? new Source { Var = new int[4], Species = prefab }
            : new Source
            {
                Level = Level(zdo),
                Floor = zdo.GetInt(ZdoKeys.Floor, 1),
                Companion = IsCompanion(zdo) || IsChampion(zdo),
                Shiny = IsShiny(zdo),
                Bloodline = Wild.Bloodlines.Get(zdo.GetString(ZdoKeys.Bloodline)),
                Var = BloodlineMath.Unpack(zdo.GetInt(ZdoKeys.Variation, 0)),
                Species = SpeciesKey(prefab),
            };

        public static Source Of(Character c)
            => Of(ZdoOf(c), c != null ? Utils.GetPrefabName(c.gameObject) : null);

        // A roster entry is always a companion; with no entry it reads as level one.
        public static Source Of(VCC.Data.RosterEntry e) => new Source
        {
            Level = e != null ? e.lvl : 1,
            Floor = e != null ? e.floor : 1,
            Companion = true,
            Shiny = e != null && e.shiny,
            Bloodline = Wild.Bloodlines.Get(e?.bloodline),
            Var = BloodlineMath.Unpack(e != null ? e.vars : 0),
            Species = SpeciesKey(e?.prefab),
        };

        /// <summary>
        /// The catalogue's key when it knows the prefab, else the prefab name itself. Stat table
        /// rows are looked up by this.
        /// </summary>
        static string SpeciesKey(string prefab)
            => prefab != null ? CreatureCatalog.Get(prefab)?.Key ?? prefab : null;

        // A shiny is stronger across the board.
        static float ShinyMult(Source s) => s.Shiny ? 1f + VccConfig.ShinyStatBonus.Value : 1f;

        // One multiplier per stat. Companions and wild creatures grow by their
        // own configured rates.
        public static float Mult(Source s, Stat stat)
        {
            // No level means no growth, and no config or bloodline is read.
            if (s.Level <= 0) return 1f;
            float per = s.Companion ? VccConfig.CompanionStatsPerLevel.Value : VccConfig.WildStatsPerLevel.Value;
            return BloodlineMath.Mult(s.Level, s.Floor, per, Wild.Bloodlines.Growth(s.Bloodline, stat), s.Var[(int)stat], ShinyMult(s));
        }
        /// <summary>
        /// No prefab is passed, so Species is null. Mult does not read it.
        /// </summary>
        public static float HealthMult(ZDO zdo) => Mult(Of(zdo), Stat.Health);
        public static float AttackMult(ZDO zdo) => Mult(Of(zdo), Stat.Attack);

        // How tough a species already is before anything is rolled for it. A species
        // the catalogue doesn't know reads as tier one; one with no table row as
        // an ordinary armor multiplier.
        public static float BaseArmor(string species)
        {
            // Example: tier 3, armorMul 1.2 and armorPerTier 1.5 give 1.5 × 3 × 1.2 = 5.4. A tier
            // under 1 counts as 1, and a negative multiplier as 0.
            int tier = (species != null ? CreatureCatalog.Get(species) : null)?.Tier ?? 1;
            float mul = species != null && Tables.Stats.species != null
                && Tables.Stats.species.TryGetValue(species, out var row) && row != null
                ? row.armorMul
                : 1f;
            return Mathf.Max(0f, Tables.Stats.armorPerTier * Mathf.Max(1, tier) * Mathf.Max(0f, mul));
        }

        // The table's hit for an animal's species, or a guess from its tier.
        public static float AnimalHit(string prefab)
        {
            var c = prefab != null ? CreatureCatalog.Get(prefab) : null;
            string key = c?.Key ?? prefab;
            // A row with hit of zero or less is treated as absent and falls through to the tier
            // guess.
            if (key != null && Tables.Stats.species != null
                && Tables.Stats.species.TryGetValue(key, out var row) && row != null && row.hit > 0f)
                return row.hit;
            // Tier 1 gives 8, tier 3 gives 18.
            return 3f + 5f * Mathf.Max(1, c?.Tier ?? 1);
        }

        // Armor from levels on top of the species' base; none without a level.
        public static float Armor(Source s)
        {
            // BaseArmor is only looked up for a levelled creature.
            if (s.Level <= 0) return 0f;
            return BloodlineMath.Armor(BaseArmor(s.Species), s.Level, s.Floor, VccConfig.ArmorPerLevel.Value,
                Wild.Bloodlines.Growth(s.Bloodline, Stat.Armor), s.Var[(int)Stat.Armor]);
        }

        // Speed from levels, up to the configured cap.
        public static float SpeedMult(Source s)
        {
            if (s.Level <= 0) return 1f;
            return BloodlineMath.SpeedMult(s.Level, s.Floor, VccConfig.SpeedPerLevel.Value,
                Wild.Bloodlines.Growth(s.Bloodline, Stat.Speed), s.Var[(int)Stat.Speed], VccConfig.SpeedMaxBonus.Value);
        }

        // Valheim's own growth already multiplies by level; our levels'
        // multiplier goes on top of it.
        public static float MaxHealth(Character c, ZDO zdo)
            => c.GetMaxHealthBase() * Mathf.Max(1, c.GetLevel())
               * Mult(Of(zdo, Utils.GetPrefabName(c.gameObject)), Stat.Health);

        // Valheim's stars: one fewer than its level.
        public static int Stars(Character c)
            => c != null ? Mathf.Max(0, c.GetLevel() - 1) : 0;
    }
}
