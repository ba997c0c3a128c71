using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VCC.Companions;
using VCC.Core;
using VCC.Data;

namespace VCC.Care
{
    /// <summary>What the items do: heal a live companion or a roster entry,
    /// and revive a fainted one.</summary>
    public static class CareUse
    {
        private const float SalveRange = 30f;
        private static bool _battle;

        /// <summary>An item used from the inventory. Returns false with a
        /// message when it can't be used.</summary>
        public static bool FromInventory(Player p, CareDef def)
        {
            if (def.IsRevive)
            {
                long now = Codec.Now();
                // Chooses the fainted entry with the latest faintUntil. This path spends no item
                // itself.
                var fainted = Roster.Entries.Where(e => e.IsFainted(now)).OrderByDescending(e => e.faintUntil).FirstOrDefault();
                if (fainted == null)
                {
                    p.Message(MessageHud.MessageType.Center, "None of your companions has fainted.");
                    return false;
                }
                Revive(fainted, def);
                return true;
            }
            // Only a companion within SalveRange (30 units) of the player can be healed this way.
            var nearest = CompanionManager.Nearest(p, SalveRange);
            if (nearest == null)
            {
                // The message tells apart "out but too far" from "none out".
                p.Message(MessageHud.MessageType.Center,
                    CompanionManager.OutCount > 0
                        ? "Your companion is too far away."
                        : "No companion is out. To heal a resting one, open the Collector (" + Keybinds.SayTmp(VccConfig.MenuKey, VccConfig.PadMenu) + ").");
                return false;
            }
            return HealLive(p, nearest, def);
        }

        /// <summary>A salve or draught on a roster entry. Returns null on
        /// success; otherwise why it couldn't.</summary>
        public static string OnEntry(RosterEntry e, CareDef def, bool battle = false)
        {
            _battle = battle;
            // The finally resets the flag, so an exception never leaves later heals skipping the
            // cooldown.
            try { return OnEntryInner(e, def); }
            finally { _battle = false; }
        }

        /// <summary>One entry-path use: spends the item on success. Null on
        /// success; otherwise why it couldn't (item untouched).</summary>
        private static string OnEntryInner(RosterEntry e, CareDef def)
        {
            var p = Player.m_localPlayer;
            if (p == null || e == null || def == null) return "Not now.";
            // Every refusal below comes before TakeOne, so a refused use never spends the item.
            if (!CareItems.CanUse(p, def)) return $"You have no {def.name}.";
            long now = Codec.Now();
            if (def.IsRevive)
            {
                if (!e.IsFainted(now)) return $"{CompanionManager.DisplayName(e)} hasn't fainted.";
                CareItems.TakeOne(p, def);
                Revive(e, def);
                return null;
            }
            if (e.IsFainted(now)) return $"{CompanionManager.DisplayName(e)} has fainted: it needs a Revival Draught.";
            var live = CompanionManager.Instance(e.id);
            if (live != null)
            {
                // Returns non-null so the caller sees a failure; HealLive has already shown the
                // reason.
                if (!HealLive(p, live, def)) return "";        // HealLive already said why
                CareItems.TakeOne(p, def);
                return null;
            }
            float have = e.HealthNow(now, VccConfig.RosterHealSeconds.Value);
            // The 0.999 allows for float rounding near full health.
            if (have >= 0.999f) return $"{CompanionManager.DisplayName(e)} is already at full health.";
            CareItems.TakeOne(p, def);
            // Adds the salve's power and caps the result at full. 0.4 + 0.5 gives 0.9, and 0.8 +
            // 0.5 gives 1.0.
            e.hp = Mathf.Min(1f, have + def.power);
            // hp now holds health as of this moment, so the rest stamp moves to this moment too.
            e.restSince = now;
            Roster.Save();
            PlayerStats.Add(s => s.heals++);
            p.Message(MessageHud.MessageType.TopLeft,
                $"{CompanionManager.DisplayName(e)} feels better ({e.hp:0%}).");
            return null;
        }

        /// <summary>Heal a live companion (item path): heal, cleanse, FX,
        /// per-companion cooldown. False = on cooldown or already at full
        /// health (reason shown).</summary>
        private static bool HealLive(Player p, Character c, CareDef def)
        {
            string rid = CompanionManager.RidOf(c) ?? "";
            // Companions with no rid all share the "" key. A battle use skips this check but still
            // sets the cooldown below.
            if (!_battle && _nextSalve.TryGetValue(rid, out float ready) && Time.time < ready)
            {
                p.Message(MessageHud.MessageType.Center, $"Wait {Mathf.CeilToInt(ready - Time.time)}s before the next salve.");
                return false;
            }
            // A cleansing salve can still be used at full health to clear effects.
            if (c.GetHealthPercentage() >= 0.999f && !def.cleanse)
            {
                p.Message(MessageHud.MessageType.Center, "Your companion is already at full health.");
                return false;
            }
            // Heals by a fraction of max health. With 200 max and a power of 0.25, that is 50.
            c.Heal(c.GetMaxHealth() * def.power, true);
            if (def.cleanse)
            {
                var sem = c.GetSEMan();
                sem.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                sem.RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
                sem.RemoveStatusEffect(SEMan.s_statusEffectFrost, true);
            }
            _nextSalve[rid] = Time.time + VccConfig.CareCooldownSeconds.Value;
            Fx.All(Tables.Items.fx.heal, c.GetCenterPoint());
            PlayerStats.Add(s => s.heals++);
            return true;
        }

        /// <summary>Roster revive: set health to at least the draught's power,
        /// stamp rest. No cooldown.</summary>
        private static void Revive(RosterEntry e, CareDef def)
        {
            long now = Codec.Now();
            float current = e.HealthNow(now, VccConfig.RosterHealSeconds.Value);
            // Revive never lowers health. With power 0.5, an entry at 0.1 rises to 0.5, but one at
            // 0.7 stays at 0.7.
            float hp = Mathf.Max(current, def.power);
            // Zero clears the faint, so IsFainted no longer holds for this entry.
            e.faintUntil = 0L;
            e.hp = Mathf.Clamp01(hp);
            e.restSince = now;
            Roster.Save();
            PlayerStats.Add(s => s.revives++);
            var p = Player.m_localPlayer;
            if (p != null)
                p.Message(MessageHud.MessageType.Center, $"{CompanionManager.DisplayName(e)} is back on its feet ({e.hp:0%})!");
            // A small burst at the player.
            if (p != null) Fx.All(Tables.Items.fx.heal, p.transform.position + Vector3.up);
        }

        private static readonly Dictionary<string, float> _nextSalve = new Dictionary<string, float>();
    }
}
