/*
 * Declares the mod's settings as static ConfigEntry fields and binds each one to a BepInEx config
 * file, with its section, key name, default value, description and, for most numeric settings, an
 * allowed range. Bind must run once before any other code reads a field, because every field stays
 * null until then. Rules for gameplay, stats, world, breeding, trading, champions and battles go
 * through the private Admin helper, which tags them admin-only and marks their descriptions as
 * server-synced. Key bindings, controller buttons, visuals, the local battle options and the dev
 * switches are bound directly, so each player keeps their own.
 */
using BepInEx.Configuration;
using UnityEngine.InputSystem;
using VCC.Core;

namespace VCC
{
    /// <summary>
    /// Fields are grouped by value type on shared lines, not by config section. Only the Bind call
    /// decides which section an entry is written under. For example, AbilityKey is declared beside
    /// the ability settings but is bound under "Keys".
    /// </summary>
    public static class VccConfig
    {
        /// <summary>
        /// CompendiumKey and BattleKey default to L and N. Their descriptions offer Key.None as the
        /// way to leave them without a key.
        /// </summary>
        public static ConfigEntry<Key> MenuKey, SummonKey, CommandKey, CompendiumKey, BattleKey;
        public static ConfigEntry<Key> NextMemberKey, PrevMemberKey;
        /// <summary>
        /// The entry is stored under the key "HoldLT", not under the field's name. The section/key
        /// pair is what ties a saved value in an existing config file to this field, so renaming
        /// that string loses the player's saved choice.
        /// </summary>
        public static ConfigEntry<bool> PadModifier;
        /// <summary>
        /// PadMenu and PadBattle are stored under the key names "Collector" and "Challenge", so the
        /// field names here don't match what players see in the file.
        /// </summary>
        public static ConfigEntry<PadButton> PadMenu, PadSummon, PadCommand, PadBattle;
        /// <summary>
        /// PadCompendium defaults to PadButton.None, so the Compendium has no controller shortcut
        /// until the player assigns one.
        /// </summary>
        public static ConfigEntry<PadButton> PadNextMember, PadCompendium, PadAbility;
        public static ConfigEntry<Key> AbilityKey;
        public static ConfigEntry<bool> AbilitiesOn, PassivesOn;
        /// <summary>
        /// Both scales are plain multipliers around a default of 1. The cooldown scale has a floor
        /// of 0.1, while the power scale may be set to 0.
        /// </summary>
        public static ConfigEntry<float> AbilityCooldownScale, AbilityPowerScale;
        /// <summary>
        /// These integers all carry ranges when bound. BepInEx keeps a value inside its range, so,
        /// for example, ShinyOdds can't drop below 1 and MaxActiveCompanions stays between 1 and 5.
        /// </summary>
        public static ConfigEntry<int> ShinyOdds, MaxActiveCompanions, MaxCompanionLevel, RosterCapacity;
        public static ConfigEntry<float> FaintCooldownSeconds, RosterHealSeconds, CareCooldownSeconds;
        /// <summary>
        /// The Multiplier and Bonus entries use different scales. CatchChanceMultiplier and
        /// BossCatchMultiplier multiply, and UnawareCatchBonus is a factor of at least 1.
        /// StunCatchBonus and the two CatchSkill entries are fractions where 0.1 means +10%.
        /// </summary>
        public static ConfigEntry<float> CatchChanceMultiplier, BossCatchMultiplier, UnawareCatchBonus, CatchXp, StunCatchBonus, CatchSkillCatchBonus, CatchSkillThrowBonus;
        public static ConfigEntry<bool> BedHealsCompanions;
        public static ConfigEntry<bool> CatchLoot, AllowBossCatch, AllowBossCompanions, CompanionsHuntAnimals;
        public static ConfigEntry<float> WildStatsPerLevel, CompanionStatsPerLevel, ShinyStatBonus, ShareXp, LeashDistance;
        public static ConfigEntry<float> StatVariation, BloodlineGrowth, ArmorPerLevel, SpeedPerLevel, SpeedMaxBonus;
        public static ConfigEntry<float> BloodlineInheritChance;
        public static ConfigEntry<float> SpawnRateMultiplier, StarChanceMultiplier, XpMultiplier, ShinyComboBonus, BiomeCompleteShinyBonus;
        public static ConfigEntry<float> ShinyCharmMultiplier, ShinyCharmRange;
        public static ConfigEntry<int> ShinyComboLength;
        /// <summary>
        /// All three cheats default to false and are bound through Admin, so they are synced along
        /// with the other rules.
        /// </summary>
        public static ConfigEntry<bool> InfiniteOrbs, InfiniteCareItems, MercyHits;
        public static ConfigEntry<float> BreedingMinutes, BreedShinyMultiplier, BreedStarInheritChance;
        public static ConfigEntry<bool> AllowBossBreeding, HatchYoung;
        public static ConfigEntry<bool> AllowTrading;
        public static ConfigEntry<float> TradeRange;
        public static ConfigEntry<bool> ChampionsOn;
        public static ConfigEntry<bool> BossCatchNeedsRune, ChampionRematches;
        /// <summary>
        /// The entry holds a ChampionPlace enum value and defaults to BossAltars.
        /// </summary>
        public static ConfigEntry<ChampionPlace> ChampionPlacement;
        public static ConfigEntry<int> ChampionLevelOffset;
        public static ConfigEntry<float> ChampionRematchMinutes, ChampionXp, ChampionPriceMultiplier;
        public static ConfigEntry<int> GrowUpLevels;
        public static ConfigEntry<bool> AllowBattles, BossBattles, AutoBattleRaids;
        public static ConfigEntry<float> BattleDamageScale, BattleMinHit, BattleMaxHit, BattleTurnSeconds, BattleRunChance, BattleTeamXpShare;
        /// <summary>
        /// BattleMaxTurns is stored under the key "TurnLimit", and 0 there means no limit.
        /// BattleMoveEvery keeps its own name.
        /// </summary>
        public static ConfigEntry<int> BattleMaxTurns, BattleMoveEvery;
        /// <summary>
        /// Stored under the key "IdleMinutes". The default of 0 means a battle never ends for lack
        /// of input.
        /// </summary>
        public static ConfigEntry<float> BattleIdleMinutes;
        public static ConfigEntry<bool> AutoBattles, FullBattleScreen, BattleCamera, BattleHints;
        public static ConfigEntry<float> BattleSpeed;
        public static ConfigEntry<bool> ShowAllHuds, ShowCatchChance, ShowCaughtIcon, ShinyAlert, ShinyPins;
        public static ConfigEntry<bool> ShowCompanionHud, KeyHints, HuginTips, ShowAdvancedOptions;
        public static ConfigEntry<float> HudRange, UiScale;
        /// <summary>
        /// Both dev switches default to false and are bound directly, so they are per-player, not
        /// synced.
        /// </summary>
        public static ConfigEntry<bool> EnableBridge, DebugLogging;

        // Server-synced settings (sent to clients when their world loads) are tagged "admin only", which is how
        // Jotunn's synchronization knows they belong to the config sync.
        private static ConfigEntry<T> Admin<T>(ConfigFile cfg, string section, string key, T value, string desc,
            AcceptableValueBase range = null) =>
            cfg.Bind(section, key, value, new ConfigDescription(desc + " (Server-synced.)", range,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));

        /// <summary>
        /// Assigns every field from the given ConfigFile in one pass. Each cfg.Bind returns the
        /// value already saved in the file for that section and key if there is one, and writes the
        /// default otherwise. Calling it again reassigns all the fields from the same file.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // The whole "Keys" group is bound with the plain string-description overload, so none
            // of it carries the admin tag or a range.
            MenuKey = cfg.Bind("Keys", "MenuKey", Key.J, "Opens the Collector: your Party and the Compendium.");
            SummonKey = cfg.Bind("Keys", "SummonKey", Key.H,
                "Summons your chosen companion, or recalls the one that's out.");
            CommandKey = cfg.Bind("Keys", "CommandKey", Key.K,
                "Gives your companion its next command: Defend, Attack, Stay, Do nothing (press again for the next).");
            CompendiumKey = cfg.Bind("Keys", "CompendiumKey", Key.L, "Opens the Collector straight on the Compendium (None = no key).");
            BattleKey = cfg.Bind("Keys", "BattleKey", Key.N,
                "With a companion out, point at a wild creature and press this to challenge it to a turn-based battle (None = no key).");
            NextMemberKey = cfg.Bind("Keys", "NextMemberKey", Key.U,
                "Swaps the companion that's out for the next one on your battle team (or in your Party), or picks the next one to summon.");
            PrevMemberKey = cfg.Bind("Keys", "PrevMemberKey", Key.Y, "The same, back to the previous one.");

            // Defaults to true. While it is on, the Pad* buttons below only act with LT held, per
            // its description.
            PadModifier = cfg.Bind("Controller", "HoldLT", true,
                "The mod's controller buttons work while you hold LT (Valheim's alt button), so they don't get in the way of the game's own.");
            PadMenu = cfg.Bind("Controller", "Collector", PadButton.Y, "Opens the Collector.");
            PadSummon = cfg.Bind("Controller", "Summon", PadButton.X, "Summons your chosen companion, or recalls the one that's out.");
            PadCommand = cfg.Bind("Controller", "Command", PadButton.RB, "Gives your companion its next command.");
            // AbilityKey is bound between the controller entries, but its section string is
            // "Keys", so it is listed with the other keyboard keys in the file.
            AbilityKey = cfg.Bind("Keys", "AbilityKey", Key.Z, "Your companion uses its ability (with several out, each press goes to the next one that's ready).");
            PadAbility = cfg.Bind("Controller", "Ability", PadButton.LB, "Your companion uses its ability.");
            PadBattle = cfg.Bind("Controller", "Challenge", PadButton.DPadRight,
                "Challenges the wild creature you're pointing at to a turn-based battle.");
            // Admin appends " (Server-synced.)" to the description and sets IsAdminOnly. That tag
            // is the only difference from a direct cfg.Bind.
            AbilitiesOn = Admin(cfg, "Abilities", "AbilitiesOn", true, "Companions have an ability you set off with the ability key.");
            PassivesOn = Admin(cfg, "Abilities", "PassivesOn", true,
                "Each companion that's out gives you its kind's perk (carry weight, swim speed, resistances...).");
            // The range 0.1 to 5 keeps the rest time positive. At 0.5 a cooldown is half as long,
            // so abilities come twice as often; at 2 they come half as often.
            AbilityCooldownScale = Admin(cfg, "Abilities", "AbilityCooldownScale", 1f,
                "Multiplies how long abilities rest between uses (0.5 = twice as often).", new AcceptableValueRange<float>(0.1f, 5f));
            // The lower bound of 0 lets an admin turn the strength of passives and abilities down
            // to nothing while AbilitiesOn and PassivesOn stay true.
            AbilityPowerScale = Admin(cfg, "Abilities", "AbilityPowerScale", 1f,
                "Multiplies how strong passives and abilities are, on top of a companion's rarity.", new AcceptableValueRange<float>(0f, 5f));
            PadNextMember = cfg.Bind("Controller", "NextMember", PadButton.RightStick,
                "Swaps the companion that's out for the next one (or picks the next one to summon).");
            PadCompendium = cfg.Bind("Controller", "Compendium", PadButton.None,
                "Opens the Collector straight on the Compendium (in the Collector, RB moves between its tabs).");

            // The default of 250 means one wild creature in 250. The floor of 1 means every wild
            // creature would be shiny. The cap of 100000 makes shinies very rare without switching
            // them off.
            ShinyOdds = Admin(cfg, "Gameplay", "ShinyOdds", 250, "One wild creature in this many is a shiny (a rare colour swap, at any star level).", new AcceptableValueRange<int>(1, 100000));
            // Defaults to a single companion out at a time, with up to five allowed.
            MaxActiveCompanions = Admin(cfg, "Gameplay", "MaxActiveCompanions", 1, "How many companions can be out at once.", new AcceptableValueRange<int>(1, 5));
            MaxCompanionLevel = Admin(cfg, "Gameplay", "MaxCompanionLevel", 100, "The highest level a companion can reach.", new AcceptableValueRange<int>(10, 500));
            RosterCapacity = Admin(cfg, "Gameplay", "RosterCapacity", 200,
                "How many caught creatures a character can keep. Catches past this still count in the Compendium but you're asked to release some.",
                new AcceptableValueRange<int>(10, 2000));
            // Default 300 seconds is five minutes. The range runs from 0, meaning no rest at all,
            // up to 7200 seconds, two hours.
            FaintCooldownSeconds = Admin(cfg, "Gameplay", "FaintCooldownSeconds", 300f,
                "How long a fainted creature rests before it can come out again (in seconds). A Revival Draught wakes it at once.",
                new AcceptableValueRange<float>(0f, 7200f));
            // Default 600 seconds is ten minutes from empty to full health. Unlike the faint
            // cooldown, the floor here is 1 second, not 0.
            RosterHealSeconds = Admin(cfg, "Gameplay", "RosterHealSeconds", 600f,
                "How long a creature resting in your Party takes to heal from nothing to full (in seconds).",
                new AcceptableValueRange<float>(1f, 36000f));
            // An 8-second wait by default. 0 allows salves back to back on the same creature.
            CareCooldownSeconds = Admin(cfg, "Gameplay", "CareCooldownSeconds", 8f,
                "How long to wait between Mending Salves on the same creature (in seconds).",
                new AcceptableValueRange<float>(0f, 120f));
            // The multiplier may be set to 0, which takes any catch chance it scales down to zero.
            CatchChanceMultiplier = Admin(cfg, "Gameplay", "CatchChanceMultiplier", 1f, "Multiplies every catch chance (capped at 95%).", new AcceptableValueRange<float>(0f, 20f));
            BossCatchMultiplier = Admin(cfg, "Gameplay", "BossCatchMultiplier", 1f, "Multiplies the catch chance of bosses only.", new AcceptableValueRange<float>(0f, 50f));
            // The floor of 1 makes this bonus unable to lower a catch chance. The default 1.3
            // gives an unaware creature 30% better odds.
            UnawareCatchBonus = Admin(cfg, "Gameplay", "UnawareCatchBonus", 1.3f,
                "Catch chance bonus for a creature that hasn't spotted you yet (no red eye over it, as for a sneak attack). A sleeping one gets x1.5 instead. 1 = no bonus.",
                new AcceptableValueRange<float>(1f, 3f));
            CatchLoot = Admin(cfg, "Gameplay", "CatchLoot", true,
                "A catch gives you the creature's loot, as if you'd beaten it (bosses always drop theirs where they stood).");
            // 0.10 adds ten percentage points while the stun lasts. The range stops at 1, that is
            // +100%.
            StunCatchBonus = Admin(cfg, "Gameplay", "StunCatchBonus", 0.10f,
                "Catch chance bonus while a creature is stunned or slowed by a Stun Arrow. 0.1 = +10%, 0 = none.",
                new AcceptableValueRange<float>(0f, 1f));
            CatchSkillCatchBonus = Admin(cfg, "Gameplay", "CatchSkillCatchBonus", 0.10f,
                "Catch chance bonus at Catching skill 100 (less on the way up). 0.1 = +10%, 0 = none.",
                new AcceptableValueRange<float>(0f, 1f));
            // Affects throw speed, not catch odds. At the default 0.4, an orb thrown at skill 100
            // leaves 40% faster.
            CatchSkillThrowBonus = Admin(cfg, "Gameplay", "CatchSkillThrowBonus", 0.40f,
                "How much faster (and so farther) orbs fly at Catching skill 100. 0.4 = 40% faster, 0 = no change.",
                new AcceptableValueRange<float>(0f, 2f));
            BedHealsCompanions = Admin(cfg, "Gameplay", "BedHealsCompanions", true,
                "Sleeping through the night heals your whole Party to full and wakes the ones that fainted.");
            CatchXp = Admin(cfg, "Gameplay", "CatchXp", 1f,
                "Catching a creature gives your companions out XP, as if they'd beaten it. 100% = the same XP as beating it, 50% = half, 0 = none.",
                new AcceptableValueRange<float>(0f, 5f));
            AllowBossCatch = Admin(cfg, "Gameplay", "AllowBossCatch", true,
                "Bosses can be caught (at legendary odds). Catching one counts as defeating it.");
            AllowBossCompanions = Admin(cfg, "Gameplay", "AllowBossCompanions", true, "Caught bosses can be summoned as companions.");
            CompanionsHuntAnimals = Admin(cfg, "Gameplay", "CompanionsHuntAnimals", false,
                "Companions attack peaceful animals (deer, hares, boars that leave you alone) on their own, not only when you do.");
            // Default 10 levels. 0 disables growing up entirely, and the upper limit is 50.
            GrowUpLevels = Admin(cfg, "Gameplay", "GrowUpLevels", 10,
                "A young companion (a piglet, a cub, a calf) grows up into its adult after this many levels. 0 = they stay young.",
                new AcceptableValueRange<int>(0, 50));
            // Worked example at the default: a creature ten levels above its biome's bottom level
            // gets 10 × 0.03 = 0.3, or +30% health and damage by the description's reckoning. 0
            // leaves the stats as they are.
            WildStatsPerLevel = Admin(cfg, "Gameplay", "WildStatsPerLevel", 0.03f,
                "Wild creatures' extra health and damage for each level above the bottom of their biome's range (0.03 = +3%). 0 makes levels display-only.",
                new AcceptableValueRange<float>(0f, 1f));
            // Capped at 0.5, so a rolled stat stays within half above or below the base. At the
            // default 0.1, a base of 100 can roll anywhere from 90 to 110.
            StatVariation = Admin(cfg, "Stats", "StatVariation", 0.1f,
                "How much two creatures of the same kind and level can differ: each stat is rolled once, up to this much above or below (0.1 = ±10%).",
                new AcceptableValueRange<float>(0f, 0.5f));
            // The cap of 0.9 stops the weak stat's growth from falling to zero. At 0.2, the
            // favoured stat grows 1.2 times as fast and the weak one 0.8 times as fast.
            BloodlineGrowth = Admin(cfg, "Stats", "BloodlineGrowth", 0.2f,
                "A bloodline's favoured stat grows this much faster per level, its weak stat this much slower (0.2 = ±20%).",
                new AcceptableValueRange<float>(0f, 0.9f));
            // At the default 0.25, twenty levels above the biome's bottom level add 5 armor.
            ArmorPerLevel = Admin(cfg, "Stats", "ArmorPerLevel", 0.25f,
                "Armor a creature gains for each level above the bottom of its biome's range (before its bloodline).",
                new AcceptableValueRange<float>(0f, 5f));
            // Works together with SpeedMaxBonus. At the defaults, 0.3 / 0.005 = 60 levels above
            // the biome's bottom level reach the cap, and further levels add no speed.
            SpeedPerLevel = Admin(cfg, "Stats", "SpeedPerLevel", 0.005f,
                "Speed a creature gains for each level above the bottom of its biome's range (0.005 = +0.5%), up to the most below.",
                new AcceptableValueRange<float>(0f, 0.05f));
            // The most that levels can add to speed, whatever SpeedPerLevel is. Capped at +100%.
            SpeedMaxBonus = Admin(cfg, "Stats", "SpeedMaxBonus", 0.3f,
                "The most speed levels can add (0.3 = +30%), before its own variation.",
                new AcceptableValueRange<float>(0f, 1f));
            // Default 0.9: nine bred young in ten keep a parent's bloodline and one in ten gets a
            // new one. At 0 every young gets a new bloodline; at 1 none do.
            BloodlineInheritChance = Admin(cfg, "Stats", "BloodlineInheritChance", 0.9f,
                "Chance a bred young takes one of its parents' bloodlines (otherwise it's a new one). Its stats are always near its parents' average.",
                new AcceptableValueRange<float>(0f, 1f));
            // Companions get their own per-level rate, separate from WildStatsPerLevel. At the
            // default 0.05, ten levels above the biome's bottom level come to +50%.
            CompanionStatsPerLevel = Admin(cfg, "Gameplay", "CompanionStatsPerLevel", 0.05f,
                "Companions' extra health and damage for each level above the bottom of their biome's range (0.05 = +5%).",
                new AcceptableValueRange<float>(0f, 1f));
            // Defaults to 0, so shinies differ only in colour unless an admin raises it.
            ShinyStatBonus = Admin(cfg, "Gameplay", "ShinyStatBonus", 0f,
                "Extra health and damage for shinies (0.1 = +10%).", new AcceptableValueRange<float>(0f, 5f));
            // Default 0.5: a companion that is out gets half the XP of kills its owner makes.
            ShareXp = Admin(cfg, "Gameplay", "ShareXp", 0.5f, "The share of the XP from your own kills that your companion out gets.", new AcceptableValueRange<float>(0f, 1f));
            // Bounded from 15 to 200 metres, so a companion can never be leashed closer than 15
            // metres. The default is 40.
            LeashDistance = Admin(cfg, "Gameplay", "LeashDistance", 40f,
                "A companion further than this from you (in metres) is brought back to your side.", new AcceptableValueRange<float>(15f, 200f));

            // The floor of 0.1 keeps spawns from being switched off completely.
            SpawnRateMultiplier = Admin(cfg, "World", "SpawnRateMultiplier", 1f,
                "How often wild creatures spawn, and how many can be around (2 = twice as many, more to catch). Raids are left alone.",
                new AcceptableValueRange<float>(0.1f, 10f));
            StarChanceMultiplier = Admin(cfg, "World", "StarChanceMultiplier", 1f,
                "Multiplies the chance a wild creature spawns with stars (1- and 2-star creatures are the Uncommon and Rare catches).",
                new AcceptableValueRange<float>(0f, 10f));
            // Default 5 catches of one kind in a row. 0 disables the combo, and the maximum is
            // 100.
            ShinyComboLength = Admin(cfg, "World", "ShinyComboLength", 5,
                "Catch the same kind this many times in a row and its shinies get likelier, until you catch another kind. 0 = off.",
                new AcceptableValueRange<int>(0, 100));
            ShinyComboBonus = Admin(cfg, "World", "ShinyComboBonus", 0.1f,
                "How much likelier a kind's shinies are during its catch combo (0.1 = +10%).",
                new AcceptableValueRange<float>(0f, 10f));
            BiomeCompleteShinyBonus = Admin(cfg, "World", "BiomeCompleteShinyBonus", 0.5f,
                "Once you've caught every creature of a biome (bosses aside), shinies there are this much likelier, for good (0.5 = +50%).",
                new AcceptableValueRange<float>(0f, 10f));
            // The floor of 1 means the charm can never make shinies rarer. The default 3 triples
            // the odds near its carrier.
            ShinyCharmMultiplier = Admin(cfg, "World", "ShinyCharmMultiplier", 3f,
                "Carrying the Shiny Charm (earned by completing the Compendium) makes shinies spawning near you this many times likelier.",
                new AcceptableValueRange<float>(1f, 10f));
            // The charm counts for creatures that spawn within this radius of its carrier, from 10
            // to 500 metres.
            ShinyCharmRange = Admin(cfg, "World", "ShinyCharmRange", 100f,
                "How near the Shiny Charm's carrier a creature must spawn for the charm to count (in metres).",
                new AcceptableValueRange<float>(10f, 500f));
            // XpMultiplier sits under "Gameplay" even though it is bound after the "World" block.
            // The section string, not the order of calls, decides where an entry is grouped.
            XpMultiplier = Admin(cfg, "Gameplay", "XpMultiplier", 1f, "Multiplies all the XP companions earn.", new AcceptableValueRange<float>(0f, 20f));
            InfiniteOrbs = Admin(cfg, "Cheats", "InfiniteOrbs", false,
                "Capture orbs you have are never used up when thrown (craft one of each to have it for good).");
            InfiniteCareItems = Admin(cfg, "Cheats", "InfiniteCareItems", false,
                "Mending Salves and Revival Draughts you have are never used up (craft one of each to have it for good).");
            MercyHits = Admin(cfg, "Cheats", "MercyHits", false,
                "Everyone's hits leave a catchable wild creature at 1 health instead of killing it, as if they wore a Mercy Charm.");

            // Measured in game minutes, not real ones. Allowed from half a minute up to 600
            // minutes.
            BreedingMinutes = Admin(cfg, "Breeding", "BreedingMinutes", 20f,
                "How long two creatures take in a Breeding Den to make an egg, in game time (in minutes).",
                new AcceptableValueRange<float>(0.5f, 600f));
            // Default 8. The floor of 1 means a shiny parent never lowers the odds of a shiny
            // young.
            BreedShinyMultiplier = Admin(cfg, "Breeding", "BreedShinyMultiplier", 8f,
                "Each shiny parent makes a shiny young this many times likelier than in the wild.",
                new AcceptableValueRange<float>(1f, 100f));
            // Rolled once per parent at the default 0.5. The young takes the higher star count
            // from the parents that pass theirs on.
            BreedStarInheritChance = Admin(cfg, "Breeding", "BreedStarInheritChance", 0.5f,
                "The chance each parent passes on its stars (the young gets the most it's given).",
                new AcceptableValueRange<float>(0f, 1f));
            // Off by default, unlike AllowBossCatch and AllowBossCompanions, which default to
            // true.
            AllowBossBreeding = Admin(cfg, "Breeding", "AllowBossBreeding", false,
                "Caught bosses can breed (two of the same boss).");
            HatchYoung = Admin(cfg, "Breeding", "HatchYoung", true,
                "A pair whose kind has a young (boars, wolves, lox, hens...) hatches the young, which grows up with levels. Off: the young hatches as its parents' kind.");

            AllowTrading = Admin(cfg, "Trading", "AllowTrading", true,
                "Players can trade caught creatures with each other (from the Party tab).");
            // The distance between players allowed for a trade, bounded from 3 to 50 metres.
            TradeRange = Admin(cfg, "Trading", "TradeRange", 10f,
                "How near another player must be to trade with them (in metres).",
                new AcceptableValueRange<float>(3f, 50f));

            ChampionsOn = Admin(cfg, "Champions", "ChampionsOn", true,
                "A champion for each biome stands in the world: talk to them for a battle against their team, and earn their biome's Rune.");
            // The enum default puts the champions beside the boss altars. The other option gathers
            // them by the starting stones.
            ChampionPlacement = Admin(cfg, "Champions", "ChampionPlacement", ChampionPlace.BossAltars,
                "Where the champions stand: beside each biome's boss altar, or all together by the starting stones.");
            // Defaults to true, which ties boss catching to first beating that biome's champion.
            BossCatchNeedsRune = Admin(cfg, "Champions", "BossCatchNeedsRune", true,
                "A biome's boss can only be caught by a player who has that biome's Rune (beat its champion first).");
            ChampionRematches = Admin(cfg, "Champions", "ChampionRematches", true,
                "A champion you've beaten can be battled again (their team a little stronger each time) for spirit essence.");
            // The range runs from 0, meaning a rematch at once, up to 1440 minutes, a full day.
            ChampionRematchMinutes = Admin(cfg, "Champions", "ChampionRematchMinutes", 60f,
                "How long a champion waits before a rematch (in minutes).",
                new AcceptableValueRange<float>(0f, 1440f));
            // A signed integer from -20 to 20 added to every champion creature's level. The
            // default of 0 leaves their levels as they are.
            ChampionLevelOffset = Admin(cfg, "Champions", "ChampionLevelOffset", 0,
                "Levels added to (or taken from) every champion's team.",
                new AcceptableValueRange<int>(-20, 20));
            // Default 1.5: a champion's creature gives one and a half times the XP of a wild one.
            ChampionXp = Admin(cfg, "Champions", "ChampionXp", 1.5f,
                "XP for beating a champion's creature, compared with beating a wild one (1.5 = half as much again).",
                new AcceptableValueRange<float>(0f, 10f));
            ChampionPriceMultiplier = Admin(cfg, "Champions", "ChampionPriceMultiplier", 1f,
                "Multiplies the spirit essence the champions ask for their wares.",
                new AcceptableValueRange<float>(0.1f, 10f));

            AllowBattles = Admin(cfg, "Battles", "AllowBattles", true,
                "Turn-based battles can be started (with the battle key, or Auto battles).");
            BossBattles = Admin(cfg, "Battles", "BossBattles", false,
                "Bosses can be battled turn by turn (their summons and area attacks don't fit turns well).");
            AutoBattleRaids = Admin(cfg, "Battles", "AutoBattleRaids", false,
                "With Auto battles on, raid creatures start battles too (off: raids are fought in real time, so your base is defended).");
            BattleDamageScale = Admin(cfg, "Battles", "BattleDamageScale", 1f, "How hard battle hits land: higher means shorter battles.",
                new AcceptableValueRange<float>(0.1f, 5f));
            // BattleMinHit and BattleMaxHit are both shares of the target's health. At the
            // defaults, a damaging hit takes between 6% and 40% before resistances.
            BattleMinHit = Admin(cfg, "Battles", "BattleMinHit", 0.06f,
                "The least a damaging battle hit takes, as a share of the target's health (before its resistances).",
                new AcceptableValueRange<float>(0f, 0.5f));
            // The floor of 0.05 keeps some damage possible for every hit.
            BattleMaxHit = Admin(cfg, "Battles", "BattleMaxHit", 0.4f,
                "The most one battle hit can take, as a share of the target's health (before its resistances): no one-shots.",
                new AcceptableValueRange<float>(0.05f, 1f));
            // At 2 seconds per turn, ten turns apply twenty seconds' worth of burning or poison. 0
            // makes lingering effects do nothing between turns.
            BattleTurnSeconds = Admin(cfg, "Battles", "BattleTurnSeconds", 2f,
                "How many seconds of burning, poison and other lingering effects pass each turn.",
                new AcceptableValueRange<float>(0f, 10f));
            // Stored as "TurnLimit". The default of 0 means no limit, and the maximum is 500
            // turns.
            BattleMaxTurns = Admin(cfg, "Battles", "TurnLimit", 0,
                "A battle still going after this many turns ends in a draw. 0 = no limit (it goes on until someone wins, is caught or gets away).",
                new AcceptableValueRange<int>(0, 500));
            // Measured in real minutes, up to 60. The default of 0 waits for the player
            // indefinitely.
            BattleIdleMinutes = Admin(cfg, "Battles", "IdleMinutes", 0f,
                "A battle where you don't choose anything for this many minutes ends in a draw. 0 = never (it waits for you).",
                new AcceptableValueRange<float>(0f, 60f));
            // The base chance to flee an opponent of equal speed, kept between 0 and 1. The
            // description says speed and repeated tries raise it.
            BattleRunChance = Admin(cfg, "Battles", "BattleRunChance", 0.5f,
                "The chance to get away from an opponent as fast as yours (being faster helps, and each try adds 15%).",
                new AcceptableValueRange<float>(0f, 1f));
            // Default 0.5: each other team member that fought and didn't faint gets half of the
            // win's XP.
            BattleTeamXpShare = Admin(cfg, "Battles", "BattleTeamXpShare", 0.5f,
                "The share of a win's XP that each other team member who fought (and didn't faint) gets.",
                new AcceptableValueRange<float>(0f, 1f));
            // Default 4 levels between moves, with a range from 0 to 30.
            BattleMoveEvery = Admin(cfg, "Battles", "BattleMoveEvery", 4, "Levels between the moves a creature learns (it starts with two).",
                new AcceptableValueRange<int>(0, 30));

            // Every "Visuals" entry is bound directly, with no admin tag, so each player sets
            // these for themselves.
            ShowAllHuds = cfg.Bind("Visuals", "ShowAllHuds", true,
                "Show the name, level and health bar of every creature near you, not only the ones you've looked at.");
            // Uses the ConfigDescription constructor because the string-description overload of
            // Bind takes no range. The default of 20 metres is double the vanilla 10.
            HudRange = cfg.Bind("Visuals", "HudRange", 20f, new ConfigDescription(
                "How near a creature must be for its name and level to show, with Show every nearby creature on (in metres; vanilla shows 10).",
                new AcceptableValueRange<float>(5f, 60f)));
            ShowCatchChance = cfg.Bind("Visuals", "ShowCatchChance", true,
                "While you hold a capture orb, show each creature's catch chance next to its name.");
            ShowCaughtIcon = cfg.Bind("Visuals", "ShowCaughtIcon", true,
                "When you point at a creature, an orb icon by its name: lit with how many of its kind you've caught, or dark if you've never caught one.");
            ShinyAlert = cfg.Bind("Visuals", "ShinyAlert", true, "A message and a sound when a shiny comes near.");
            ShinyPins = cfg.Bind("Visuals", "ShinyPins", true,
                "A shiny that sets off the alert is marked on your map (and the minimap) until it's caught or gone.");
            ShowCompanionHud = cfg.Bind("Visuals", "ShowCompanionHud", true,
                "Show your companion's health, level and XP on screen while it is out.");
            KeyHints = cfg.Bind("Visuals", "KeyHints", true,
                "Under the companion panel, the keys (or controller buttons) for what you can do right now.");
            HuginTips = cfg.Bind("Visuals", "HuginTips", true,
                "Hugin, the raven, gives a short tip the first time you meet each part of the mod (the game's own Tutorials setting turns them off too).");
            // Kept from 0.75 to 2 times the normal size. The description says the mod's windows
            // still never grow past what fits the screen.
            UiScale = cfg.Bind("Visuals", "UiScale", 1f, new ConfigDescription(
                "How big the mod's windows and panels are (never bigger than fits your screen).",
                new AcceptableValueRange<float>(0.75f, 2f)));
            ShowAdvancedOptions = cfg.Bind("Visuals", "ShowAdvancedOptions", false,
                "The Options tab shows every setting, the fine-tuning ones too. A search always looks through them all.");

            // Unlike the other "Battles" entries, this one and the four below it are bound
            // directly, not through Admin. They are per-player and carry no " (Server-synced.)"
            // note.
            AutoBattles = cfg.Bind("Battles", "AutoBattles", false,
                "Every fight your companion would get into (something coming at you or it, or it going for something) becomes a turn-based battle.");
            FullBattleScreen = cfg.Bind("Battles", "FullBattleScreen", false,
                "Battles fill the screen: the battle camera on the fight, framed top and bottom, with the game's HUD out of the way until it's over.");
            BattleCamera = cfg.Bind("Battles", "BattleCamera", true,
                "In the world, the camera frames the two fighters during a battle.");
            BattleHints = cfg.Bind("Battles", "BattleHints", true,
                "Show how well each move would work on the opponent (super effective, resisted...).");
            // A playback speed from 0.5 to 3. At 2, battles play twice as fast.
            BattleSpeed = cfg.Bind("Battles", "BattleSpeed", 1f, new ConfigDescription(
                "How fast battles play (2 = twice as fast).",
                new AcceptableValueRange<float>(0.5f, 3f)));

            // Off by default. When on, it polls commands.txt in the mod's BepInEx config folder
            // and runs each line as a console command.
            EnableBridge = cfg.Bind("Dev", "EnableBridge", false,
                "Poll BepInEx/config/ValheimCreatureCollector/commands.txt and run each line as a console command. For development.");
            // Off by default. When on, extra diagnostics go to the BepInEx log.
            DebugLogging = cfg.Bind("Dev", "DebugLogging", false,
                "Write extra diagnostics (catch rolls, levels, companions) to the BepInEx log.");
        }
    }
}
