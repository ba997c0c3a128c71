using System;
using System.Collections.Generic;
using System.Linq;
using Biome = Heightmap.Biome;

namespace VCC.Core
{
    // One entry per catchable creature prefab. A creature's band comes from the game's own
    // spawn tables — the lowest biome any enabled spawn entry offers it in — through the
    // biome bands, ordered by tier.
    public class Species
    {
        public string Prefab;             // the GameObject's name
        public string Key;                // a listed kind's own prefab, else the kind it belongs to
        public string NameToken;
        public BandDef Band;
        public float CatchRate;
        public bool Boss;
        public bool Summonable;
        public float ShinyHue;            // hue shift for shinies
        public bool Flying;
        public string Refusal;            // null = default refusal
        public string GrowsInto;          // the Species.Key this one grows up to
        public string YoungKind;          // and the parents to their young
        public bool Listed => Key == Prefab;
        /// <summary>
        /// With no band, the tier is 1.
        /// </summary>
        public int Tier => Band?.tier ?? 1;
        /// <summary>
        /// A boss has a single level, because both ends of its band are bossLevel.
        /// </summary>
        public int BandMin => Boss ? Band?.bossLevel ?? 1 : Band?.min ?? 1;
        public int BandMax => Boss ? Band?.bossLevel ?? 1 : Band?.max ?? 1;
        public string BiomeName => Band?.name ?? Band?.biome ?? "Unknown";
        public string DisplayName => CreatureNames.Name(Prefab);
        public float XpMul = 1f;
        public bool Catchable = true;
    }

    public static class CreatureCatalog
    {
        private static Dictionary<string, Species> _byPrefab;
        private static List<Species> _listed;
        private static ZNetScene _builtFor;

        /// <summary>
        /// Only the dictionary is dropped. Listed keeps its old entries until the next rebuild.
        /// </summary>
        public static void Invalidate() => _byPrefab = null;   // next access rebuilds from the live scene

        public static bool Ready => ZNetScene.instance != null;

        public static Species Get(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            Ensure();
            return _byPrefab != null && _byPrefab.TryGetValue(prefab, out var s) ? s : null;
        }

        public static IReadOnlyList<Species> Listed
        {
            // Before a world loads, this is empty or left over from the last build.
            get { Ensure(); return (IReadOnlyList<Species>)_listed ?? Array.Empty<Species>(); }
        }

        // Exclusion patterns match anywhere in the prefab name, ignoring case.
        public static bool IsExcluded(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return true;
            // Empty patterns are skipped, because IndexOf of an empty string returns 0 and would
            // exclude every prefab.
            foreach (var pattern in Tables.Creatures.exclude)
                if (!string.IsNullOrEmpty(pattern)
                    && prefab.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        public static BandDef BandFor(Heightmap.Biome biome)
        {
            string name = biome.ToString();
            return Tables.Bands.biomes.FirstOrDefault(b => string.Equals(b.biome, name, StringComparison.OrdinalIgnoreCase));
        }

        public static BandDef BandNamed(string biome)
        {
            return string.IsNullOrEmpty(biome) ? null
                : Tables.Bands.biomes.FirstOrDefault(b => string.Equals(b.biome, biome, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// This is the lowest tier, then the lowest min. If the bands table is empty, a bare
        /// Meadows band stands in.
        /// </summary>
        public static BandDef DefaultBand => Tables.Bands.biomes.OrderBy(b => b.tier).ThenBy(b => b.min).FirstOrDefault()
                                             ?? new BandDef { biome = "Meadows", name = "Meadows" };

        private static void Ensure()
        {
            var scene = ZNetScene.instance;
            if (scene == null) return;                       // the catalog builds on first real use
            // The catalog also rebuilds when a different ZNetScene instance is live.
            if (_byPrefab != null && ReferenceEquals(_builtFor, scene)) return;
            Build(scene);                                   // data or scene changed: rebuild
        }

        private static void Build(ZNetScene scene)
        {
            // The force list: data-driven, so adding a creature never touches code.
            var defs = new Dictionary<string, CreatureDef>(StringComparer.Ordinal);
            foreach (var d in Tables.Creatures.creatures)
                if (!string.IsNullOrEmpty(d?.prefab)) defs[d.prefab] = d;

            // The game's own spawn tables: a creature is wild exactly where something spawns it.
            var spawned = SpawnTableBiomes();
            // ...and the spawners that aren't tables: CreatureSpawner and SpawnArea.
            var fromSpawners = SpawnedBySpawners(scene);
            var leftOut = new List<string>();   // report it rather than drop it silently
            var byPrefab = new Dictionary<string, Species>(StringComparer.Ordinal);
            foreach (var prefab in scene.m_prefabs)
            {
                if (prefab == null) continue;
                var c = prefab.GetComponent<Character>();
                // Only AI-driven characters count, and players never do.
                if (c == null || c is Player || prefab.GetComponent<BaseAI>() == null) continue;
                // When prefab names repeat, the first one wins.
                if (IsExcluded(prefab.name) || byPrefab.ContainsKey(prefab.name)) continue;

                var name = c.m_name ?? "";
                defs.TryGetValue(prefab.name, out var forced);
                // A localized name starting with '[' is skipped unless the force list names the
                // prefab.
                if (forced == null && Localization.instance != null && Localization.instance.Localize(name).StartsWith("["))
                    continue;                                // debug entry; the force list overrules this
                if (forced == null && !spawned.ContainsKey(prefab.name) && !fromSpawners.Contains(prefab.name)) { leftOut.Add(prefab.name); continue; }  // nothing spawns it

                // The band comes from the force list's biome first, then the lowest spawn biome,
                // then the default band.
                var band = BandNamed(forced?.biome)
                           ?? (spawned.TryGetValue(prefab.name, out var biome) ? BandFor(biome) : null) ?? DefaultBand;
                bool boss = forced?.boss ?? c.m_boss;        // the game's own marker, where the force list says nothing
                byPrefab[prefab.name] = new Species
                {
                    Prefab = prefab.name,
                    Key = string.IsNullOrEmpty(forced?.species) ? prefab.name : forced.species,
                    NameToken = name,
                    Band = band,
                    Boss = boss,
                    CatchRate = forced?.catchRate ?? (boss ? Tables.Bands.bossCatchRate : band.catchRate),
                    XpMul = forced?.xp ?? 1,
                    Summonable = forced?.summonable
                                 ?? (prefab.GetComponent<MonsterAI>() != null || prefab.GetComponent<AnimalAI>() != null),
                    ShinyHue = forced?.shinyHue ?? HueFromName(prefab.name),
                    Flying = c.m_flying,
                    Catchable = forced?.catchable ?? true,
                    Refusal = forced?.refusal,
                };
            }

            // Kinds that aren't in the catalog fall back to the body's own key.
            foreach (var s in byPrefab.Values)
                if (s.Key != s.Prefab && !byPrefab.ContainsKey(s.Key)) s.Key = s.Prefab;

            // This must run after the Key fallback above, because growth links compare Keys.
            Growing(scene, defs, byPrefab);

            _byPrefab = byPrefab;
            _builtFor = scene;
            // Entries are ordered by tier, with non-bosses before bosses, then by name ignoring
            // case.
            _listed = byPrefab.Values.Where(s => s.Listed).OrderBy(s => s.Tier).ThenBy(s => s.Boss)
                .ThenBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
            VccLog.Info($"Catalog: {byPrefab.Count} catchable creature prefabs, {_listed.Count} Compendium entries");
            if (leftOut.Count > 0)
                VccLog.Info($"Catalog: left out {leftOut.Count} creature(s) nothing spawns in the wild (summons or pets; list one in creatures.json to include it): {string.Join(", ", leftOut)}");
        }

        // What each listed kind grows up to, two ways in trust order: the definition's own
        // word, else the game's Growup component on the prefab (its heaviest alternative first).
        private static void Growing(ZNetScene scene, Dictionary<string, CreatureDef> defs,
                                    Dictionary<string, Species> byPrefab)
        {
            foreach (var s in byPrefab.Values)
            {
                if (!s.Listed) continue;
                string adult = null;
                // Any non-null grows, even an empty one, skips the Growup fallback. An empty value
                // therefore means it grows into nothing.
                if (defs.TryGetValue(s.Prefab, out var d) && d.grows != null) adult = d.grows;
                else
                {
                    var grow = scene.GetPrefab(s.Prefab)?.GetComponent<Growup>();
                    if (grow != null)
                    {
                        var target = grow.m_grownPrefab;
                        if (grow.m_altGrownPrefabs != null && grow.m_altGrownPrefabs.Count > 0)
                            target = grow.m_altGrownPrefabs.Where(a => a?.m_prefab != null)
                                .OrderByDescending(a => a.m_weight).Select(a => a.m_prefab).FirstOrDefault() ?? target;
                        adult = target != null ? target.name : null;
                    }
                }
                // The adult must itself be in the catalog.
                if (string.IsNullOrEmpty(adult) || !byPrefab.TryGetValue(adult, out var grown)) continue;
                var key = grown.Key;
                // Growing into its own kind or into an unlisted kind leaves no link.
                if (key == s.Key || !byPrefab.TryGetValue(key, out var parent) || !parent.Listed) continue;
                s.GrowsInto = key;
                // A parent keeps only the first young kind found, in dictionary order.
                if (parent.YoungKind == null) parent.YoungKind = s.Key;
            }
        }

        // Every prefab a CreatureSpawner or SpawnArea in this session can put in the world.
        private static HashSet<string> SpawnedBySpawners(ZNetScene scene)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                foreach (var p in scene.m_prefabs)
                {
                    if (p == null) continue;
                    var area = p.GetComponent<SpawnArea>();
                    if (area != null && area.m_prefabs != null)
                        foreach (var entry in area.m_prefabs)
                            if (entry?.m_prefab != null) set.Add(entry.m_prefab.name);
                    var spawner = p.GetComponent<CreatureSpawner>();
                    if (spawner != null && spawner.m_creaturePrefab != null) set.Add(spawner.m_creaturePrefab.name);
                }
            }
            catch (Exception e) { VccLog.Warn($"Catalog: couldn't read spawners: {e.Message}"); }
            // After an exception, whatever was collected so far is returned.
            return set;
        }

        private static Dictionary<string, Biome> SpawnTableBiomes()
        {
            var result = new Dictionary<string, Biome>(StringComparer.Ordinal);
            try
            {
                var zs = ZoneSystem.instance;                // null until a world loads
                var spawns = zs != null && zs.m_zoneCtrlPrefab != null ? zs.m_zoneCtrlPrefab.GetComponent<SpawnSystem>() : null;
                if (spawns == null || spawns.m_spawnLists == null) return result;   // the force list still serves
                foreach (var list in spawns.m_spawnLists)
                {
                    if (list?.m_spawners == null) continue;
                    foreach (var data in list.m_spawners)
                    {
                        if (data?.m_prefab == null || !data.m_enabled) continue;
                        var biome = LowestBiome(data.m_biome);
                        if (biome == Biome.None) continue;
                        // Across all entries for a prefab, the biome with the lowest tier wins.
                        if (!result.TryGetValue(data.m_prefab.name, out var prev) || TierOf(biome) < TierOf(prev))
                            result[data.m_prefab.name] = biome;
                    }
                }
            }
            catch (Exception e) { VccLog.Warn($"Catalog: couldn't read spawn tables: {e.Message}"); }
            return result;
        }

        private static Biome LowestBiome(Biome flags)
        {
            Biome best = Biome.None;
            foreach (Biome b in Enum.GetValues(typeof(Biome)))
            {
                // The None and All values are skipped, so only single biome flags are compared.
                if (b == Biome.None || b == Biome.All || (flags & b) == 0) continue;
                if (best == Biome.None || TierOf(b) < TierOf(best)) best = b;
            }
            return best;
        }

        /// <summary>
        /// A biome with no band sorts as tier 99, so it loses to any banded one.
        /// </summary>
        private static int TierOf(Biome b) => BandFor(b)?.tier ?? 99;

        // Deterministic per prefab, so a shiny holds its look everywhere.
        private static float HueFromName(string prefab)
        {
            int h = prefab.GetStableHashCode();
            float hue = ((uint)h % 1000u) / 1000f;
            // The magnitude lies in [0.15, 0.45). The hash's low bit picks the sign.
            float magnitude = 0.15f + hue * 0.3f;       // off the natural hue: clearly not normal
            return (h & 1) == 0 ? magnitude : -magnitude;
        }
    }
}
