// Stand-in for the Jotunn library's item, piece, recipe, requirement and skill configs, written from this project's callers.
namespace Jotunn.Configs
{
    /// <summary>One ingredient: an item prefab name and how many.</summary>
    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig()
        {
        }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    /// <summary>What a custom item changes on its clone, and its recipe (made when it has requirements).</summary>
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>The crafting station's prefab name; empty crafts by hand.</summary>
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        /// <summary>How many one craft makes.</summary>
        public int Amount { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    /// <summary>A recipe for an item prefab, by names.</summary>
    public class RecipeConfig
    {
        public string Name { get; set; }
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    /// <summary>What a custom piece changes on its clone, and the piece table it goes into.</summary>
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    /// <summary>A new skill; its type comes from the identifier's stable hash.</summary>
    public class SkillConfig
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public float IncreaseStep { get; set; } = 1f;
    }

    /// <summary>The game's piece table prefab names.</summary>
    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    /// <summary>The game's build menu categories.</summary>
    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }
}
