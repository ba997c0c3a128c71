using UnityEngine;
using VCC.Battle;
using VCC.Core;
using VCC.Net;

namespace VCC.Catching
{
    /// <summary>
    /// The capture orb's status effect: on the hit it arms once, rolls the catch and times the
    /// outcome, holds a flying creature in place while the outcome plays, then resolves the catch
    /// on the next frame.
    /// </summary>
    /// <remarks>
    /// Lifetime runs 3s past CaptureTimeline.Longest, so every outcome resolves before the effect ends.
    /// </remarks>
    public class SE_Capture : StatusEffect
    {
        private Character _thrower;
        private long _throwerId;
        private ZDOID _throwerZdo;   // the thrower's ZDOID
        private bool _armed, _done;
        private CatchRoll _roll;
        private float _resolveAt;

        /// <summary>
        /// With a longest outcome of 8s, an effect lives 11s.
        /// </summary>
        public static float Lifetime => CaptureTimeline.Longest + 3f;

        // The orb's tier, set on each orb's own effect.
        public int m_vccTier = 1;

        public override void Setup(Character character)
        {
            base.Setup(character);
            // Every applied instance gets the full Lifetime, whatever ttl it came with.
            m_ttl = Lifetime;
        }

        /// <summary>
        /// Remembers the thrower's skill level, handed in before the hit arms the effect.
        /// </summary>
        private float _throwerSkill = -1f;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // Zero or negative levels are ignored and leave -1. After arming, the value is frozen.
            if (!_armed && skillLevel > 0f) { _throwerSkill = skillLevel; }
        }

        // The hit: arm once, roll the catch and time the outcome.
        public override void SetAttacker(Character attacker)
        {
            if (_done || attacker == null) { return; }
            // A second hit doesn't reroll. Only a player attacker gets the refund and the message.
            if (_armed)
            {
                // Already holding a creature: give the orb back to the thrower and tell them.
                if (attacker is Player again)
                {
                    bool refunded = VccRpc.Refund(again.GetPlayerID(), m_vccTier);
                    VccRpc.Tell(again.GetPlayerID(), "That one is already in an orb!" + (refunded ? " The orb comes back to you." : ""));
                }
                return;
            }
            _armed = true;
            _thrower = attacker;
            // Non-player throwers get id 0, which skips the roll and ends the effect.
            _throwerId = attacker is Player tp ? tp.GetPlayerID() : 0L;
            _throwerZdo = attacker.GetZDOID();
            // Resets the effect's clock so _resolveAt counts from the hit, not from when the
            // effect started.
            m_time = 0f;        // the timeline starts on the hit
            CatchRoll? roll = _throwerId != 0L ? CatchResolver.Begin(m_character, attacker, m_vccTier, _throwerSkill) : null;
            if (roll == null)
            {
                _done = true;   // nothing to roll
                return;
            }
            _roll = roll.Value;
            _resolveAt = CaptureTimeline.Outcome(_roll.Shakes, _roll.Success);
        }

        // An armed capture keeps its own clock.
        public override void ResetTime()
        {
            // Re-applying restarts the clock only before arming. After arming, it would push the
            // outcome back.
            if (!_armed) { base.ResetTime(); }
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (!_armed || _done) { return; }
            // Runs every update until the outcome time, not only once.
            Hold();
            if (m_time < _resolveAt) { return; }

            // Resolved on the next frame, with the values captured now.
            _done = true;
            // Copied into locals so the deferred call doesn't read this effect after it's removed.
            var creature = m_character;
            var thrower = _thrower;
            long tid = _throwerId;
            var tz = _throwerZdo;
            int tier = m_vccTier;
            var roll = _roll;
            Defer.Next(() => CatchResolver.Resolve(creature, thrower, tid, tier, roll, tz));
        }

        // Keeps a flying creature in place while the capture plays out.
        private void Hold()
        {
            var c = m_character;
            // Only flying creatures are pinned here. Grounded ones are stopped through
            // ModifySpeed.
            if (c == null || !c.IsFlying()) { return; }
            c.m_moveDir = Vector3.zero;
            c.m_currentVel = Vector3.zero;
            // Kinematic bodies are left alone.
            if (c.m_body != null && !c.m_body.isKinematic) { c.m_body.linearVelocity = Vector3.zero; }
        }

        // An armed capture holds the creature still.
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            if (_armed && !_done) { speed = 0f; }
        }

        /// <summary>
        /// Once done, the effect ends at once. The deferred resolve still runs with its copied
        /// values.
        /// </summary>
        public override bool IsDone() => _done || base.IsDone();

        public override string GetTooltipString() => $"Catches creatures up to tier {m_vccTier} without a penalty. Weaker, sleeping or staggered creatures are easier to catch.";
    }
}
