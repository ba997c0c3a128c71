// Stand-in for the Jotunn library's custom entities (console command, item, recipe, status effect, piece), written from this project's callers.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>A console command; CommandManager hands Run the words after the command.</summary>
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;

        public abstract void Run(string[] args);

        /// <summary>The words offered after the command.</summary>
        public virtual List<string> CommandOptionList() => new List<string>();
    }

    /// <summary>An item cloned from a game item, with its config applied and its recipe.</summary>
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        /// <summary>Made from the config's requirements; null when it has none.</summary>
        public CustomRecipe Recipe { get; }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName)
                ?? throw new ArgumentException($"Base prefab '{basePrefabName}' of item '{name}' not found");
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>()
                ?? throw new ArgumentException($"Base prefab '{basePrefabName}' of item '{name}' has no ItemDrop");
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            var shared = ItemDrop.m_itemData.m_shared;
            if (itemConfig == null)
            {
                return;
            }
            // Only the name and description come from the config in this stub. Jotunn's ItemConfig
            // also writes its other settings, such as icons and weight, onto the item.
            if (!string.IsNullOrEmpty(itemConfig.Name))
            {
                shared.m_name = itemConfig.Name;
            }
            if (!string.IsNullOrEmpty(itemConfig.Description))
            {
                shared.m_description = itemConfig.Description;
            }
            if (itemConfig.Requirements != null && itemConfig.Requirements.Length > 0)
            {
                Recipe = new CustomRecipe(new RecipeConfig
                {
                    Name = "Recipe_" + name,
                    Item = name,
                    Amount = itemConfig.Amount,
                    CraftingStation = itemConfig.CraftingStation,
                    MinStationLevel = itemConfig.MinStationLevel,
                    Requirements = itemConfig.Requirements,
                });
            }
        }
    }

    /// <summary>A recipe whose item, station and ingredients are looked up by name when it is registered.</summary>
    public class CustomRecipe
    {
        public Recipe Recipe { get; }
        public RecipeConfig Config { get; }

        public CustomRecipe(RecipeConfig recipeConfig)
        {
            Config = recipeConfig ?? throw new ArgumentNullException(nameof(recipeConfig));
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = string.IsNullOrEmpty(Config.Name) ? "Recipe_" + Config.Item : Config.Name;
            Recipe.m_amount = Math.Max(1, Config.Amount);
            Recipe.m_minStationLevel = Math.Max(1, Config.MinStationLevel);
            Recipe.m_enabled = true;
        }

        /// <summary>Fills the item, station and ingredients from the game's prefabs; false while the item is missing.</summary>
        internal bool Resolve()
        {
            // Jotunn resolves a recipe through mock prefab references that are swapped for the
            // real prefabs when the game's item database loads. This stub instead looks everything
            // up by name here and returns false until the item exists.
            var item = PrefabManager.Instance.GetPrefab(Config.Item)?.GetComponent<ItemDrop>();
            if (item == null)
            {
                return false;
            }
            Recipe.m_item = item;
            Recipe.m_craftingStation = Lookup.Station(Config.CraftingStation, Recipe.name);
            Recipe.m_resources = Lookup.Requirements(Config.Requirements, Recipe.name);
            return true;
        }
    }

    /// <summary>A status effect to make known to ObjectDB.</summary>
    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect ?? throw new ArgumentNullException(nameof(statusEffect));
            FixReference = fixReference;
        }
    }

    /// <summary>A build piece cloned from a game piece, for a piece table.</summary>
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        public string Category { get; }
        internal PieceConfig Config { get; }
        internal bool Resolved { get; set; }

        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            Config = pieceConfig ?? new PieceConfig();
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName)
                ?? throw new ArgumentException($"Base piece '{baseName}' of '{name}' not found");
            Piece = PiecePrefab.GetComponent<Piece>()
                ?? throw new ArgumentException($"Base piece '{baseName}' of '{name}' has no Piece");
            PieceTable = Config.PieceTable;
            Category = Config.Category;
            if (!string.IsNullOrEmpty(Config.Name))
            {
                Piece.m_name = Config.Name;
            }
            if (!string.IsNullOrEmpty(Config.Description))
            {
                Piece.m_description = Config.Description;
            }
        }
    }

    /// <summary>Name lookups shared by recipes and pieces.</summary>
    internal static class Lookup
    {
        internal static CraftingStation Station(string name, string owner)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            var station = PrefabManager.Instance.GetPrefab(name)?.GetComponent<CraftingStation>();
            if (station == null)
            {
                Main.Log.LogWarning($"{owner}: crafting station '{name}' not found");
            }
            return station;
        }

        internal static Piece.Requirement[] Requirements(RequirementConfig[] configs, string owner)
        {
            var list = new List<Piece.Requirement>();
            foreach (var r in configs ?? new RequirementConfig[0])
            {
                var item = r == null ? null : PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>();
                if (item == null)
                {
                    Main.Log.LogWarning($"{owner}: ingredient '{r?.Item}' not found; left out");
                    continue;
                }
                list.Add(new Piece.Requirement { m_resItem = item, m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover });
            }
            return list.ToArray();
        }
    }
}
