using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using VCC.Core;

namespace VCC.Care
{
    /// <summary>The healing items: Mending Salves heal a nearby companion (or
    /// a resting one's roster health, from the Collector), Revival Draughts
    /// bring a fainted one to its feet. Each is cloned from one base item and
    /// usable from the hotbar.</summary>
    public static class CareItems
    {
        /// <summary>
        /// Keyed by item id, which is the clone's prefab name. Add fills it only after AddItem has
        /// succeeded.
        /// </summary>
        private static readonly Dictionary<string, CareDef> _byItem = new Dictionary<string, CareDef>();

        /// <summary>The care definition of an item, or null.</summary>
        public static CareDef For(ItemDrop.ItemData item)
        {
            // A null item, or one with no drop prefab, gives null.
            string prefab = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            return prefab != null && _byItem.TryGetValue(prefab, out var def) ? def : null;
        }

        /// <summary>Mending Salves, cheapest tier first.</summary>
        public static IEnumerable<CareDef> Salves =>
            Ordered(Tables.Items.care.Where(c => !c.IsRevive));

        /// <summary>Revival Draughts, cheapest tier first.</summary>
        public static IEnumerable<CareDef> Revives =>
            Ordered(Tables.Items.care.Where(c => c.IsRevive));

        /// <summary>Tier names the collector and the recipes use.</summary>
        public static readonly string[] TierOrder =
            { "Basic", "Great", "Super", "Hyper", "Legendary" };

        /// <summary>
        /// Unknown tiers get 99 and sort after every known tier. OrderBy is stable, so defs of the
        /// same tier keep their table order.
        /// </summary>
        private static IEnumerable<CareDef> Ordered(IEnumerable<CareDef> defs) =>
            defs.OrderBy(d => { int i = System.Array.IndexOf(TierOrder, d.tier); return i < 0 ? 99 : i; });

        private static bool _registered;

        /// <summary>Register the salves and draughts while the world loads.</summary>
        public static void Register()
        {
            if (_registered) return;
            // Set before the base check, so a missing base item is not retried.
            _registered = true;
            var items = Tables.Items;
            if (PrefabManager.Instance.GetPrefab(items.careBase) == null)
            {
                VccLog.Error($"Care items: base item '{items.careBase}' not found; no salves or draughts this session.");
                return;
            }
            foreach (var def in items.care)
            {
                // Each def is added on its own, so one bad definition doesn't stop the rest. A def
                // that fails is never put in _byItem.
                try { Add(def, items.careBase); }
                catch (Exception ex) { VccLog.Error($"Care items: couldn't add {def.id}: {ex}"); }
            }
            VccLog.Info($"Care items: {_byItem.Count} registered");
        }

        private static void Add(CareDef def, string basePrefab)
        {
            // Power is a fraction of max health: 0.35 shows as "35%".
            string effect = def.IsRevive
                ? $"Revives a fainted companion with {def.power:0%} of its health."
                : $"Heals your companion for {def.power:0%} of its health" +
                  (def.cleanse ? " and clears burning, poison and frost" : "") + ".";
            var cfg = new ItemConfig
            {
                Name = def.name,
                Description = $"{def.description}\n\n<color=orange>{def.tier}</color> " +
                              $"{(def.IsRevive ? "Revival Draught" : "Mending Salve")}. " +
                              effect + " Use it from your hotbar or from the Collector.",
                CraftingStation = def.station,
                MinStationLevel = Mathf.Max(1, def.stationLevel),
                Amount = Mathf.Max(1, def.amount),
                Requirements = def.requirements.Select(r => new RequirementConfig(r.item, r.amount)).ToArray()
            };
            var custom = new CustomItem(def.id, basePrefab, cfg);
            var shared = custom.ItemDrop.m_itemData.m_shared;
            // The clone's own food values and status effect are cleared; using
            // it is handled by the care code.
            shared.m_consumeStatusEffect = null;
            // The cloned food values are zeroed, so using it gives no food.
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            shared.m_foodRegen = 0f;
            shared.m_foodBurnTime = 0f;
            Colors.Tint(custom.ItemPrefab, Colors.Parse(def.color, Color.white));
            ItemManager.Instance.AddItem(custom);
            // Recorded only after AddItem, so if anything threw earlier, For returns null for this
            // item.
            _byItem[def.id] = def;
            var icon = Colors.RenderIcon(custom.ItemPrefab);
            if (icon != null) shared.m_icons = new Sprite[] { icon };
        }

        /// <summary>How many of this item the player has, stacks summed.</summary>
        public static int Count(Player p, CareDef def)
        {
            if (p == null || def == null) return 0;
            int n = 0;
            // Adds up every matching stack, so 3 + 5 counts as 8.
            foreach (var item in p.GetInventory().GetAllItems())
                if (item.m_dropPrefab != null && item.m_dropPrefab.name == def.id) n += item.m_stack;
            return n;
        }

        /// <summary>True when the player carries at least one.</summary>
        public static bool CanUse(Player p, CareDef def) => Count(p, def) > 0;

        /// <summary>Spends one (unless the config is infinite).</summary>
        public static bool TakeOne(Player p, CareDef def)
        {
            var inv = p?.GetInventory();
            // Takes from the first matching stack found.
            var item = inv?.GetAllItems().FirstOrDefault(
                i => i.m_dropPrefab != null && i.m_dropPrefab.name == def.id);
            if (item == null) return false;
            // With infinite care items on, nothing is removed but the use still reports success.
            if (!VccConfig.InfiniteCareItems.Value) inv.RemoveOneItem(item);
            return true;
        }
    }
}
