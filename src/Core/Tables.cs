/*
 * Reads each JSON data table on first access and keeps it in a static field until Reload clears
 * it. Each property calls DataLoader.Load and, when that returns null, stores and returns an empty
 * default instance, so these properties never yield null. Reload also calls Invalidate or Clear on
 * CreatureCatalog, MoveBook, Bloodlines and SpeciesBase. Files names the same eight files the
 * properties read.
 */
using VCC.Battle;
using VCC.Wild;

namespace VCC.Core
{
    /// <summary>Lazy, cached access to every data table.</summary>
    public static class Tables
    {
        private static BandsFile _bands;
        private static CreaturesFile _creatures;
        private static ItemsFile _items;
        private static MovesFile _moves;
        private static StatsFile _stats;
        private static AbilitiesFile _abilities;
        private static MountsFile _mounts;
        private static ChampionsFile _champions;

        /// <summary>
        /// The empty fallback is cached just like a loaded table, so a null load is not retried
        /// until Reload; every property here follows this pattern.
        /// </summary>
        public static BandsFile Bands => _bands ?? (_bands = DataLoader.Load<BandsFile>("bands.json") ?? new BandsFile());

        public static CreaturesFile Creatures =>
            _creatures ?? (_creatures = DataLoader.Load<CreaturesFile>("creatures.json") ?? new CreaturesFile());

        public static ItemsFile Items => _items ?? (_items = DataLoader.Load<ItemsFile>("items.json") ?? new ItemsFile());

        public static MovesFile Moves => _moves ?? (_moves = DataLoader.Load<MovesFile>("moves.json") ?? new MovesFile());

        public static StatsFile Stats => _stats ?? (_stats = DataLoader.Load<StatsFile>("stats.json") ?? new StatsFile());

        public static AbilitiesFile Abilities =>
            _abilities ?? (_abilities = DataLoader.Load<AbilitiesFile>("abilities.json") ?? new AbilitiesFile());

        public static MountsFile Mounts => _mounts ?? (_mounts = DataLoader.Load<MountsFile>("mounts.json") ?? new MountsFile());

        public static ChampionsFile Champions =>
            _champions ?? (_champions = DataLoader.Load<ChampionsFile>("champions.json") ?? new ChampionsFile());

        /// <summary>Discard all caches so the next access re-reads the JSON files.</summary>
        public static void Reload()
        {
            // Setting the fields to null is what makes the next property access call
            // DataLoader.Load again.
            _bands = null;
            _creatures = null;
            _items = null;
            _moves = null;
            _stats = null;
            _abilities = null;
            _mounts = null;
            _champions = null;
            CreatureCatalog.Invalidate();
            MoveBook.Clear();
            Bloodlines.Clear();
            SpeciesBase.Clear();
        }

        /// <summary>Filenames of every data table.</summary>
        public static readonly string[] Files =
        {
            "bands.json", "creatures.json", "items.json", "moves.json", "stats.json", "abilities.json", "mounts.json",
            "champions.json",
        };
    }
}
