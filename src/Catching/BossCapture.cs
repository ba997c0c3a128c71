/*
 * Ends a boss fight by capture instead of damage. Defeat records the throwing player as an
 * attacker on the boss's ZDO and builds a kill hit credited to the thrower. It swaps the death
 * effects for a copy from WithoutRagdolls, then calls the boss's own OnDeath so the game's death
 * path runs with that state already in place.
 */
using System.Collections.Generic;
using UnityEngine;
using VCC.Core;

namespace VCC.Catching
{
    // Capturing a boss you have beaten.
    //
    // The boss is marked as killed by the thrower and its own OnDeath runs,
    // so the game's own death handling ends the encounter.
    public static class BossCapture
    {
        // When the thrower is a player, the attacker is recorded on the ZDO
        // once per player name. The hit that killed it carries the thrower
        // as attacker, ragdolls are taken out of the death effects, and the
        // boss dies.
        public static void Defeat(Character c, Character thrower)
        {
            ZDO zdo = Stats.ZdoOf(c);
            // Without a ZDO nothing can be recorded, so the boss is left alive and untouched.
            if (zdo == null) return;

            if (thrower is Player p)
            {
                string nameKey = ZDOVars.s_attackers + p.GetPlayerName();
                // The per-name bool guards the count, so one player name adds one to s_attackers
                // at most once, however often Defeat runs for it.
                if (!zdo.GetBool(nameKey))
                {
                    zdo.Set(nameKey, true);
                    zdo.Set(ZDOVars.s_attackers, zdo.GetInt(ZDOVars.s_attackers, 0) + 1);
                }
            }

            HitData hit = new HitData();
            if (thrower != null) hit.SetAttacker(thrower);
            c.m_lastHit = hit;
            c.m_deathEffects = WithoutRagdolls(c.m_deathEffects);
            c.m_isDead = true;
            VccLog.Info("Boss caught: " + Utils.GetPrefabName(c.gameObject) + " by " + (thrower is Player ? (thrower as Player).GetPlayerName() : "?"));
            c.OnDeath();
        }

        // Only ragdolls are refused. Death sounds, vfx and decals still play:
        // the boss is dead, it just does not fall over.
        private static EffectList WithoutRagdolls(EffectList list)
        {
            List<EffectList.EffectData> kept = new List<EffectList.EffectData>();
            if (list?.m_effectPrefabs != null)
            {
                foreach (EffectList.EffectData d in list.m_effectPrefabs)
                {
                    if (d != null && d.m_prefab != null && d.m_prefab.GetComponent<Ragdoll>() == null) kept.Add(d);
                }
            }
            // A fresh EffectList is always returned, even for a null input, so the boss's own list
            // object is never edited in place; null entries and entries without a prefab are
            // dropped too.
            return new EffectList { m_effectPrefabs = kept.ToArray() };
        }
    }
}
