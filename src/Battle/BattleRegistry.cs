/*
 * Tracks which characters are in battle through two networked ZDO fields, the claiming player id
 * and the claim time, plus a local truce table with expiry times. Claim writes both fields and
 * adds the character to a local set. Unclaim zeroes them, claiming ownership first if needed. Tick
 * rebuilds the local set from the ZDO fields, skips marks older than StaleSeconds, and zeroes
 * stale marks on objects this client owns. ClaimedBy reads the same fields directly.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VCC.Battle
{
    /// <summary>
    /// 전투 중 몬스터 레지스트리.
    ///
    /// 전투자는 ZDO(BattleBy = playerId, BattleAt = 시각)로 다른 클라이언트에도 알려진다.
    /// StaleSeconds보다 오래 갱신되지 않은 표시는 낡은 것으로 보고 무시한다.
    /// </summary>
    public static class BattleRegistry
    {
        public const float Heartbeat    = 2f;
        public const float StaleSeconds = 10f;

        /// <summary>
        /// Local cache that Tick clears and rebuilds. Claim adds to it right away, so local checks
        /// see a claim before the next scan.
        /// </summary>
        private static readonly HashSet<Character> _battling = new HashSet<Character>();
        private static readonly Dictionary<Character, float> _truce = new Dictionary<Character, float>();
        private static float _nextScan;

        /// <summary>
        /// A truce entry counts here even after it expires, until UnderTruce or Tick removes it.
        /// </summary>
        public static bool Any => _battling.Count > 0 || _truce.Count > 0;

        /// <summary>
        /// Also true for characters the local BattleManager reports, even when they are not in the
        /// cached set.
        /// </summary>
        public static bool IsBattling(Character c)
            => c != null && (_battling.Contains(c) || BattleManager.IsLocalBattler(c));

        // ── 휴전 — 기한까지 유효하고, 지나면 목록에서 뺀다 ──
        public static bool UnderTruce(Character c)
        {
            if (c == null || !_truce.TryGetValue(c, out float until)) return false;
            // Example: Truce(c, 5) at Time.time 100 stores 105. At 104.9 this returns true; at 105
            // the entry is removed and false is returned.
            if (Time.time < until) return true;
            _truce.Remove(c);
            return false;
        }

        public static void Truce(Character c, float seconds)
        {
            if (c != null) _truce[c] = Time.time + seconds;
        }

        public static void EndTruce(Character c)
        {
            if (c != null) _truce.Remove(c);
        }

        /// <summary>
        /// Network time in ticks, or 0 when there is no ZNet instance.
        /// </summary>
        public static long Now => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;

        public static void Claim(Character c, long playerId)
        {
            var zdo = Core.Stats.ZdoOf(c);
            if (zdo == null) return;
            zdo.Set(Core.ZdoKeys.BattleBy, playerId);
            zdo.Set(Core.ZdoKeys.BattleAt, Now);
            _battling.Add(c);
        }

        public static void Unclaim(Character c)
        {
            if (c == null) return;
            _battling.Remove(c);
            var nv = c.m_nview;
            if (nv == null || !nv.IsValid()) return;
            var zdo = nv.GetZDO();
            // Returns early when nothing is claimed, so no ownership is taken for a no-op.
            if (zdo.GetLong(Core.ZdoKeys.BattleBy, 0L) == 0L) return;
            if (!nv.IsOwner()) nv.ClaimOwnership();
            zdo.Set(Core.ZdoKeys.BattleBy, 0L);
            zdo.Set(Core.ZdoKeys.BattleAt, 0L);
        }

        /// <summary>몬스터를 잡고 있는 전투자의 playerId. 없거나 낡았으면 0.</summary>
        public static long ClaimedBy(Character c)
        {
            var zdo = Core.Stats.ZdoOf(c);
            if (zdo == null) return 0L;
            long by = zdo.GetLong(Core.ZdoKeys.BattleBy, 0L);
            if (by == 0L) return 0L;
            long at = zdo.GetLong(Core.ZdoKeys.BattleAt, 0L);
            // Example: a gap of 120,000,000 ticks is 12 s, which is more than 10, so the mark is
            // stale and 0 is returned. Exactly 10 s still counts as fresh.
            bool stale = (Now - at) / (double)TimeSpan.TicksPerSecond > StaleSeconds;
            return stale ? 0L : by;
        }

        /// <summary>
        /// 0.5초마다 캐릭터를 훑어 ZDO의 전투 표시로 전투 목록을 갱신하고,
        /// 만료된 휴전 목록도 같이 정리한다.
        /// </summary>
        public static void Tick()
        {
            // Scans at most once per 0.5 s of Time.time.
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + 0.5f;

            _battling.Clear();
            long now = Now;

            var all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                if (c == null) continue;

                var nv = c.m_nview;
                if (nv == null || !nv.IsValid()) continue;

                var zdo = nv.GetZDO();
                long by = zdo.GetLong(Core.ZdoKeys.BattleBy, 0L);
                if (by == 0L) continue;

                long at = zdo.GetLong(Core.ZdoKeys.BattleAt, 0L);
                bool stale = (now - at) / (double)TimeSpan.TicksPerSecond > StaleSeconds;
                // Only the owner zeroes a stale mark, and only when the local BattleManager is not
                // holding that character.
                if (!stale) _battling.Add(c);
                else if (nv.IsOwner() && !BattleManager.IsLocalBattler(c))
                {
                    // 낡은 전투 표시 정리 — 로컬 BattleManager가 잡고 있는 몬스터는 지우지 않는다.
                    zdo.Set(Core.ZdoKeys.BattleBy, 0L);
                    zdo.Set(Core.ZdoKeys.BattleAt, 0L);
                }
            }

            if (_truce.Count > 0)
            {
                // Expired keys are gathered first because removing entries from the dictionary
                // inside the foreach would throw.
                var dead = new List<Character>();
                foreach (var kv in _truce)
                    if (kv.Key == null || Time.time >= kv.Value) dead.Add(kv.Key);
                for (int i = 0; i < dead.Count; i++) _truce.Remove(dead[i]);
            }
        }

        /// <summary>
        /// Resets only local state; ZDO battle marks are left as they are.
        /// </summary>
        public static void Clear()
        {
            _battling.Clear();
            _truce.Clear();
        }
    }
}
