using UnityEngine;
using VCC.Core;

namespace VCC.Battle
{
    /// <summary>
    /// Where a trainer's creature takes the field beside the wild one: a ring point around the wild
    /// creature facing the human, on ground that isn't a cliff edge and isn't under water, and on
    /// the same footing as the wild creature so the fight doesn't start with anyone falling.
    /// </summary>
    public static class BattleStage
    {
        /// <summary>
        /// Returns false when no ring point passes the checks, leaving spot at Vector3.zero;
        /// callers must test the result before using spot.
        /// </summary>
        public static bool FindStandOff(Character wild, Character companion, Player player, out Vector3 spot)
        {
            spot = Vector3.zero;
            if (wild == null || player == null)
            {
                return false;
            }
            Vector3 anchor = wild.transform.position;
            var toPlayer = Vector3.ProjectOnPlane(player.transform.position - anchor, Vector3.up);
            // With the player standing on the wild creature there is no direction to project, so
            // the spot goes behind the wild creature instead.
            if (toPlayer.sqrMagnitude < 0.01f)
            {
                toPlayer = -wild.transform.forward;
            }
            toPlayer.Normalize();
            // Example: wild radius 1, companion radius 0.8 gives a ring of 1 + 0.8 + 1.5 = 3.3 m;
            // with no companion a radius of 0.5 is assumed.
            float ring = wild.GetRadius() + (companion != null ? companion.GetRadius() : 0.5f) + 1.5f;
            bool flier = companion != null && companion.m_flying;
            // The point straight toward the player is tried first, then 30° steps to either side,
            // up to ±90°, so the spot is never on the far side of the wild creature.
            float[] angles = { 0f, 30f, -30f, 60f, -60f, 90f, -90f };
            for (int i = 0, n = angles.Length; i < n; i++)
            {
                var candidate = anchor + Quaternion.Euler(0f, angles[i], 0f) * toPlayer * ring;
                float ground;
                if (!Ground(candidate, out ground))
                {
                    continue;
                }
                // a ledge shows up as a hole in what should be a flat fight
                if (!flier && Mathf.Abs(ground - anchor.y) > 2.5f)
                {
                    continue;
                }
                float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -1000f;
                // Ground more than 0.6 m under the water level counts as under water; fliers skip
                // this and the ledge check.
                if (!flier && ground < water - 0.6f)
                {
                    continue;
                }
                // Fliers hover 1.5 m over the ground but never lower than the wild creature.
                candidate.y = flier ? Mathf.Max(ground + 1.5f, anchor.y) : ground;
                spot = candidate;
                return true;
            }
            return false;
        }

        /// <summary>
        /// h is only meaningful when this returns true; it fails without a ZoneSystem or a solid
        /// surface.
        /// </summary>
        private static bool Ground(Vector3 p, out float h)
        {
            h = p.y;
            return ZoneSystem.instance != null
                && ZoneSystem.instance.GetSolidHeight(p, out h, 1000);
        }

        /// <summary>
        /// Sets a creature's feet at the spot and its nose toward the other creature.
        /// </summary>
        public static void Place(Character c, Vector3 spot, Character foe)
        {
            if (c == null)
            {
                return;
            }
            Vector3 look = foe != null
                ? Vector3.ProjectOnPlane(foe.transform.position - spot, Vector3.up)
                : c.transform.forward;
            if (look.sqrMagnitude < 0.01f)
            {
                look = c.transform.forward;
            }
            var face = Quaternion.LookRotation(look.normalized);
            // a move of more than half a metre gets a summon effect to cover the jump
            if (Vector3.Distance(c.transform.position, spot) > 0.5f)
            {
                Fx.All(Tables.Items.fx.summon, spot);
            }
            // Body and transform are both moved, 5 cm up so the feet don't start inside the
            // ground.
            if (c.m_body != null)
            {
                c.m_body.position = spot + Vector3.up * 0.05f;
                c.m_body.rotation = face;
                // Velocity is cleared so the creature doesn't keep the momentum it had before the
                // jump.
                if (!c.m_body.isKinematic)
                {
                    c.m_body.linearVelocity = Vector3.zero;
                }
            }
            c.transform.SetPositionAndRotation(spot + Vector3.up * 0.05f, face);
        }
    }
}
