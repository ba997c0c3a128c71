using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using VCC.Battle;
using VCC.Core;

namespace VCC.Catching
{
    /// <summary>The Mercy Charm trinket: while worn, hits leave catchable creatures at 1 health.</summary>
    public static class MercyCharm
    {
        /// <summary>The table's charm entry, or a default one.</summary>
        public static CharmDef Def => Tables.Items.mercyCharm ?? new CharmDef();

        /// <summary>
        /// Used when the table's charm has no requirements or an empty list.
        /// </summary>
        private static readonly RequirementDef[] DefaultRecipe =
        {
            new RequirementDef { item = "Dandelion", amount = 6 },
            new RequirementDef { item = "LeatherScraps", amount = 4 },
            new RequirementDef { item = "Resin", amount = 3 },
            new RequirementDef { item = "Feathers", amount = 2 }
        };

        /// <summary>The table's recipe when there is one, the starter recipe otherwise.</summary>
        public static System.Collections.Generic.IEnumerable<RequirementDef> Recipe
            => Def.requirements is { Count: > 0 } r ? r : DefaultRecipe;

        private static bool _registered;

        /// <summary>
        /// Registers the charm: a custom item cloned from the trinket base, wearing an on-equip
        /// status.
        /// </summary>
        public static void Register()
        {
            // Set before the base lookup, so a missing base is logged once and never retried. A
            // second call cannot add the status or item twice.
            if (_registered) { return; }
            _registered = true;

            var def = Def;
            var basePrefab = PrefabManager.Instance.GetPrefab(def.basePrefab);
            if (basePrefab == null)
            {
                VccLog.Error($"Mercy Charm: base trinket '{def.basePrefab}' not found; no charm this session " +
                             "(the Options cheat still works).");
                return;
            }

            try
            {
                // The status is registered before the item so the equip effect points at a known
                // status.
                var se = ScriptableObject.CreateInstance<SE_Mercy>();
                se.name = "SE_VCC_Mercy";
                se.m_name = def.name;
                se.m_tooltip = "Your blows leave a creature that could be caught at 1 health instead of " +
                               "killing it. Take the charm off to finish one.";
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));

                var config = new ItemConfig
                {
                    Name = def.name,
                    Description = def.description + "\n\n<color=orange>Trinket.</color> While you wear it, your " +
                                  "hits leave any creature an orb could catch at 1 health instead of killing " +
                                  "it. Take it off to finish one.",
                    CraftingStation = def.station,
                    MinStationLevel = Mathf.Max(1, def.stationLevel),
                    Amount = 1,
                    Requirements = Recipe.Select(r => new RequirementConfig(r.item, r.amount)).ToArray()
                };

                var custom = new CustomItem(def.id, def.basePrefab, config);
                var sh = custom.ItemDrop.m_itemData.m_shared;
                sh.m_equipStatusEffect = se;
                // The trinket base carries an adrenaline effect, a set bonus and durability; strip them so the
                // item is only what it says it is.
                sh.m_fullAdrenalineSE = null;
                // Zero together with the cleared adrenaline effect, so wearing it builds nothing.
                sh.m_maxAdrenaline = 0;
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

                VccLog.Info($"Mercy Charm registered ({def.id}, from {def.basePrefab})");
            }
            catch (Exception e) { VccLog.Error($"Mercy Charm: couldn't add it: {e}"); }
        }

        /// <summary>
        /// Keeps the local player's ZDO flag in step with the worn charm. Twice a second is plenty.
        /// </summary>
        public static void Tick()
        {
            // _nextCheck starts at 0, so the first call checks at once. After that it checks at
            // most every 0.5s.
            if (Time.time < _nextCheck) { return; }
            _nextCheck = Time.time + 0.5f;

            var p = Player.m_localPlayer;
            var zdo = p != null && p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;
            if (zdo == null) { return; }

            var trinket = p.m_trinketItem;
            // Matched by drop prefab name against Def.id. Any other trinket, or none, counts as
            // not worn.
            bool worn = trinket?.m_dropPrefab != null && trinket.m_dropPrefab.name == Def.id;
            // Written only on change, so an unchanged flag doesn't touch the ZDO every half
            // second.
            if (zdo.GetBool(ZdoKeys.Mercy, false) != worn) { zdo.Set(ZdoKeys.Mercy, worn); }
        }

        private static float _nextCheck;

        /// <summary>
        /// Whether a hit leaves this target's life at the 1-health floor instead of finishing it:
        /// the attacker's charm flag or the Options toggle, and the creature must be one an orb
        /// could catch.
        /// </summary>
        public static bool Spares(Character target, HitData hit)
        {
            // Players are never spared.
            if (target == null || hit == null || target.IsPlayer()) { return false; }

            // A stun arrow spares regardless of the charm or the Options toggle.
            if (hit.m_statusEffectHash == StunArrow.SeHash)     // a stun arrow spares whatever could be caught
            {
                return CatchResolver.Refusal(target) == null;
            }

            // A battle hit on the wild creature: ask the battle's player whether they wear the charm.
            var session = BattleManager.Current;
            // In battle the attacker may be the player's creature, so the battle player's flag
            // decides instead of the attacker's.
            if (BattleHit.Applying && session != null && target == session.Wild.C)
            {
                var playerZdo = session.Player.m_nview != null && session.Player.m_nview.IsValid() ? session.Player.m_nview.GetZDO() : null;
                return (VccConfig.MercyHits.Value || (playerZdo != null && playerZdo.GetBool(ZdoKeys.Mercy, false)))
                       && CatchResolver.Refusal(target) == null;
            }

            // Outside battle, hits from non-players never spare.
            if (hit.GetAttacker() is not Player attacker) { return false; }
            // With the Options toggle on, every player's hits spare, charm or not.
            if (!VccConfig.MercyHits.Value)
            {
                var zdo = attacker.m_nview != null && attacker.m_nview.IsValid() ? attacker.m_nview.GetZDO() : null;
                if (zdo == null || !zdo.GetBool(ZdoKeys.Mercy, false)) { return false; }
            }
            // A null refusal means an orb could catch this creature.
            return CatchResolver.Refusal(target) == null;
        }
    }

    /// <summary>
    /// The buff readout that rides a worn Mercy Charm; the mercy itself follows the ZDO flag set in Tick.
    /// </summary>
    public class SE_Mercy : StatusEffect { }
}
