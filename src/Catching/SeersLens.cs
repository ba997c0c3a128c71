using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using VCC.Core;

namespace VCC.Catching
{
    /// <summary>
    /// The Seer's Lens wearable: a belt item with its own status effect. While it is equipped, wild
    /// creatures show their bloodline beside their name.
    /// </summary>
    public static class SeersLens
    {
        /// <summary>The table's lens entry, or a default one.</summary>
        public static LensDef Def => Tables.Items.seersLens ?? new LensDef();

        /// <summary>Worn in a belt slot, UtilityItem.</summary>
        public static bool Worn(Player p)
        {
            // A null player, or an empty utility slot, is never wearing it.
            var item = p != null ? p.m_utilityItem : null;
            // Matched by drop prefab name against Def.id, like the charm.
            return item?.m_dropPrefab != null && item.m_dropPrefab.name == Def.id;
        }

        private static bool _registered;

        /// <summary>
        /// Registers the lens: a custom item cloned from the utility base, wearing an on-equip status.
        /// </summary>
        public static void Register()
        {
            // Set before the base lookup, so a failed registration is never retried and nothing is
            // added twice.
            if (_registered) { return; }
            _registered = true;

            var def = Def;
            var basePrefab = PrefabManager.Instance.GetPrefab(def.basePrefab);
            if (basePrefab == null)
            {
                VccLog.Error($"Seer's Lens: base item '{def.basePrefab}' not found; no lens this session.");
                return;
            }

            try
            {
                // The status is registered before the item so the equip effect points at a known
                // status.
                var se = ScriptableObject.CreateInstance<SE_VccLens>();
                se.name = "SE_VCC_Lens";
                se.m_name = def.name;
                se.m_tooltip = "Wild creatures' bloodlines show on their name line.";
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));

                var config = new ItemConfig
                {
                    Name = def.name,
                    Description = def.description + "\n\n<color=orange>Belt slot.</color> While you wear it, a wild " +
                                  "creature's bloodline shows beside its name: which stat it grows faster, and " +
                                  "which slower.",
                    CraftingStation = def.station,
                    MinStationLevel = Mathf.Max(1, def.stationLevel),
                    Amount = 1,
                    Requirements = def.requirements.Select(r => new RequirementConfig(r.item, r.amount)).ToArray()
                };

                var custom = new CustomItem(def.id, def.basePrefab, config);
                var sh = custom.ItemDrop.m_itemData.m_shared;
                sh.m_equipStatusEffect = se;
                // Set bonus and durability are stripped; the adrenaline fields are left as the
                // base has them.
                sh.m_setName = "";
                sh.m_setStatusEffect = null;
                sh.m_useDurability = false;

                // Tinted before AddItem so the registered prefab carries the color.
                Colors.Tint(custom.ItemPrefab, Colors.Parse(def.color, Color.white));
                ItemManager.Instance.AddItem(custom);

                // Rendered after AddItem. If rendering fails, the base item's icons stay.
                var icon = Colors.RenderIcon(custom.ItemPrefab);
                if (icon != null) { sh.m_icons = new[] { icon }; }
                // The buff shows the item's first icon, or none when the item has no icons.
                se.m_icon = sh.m_icons is { Length: > 0 } icons ? icons[0] : null;

                VccLog.Info($"Seer's Lens registered ({def.id}, from {def.basePrefab})");
            }
            catch (Exception e) { VccLog.Error($"Seer's Lens: couldn't add it: {e}"); }
        }
    }

    /// <summary>The buff that rides a worn Seer's Lens; harmless on its own, and gives it its readout.</summary>
    public class SE_VccLens : StatusEffect { }
}
