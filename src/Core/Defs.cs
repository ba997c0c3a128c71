/*
 * Plain data holders for the mod's settings: each class is a set of public fields with defaults.
 * The classes named *File are roots that gather the definitions beneath them; ItemsFile, for
 * instance, holds the orbs, care items, charms, breeding and effects. A field left unassigned
 * keeps its initializer. Lists and dictionaries start empty rather than null, and the nullable
 * fields stay null to mean "not given". The only logic is CareDef.IsRevive, which reads kind, and
 * BreedingDef.FoodFor, which picks a food by tier.
 */
using System.Collections.Generic;

namespace VCC.Core
{
    /// <summary>
    /// One entry per biome. Any field not assigned keeps these defaults: min 1, max 5, tier 1,
    /// catch rate 0.5 and boss level 10.
    /// </summary>
    public class BandDef
    {
        public string biome;
        public string name;
        public int min = 1;
        public int max = 5;
        public int tier = 1;
        public float catchRate = 0.5f;
        public int bossLevel = 10;
    }

    public class BandsFile
    {
        /// <summary>
        /// One value for the whole file, separate from the per-biome catchRate each BandDef
        /// carries.
        /// </summary>
        public float bossCatchRate = 0.04f;
        public List<BandDef> biomes = new List<BandDef>();
    }

    public class CreatureDef
    {
        public string prefab;
        public string biome;
        /// <summary>
        /// Nullable, so null means this entry gives no value, which is distinct from an explicit 0.
        /// </summary>
        public float? catchRate;
        public bool boss;
        /// <summary>
        /// Nullable like catchRate: null is "not given", which differs from false.
        /// </summary>
        public bool? summonable;
        public float? shinyHue;
        public string species;
        public string refusal;
        public string grows;
        public string name;
        /// <summary>
        /// An entry that omits these fields has an xp of 1 and is catchable.
        /// </summary>
        public float xp = 1f;
        public bool catchable = true;
    }

    public class CreaturesFile
    {
        /// <summary>
        /// Plain strings, kept apart from the full CreatureDef entries below.
        /// </summary>
        public List<string> exclude = new List<string>();
        public List<CreatureDef> creatures = new List<CreatureDef>();
    }

    public class RequirementDef
    {
        public string item;
        public int amount = 1;
    }

    public class OrbDef
    {
        public string id;
        public string name;
        public string description;
        public int tier = 1;
        /// <summary>
        /// The default of 1 leaves whatever it multiplies unchanged.
        /// </summary>
        public float catchMul = 1f;
        public string station = "piece_workbench";
        public int stationLevel = 1;
        public int amount = 5;
        /// <summary>
        /// Colours are hex strings in "#rrggbb" form; the default is white.
        /// </summary>
        public string color = "#ffffff";
        public List<RequirementDef> requirements = new List<RequirementDef>();
    }

    public class CareDef
    {
        public string id;
        public string name;
        public string description;
        public bool cleanse;
        /// <summary>
        /// An exact, case-sensitive match on kind. The default "salve" gives false, and "Revive"
        /// with a capital also gives false.
        /// </summary>
        public bool IsRevive => kind == "revive";
        public string kind = "salve";
        /// <summary>
        /// A string here, unlike OrbDef's integer tier.
        /// </summary>
        public string tier = "Basic";
        public float power = 0.25f;
        public string station = "piece_workbench";
        public int stationLevel = 1;
        public int amount = 1;
        public string color = "#ffffff";
        public List<RequirementDef> requirements = new List<RequirementDef>();
    }

    public class FxDef
    {
        /// <summary>
        /// Each field names a prefab per event, and some events share one: catchFail and faint are
        /// the same, as are catchSuccess and levelUp.
        /// </summary>
        public string throwHit = "vfx_lootspawn";
        public string catchStart = "fx_StaffShield_Hit";
        public string catchSuccess = "fx_creature_tamed";
        public string catchFail = "fx_guardstone_permitted_removed";
        public string summon = "fx_guardstone_activate";
        public string recall = "fx_guardstone_permitted_add";
        public string faint = "fx_guardstone_permitted_removed";
        public string levelUp = "fx_creature_tamed";
        public string heal = "vfx_Potion_health_medium";
        public string shinySparkle = "vfx_lootspawn";
        public string orbLand = "sfx_bombdynamite_drop";
        public string orbShake = "sfx_build_hammer_crystal";
        public string orbClick = "sfx_chest_close";
        public string orbBurst = "sfx_staff_elder_burst";
        public string shinySummon = "sfx_WishbonePing_closer";
    }

    public class DenDef
    {
        public string id = "VCC_BreedingDen";
        public string name = "Breeding Den";
        public string description = "";
        public string basePiece = "rug_straw";
        public string station = "piece_workbench";
        public List<RequirementDef> requirements = new List<RequirementDef>();
    }

    public class FoodDef
    {
        public string item;
        public int tier = 1;
        public int amount = 5;
    }

    public class BreedingDef
    {
        // The highest food tier the creature's tier reaches, else the first food listed.
        public FoodDef FoodFor(int tier)
        {
            FoodDef best = null;
            // The highest tier not above the given tier wins, and on a tie the one listed first
            // stays, because the test is strictly greater. With foods [tier 1 A, tier 3 B]: tier 2
            // gives A, tier 5 gives B, and tier 0 matches neither so falls back to food[0], A.
            foreach (var f in food)
                if (f.tier <= tier && (best == null || f.tier > best.tier))
                    best = f;
            // With no food listed at all, the result is null.
            return best ?? (food.Count > 0 ? food[0] : null);
        }

        public DenDef den = new DenDef();
        public List<FoodDef> food = new List<FoodDef>();
        /// <summary>
        /// A single integer for all bosses, held beside the food list.
        /// </summary>
        public int bossFoodMultiplier = 5;
    }

    public class CharmDef
    {
        /// <summary>
        /// These defaults describe the Mercy Charm. ItemsFile reuses this class for the Shiny Charm
        /// by overriding fields.
        /// </summary>
        public string id = "VCC_MercyCharm";
        public string name = "Mercy Charm";
        public string description = "A charm of woven dandelions. Blows struck by its wearer stop short of the kill.";
        public string basePrefab = "TrinketBronzeHealth";
        public string station = "piece_workbench";
        public int stationLevel = 1;
        public string color = "#a8f0d0";
        public List<RequirementDef> requirements = new List<RequirementDef>();
    }

    public class StunArrowDef
    {
        public string id = "VCC_ArrowStun";
        public string name = "Stun Arrow";
        public string description = "A blunted arrow wrapped in sap-soaked leather. It drops a creature in its tracks for a moment and leaves it sluggish.";
        public string basePrefab = "ArrowWood";
        public string station = "piece_workbench";
        public int stationLevel = 1;
        public int amount = 20;
        public string color = "#9fd4ff";
        public float damage = 2f;
        public float stunSeconds = 1.5f;
        public float duration = 6f;
        public float slow = 0.5f;
        /// <summary>
        /// A three-item default recipe is built in, unlike the empty lists on OrbDef and CareDef.
        /// </summary>
        public List<RequirementDef> requirements = new List<RequirementDef>
        {
            new RequirementDef { item = "Wood", amount = 8 },
            new RequirementDef { item = "Resin", amount = 2 },
            new RequirementDef { item = "LeatherScraps", amount = 2 },
        };
    }

    public class LensDef
    {
        public string id = "VCC_SeersLens";
        public string name = "Seer's Lens";
        public string description = "A disc of polished amber on a leather cord. Through it, a creature's blood shows in its colours.";
        public string basePrefab = "Wishbone";
        public string station = "piece_workbench";
        /// <summary>
        /// Defaults to station level 2, where the other craftables here default to 1.
        /// </summary>
        public int stationLevel = 2;
        public string color = "#ffcf7a";
        public List<RequirementDef> requirements = new List<RequirementDef>
        {
            new RequirementDef { item = "Amber", amount = 1 },
            new RequirementDef { item = "Resin", amount = 4 },
            new RequirementDef { item = "LeatherScraps", amount = 4 },
        };
    }

    public class EssenceTierDef
    {
        public string id;
        public string name;
        public int tier = 1;
        public string color = "#ffffff";
    }

    public class EssenceDef
    {
        public string basePrefab = "Wisp";
        public float xpPerTierLevel = 12f;
        public int releaseBase = 1;
        public int perStar = 1;
        public int perLevels = 10;
        public int shinyMultiplier = 3;
        public int boss = 10;
        public int orbEssence = 3;
        public List<RequirementDef> orbExtra = new List<RequirementDef>();
        public int salveEssence = 2;
        public Dictionary<string, int> salveTiers = new Dictionary<string, int>();
        public List<EssenceTierDef> tiers = new List<EssenceTierDef>();
    }

    public class ItemsFile
    {
        public EssenceDef essence = new EssenceDef();
        public string orbBase = "BombOoze";
        public string careBase = "MeadHealthMinor";
        public List<OrbDef> orbs = new List<OrbDef>();
        public List<CareDef> care = new List<CareDef>();
        public CharmDef mercyCharm = new CharmDef();
        /// <summary>
        /// Only id, name, colour and description differ from the CharmDef defaults. basePrefab is
        /// set to the value CharmDef already has, and station, stationLevel and requirements are
        /// inherited unchanged.
        /// </summary>
        public CharmDef shinyCharm = new CharmDef
        {
            id = "VCC_ShinyCharm",
            name = "Shiny Charm",
            basePrefab = "TrinketBronzeHealth",
            color = "#ff9ef5",
            description = "A charm that glitters with every colour. Rare things find their way to whoever carries it.",
        };
        public StunArrowDef stunArrow = new StunArrowDef();
        public LensDef seersLens = new LensDef();
        public BreedingDef breeding = new BreedingDef();
        public FxDef fx = new FxDef();
    }

    public class BloodlineDef
    {
        public string id;
        public string name;
        public string up;
        public string down;
        /// <summary>
        /// Defaults to 1 when an entry gives no weight.
        /// </summary>
        public float weight = 1f;
    }

    public class SpeciesStatDef
    {
        public float hit;
        public float armorMul = 1f;
    }

    public class StatsFile
    {
        /// <summary>
        /// A single file-wide value, while per-species rows sit in the species dictionary.
        /// </summary>
        public float armorPerTier = 1.5f;
        public List<BloodlineDef> bloodlines = new List<BloodlineDef>();
        public Dictionary<string, SpeciesStatDef> species = new Dictionary<string, SpeciesStatDef>();
    }

    public class PassiveDef
    {
        public string name;
        public float carry;
        public float speed;
        public float swimSpeed;
        public float swimStamina;
        public float runStamina;
        public float jumpStamina;
        public float dodgeStamina;
        public float attackStamina;
        public float staminaRegen;
        public float healthRegen;
        public float eitrRegen;
        public float armor;
        public float fallDamage;
        public float noise;
        public float stealth;
        public float damage;
        /// <summary>
        /// Maps a string key to a string value, unlike skills, which maps to floats.
        /// </summary>
        public Dictionary<string, string> resist = new Dictionary<string, string>();
        public Dictionary<string, float> skills = new Dictionary<string, float>();
    }

    public class ActiveDef
    {
        public string name;
        public string kind;
        /// <summary>
        /// Any field an entry leaves out keeps these defaults: a 30 cooldown, power 1, radius 8,
        /// duration 8 and count 3.
        /// </summary>
        public float cooldown = 30f;
        public float power = 1f;
        public float radius = 8f;
        public float duration = 8f;
        public int count = 3;
    }

    public class SpeciesAbilityDef
    {
        public PassiveDef passive;
        public ActiveDef active;
    }

    public class AbilitiesFile
    {
        public Dictionary<string, SpeciesAbilityDef> species = new Dictionary<string, SpeciesAbilityDef>();
    }

    public class SaddleDef
    {
        public string id;
        public string name;
        public string description;
        public int tier = 1;
        public string station = "piece_workbench";
        public int stationLevel = 1;
        public string color = "#c9a46a";
        public List<RequirementDef> requirements = new List<RequirementDef>();
    }

    public class MountDef
    {
        public int tier;
        /// <summary>
        /// Has no initializer, so it stays null until assigned; bone does likewise.
        /// </summary>
        public float[] seat;
        public string bone;
        public float saddleScale;
        public float speed = 1f;
        public float stamina = 100f;
    }
}
