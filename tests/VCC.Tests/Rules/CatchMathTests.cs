/*
 * Checks the catch chance factor by factor, then the capture timeline that turns the chance into
 * four checks and a shake count. Every test starts from the neutral Plain input and changes only
 * the fields under test, so each product of factors can be traced.
 */
using VCC.Core;
using Xunit;

namespace VCC.Tests.Rules
{
    /// <summary>The catch chance, its four checks and the shake count.</summary>
    public class CatchMathTests
    {
        /// <summary>
        /// With full-health fraction 0, level at the band minimum, equal tiers and all multipliers
        /// 1, the chance equals BaseRate.
        /// </summary>
        static CatchInput Plain() => new CatchInput
        {
            BaseRate = 0.5f, OrbMultiplier = 1f, CreatureTier = 1, OrbTier = 1, HealthFraction = 0f,
            Level = 1, BandMin = 1, GlobalMultiplier = 1f, BossMultiplier = 1f,
        };

        [Fact]
        public void LowerTierOrbIsTaxedPerTier()
        {
            var i = Plain();
            i.CreatureTier = 3;
            // The creature is two tiers above the orb, so 0.35 is applied twice: 0.5 × 0.1225 ≈
            // 0.061.
            Assert.Equal(0.5f * 0.35f * 0.35f, CatchMath.Chance(i), 4);
        }

        [Fact]
        public void HealthLevelAndStarsLowerTheChance()
        {
            var i = Plain();
            i.HealthFraction = 1f;   // 1/3
            i.Level = 6;             // 5 over the band minimum: 0.8
            i.Stars = 1;             // 0.75
            Assert.Equal(0.5f / 3f * 0.8f * 0.75f, CatchMath.Chance(i), 4);
            // At 0.04 per level, 39 levels over would go negative, but the result is 0.5, which
            // acts as a floor.
            Assert.Equal(0.5f, CatchMath.LevelFactor(40, 1));
            // One star gives 0.75 and two stars give 0.5, so each star removes 0.25.
            Assert.Equal(0.5f, CatchMath.StarFactor(2));
        }

        [Fact]
        public void OnlyTheFirstStateCountsButStunStacks()
        {
            var i = Plain();
            i.BaseRate = 0.2f;
            i.Sleeping = true; i.Unaware = true; i.UnawareMultiplier = 3f; i.Staggered = true;
            i.Stunned = true; i.StunBonus = 0.5f;
            // Only one 1.5 comes from sleeping, unaware ×3 and staggered together, so only the
            // first state counts; the stun bonus 0.5 adds the other ×1.5.
            Assert.Equal(0.2f * 1.5f * 1.5f, CatchMath.Chance(i), 4);
        }

        [Fact]
        public void BossSkipsTheLevelPenaltyAndUsesItsMultiplier()
        {
            var i = Plain();
            i.Boss = true; i.Level = 30; i.BossMultiplier = 0.1f;
            // 0.5 × 0.1 = 0.05: level 30 has no effect on a boss.
            Assert.Equal(0.05f, CatchMath.Chance(i), 4);
        }

        [Fact]
        public void ChanceIsCappedAndNaNNeverCatches()
        {
            var i = Plain();
            i.BaseRate = 5f;
            Assert.Equal(CatchMath.MaxChance, CatchMath.Chance(i));
            i.BaseRate = float.NaN;
            // NaN gives 0 instead of spreading through the comparison.
            Assert.Equal(0f, CatchMath.Chance(i));
        }

        [Fact]
        public void EachOfFourChecksPassesOnTheFourthRootOfTheChance()
        {
            // 0.4096 = 0.8^4: rolls under 0.8 pass, and the first failing roll stops the checks.
            var rolls = new[] { 0.1f, 0.79f, 0.81f, 0.0f };
            int n = 0;
            Assert.Equal(2, CaptureTimeline.Passed(0.4096f, () => rolls[n++]));
            // The third roll, 0.81, fails, so only three rolls are drawn and the fourth is never
            // used.
            Assert.Equal(3, n);
            Assert.Equal(4, CaptureTimeline.Passed(0.4096f, () => 0.79f));
            int drawn = 0;
            // A zero chance returns at once without drawing.
            Assert.Equal(0, CaptureTimeline.Passed(0f, () => { drawn++; return 0f; }));
            Assert.Equal(0, drawn);
        }

        [Fact]
        public void FourPassesCatchButShowOnlyThreeShakes()
        {
            Assert.True(CaptureTimeline.Caught(4));
            Assert.False(CaptureTimeline.Caught(3));
            Assert.Equal(3, CaptureTimeline.ShakesFor(4));
            // The duration is 1.1 + 3 shakes × 0.8 + 0.15 = 3.65.
            Assert.Equal(1.1f + 3 * 0.8f + 0.15f, CaptureTimeline.Outcome(4, true), 4);
        }
    }
}
