using System;

namespace VCC.Core {
    // XP and level maths, kept pure (no game calls) so it can be unit-tested.
    public static class Leveling {
        // Cost to go from `level` to `level + 1`: 20 * level^1.5, shallow early then deepening.
        public static long XpToNext(int level) {
            // Level 1 costs 20, level 4 costs 20 * 8 = 160. A level of 0 or below costs the same
            // as level 1.
            return (long)Math.Round(20.0 * Math.Pow(Math.Max(1, level), 1.5));
        }

        // Stat multiplier: each level above the floor adds `perLevel`; a level of 0 or less
        // gives no change.
        public static float StatMult(int level, int floor, float perLevel) =>
            level <= 0 ? 1f : 1f + Math.Max(0f, perLevel) * Math.Max(0, level - floor);

        // XP a kill is worth: the victim's level, scaled by its stars and fifteen times over
        // for a boss.
        public static long KillXp(int victimLevel, int victimStars, bool boss, float xpMul) {
            // Level 5 with 2 stars and xpMul 1 gives 6 * 5 * 3 = 90, or 1350 for a boss.
            double v = 6.0 * Math.Max(1, victimLevel) * (1 + Math.Max(0, victimStars))
                     * (boss ? 15 : 1) * Math.Max(0f, xpMul);
            // At least 1 XP, even with xpMul 0.
            return Math.Max(1L, (long)Math.Round(v));
        }

        // Add XP, rolling through level-ups. Returns how many levels were gained.
        public static int AddXp(ref int level, ref long xpIntoLevel, long gained, int maxLevel) {
            if (level < 1) level = 1;
            // Already capped: banked XP is cleared and the gain is discarded.
            if (level >= maxLevel) { xpIntoLevel = 0; return 0; }
            // Holds the starting level, for the count returned.
            int startLevel = level;
            xpIntoLevel += Math.Max(0L, gained);
            while (level < maxLevel) {
                long need = XpToNext(level);
                if (xpIntoLevel < need) break;
                xpIntoLevel -= need;
                level += 1;
            }
            if (level >= maxLevel) xpIntoLevel = 0; // capped: nothing left to climb, nothing banked
            return level - startLevel;
        }
    }
}
