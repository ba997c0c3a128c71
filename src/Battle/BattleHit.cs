/*
 * Applies one battle move as a real Character.Damage call, scaling the move's damage types so the
 * hit removes a computed share of the target's maximum health. The share comes from move power,
 * stars, attack and armor stats, a random spread, critical and boss factors, then world
 * difficulty. While Damage runs, Applying is true and IsAllowed accepts only that target. Heal
 * restores a fraction of maximum health, and FixLastHit assigns credit to a last hit that has no
 * attacker.
 */
using UnityEngine;
using VCC.Core;

namespace VCC.Battle
{
    public static class BattleHit
    {
        private static Character _target;

        public static bool Applying { get; private set; }

        public static bool IsAllowed(Character c)
        {
            return Applying && c != null && c == _target;
        }

        public static HitResult Apply(Battler attacker, Battler target, Move move, System.Random rng)
        {
            // Returned unchanged by the early exits, with Landed false and neutral effectiveness.
            HitResult r = new HitResult { Effectiveness = 1f, Verdict = Verdict.Normal };
            Character tc = target != null ? target.C : null;
            if (tc == null || tc.IsDead() || attacker?.C == null || move == null) { return r; }

            float total = BattleMath.Total(move.Damages);
            if (total <= 0f) { return r; }

            float hp = tc.GetMaxHealth();
            // The star and attack-stat factor scales both the move's power and the attacker's best
            // power.
            float atkFactor = BattleMath.StarFactor(attacker.Stars) *
                Stats.AttackMult(Stats.ZdoOf(attacker.C));
            float f = BattleMath.MoveFraction(total * atkFactor, attacker.BestPower * atkFactor,
                hp, VccConfig.BattleDamageScale.Value,
                VccConfig.BattleMinHit.Value, VccConfig.BattleMaxHit.Value);
            // Random spread of 85% to 100%.
            f *= 0.85f + 0.15f * (float)rng.NextDouble();

            // A 1-in-16 critical chance, worth 1.5 times.
            r.Crit = rng.NextDouble() < 0.0625;
            if (r.Crit) { f *= 1.5f; }
            if (target.Boss) { f *= 0.35f; }
            f *= BattleMath.ArmorFactor(Stats.Armor(Stats.Of(tc)));

            Vector3 here = tc.transform.position;
            float wild = 1f;
            // wild gathers the world difficulty and damage-rate scales and stays 1 without a Game
            // instance; it doubles on a staggering target and is floored at 0.0001 before
            // DamageFactor.
            if (Game.instance != null)
            {
                wild = Game.instance.GetDifficultyDamageScalePlayer(here) * Game.m_enemyDamageRate *
                       Game.instance.GetDifficultyDamageScaleEnemy(here) * Game.m_playerDamageRate;
            }
            if (tc.IsStaggering()) { wild *= 2f; }

            float mult = BattleMath.DamageFactor(f, hp, total, Mathf.Max(0.0001f, wild));
            // The hit cannot be blocked or dodged and carries no push or stagger, so only its
            // damage counts.
            HitData hit = new HitData
            {
                m_damage = MoveBook.Types(move.Damages, mult),
                m_point = tc.GetCenterPoint(),
                m_dir = (tc.GetCenterPoint() - attacker.C.GetCenterPoint()).normalized,
                m_pushForce = 0f,
                m_backstabBonus = 1f,
                m_staggerMultiplier = 0f,
                m_blockable = false,
                m_dodgeable = false,
                m_ranged = move.Ranged,
                m_hitType = HitData.HitType.EnemyHit
            };
            hit.SetAttacker(attacker.C);
            // The move's status effect rides on the hit only when it has one and its chance roll
            // passes.
            if (move.SeHash != 0 && rng.NextDouble() < move.SeChance)
            {
                hit.m_statusEffectHash = move.SeHash;
            }

            r.Effectiveness = BattleMath.Effectiveness(move.Damages, target.Mods());
            r.Verdict = BattleMath.VerdictOf(r.Effectiveness);

            // Dealt is measured from the health change, so it reports what Damage actually
            // removed, never below zero.
            float before = tc.GetHealth();
            Applying = true;
            _target = tc;
            try
            {
                // Applying and _target are cleared in finally even if Damage throws.
                tc.Damage(hit);
            }
            finally
            {
                Applying = false;
                _target = null;
            }
            r.Dealt = Mathf.Max(0f, before - tc.GetHealth());
            r.Landed = true;
            return r;
        }

        public static float Heal(Battler b, float frac)
        {
            if (b?.C == null || b.C.IsDead()) { return 0f; }
            // frac is clamped to 0–1; the return value is the health actually gained, not the
            // amount asked for.
            float amount = b.C.GetMaxHealth() * Mathf.Clamp01(frac);
            float before = b.C.GetHealth();
            b.C.Heal(amount, true);
            return Mathf.Max(0f, b.C.GetHealth() - before);
        }

        public static void FixLastHit(Character victim, Character credit)
        {
            if (victim == null || credit == null || victim.m_lastHit == null) { return; }
            // An existing attacker on the last hit is never replaced.
            if (victim.m_lastHit.GetAttacker() == null)
            {
                victim.m_lastHit.SetAttacker(credit);
            }
        }
    }
}
