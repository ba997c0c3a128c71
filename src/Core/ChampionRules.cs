using System;
using System.Collections.Generic;

namespace VCC.Core
{
    // The pure, Unity-free rules of duelling: how good a spot looks, what level a challenger
    // fights at, which move comes next, when to switch or heal, and what a rematch costs.
    public static class ChampionRules
    {
        public const float MaxUnevenness = 1.4f;
        public const int MaxBlockedDirections = 6;

        public static float SpotScore(float distance, float unevenness, int clutter)
        {
            // Lower is better. Each unit of unevenness costs as much as 6 units of distance, and
            // each clutter item as much as 4. For example, distance 10, unevenness 0.5 and clutter
            // 2 score 10 + 3 + 8 = 21.
            return distance + 6f * unevenness + 4f * clutter;   // lower is better
        }

        // The challenger is offset from its band by how many rematches it has won (capped).
        public static int MemberLevel(int bandMax, int offset, int rematchWins, int step, int maxBonus, int globalOffset, int maxLevel)
        {
            // Negative inputs count as zero. For example, step 2, three wins and maxBonus 5 give
            // min(5, 6) = 5.
            int bonus = Math.Min(Math.Max(0, maxBonus), Math.Max(0, step) * Math.Max(0, rematchWins));
            // The result always lies between 1 and max(1, maxLevel). For example, bandMax 10,
            // offset -2, bonus 5, globalOffset 0 and maxLevel 20 give 13.
            return Math.Max(1, Math.Min(Math.Max(1, maxLevel), bandMax + offset + bonus + globalOffset));
        }

        // The best-scoring usable option that is not a repeat; failing that, the first usable one.
        // Returns -1 when none is usable.
        public static int Next(IList<(bool usable, bool repeat, float score)> options)
        {
            int best = -1;
            float bestScore = float.MinValue;
            for (int i = 0; i < options.Count; i++)
                if (options[i].usable && !options[i].repeat && options[i].score > bestScore)
                {
                    bestScore = options[i].score;
                    best = i;
                }
            if (best >= 0) return best;
            // The fallback ignores score and repeats, so a usable repeat is still picked over
            // nothing.
            for (int i = 0; i < options.Count; i++)
                if (options[i].usable) return i;
            return -1;
        }

        // Switch out when the current body is doing badly and a clearly better one is available.
        public static bool ShouldSwitch(float current, float best, int switchesLeft)
        {
            // For example, at current 0.4 the best must reach 0.75, because 0.6 is below the
            // floor. From 0.5 upward it never switches.
            return switchesLeft > 0 && current < 0.5f && best >= Math.Max(0.75f, current * 1.5f);
        }

        // Heal only the ace or the last body, and only when it is low and a potion is left.
        public static bool ShouldHeal(float hpFrac, int potions, bool aceOrLast)
        {
            return potions > 0 && aceOrLast && hpFrac < 0.30f;
        }

        // A boss catch is allowed when the gate is off, the tier has no champion, or its rune is held.
        public static bool BossCatchAllowed(bool gateOn, int tier, int runeMask, bool tierHasChampion)
        {
            // Tiers outside 0..30 have no bit in the mask, so they are always allowed.
            return !gateOn || !tierHasChampion || tier < 0 || tier > 30 || (runeMask & (1 << tier)) != 0;
        }

        public static int RuneBit(int tier)
        {
            return tier >= 0 && tier <= 30 ? 1 << tier : 0;
        }

        public static int Price(int n, float multiplier)
        {
            // Rounds half away from zero, so n 3 at multiplier 1.5 gives 4.5 and then 5. The price
            // is never below 1, even when n is 0.
            return Math.Max(1, (int)Math.Round(Math.Max(0, n) * Math.Max(0f, multiplier), MidpointRounding.AwayFromZero));
        }

        public static bool CanBuy(int have, int price)
        {
            return price > 0 && have >= price;
        }

        public static bool RematchReady(long lastBattle, long now, float minutes)
        {
            // A lastBattle of zero or less means no battle yet, so the rematch is ready at once.
            // Minutes become seconds, so 1.5 minutes is 90.
            return lastBattle <= 0 || now - lastBattle >= (long)(Math.Max(0f, minutes) * 60);
        }

        public static long RematchIn(long lastBattle, long now, float minutes)
        {
            // For example, with a 2-minute wait (120 s) and 50 s elapsed, the result is 70. It
            // never goes below zero.
            return lastBattle <= 0 ? 0 : Math.Max(0L, (long)(Math.Max(0f, minutes) * 60) - (now - lastBattle));
        }
    }
}
