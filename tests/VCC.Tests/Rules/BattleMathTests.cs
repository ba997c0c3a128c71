/*
 * Pins the battle formulas to hand-computed numbers: type effectiveness and its verdict, hit and
 * move shares, run chance, turn order, end-of-turn outcomes, the wild creature's move choice and
 * move unlocks. Every random input is passed in as a fixed roll or a constant lambda, so each
 * assertion is deterministic.
 */
using VCC.Core;
using Xunit;

namespace VCC.Tests.Rules
{
    /// <summary>Damage, type effectiveness, run chance, turn order and move unlocks.</summary>
    public class BattleMathTests
    {
        [Fact]
        public void EffectivenessIsTheDamageWeightedModifier()
        {
            // Damage and modifier arrays are indexed by the type constants and sized
            // BattleMath.Types.
            var d = new float[BattleMath.Types];
            d[BattleMath.Slash] = 10f;
            d[BattleMath.Fire] = 10f;
            var mods = new int[BattleMath.Types];
            mods[BattleMath.Fire] = 6;   // double damage
            // Half the damage is neutral and half is doubled, so the damage-weighted result is (10
            // × 1 + 10 × 2) / 20 = 1.5.
            float e = BattleMath.Effectiveness(d, mods);
            Assert.Equal(1.5f, e, 4);
            Assert.Equal(Verdict.SuperEffective, BattleMath.VerdictOf(e));
            // Modifiers 3 and 4 both mean immunity here, so both types weigh zero and the verdict
            // is NoEffect.
            mods[BattleMath.Slash] = 3;
            mods[BattleMath.Fire] = 4;   // immune to both
            Assert.Equal(Verdict.NoEffect, BattleMath.VerdictOf(BattleMath.Effectiveness(d, mods)));
            // 0.75 is below neutral but not zero, so verdicts sit in bands on either side of 1.
            Assert.Equal(Verdict.Resisted, BattleMath.VerdictOf(0.75f));
            // With no damage at all there is nothing to weight, and the result is neutral 1 rather
            // than a division by zero.
            Assert.Equal(1f, BattleMath.Effectiveness(new float[BattleMath.Types], mods));
        }

        [Fact]
        public void HitShareRisesWithDamageBetweenItsBounds()
        {
            // The expected value is 0.1 + 0.4 × (1 − e⁻¹) ≈ 0.353: the share climbs from the lower
            // bound 0.1 toward the upper bound 0.5 and saturates.
            Assert.Equal(0.1f + 0.4f * (1f - (float)System.Math.Exp(-1)), BattleMath.HitFraction(25f, 100f, 1f, 0.1f, 0.5f), 4);
            // A zero second argument gives 0, not the lower bound.
            Assert.Equal(0f, BattleMath.HitFraction(25f, 0f, 1f, 0.1f, 0.5f));
            // A weaker move takes ratio^0.8 of the best move's share.
            float top = BattleMath.HitFraction(20f, 100f, 1f, 0.1f, 0.5f);
            // A move doing 10 against a best of 20 has a ratio of 0.5, so it gets 0.5^0.8 ≈ 0.574
            // of the top share.
            Assert.Equal(top * (float)System.Math.Pow(0.5, 0.8), BattleMath.MoveFraction(10f, 20f, 100f, 1f, 0.1f, 0.5f), 4);
            Assert.Equal(1.5f, BattleMath.DamageFactor(0.3f, 200f, 40f, 1f), 4);
            Assert.Equal(0.5f, BattleMath.ArmorFactor(60f), 4);
        }

        [Fact]
        public void RunChanceGrowsWithSpeedAndTriesAndIsCutAgainstBosses()
        {
            Assert.Equal(0.775f, BattleMath.RunChance(0.5f, 1.5f, 1f, 1, false), 4);
            // The boss result is exactly 0.3 × 0.775, so the boss flag cuts the chance to 30 %.
            Assert.Equal(0.2325f, BattleMath.RunChance(0.5f, 1.5f, 1f, 1, true), 4);
            // Even with a zero first argument and no earlier tries, the chance comes out at 0.1.
            Assert.Equal(0.1f, BattleMath.RunChance(0f, 1f, 10f, 0, false), 4);
        }

        [Fact]
        public void TurnOrderIsPriorityThenSpeedThenTheCoin()
        {
            // Run beats Move even though A is slower (1 against 9), so action priority is checked
            // before speed.
            Assert.True(BattleRules.AFirst(ActionKind.Run, ActionKind.Move, 1f, 9f, 0.9));
            // A is faster but still moves second, so Orb outranks Move.
            Assert.False(BattleRules.AFirst(ActionKind.Move, ActionKind.Orb, 9f, 1f, 0.1));
            // Same kind of action: the faster side goes first whatever the coin shows.
            Assert.True(BattleRules.AFirst(ActionKind.Move, ActionKind.Move, 2f, 1f, 0.9));
            // At equal speed the coin decides: 0.4 favours A and 0.6 favours B.
            Assert.True(BattleRules.AFirst(ActionKind.Move, ActionKind.Move, 1f, 1f, 0.4));
            Assert.False(BattleRules.AFirst(ActionKind.Move, ActionKind.Move, 1f, 1f, 0.6));
        }

        [Fact]
        public void EvaluateEndsInTheStatedOrder()
        {
            // With every flag set the result is Caught, so a catch is checked before any win or
            // loss.
            Assert.Equal(Outcome.Caught, BattleRules.Evaluate(true, true, true, true, false, 99, 10));
            // When the third and fourth flags are both set, Won comes before Lost.
            Assert.Equal(Outcome.Won, BattleRules.Evaluate(false, false, true, true, false, 0, 10));
            // The fifth flag turns what would be Lost into ForcedSwitch.
            Assert.Equal(Outcome.ForcedSwitch, BattleRules.Evaluate(false, false, false, true, true, 0, 10));
            Assert.Equal(Outcome.Lost, BattleRules.Evaluate(false, false, false, true, false, 0, 10));
            // When the sixth argument reaches the seventh (10 of 10), the result is Draw; with a
            // seventh of 0 the battle continues.
            Assert.Equal(Outcome.Draw, BattleRules.Evaluate(false, false, false, false, false, 10, 10));
            Assert.Equal(Outcome.Continue, BattleRules.Evaluate(false, false, false, false, false, 10, 0));
        }

        [Fact]
        public void WildPicksTheBestMoveAndHealsOnlyWhenHurt()
        {
            // Entry 3 has the highest Expected value but is not usable; entry 1 is a heal.
            var moves = new[]
            {
                new MoveScore { Usable = true, Expected = 10f, Effectiveness = 1f },
                new MoveScore { Usable = true, Heal = true },
                new MoveScore { Usable = true, Expected = 8f, Effectiveness = 1.5f },
                new MoveScore { Usable = false, Expected = 99f, Effectiveness = 1f },
            };
            // Entry 2 wins with the lower Expected value (8 against 10), so effectiveness 1.5
            // counts in the score, and the unusable 99 is ignored.
            Assert.Equal(2, BattleRules.WildChoose(moves, 1f, 1f, () => 0.0));
            var weak = new[] { new MoveScore { Usable = true, Expected = 1f, Effectiveness = 1f }, moves[1] };
            // At 0.2 health the heal is chosen over a weak attack; at 0.9 (next line) the attack
            // is chosen.
            Assert.Equal(1, BattleRules.WildChoose(weak, 0.2f, 1f, () => 0.0));
            Assert.Equal(0, BattleRules.WildChoose(weak, 0.9f, 1f, () => 0.0));
            // With no usable move the result is −1.
            Assert.Equal(-1, BattleRules.WildChoose(new[] { moves[3] }, 1f, 1f, () => 0.0));
        }

        [Fact]
        public void MovesUnlockByLevelAndADamagingOneIsAlwaysShown()
        {
            // Index 0 unlocks at the base level 5; index 3 unlocks at 11.
            Assert.Equal(5, BattleMath.UnlockLevel(0, 5, 3));
            Assert.Equal(11, BattleMath.UnlockLevel(3, 5, 3));
            var levels = new[] { 1, 2, 3, 4, 5 };
            // All five moves damage and all are unlocked by level 9, yet only indices 1–4 are
            // shown: four at most, and the earliest is dropped.
            Assert.Equal(new[] { 1, 2, 3, 4 }, BattleMath.ShownMoves(levels, new[] { true, true, true, true, true }, 9));
            // Move 0 is the only damaging one, so it stays and move 1 is dropped instead.
            Assert.Equal(new[] { 0, 2, 3, 4 }, BattleMath.ShownMoves(levels, new[] { true, false, false, false, false }, 9));
            // At level 1 neither move (5 and 6) is unlocked, yet move 0 is still shown, so at
            // least one damaging move always appears.
            Assert.Equal(new[] { 0 }, BattleMath.ShownMoves(new[] { 5, 6 }, new[] { true, true }, 1));
            Assert.Equal(2, BattleMath.CooldownTurns(10f, false));
            Assert.Equal(2, BattleMath.CooldownTurns(2f, true));
            // The expected pick is index 1: index 2 has the lowest first value but its flag is
            // false, and index 0's value of 2 is higher.
            Assert.Equal(1, BattleMath.AlwaysReady(new[] { 2, 1, 0 }, new[] { 1f, 1f, 1f }, new[] { true, true, false }));
        }
    }
}
