/*
 * Checks the party rules for search and release refusals, the companion mode cycle, and the
 * champion's choices of move, switch, heal, level, price and rematch. Each assertion uses small
 * literal inputs, and tuples stand for the option lists the champion chooses from.
 */
using System.Collections.Generic;
using VCC.Core;
using Xunit;

namespace VCC.Tests.Rules
{
    /// <summary>Party search and release rules, the companion mode cycle and champion choices.</summary>
    public class PartyAndChampionTests
    {
        [Fact]
        public void EverySearchWordMustBeInSomeField()
        {
            // "wolf" matches "Grey Wolf", so matching ignores case, and "5" is found in "lvl 5";
            // in the next line "6" is found nowhere, so the whole search fails.
            Assert.True(PartyRules.Matches("wolf 5", new[] { "Grey Wolf", "lvl 5" }));
            Assert.False(PartyRules.Matches("wolf 6", new[] { "Grey Wolf", "lvl 5" }));
            // A blank query matches even when there are no fields.
            Assert.True(PartyRules.Matches("  ", new string[0]));
        }

        [Fact]
        public void ReleaseRefusalsAndTheirSummary()
        {
            // With every flag set, "locked" is reported first; the last flag alone gives "being
            // traded".
            Assert.Equal("locked", PartyRules.CantRelease(true, true, true, true));
            Assert.Equal("being traded", PartyRules.CantRelease(false, false, false, true));
            Assert.Null(PartyRules.CantRelease(false, false, false, false));
            // Null entries are skipped, and the most frequent reason comes first with its count.
            Assert.Equal("3 locked, 1 at a den, 1 out",
                PartyRules.Skipped(new[] { "out", "locked", "at a den", "locked", null, "locked" }));
        }

        [Fact]
        public void ModesCycleAndUnknownValuesFallBackToDefend()
        {
            Assert.Equal(CompanionMode.Attack, CompanionModes.Next(CompanionMode.Defend));
            Assert.Equal(CompanionMode.Defend, CompanionModes.Next(CompanionMode.Passive));
            // 42 is not a defined mode, so it falls back to Defend.
            Assert.Equal(CompanionMode.Defend, CompanionModes.Of(42));
            Assert.Equal(CompanionMode.Stay, CompanionModes.Of((int)CompanionMode.Stay));
        }

        [Fact]
        public void ChampionPicksTheBestFreshOptionElseAnyUsable()
        {
            var options = new List<(bool usable, bool repeat, float score)>
            {
                (true, true, 9f), (true, false, 2f), (false, false, 50f), (true, false, 3f),
            };
            // Index 0 scores 9 but repeats, and index 2 scores 50 but is unusable, so the fresh
            // usable 3 at index 3 beats the 2.
            Assert.Equal(3, ChampionRules.Next(options));
            // When only a repeat is usable, it is still picked; with nothing usable the result is
            // −1.
            Assert.Equal(0, ChampionRules.Next(new List<(bool, bool, float)> { (true, true, 1f) }));
            Assert.Equal(-1, ChampionRules.Next(new List<(bool, bool, float)> { (false, false, 1f) }));
            // A second argument of 0.75 triggers a switch but 0.7 does not; a third argument of 0
            // blocks switching.
            Assert.True(ChampionRules.ShouldSwitch(0.4f, 0.75f, 1));
            Assert.False(ChampionRules.ShouldSwitch(0.4f, 0.7f, 1));
            Assert.False(ChampionRules.ShouldSwitch(0.1f, 1f, 0));
            Assert.True(ChampionRules.ShouldHeal(0.2f, 1, true));
            Assert.False(ChampionRules.ShouldHeal(0.2f, 1, false));
        }

        [Fact]
        public void ChampionLevelsRunesPricesAndRematches()
        {
            // The first call gives 13; in the second, 30 pushes the result past the maximum, so it
            // is clamped to 20.
            Assert.Equal(13, ChampionRules.MemberLevel(10, -2, 3, 2, 5, 0, 20));
            Assert.Equal(20, ChampionRules.MemberLevel(10, 30, 0, 2, 5, 0, 20));
            // A boss catch needs the rune bit for index 2 when the last flag is set; without that
            // flag no bit is needed.
            Assert.True(ChampionRules.BossCatchAllowed(true, 2, ChampionRules.RuneBit(2), true));
            Assert.False(ChampionRules.BossCatchAllowed(true, 2, ChampionRules.RuneBit(3), true));
            Assert.True(ChampionRules.BossCatchAllowed(true, 2, 0, false));
            // 3 × 1.5 = 4.5 becomes 5, and a zero base still costs 1.
            Assert.Equal(5, ChampionRules.Price(3, 1.5f));
            Assert.Equal(1, ChampionRules.Price(0, 1f));
            Assert.False(ChampionRules.CanBuy(4, 5));
            Assert.True(ChampionRules.RematchReady(0, 10, 5f));
            Assert.False(ChampionRules.RematchReady(100, 150, 2f));
            // 70 remain for the values where RematchReady was false.
            Assert.Equal(70L, ChampionRules.RematchIn(100, 150, 2f));
        }
    }
}
