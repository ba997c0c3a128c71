using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using VCC.Core;
using VCC.Data;
using VCC.UI;

namespace VCC.Catching
{
    /// <summary>The Shiny Charm: an item whose recipe opens only once the
    /// compendium holds every catchable non-boss creature. While a player
    /// carries it anywhere in their inventory, shinies spawning near them are
    /// far likelier.</summary>
    public static class ShinyCharm
    {
        /// <summary>
        /// Falls back to a default definition when the tables have no charm entry, so callers never
        /// get null.
        /// </summary>
        public static CharmDef Def => Tables.Items.shinyCharm ?? new CharmDef();

        /// <summary>The charm's ingredients from the tables, or the shipped
        /// default when the tables give none.</summary>
        private static readonly RequirementDef[] DefaultRecipe =
        {
            new RequirementDef { item = "Crystal", amount = 5 },
            new RequirementDef { item = "Ruby", amount = 3 },
            new RequirementDef { item = "AmberPearl", amount = 3 },
            new RequirementDef { item = "SilverNecklace", amount = 1 }
        };

        /// <summary>
        /// A null or an empty requirement list both fall back to DefaultRecipe, so the charm always
        /// costs something.
        /// </summary>
        public static IEnumerable<RequirementDef> Recipe =>
            Def.requirements == null || Def.requirements.Count == 0 ? DefaultRecipe : Def.requirements;

        private static bool _registered;
        private static float _nextCheck;
        private static Recipe _recipe;
        private static SE_ShinyCharm _se;
        private static bool? _wasUnlocked;

        /// <summary>Register the recipe-gated item while the world loads.</summary>
        public static void Register()
        {
            if (_registered) return;
            // Set before any check, so a missing base prefab or a thrown error is not retried on a
            // later world load.
            _registered = true;
            var d = Def;
            if (PrefabManager.Instance.GetPrefab(d.basePrefab) == null)
            {
                VccLog.Error($"Shiny Charm: base item '{d.basePrefab}' not found; no charm this session.");
                return;
            }
            try
            {
                _se = ScriptableObject.CreateInstance<SE_ShinyCharm>();
                _se.name = "SE_VCC_ShinyCharm";
                _se.m_name = d.name;
                _se.m_tooltip = "Shinies spawning near you are likelier while you carry the Shiny Charm.";
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(_se, false));

                var cfg = new ItemConfig
                {
                    Name = d.name,
                    Description = d.description + "\n\n<color=orange>Carry it</color> (anywhere in your bags) and " +
                                  "shinies spawning near you are far likelier.",
                    CraftingStation = d.station,
                    MinStationLevel = Mathf.Max(1, d.stationLevel),
                    Amount = 1,
                    Requirements = Recipe.Select(r => new RequirementConfig(r.item, r.amount)).ToArray()
                };
                var custom = new CustomItem(d.id, d.basePrefab, cfg);
                var shared = custom.ItemDrop.m_itemData.m_shared;
                // Turned into a plain misc item. The base item's equip, adrenaline and set effects
                // are cleared, so the charm acts only through Carried and its own status effect.
                shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                shared.m_equipStatusEffect = null;
                shared.m_fullAdrenalineSE = null;
                shared.m_maxAdrenaline = 0f;
                shared.m_setName = "";
                shared.m_setStatusEffect = null;
                shared.m_useDurability = false;
                // One per slot and teleportable, so carrying it never blocks a portal.
                shared.m_maxStackSize = 1;
                shared.m_teleportable = true;
                Colors.Tint(custom.ItemPrefab, Colors.Parse(d.color, UnityEngine.Color.white));
                ItemManager.Instance.AddItem(custom);
                var made = Colors.RenderIcon(custom.ItemPrefab);
                if (made != null) shared.m_icons = new Sprite[] { made };

                // The status icon follows the rendered icon, or the base item's icons when
                // rendering gave none. It is null if there are neither.
                _se.m_icon = shared.m_icons is { Length: > 0 } ? shared.m_icons[0] : null;

                _recipe = custom.Recipe?.Recipe;
                if (_recipe != null) _recipe.m_enabled = false;   // enabled once the compendium is complete
                VccLog.Info($"Shiny Charm registered ({d.id}, from {d.basePrefab})");
            }
            catch (Exception ex) { VccLog.Error($"Shiny Charm: couldn't add it: {ex}"); }
        }

        /// <summary>Keys of the creatures the compendium needs for the charm:
        /// every catchable non-boss.</summary>
        public static IEnumerable<string> Needed =>
            CreatureCatalog.Listed.Where(s => !s.Boss && s.Catchable).Select(s => s.Key);

        /// <summary>Needed creatures not yet caught; 0 = charm available.</summary>
        public static int Missing()
        {
            // Only creatures caught at least once count, and only keys from Needed.
            var have = new HashSet<string>(Needed.Where(k => Compendium.Get(k)?.caught > 0));
            return ShinyMath.CharmMissing(Needed, have);
        }

        /// <summary>True once the catalog is ready and every non-boss
        /// creature has been caught at least once.</summary>
        public static bool Unlocked => CreatureCatalog.Ready && CreatureCatalog.Listed.Count > 0 && Missing() == 0;

        /// <summary>True when the given player carries the charm anywhere in
        /// their inventory (grid or hotbar: all inventory items count).</summary>
        public static bool Carried(Player p)
        {
            if (p == null) return false;
            foreach (var item in p.GetInventory().GetAllItems())
                if (item.m_dropPrefab != null && item.m_dropPrefab.name == Def.id) return true;
            return false;
        }

        /// <summary>True when any player whose ZDO says they carry the charm
        /// is within its effect range of pos.</summary>
        public static bool Near(Vector3 pos)
        {
            float range = VccConfig.ShinyCharmRange.Value;
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p.m_nview == null || !p.m_nview.IsValid()) continue;
                // Reads the flag that each client publishes in Tick rather than any inventory, so
                // remote players' charms count too.
                if (!p.m_nview.GetZDO().GetBool(ZdoKeys.ShinyCharm)) continue;
                // The range is inclusive. With a range of 20, a player exactly 20 m away still
                // counts.
                if (Vector3.Distance(p.transform.position, pos) <= range) return true;
            }
            return false;
        }

        /// <summary>About once a second on the local player: opens the recipe
        /// when unlocked (a fresh unlock gives one message and tip), publishes
        /// whether the player carries the charm, and applies or removes its
        /// status effect.</summary>
        public static void Tick()
        {
            if (Time.time < _nextCheck) return;
            // Throttled to one check per second of game time.
            _nextCheck = Time.time + 1f;
            var p = Player.m_localPlayer;
            var zdo = p != null && p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;
            // With no valid local player, the unlock memory goes back to null. The next tick with
            // a player only records the state, so a compendium that is already complete at login
            // gives no message.
            if (zdo == null) { _wasUnlocked = null; return; }

            bool unlocked = Unlocked;
            // Synced both ways every tick: the recipe closes again if the compendium stops being
            // complete.
            if (_recipe != null && _recipe.m_enabled != unlocked) _recipe.m_enabled = unlocked;
            // Only a change from false to true announces, never the first observation.
            if (unlocked && _wasUnlocked == false)
            {
                p.Message(MessageHud.MessageType.Center,
                    $"<color=#ff9ef5>Your Compendium is complete!</color> You can craft the {Def.name} now.");
                HuginTips.Show("charm");
            }
            _wasUnlocked = unlocked;

            bool carry = Carried(p);
            // Written only on change, so the ZDO isn't rewritten every second.
            if (zdo.GetBool(ZdoKeys.ShinyCharm) != carry) zdo.Set(ZdoKeys.ShinyCharm, carry);

            // If the status effect never got made, the carry flag is still published and Near
            // still works.
            if (_se == null) return;
            var sem = p.GetSEMan();
            bool has = sem.HaveStatusEffect(_se.NameHash());
            if (carry && !has) sem.AddStatusEffect(_se.NameHash(), false, 0, 0f);
            else if (!carry && has) sem.RemoveStatusEffect(_se.NameHash(), true);
        }
    }

    /// <summary>The status effect shown while the charm is carried.</summary>
    public class SE_ShinyCharm : StatusEffect { }
}
