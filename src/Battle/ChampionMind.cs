using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VCC.Core;
using VCC.Wild;

namespace VCC.Battle
{
    /// <summary>
    /// How their side fights: the strongest move for the position, and switching when
    /// a better member is waiting. Runs off the same move list as the player's own fights.
    /// </summary>
    public static class ChampionMind
    {
        /// <summary>
        /// How a <paramref name="prefab"/> stands against <paramref name="against"/>: its strongest
        /// effectiveness into their resistances over their strongest effectiveness into its own.
        /// Above 1 it wins the exchanges; far below, it dies before it hits.
        /// </summary>
        public static float Matchup(string prefab, int level, int floor, Battler against)
        {
            if (against?.C == null)
            {
                // With no opponent on the field the matchup is neutral.
                return 1f;
            }
            float mine = BestEffect(MoveBook.Usable(prefab, level, floor), against.Mods());
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            // An unknown prefab gets ten zero modifiers, which is the engine's Normal for every
            // damage type.
            int[] theirs = go != null && go.GetComponent<Character>() is Character ch ? ModsOf(ch.m_damageModifiers) : new int[BattleMath.Types];
            float their = BestEffect(against.Moves, theirs);
            // Their side is floored at 0.25 to bound the ratio: mine 1.5 against theirs 0.1 gives
            // 1.5 / 0.25 = 6.
            return mine / Mathf.Max(0.25f, their);
        }

        private static float BestEffect(List<Move> moves, int[] mods)
        {
            float best = 0f;
            foreach (Move m in moves)
            {
                if (m != null && m.Damaging)
                {
                    best = Mathf.Max(best, BattleMath.Effectiveness(m.Damages, mods));
                }
            }
            // A side with no damaging move counts as 0.5, not 0, so a matchup never reaches zero
            // from this.
            return best > 0f ? best : 0.5f;
        }

        /// <summary>Damage modifiers in the engine's enum order.</summary>
        public static int[] ModsOf(HitData.DamageModifiers m)
        {
            // This order must match Move.Damages and what BattleMath.Effectiveness indexes.
            return new[]
            {
                (int)m.m_blunt, (int)m.m_slash, (int)m.m_pierce, (int)m.m_chop, (int)m.m_pickaxe,
                (int)m.m_fire, (int)m.m_frost, (int)m.m_lightning, (int)m.m_poison, (int)m.m_spirit
            };
        }

        /// <summary>
        /// Who to send in next, scored by how each member's moves count against what is on the field.
        /// </summary>
        public static int Next(BattleSession s)
        {
            Foe foe = s.Foe;
            // Scores keep Team order; fainted members score 0 and the member already out isn't
            // usable.
            return ChampionRules.Next(foe.Team.Select((m, i) =>
                (usable: !m.Fainted && i != foe.Index, m.Ace, score: m.Fainted ? 0f : Matchup(m.Prefab, m.Level, m.Floor, s.Mine))).ToList());
        }

        /// <summary>
        /// Their action for the turn: top them up when they're at death's door and can afford it, swap
        /// to a member that favours the fight when the one out is at a disadvantage, otherwise their
        /// strongest move.
        /// </summary>
        public static BattleAction Choose(BattleSession s, System.Func<float, BattleAction> bestMove)
        {
            Foe foe = s.Foe;
            FoeMember cur = foe.Out;
            // An ace or the last member standing is flagged to ChampionRules.ShouldHeal.
            if (cur != null && ChampionRules.ShouldHeal(s.Wild.HpFrac, foe.Potions, cur.Ace || foe.Left <= 1))
            {
                return BattleAction.Of(ActionKind.Salve, 0, null);
            }
            // Switching needs switches left and another member still standing.
            if (cur != null && foe.Switches > 0 && foe.Left > 1)
            {
                float mine = Matchup(cur.Prefab, cur.Level, cur.Floor, s.Mine);
                int best = -1;
                float bestScore = 0f;
                for (int i = 0; i < foe.Team.Count; i++)
                {
                    FoeMember m = foe.Team[i];
                    // The ace is never switched in from here; any member scoring above 0 can be
                    // picked.
                    if (i == foe.Index || m.Fainted || m.Ace)
                    {
                        continue;
                    }
                    float sc = Matchup(m.Prefab, m.Level, m.Floor, s.Mine);
                    if (sc > bestScore)
                    {
                        bestScore = sc;
                        best = i;
                    }
                }
                if (best >= 0 && ChampionRules.ShouldSwitch(mine, bestScore, foe.Switches))
                {
                    return BattleAction.Of(ActionKind.Switch, best, null);
                }
            }
            return bestMove(cur != null && cur.Ace ? 1f : 0.9f);
        }
    }
}
