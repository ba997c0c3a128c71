using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using VCC.Core;
using VCC.Data;
using VCC.UI;

namespace VCC.Companions
{
    // Rideable companions: mounts.json lists the rideable kinds (with their tiers) and the saddles. A saddle is an item made at a crafting station and fitted to a companion, which can then be ridden.
    public static class Mounts
    {
        /// <summary>
        /// Maps a saddle id to its definition, filled only for saddles that registered
        /// successfully.
        /// </summary>
        static readonly Dictionary<string, SaddleDef> _byItem = new Dictionary<string, SaddleDef>();
        static readonly Dictionary<string, bool> _steerable = new Dictionary<string, bool>();
        static bool _registered;

        // Rideable statblock, else null.
        public static MountDef For(string species)
        {
            // A kind is rideable only if it is listed in mounts.json and its prefab is steerable.
            return Listed(species, out var d) && Steerable(species) ? d : null;
        }

        // Listed in mounts.json.
        static bool Listed(string species, out MountDef d)
        {
            d = null;
            return !string.IsNullOrEmpty(species)
                   && Tables.Mounts.mounts != null
                   && Tables.Mounts.mounts.TryGetValue(species, out d)
                   && d != null;
        }

        // A listed kind can only be ridden if its prefab has a MonsterAI. Warns once per kind and caches the answer.
        static bool Steerable(string species)
        {
            if (_steerable.TryGetValue(species, out var ok)) return ok;
            var prefab = ZNetScene.instance?.GetPrefab(species);
            // An unloaded prefab counts as steerable and is not cached, so it is checked again
            // once loaded.
            if (prefab == null) return true;                            // not loaded: can't say
            ok = prefab.GetComponent<MonsterAI>() != null; // MonsterAI is what everything driveable carries
            if (!ok)
                VccLog.Warn($"Mounts: {species} is in mounts.json but has no MonsterAI, so it " +
                            $"can't be ridden");
            // The answer is cached either way, so the warning appears once per kind.
            return _steerable[species] = ok;
        }

        public static MountDef ForEntry(RosterEntry e)
            => e == null ? null : For(CreatureCatalog.Get(e.prefab)?.Key ?? e.prefab);

        public static int TierFor(string species)
        {
            var m = For(species);
            if (m == null) return 0;
            // An unrideable kind is tier 0. Otherwise the mounts.json tier is used when above 0,
            // else the catalog tier, never below 1.
            return m.tier > 0 ? m.tier : Mathf.Max(1, CreatureCatalog.Get(species)?.Tier ?? 1);
        }

        // --- Saddles -------------------------------------------------------

        // Their prefab names are the saddles.json ids.
        public static SaddleDef SaddleOf(ItemDrop.ItemData item)
        {
            string prefab = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            // Items are matched by drop prefab name, which equals the saddle id. Any other item
            // gives null.
            return prefab != null && _byItem.TryGetValue(prefab, out var s) ? s : null;
        }

        /// <summary>
        /// The first saddle listed with that tier is used, or null if there is none.
        /// </summary>
        public static SaddleDef SaddleForTier(int tier)
            => Tables.Mounts.saddles?.FirstOrDefault(s => s.tier == tier);

        // Saddles are Jotunn items cloned from the base saddle prefab, tinted, with a rendered icon.
        public static void Register()
        {
            // The flag is set before the base check, so a missing base is not retried this
            // session.
            if (_registered) return;
            _registered = true;
            var cfg = Tables.Mounts;
            if (PrefabManager.Instance.GetPrefab(cfg.saddleBase) == null)
            {
                VccLog.Error($"Mounts: base saddle '{cfg.saddleBase}' not found; no saddles this session.");
                return;
            }
            foreach (var s in cfg.saddles ?? new List<SaddleDef>())
            {
                if (string.IsNullOrEmpty(s?.id)) continue;
                // Each saddle is tried separately, so one bad entry does not stop the rest. It
                // enters _byItem only after it has been added.
                try
                {
                    string runsUpTo = string.Join(", ", (cfg.mounts ?? new Dictionary<string, MountDef>()).Keys
                                                            .Where(k => TierFor(k) <= s.tier)
                                                            .Select(CreatureNames.Name));
                    var ic = new Jotunn.Configs.ItemConfig
                    {
                        Name = s.name,
                        Description = $"{s.description}\n\n" +
                                      $"<color=orange>Tier {s.tier} saddle.</color> Use it on your " +
                                      $"companion to fit it, then Use the companion to ride. " +
                                      $"Fits: {(runsUpTo.Length > 0 ? runsUpTo : "nothing yet")}.",
                        CraftingStation = s.station,
                        MinStationLevel = Mathf.Max(1, s.stationLevel),
                        Amount = 1,
                        Requirements = s.requirements.Select(r
                            => new Jotunn.Configs.RequirementConfig(r.item, r.amount, recover: true)).ToArray()
                    };
                    var custom = new Jotunn.Entities.CustomItem(s.id, cfg.saddleBase, ic);
                    Colors.Tint(custom.ItemPrefab, Colors.Parse(s.color, Color.white));
                    ItemManager.Instance.AddItem(custom);
                    var icon = Colors.RenderIcon(custom.ItemPrefab);
                    if (icon != null) custom.ItemDrop.m_itemData.m_shared.m_icons = new[] { icon };
                    _byItem[s.id] = s;
                }
                catch (System.Exception e) { VccLog.Error($"Mounts: couldn't add {s.id}: {e.Message}"); }
            }
            VccLog.Info($"Mounts: {_byItem.Count} saddles, {cfg.mounts?.Count ?? 0} rideable kinds");
        }

        // Why this saddle can't go on this companion, or null if it can.
        public static string CantFit(RosterEntry e, SaddleDef s)
        {
            // Null input gives an empty, non-null reason, so Fit refuses without acting.
            if (e == null || s == null) return "";
            string species = CreatureCatalog.Get(e.prefab)?.Key ?? e.prefab;
            // A listed kind without a MonsterAI "can't be ridden", while an unlisted one is "too
            // small".
            if (For(species) == null)
                return Listed(species, out _)
                    ? $"A {CreatureNames.Name(species)} can't be ridden."
                    : $"A {CreatureNames.Name(species)} is too small to ride.";
            int tier = TierFor(species);
            // The saddle must reach the kind's tier. For example, a tier 2 kind takes a tier 2 or
            // 3 saddle.
            if (s.tier < tier) return $"It needs a {SaddleForTier(tier)?.name ?? $"tier {tier} saddle"} or better.";
            // It must also beat the saddle already fitted, so a tier 2 saddle is refused over a
            // tier 2.
            if (e.saddle >= s.tier) return "It already has as good a saddle.";
            return null;
        }

        public static string Fit(Player p, RosterEntry e, ItemDrop.ItemData item)
        {
            var s = SaddleOf(item);
            string why = CantFit(e, s);
            if (why != null) return why;
            int old = e.saddle;
            // The new saddle leaves the inventory before the old one comes back, which can free
            // the slot the old one needs.
            p.GetInventory().RemoveOneItem(item);
            e.saddle = s.tier;
            // The entry is saved first. The live ZDO is set only if the companion is out.
            Roster.Save();
            if (old > 0) GiveBack(p, old);          // the old saddle goes back to the player
            // Reaches the animal if it is out (the mount refreshes the model itself).
            var live = CompanionManager.Instance(e.id);
            var czdo = Stats.ZdoOf(live);
            if (czdo != null) czdo.Set(ZdoKeys.Saddle, e.saddle);
            if (live != null)
                live.GetComponent<VccMount>()?.Refresh();
            p.Message(MessageHud.MessageType.Center,
                $"{CompanionManager.DisplayName(e)} is saddled: Use it to ride.");
            HuginTips.Show("saddle");
            return null;
        }

        // The lowest-tier saddle in the player's inventory that fits this one.
        public static ItemDrop.ItemData BestOwned(Player p, RosterEntry e)
        {
            if (p == null || e == null) return null;
            // Sorting by ascending tier means the lowest fitting saddle is used first.
            return p.GetInventory().GetAllItems()
                .Where(i => SaddleOf(i) != null && CantFit(e, SaddleOf(i)) == null)
                .OrderBy(i => SaddleOf(i).tier).FirstOrDefault();
        }

        public static void Remove(Player p, RosterEntry e)
        {
            if (p == null || e == null || e.saddle <= 0) return;
            var live = CompanionManager.Instance(e.id);
            // The rider is put down before the saddle goes.
            if (live != null) Dismount(live);
            GiveBack(p, e.saddle);
            e.saddle = 0;
            Roster.Save();
            Stats.ZdoOf(live)?.Set(ZdoKeys.Saddle, 0);
            live?.GetComponent<VccMount>()?.Refresh();
        }

        public static void GiveBack(Player p, int tier)
        {
            var s = SaddleForTier(tier);
            if (s == null) return;
            // AddItem returns null when there is no room, and the saddle is then dropped just
            // above the player. An unknown tier gives nothing back.
            if (p.GetInventory().AddItem(s.id, 1, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false) == null)
            {
                var prefab = ZNetScene.instance?.GetPrefab(s.id);       // inventory full: on the ground, not lost
                if (prefab != null)
                    UnityEngine.Object.Instantiate(prefab, p.transform.position + Vector3.up,
                        UnityEngine.Quaternion.identity);
            }
        }

        // --- Ride state ------------------------------------------------------

        // The local player is seated on THIS beast.
        public static bool RidingThis(Character c)
        {
            var p = Player.m_localPlayer;
            var vm = c != null ? c.GetComponent<VccMount>() : null;
            // Compares the local player's doodad controller with this mount's Sadle.
            return p != null && vm != null && vm.Sadle != null
                   && p.GetDoodadController() as Sadle == vm.Sadle;
        }

        // Is the LOCAL player seated on a VCC mount.
        public static bool Riding
            => Player.m_localPlayer != null
               && Player.m_localPlayer.GetDoodadController() is Sadle s
               && s != null && s.GetComponentInParent<VccMount>() != null;

        // Step off before it leaves your hands (recall/dismiss/battle send) or vanishes (death).
        public static void Dismount(Character c)
        {
            if (!RidingThis(c)) return;
            var p = Player.m_localPlayer;
            // Doodad control is stopped first, then any attachment that remains.
            p.StopDoodadControl();
            if (p.IsAttached()) p.AttachStop();
        }
    }
}
