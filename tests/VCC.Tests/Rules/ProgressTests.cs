/*
 * Checks leveling, shiny odds and growing up: the XP curve, kill XP, rolling XP through several
 * levels up to a cap, the shiny chance with its combo and charm, and the level at which a creature
 * grows. Level and XP are passed by ref, so one pair of variables carries over from one call to
 * the next.
 */
using System.Collections.Generic;
using VCC.Core;
using Xunit;

namespace VCC.Tests.Rules
{
    /// <summary>The XP curve and level-ups, shiny odds and growing up.</summary>
    public class ProgressTests
    {
        [Fact]
        public void XpCurveAndKillXp()
        {
            Assert.Equal(20L, Leveling.XpToNext(0));
            Assert.Equal(160L, Leveling.XpToNext(4));
            Assert.Equal(90L, Leveling.KillXp(5, 2, false, 1f));
            // The boss flag multiplies 90 by 15 to give 1350; a zero multiplier still gives 1.
            Assert.Equal(1350L, Leveling.KillXp(5, 2, true, 1f));
            Assert.Equal(1L, Leveling.KillXp(5, 2, false, 0f));
        }

        [Fact]
        public void AddXpRollsThroughLevelsAndStopsAtTheCap()
        {
            int level = 1; long xp = 0;
            // 20 (1->2) + 57 (2->3) = 77, 3 left over.
            Assert.Equal(2, Leveling.AddXp(ref level, ref xp, 80, 10));
            Assert.Equal(3, level);
            Assert.Equal(3L, xp);
            // From level 3 with a cap of 4, a huge grant gives one level and XP ends at 0, so the
            // surplus is dropped at the cap.
            Assert.Equal(1, Leveling.AddXp(ref level, ref xp, 100000, 4));
            Assert.Equal(4, level);
            Assert.Equal(0L, xp);
            // At the cap nothing is added, not even stored XP.
            Assert.Equal(0, Leveling.AddXp(ref level, ref xp, 50, 4));
            Assert.Equal(0L, xp);
        }

        [Fact]
        public void ShinyOddsComboAndCharm()
        {
            Assert.Equal(2f / 4096f, ShinyMath.Chance(4096, 2f), 7);
            Assert.Equal(1f, ShinyMath.Chance(0, 1f));
            // A 0.5 multiplier leaves the chance at the base 1 in 100 rather than lowering it.
            Assert.Equal(1f / 100f, ShinyMath.Chance(100, 0.5f), 7);
            Assert.Equal(4, ShinyMath.NextCombo("Boar", 3, "Boar"));
            // A different name resets the combo to 1.
            Assert.Equal(1, ShinyMath.NextCombo("Boar", 3, "Neck"));
            Assert.True(ShinyMath.ComboActive(5, 5));
            Assert.False(ShinyMath.ComboActive(5, 0));
            // The two bonuses add to 1, then the charm multiplies the sum; when both flags are
            // off, the 0.5 charm leaves it at 1.
            Assert.Equal((1f + 0.5f + 0.25f) * 2f, ShinyMath.Multiplier(true, 0.5f, true, 0.25f, 2f), 4);
            Assert.Equal(1f, ShinyMath.Multiplier(false, 0.5f, false, 0.25f, 0.5f), 4);
            // "B" appears twice and is counted twice, so duplicates each count.
            Assert.Equal(2, ShinyMath.CharmMissing(new[] { "A", "B", "B", "C" }, new HashSet<string> { "A", "C" }));
        }

        [Fact]
        public void GrowsUpOnlyAtItsLevelAndOnlyIfItGrows()
        {
            Assert.Equal(8, GrowMath.LevelFor(3, 5));
            Assert.True(GrowMath.Ready(8, 3, 5));
            Assert.False(GrowMath.Ready(7, 3, 5));
            // A zero second argument means it never grows, even at level 50.
            Assert.False(GrowMath.Ready(50, 3, 0));
        }
    }
}
