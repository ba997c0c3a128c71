using UnityEngine;
using VCC.Companions;
using VCC.Core;
using VCC.UI;

namespace VCC.Battle
{
    /// <summary>
    /// Decides when battles happen without the player opening a menu: a wild creature
    /// that's already fighting something that serves the player gets challenged, as does
    /// one that has aggroed onto the player or their companions. The mechanics are in BattleManager.
    /// </summary>
    public static class BattleStarter
    {
        /// <summary>
        /// Time before which the next scan may run; scans happen at most twice a second.
        /// </summary>
        private static float _next;

        public static void Tick()
        {
            if (!VccConfig.AutoBattles.Value || !VccConfig.AllowBattles.Value)
            {
                return;
            }
            // Also waits out BattleManager.CalmUntil.
            if (Time.time < _next || Time.time < BattleManager.CalmUntil)
            {
                return;
            }
            _next = Time.time + 0.5f;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || CompanionManager.OutCount == 0 || UI.Hud.Modal || Mounts.Riding || Compat.TowerDefenseMode)
            {
                return;
            }
            Character best = null;
            float bestD = float.MaxValue;
            // Keeps the eligible creature nearest the player; on a tie the first one found stays.
            void Consider(Character k)
            {
                if (!Eligible(k))
                {
                    return;
                }
                float d = Vector3.Distance(k.transform.position, p.transform.position);
                if (d < bestD)
                {
                    bestD = d;
                    best = k;
                }
            }
            // 1. a wild creature already locked onto something I serve
            foreach (string id in CompanionManager.OutIds)
            {
                Character c = CompanionManager.Instance(id);
                if (c == null)
                {
                    continue;
                }
                MonsterAI ai = c.GetBaseAI() as MonsterAI;
                if (ai != null && ai.m_targetCreature != null)
                {
                    Consider(ai.m_targetCreature);
                }
            }
            // 2. a wild creature that has aggroed onto the player or their companions
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || Vector3.Distance(c.transform.position, p.transform.position) > 20f)
                {
                    continue;
                }
                MonsterAI ai = c.GetBaseAI() as MonsterAI;
                // Holding a target isn't enough; the creature must also be alerted.
                if (ai == null || ai.m_targetCreature == null || !ai.IsAlerted())
                {
                    continue;
                }
                Character tgt = ai.m_targetCreature;
                // A companion only counts if its owner key matches this player, so another
                // player's companions don't set off a fight here.
                if (tgt == p || (Stats.IsCompanion(Stats.ZdoOf(tgt)) && Stats.ZdoOf(tgt).GetLong(ZdoKeys.Owner, 0L) == p.GetPlayerID()))
                {
                    Consider(c);
                }
            }
            if (best != null)
            {
                // At most one challenge per scan: the nearest candidate.
                BattleManager.Challenge(best, auto: true);
            }
        }

        /// <summary>
        /// Only living, untamed, wild, catalogued creatures that aren't already battling or under a
        /// truce qualify.
        /// </summary>
        private static bool Eligible(Character c)
        {
            if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed())
            {
                return false;
            }
            if (!Stats.IsWild(Stats.ZdoOf(c)) || BattleRegistry.IsBattling(c) || BattleRegistry.UnderTruce(c))
            {
                return false;
            }
            // raid creatures are only challenged for players who opt in
            if (!VccConfig.AutoBattleRaids.Value)
            {
                MonsterAI raidCheck = c.GetBaseAI() as MonsterAI;
                if (raidCheck != null && raidCheck.IsEventCreature())
                {
                    return false;
                }
            }
            return CreatureCatalog.Get(Utils.GetPrefabName(c.gameObject)) != null;
        }
    }
}
