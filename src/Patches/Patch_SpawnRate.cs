/*
 * Scales the normal spawn list by the configured multiplier for the length of one UpdateSpawnList
 * call. The original values are stored in _saved by the prefix and put back by the finalizer. Both
 * star-level chance methods are also multiplied by a second multiplier and clamped to 0–100.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VCC.Patches
{
    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList))]
    public static class Patch_SpawnRate
    {
        private static readonly List<Saved> _saved = new List<Saved>();
        private struct Saved { public SpawnSystem.SpawnData Data; public float Chance; public float Interval; public int Max; }

        // Scale the active spawn list for this user only, then restore it so the host's server-wide
        // spawn rates and rare-spawn events are completely untouched.
        private static void Prefix(List<SpawnSystem.SpawnData> spawners, bool eventSpawners, out bool __state)
        {
            __state = false;
            float m = VccConfig.SpawnRateMultiplier.Value;
            // Skip rare-spawn events, an uninitialised list, ×1, and re-entrant calls (someone spawns a
            // creature mid-update) — restoring the list from inside itself would fiddle the rates again.
            if (eventSpawners || spawners == null || Mathf.Approximately(m, 1f) || _saved.Count > 0) return;

            foreach (SpawnSystem.SpawnData s in spawners)
            {
                if (s == null) continue;
                _saved.Add(new Saved { Data = s, Chance = s.m_spawnChance, Interval = s.m_spawnInterval, Max = s.m_maxSpawned });
                // With m = 2, a chance of 30 becomes 60 (capped at 100) and an interval of 100
                // becomes 50 (never below 1). A max of 3 becomes 6. A max of 0 stays 0. With m =
                // 0.5, a max of 1 rounds to 0 and is lifted back to 1.
                s.m_spawnChance = Mathf.Min(100f, s.m_spawnChance * m);
                s.m_spawnInterval = Mathf.Max(1f, s.m_spawnInterval / m);
                if (s.m_maxSpawned > 0) s.m_maxSpawned = Mathf.Max(1, Mathf.RoundToInt(s.m_maxSpawned * m));
            }
            __state = true;
        }

        /// <summary>
        /// A Harmony finalizer runs even when the original throws, so the values are still
        /// restored. When __state is false the prefix changed nothing and there is nothing to
        /// restore.
        /// </summary>
        private static void Finalizer(bool __state)
        {
            if (!__state) return;
            foreach (Saved s in _saved)
            {
                s.Data.m_spawnChance = s.Chance;
                s.Data.m_spawnInterval = s.Interval;
                s.Data.m_maxSpawned = s.Max;
            }
            _saved.Clear();
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.GetLevelUpChance), typeof(Vector3), typeof(float))]
    public static class Patch_StarChance
    {
        private static void Postfix(ref float __result)
        {
            // For example, a chance of 15 with multiplier 3 becomes 45, while 40 with multiplier 3
            // is clamped to 100.
            __result = Mathf.Clamp(__result * VccConfig.StarChanceMultiplier.Value, 0f, 100f);
        }
    }

    [HarmonyPatch(typeof(SpawnArea), nameof(SpawnArea.GetLevelUpChance))]
    public static class Patch_StarChanceArea
    {
        private static void Postfix(ref float __result)
        {
            __result = Mathf.Clamp(__result * VccConfig.StarChanceMultiplier.Value, 0f, 100f);
        }
    }
}
