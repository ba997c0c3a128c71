/*
 * Checks the bloodline helpers and the breeding odds: packing stat variation into an int,
 * bloodline growth multipliers, what the young inherit, star odds and shiny odds. Random rolls are
 * passed as lambdas or plain doubles, so each path is forced.
 */
using VCC.Core;
using Xunit;

namespace VCC.Tests.Rules
{
    /// <summary>Bloodlines, stat variation and breeding odds.</summary>
    public class BreedingMathTests
    {
        [Fact]
        public void VariationPacksIntoOneIntAndBack()
        {
            // −128, the lowest value a signed byte holds, still round-trips, so four values fit in
            // one int.
            var pct = new[] { -5, 0, 7, -128 };
            Assert.Equal(pct, BloodlineMath.Unpack(BloodlineMath.Pack(pct)));
            Assert.Equal(new int[4], BloodlineMath.Unpack(0));
            // A packed all-zero variation is not 0, so it stays distinct from the unpacked
            // default.
            Assert.NotEqual(0, BloodlineMath.Pack(new int[4]));
            Assert.Equal(Stat.Speed, BloodlineMath.Parse("spd"));
            // An unknown stat name gives null rather than a default stat.
            Assert.Null(BloodlineMath.Parse("luck"));
        }

        [Fact]
        public void BloodlineGrowthRaisesOneStatAndLowersAnother()
        {
            Assert.Equal(1.2f, BloodlineMath.Growth(Stat.Attack, Stat.Attack, Stat.Armor, 0.2f), 4);
            // Lowering with strength 2 would go below zero, but the result is 0.05, so the
            // multiplier has a floor.
            Assert.Equal(0.05f, BloodlineMath.Growth(Stat.Armor, Stat.Attack, Stat.Armor, 2f), 4);
            Assert.Equal(1f, BloodlineMath.Growth(Stat.Health, Stat.Attack, Stat.Armor, 0.2f), 4);
            Assert.Equal(2.31f, BloodlineMath.Mult(12, 2, 0.1f, 1.2f, 5), 4);
            // The expected value is 1.1 squared, which is two 10 % steps compounded.
            Assert.Equal(1.1f * 1.1f, BloodlineMath.SpeedMult(50, 1, 0.1f, 1f, 10, 0.1f), 4);
            Assert.Equal("great", BloodlineMath.Quality(8, 10));
            Assert.Equal("poor", BloodlineMath.Quality(-4, 10));
        }

        [Fact]
        public void YoungInheritAParentsBloodlineAndTheAverageVariation()
        {
            var rolls = new[] { 0.1, 0.7 };
            int n = 0;
            // Rolls 0.1 then 0.7 keep a parent's bloodline, here the second parent's 22.
            Assert.Equal(22, BloodlineMath.InheritBloodline(11, 22, 0.5f, () => rolls[n++], () => 99));
            // A 0.9 roll takes the new value from the last delegate instead.
            Assert.Equal(99, BloodlineMath.InheritBloodline(11, 22, 0.5f, () => 0.9, () => 99));
            // Average 5 with the middle jitter roll adds nothing; the cap clamps.
            Assert.Equal(new[] { 5, 10, -10, 0 },
                BloodlineMath.InheritVariation(new[] { 4, 10, -10, 0 }, new[] { 6, 20, -20, 0 }, () => 0.5, 3, 10));
            // The same seed string yields the same first roll.
            Assert.Equal(BloodlineMath.SeededFrom("x")(), BloodlineMath.SeededFrom("x")());
        }

        [Fact]
        public void StarOddsSumToOneAndMatchTheRolls()
        {
            var odds = BreedMath.StarOdds(2, 0, 0.5f);
            // 0.475 + 0.025 + 0.5 = 1 for two stars, zero and 0.5.
            Assert.Equal(0.475f, odds[0], 4);
            Assert.Equal(0.025f, odds[1], 4);
            Assert.Equal(0.5f, odds[2], 4);
            Assert.Equal(2, BreedMath.RollStars(2, 0, 0.5f, 0.1, 0.9, 0.01));
            Assert.Equal(1, BreedMath.RollStars(2, 0, 0.5f, 0.9, 0.9, 0.01));
            Assert.Equal(0, BreedMath.RollStars(2, 0, 0.5f, 0.9, 0.1, 0.5));
        }

        [Fact]
        public void ShinyParentsDivideTheOdds()
        {
            // Two shiny parents at 2 turn 1 in 500 into 1 in 125.
            Assert.Equal(125, BreedMath.ShinyOdds(500, 2, 2f));
            // A factor below 1 leaves the odds at 500 rather than making them worse.
            Assert.Equal(500, BreedMath.ShinyOdds(500, 2, 0.5f));
            // Zero odds are raised to 1 in 1.
            Assert.Equal(1, BreedMath.ShinyOdds(0, 0, 2f));
        }
    }
}
