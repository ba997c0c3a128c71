/*
 * Turns each essence tier in the item tables into a consumable item cloned from one base prefab.
 * It then adds recipes that spend essence on capture orbs and salves. Register fills _byItem,
 * which For and the recipe loops use to tell which items exist as essence. Releasing a creature
 * pays out its tier's essence through ReleaseAmount and Give. Take, Count and Feed find essence in
 * the inventory by the tier id as prefab name. Teaching turns one unit into XpOf scaled by the
 * config multiplier and grants it through CompanionXp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using VCC.Companions;
using VCC.Core;
using VCC.Data;

namespace VCC.Care
{
    /// <summary>Essences: one item per creature tier, left behind by released creatures. Each unit is worth a fixed chunk of XP to a companion, and is an ingredient of capture orbs and salves.</summary>
    public static class Essence
    {
        /// <summary>
        /// Keyed by tier id, which is also the item's prefab name. A tier is only entered after its
        /// item was added, so recipes check it before using a tier.
        /// </summary>
        private static readonly Dictionary<string, EssenceTierDef> _byItem = new Dictionary<string, EssenceTierDef>();
        /// <summary>
        /// Set before any work, so a run that stops early is not retried this session.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// Falls back to a default-constructed EssenceDef when the table has none.
        /// </summary>
        public static EssenceDef Def => Tables.Items.essence ?? new EssenceDef();
        /// <summary>Tiers, low to high.</summary>
        public static IEnumerable<EssenceTierDef> Tiers => Def.tiers.OrderBy(t => t.tier);
        /// <summary>
        /// Exact tier first, otherwise the nearest. OrderBy is stable, so ties go to the tier
        /// listed first. Example: with tiers 1 and 3, asking for 2 returns whichever is listed
        /// first. Returns null if there are no tiers.
        /// </summary>
        public static EssenceTierDef ForTier(int tier) => Def.tiers.FirstOrDefault(t => t.tier == tier) ?? Def.tiers.OrderBy(t => Mathf.Abs(t.tier - tier)).FirstOrDefault();
        /// <summary>
        /// Null for any item that isn't a registered essence, including before Register.
        /// </summary>
        public static EssenceTierDef For(ItemDrop.ItemData item) => item?.m_dropPrefab != null && _byItem.TryGetValue(item.m_dropPrefab.name, out var t) ? t : null;
        /// <summary>XP one unit is worth: proportional to the highest level a tier's bands hand out.</summary>
        public static long XpOf(EssenceTierDef t)
        {
            if (t == null) return 0;
            // Takes the highest max level among biome bands of the same tier, or tier × 8 when
            // there are none. Example: tier 2 bands topping at 12 and 15 give 15, and with
            // xpPerTierLevel 10 that is 150 XP. A tier 3 with no bands gives 24.
            int best = Tables.Bands.biomes.Where(b => b.tier == t.tier).Select(b => b.max).DefaultIfEmpty(t.tier * 8).Max();
            return (long)Mathf.Round(Def.xpPerTierLevel * best);
        }

        /// <summary>Item plus, per tier, one essence recipe per orb and one per salve, at their own stations. Runs once per session.</summary>
        public static void Register()
        {
            if (_registered) return; _registered = true;   // tier count is fixed: the item can't be re-registered without a restart
            var def = Def;
            if (def.tiers.Count == 0) return;
            // The base prefab must exist before cloning. Without it, no essence items or recipes
            // are made.
            if (PrefabManager.Instance.GetPrefab(def.basePrefab) == null) { VccLog.Error($"Essence: base item '{def.basePrefab}' not found; no essence this session."); return; }
            // Each tier gets its own try, so one bad tier doesn't stop the rest. A failed tier
            // never enters _byItem and gets no recipes.
            foreach (var t in def.tiers) { try { AddItem(t, def.basePrefab); } catch (Exception e) { VccLog.Error($"Essence: couldn't add {t.id}: {e}"); } }
            int recipes = 0;
            foreach (var o in Tables.Items.orbs)
            {
                // An orb's tier goes through ForTier, so an orb with no matching tier uses the
                // nearest essence.
                var t = ForTier(o.tier);
                if (t == null || !_byItem.ContainsKey(t.id)) continue;
                // At least one essence even if the config says 0 or less. orbExtra is appended
                // after it.
                var reqs = new List<RequirementConfig> { new RequirementConfig(t.id, Mathf.Max(1, def.orbEssence), 0, false) };
                reqs.AddRange(def.orbExtra.Select(r => new RequirementConfig(r.item, r.amount, 0, false)));
                if (AddRecipe(o.id, o.amount, o.station, o.stationLevel, reqs)) recipes++;
            }
            foreach (var c in CareItems.Salves)
            {
                // salveTiers maps a salve's tier to an essence tier. Salves with no mapping get no
                // essence recipe.
                if (!def.salveTiers.TryGetValue(c.tier, out var toTier)) continue;
                var t = ForTier(toTier);
                if (t == null || !_byItem.ContainsKey(t.id)) continue;
                if (AddRecipe(c.id, Mathf.Max(1, c.amount), c.station, c.stationLevel, new List<RequirementConfig> { new RequirementConfig(t.id, Mathf.Max(1, def.salveEssence), 0, false) })) recipes++;
            }
            VccLog.Info($"Essence: {_byItem.Count} kinds, {recipes} essence recipes");
        }

        private static void AddItem(EssenceTierDef t, string basePrefab)
        {
            long xp = XpOf(t);
            var config = new ItemConfig
            {
                Name = t.name,
                Description = $"What a released creature leaves behind.\n\n<color=orange>Use</color> it to teach your companion {xp} XP " +
                              "(from your hotbar: the one that's out; or from the Collector's Party tab). It also makes capture orbs and Mending Salves.",
            };
            var item = new CustomItem(t.id, basePrefab, config);
            var sd = item.ItemDrop.m_itemData.m_shared;
            sd.m_itemType = ItemDrop.ItemData.ItemType.Consumable;   // Use eats one
            // Clearing these means eating it brings none of the base item's food or status effect.
            sd.m_consumeStatusEffect = null; sd.m_food = 0; sd.m_foodStamina = 0; sd.m_foodEitr = 0; sd.m_foodRegen = 0; sd.m_foodBurnTime = 0;
            Colors.Tint(item.ItemPrefab, Colors.Parse(t.color, Color.white));   // the prefab too, so a dropped stack keeps its colour
            ItemManager.Instance.AddItem(item);
            // Only reached when the item was added, so a throw before this keeps the tier out of
            // _byItem.
            _byItem[t.id] = t;
            var icon = Colors.RenderIcon(item.ItemPrefab);   // the tinted model as the icon
            // If rendering gives no icon, the base prefab's icons stay.
            if (icon != null) sd.m_icons = new[] { icon };
        }

        private static bool AddRecipe(string item, int amount, string station, int stationLevel, List<RequirementConfig> reqs)
        {
            try
            {
                // Amount and station level are both raised to at least 1. A throw is logged as a
                // warning and returns false, so the recipe isn't counted.
                ItemManager.Instance.AddRecipe(new CustomRecipe(new RecipeConfig
                {
                    Name = "Recipe_" + item + "_Essence", Item = item, Amount = Mathf.Max(1, amount),   // named per item
                    CraftingStation = station, MinStationLevel = Mathf.Max(1, stationLevel), Requirements = reqs.ToArray(),
                }));
                return true;
            }
            catch (Exception e) { VccLog.Warn("Essence: no essence recipe for " + item + ": " + e.Message); return false; }
        }

        // --- who gives, how much ---

        /// <summary>How many units a released creature is worth, and which tier.</summary>
        public static int ReleaseAmount(RosterEntry e, out EssenceTierDef tier)
        {
            // An unknown prefab falls back to tier 1 and the normal formula.
            var sp = CreatureCatalog.Get(e.prefab);
            tier = ForTier(sp?.Tier ?? 1);
            var d = Def; int n;
            // A boss gets a flat amount. Otherwise the amount is releaseBase + perStar × stars +
            // (levels above floor) / perLevels, with a floor below 1 treated as 1 and integer
            // division. Example: base 2, perStar 1, perLevels 5, stars 2, lvl 17, floor 4: 13
            // levels above gives 2 + 2 + 2 = 6.
            if (sp != null && sp.Boss) n = d.boss;
            else { int levelsAboveFloor = Mathf.Max(0, e.lvl - Mathf.Max(1, e.floor)); n = d.releaseBase + d.perStar * Mathf.Max(0, e.stars) + (d.perLevels > 0 ? levelsAboveFloor / d.perLevels : 0); }
            // The multiplier is at least 1 and applies to bosses too. Example: 6 with multiplier 3
            // becomes 18.
            if (e.shiny) n *= Mathf.Max(1, d.shinyMultiplier);
            // Negative config values can't give a negative count.
            return Mathf.Max(0, n);
        }

        /// <summary>Releasing gives the ones earned.</summary>
        public static string GiveForRelease(Player p, RosterEntry e)
        {
            int n = ReleaseAmount(e, out var tier);
            return Give(p, tier, n);
        }

        public static string Give(Player p, EssenceTierDef t, int n)
        {
            var prefab = t != null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(t.id) : null;
            // Returns null, giving nothing, when there is no player, no positive count, or no
            // registered prefab.
            if (p == null || n <= 0 || prefab == null) return null;
            var inv = p.GetInventory(); int left = n, stack = Mathf.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
            while (left > 0)
            {
                int b = Mathf.Min(left, stack);
                // Adds in batches of one stack and stops at the first batch that won't fit.
                // Example: 250 with stack size 100 goes in as 100, 100, 50.
                if (!inv.CanAddItem(prefab, b) || !inv.AddItem(prefab, b)) break;
                left -= b;
            }
            // Whatever didn't fit is dropped just in front of the player, at about chest height.
            if (left > 0) CharacterDrop.DropItems(new List<KeyValuePair<GameObject, int>> { new KeyValuePair<GameObject, int>(prefab, left) }, p.transform.position + p.transform.forward + Vector3.up, 0.5f);
            // The line reports the full n, whether carried or dropped.
            return $"{n} {t.name}{(left > 0 ? " (your bags are full: some is at your feet)" : "")}";
        }

        // --- spending ---

        public static bool Take(Player p, EssenceTierDef t, int n)
        {
            // Counting first means nothing is removed unless the player holds at least n.
            if (p == null || t == null || n <= 0 || Count(p, t) < n) return false;
            var shared = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(t.id)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            if (shared == null) return false;
            // Removal goes by the shared display-name key, not by prefab.
            p.GetInventory().RemoveItem(shared.m_name, n, -1, true);
            return true;
        }

        public static int Count(Player p, EssenceTierDef t)
        {
            if (p == null || t == null) return 0; int n = 0;
            // Adds up every stack whose drop prefab is this tier's id.
            foreach (var it in p.GetInventory().GetAllItems()) if (it.m_dropPrefab != null && it.m_dropPrefab.name == t.id) n += it.m_stack;
            return n;
        }

        // --- using one ---

        /// <summary>
        /// Eat one unit and teach the creature. Returns the feedback line, or null.
        /// A creature at the level cap is refused and nothing is spent.
        /// </summary>
        public static string Feed(Player p, RosterEntry e, EssenceTierDef t)
        {
            if (p == null || e == null || t == null) return null;
            // Checked before the inventory, so a capped creature costs nothing.
            if (e.lvl >= VccConfig.MaxCompanionLevel.Value) return $"{CompanionManager.DisplayName(e)} is as strong as it gets (Lv {e.lvl}).";
            var inv = p.GetInventory(); var item = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == t.id);
            if (item == null) return "You have no " + t.name + ".";
            // Removes one unit from the first matching stack found.
            inv.RemoveOneItem(item);
            return Teach(e, t);
        }

        /// <summary>Teach the one that's out. Returns false if none is out.</summary>
        public static bool FeedOut(Player p, EssenceTierDef t)
        {
            // Uses only the first companion that is out.
            var e = Roster.Get(CompanionManager.OutIds.FirstOrDefault());
            if (e == null) { if (p != null) p.Message(MessageHud.MessageType.Center, "Bring out a companion to teach it (or use it from the Party tab)."); return false; }
            if (e.lvl >= VccConfig.MaxCompanionLevel.Value) { if (p != null) p.Message(MessageHud.MessageType.Center, CompanionManager.DisplayName(e) + " is as strong as it gets."); return false; }
            // Spends nothing itself. The bool tells the caller whether teaching happened.
            if (p != null) p.Message(MessageHud.MessageType.TopLeft, Teach(e, t));
            return true;
        }

        private static string Teach(RosterEntry e, EssenceTierDef t)
        {
            // The multiplier is applied here, so the item description shows the unscaled XpOf.
            // Example: 150 × 1.5 gives 225.
            long xp = (long)Mathf.Round(XpOf(t) * VccConfig.XpMultiplier.Value);
            CompanionXp.Grant(e, xp, false);
            // The effect plays at the companion's center when it is spawned, otherwise just above
            // the local player.
            Fx.All(Tables.Items.fx.levelUp, CompanionManager.Instance(e.id)?.GetCenterPoint() ?? Player.m_localPlayer.transform.position + Vector3.up);
            return $"{CompanionManager.DisplayName(e)} took in the {t.name}: +{xp} XP.";
        }
    }
}
