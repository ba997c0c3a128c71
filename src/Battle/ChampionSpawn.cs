/*
 * Builds a champion's creatures for one fight and removes them after it. Spawn creates a member's
 * prefab on the foe's field spot, facing where the challenger stood. It marks the network object
 * as not persistent and tags it as a champion owned by the challenger, carrying the member's
 * level, floor, looks and name, then sets its health. Despawn takes ownership if needed and
 * destroys it with a recall effect. Sweep, at most once every three seconds, destroys every
 * champion that belongs to the local player and whose object this client owns.
 */
using System.Linq;
using UnityEngine;
using VCC.Core;
using VCC.Wild;

namespace VCC.Battle
{
    /// <summary>
    /// A champion's creatures, made for one fight and then gone. They are not persisted and
    /// nothing is left behind after <see cref="Despawn"/>, so a fight against their team
    /// doesn't manufacture companions.
    /// </summary>
    public static class ChampionSpawn
    {
        private static float _nextSweep;

        public static Character Spawn(Foe foe, FoeMember m, Player challenger)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(m.Prefab) : null;
            if (prefab == null || challenger == null)
            {
                return null;
            }
            // The facing is the flattened direction from the field spot to the challenger; if the
            // two points nearly coincide, world forward is used, because LookRotation cannot use a
            // zero vector.
            Vector3 dir = Vector3.ProjectOnPlane(foe.Face - foe.Spot, Vector3.up);
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = Vector3.forward;
            }
            GameObject obj = Object.Instantiate(prefab, foe.Spot, Quaternion.LookRotation(dir.normalized));
            Character c = obj.GetComponent<Character>();
            ZNetView nview = obj.GetComponent<ZNetView>();
            // An instance without a Character or a valid network view is destroyed at once, so a
            // failed spawn leaves nothing in the world and the caller gets null.
            if (c == null || nview == null || !nview.IsValid())
            {
                if (obj != null)
                {
                    Object.Destroy(obj);
                }
                return null;
            }
            ZDO z = nview.GetZDO();
            z.Persistent = false;
            z.Set(ZdoKeys.Role, Roles.Champion);
            z.Set(ZdoKeys.Owner, challenger.GetPlayerID());
            z.Set(ZdoKeys.OwnerName, foe.Owner);
            z.Set(ZdoKeys.Level, m.Level);
            z.Set(ZdoKeys.Floor, m.Floor);
            z.Set(ZdoKeys.Shiny, m.Shiny);
            // A bloodline name that Bloodlines does not know is stored as "common" instead.
            string bl = Bloodlines.Get(m.Bloodline) != null ? m.Bloodline : "common";
            z.Set(ZdoKeys.Bloodline, bl);
            z.Set(ZdoKeys.Variation, m.Vars);
            z.Set(ZDOVars.s_overrideHoverName, !string.IsNullOrEmpty(m.Nick) ? m.Nick : foe.Owner + "'s " + CreatureNames.Name(m.Prefab));
            // Stars 0..2 become engine levels 1..3. The stat fields are written to the ZDO first
            // because Stats.MaxHealth reads them from it.
            c.SetLevel(Mathf.Max(1, m.Stars + 1));
            c.SetMaxHealth(Stats.MaxHealth(c, z));
            // Hp is clamped to 0.05..1: a member saved at 0 comes in at 5% of its maximum health,
            // and one at 1.4 comes in at full.
            c.SetHealth(c.GetMaxHealth() * Mathf.Clamp(m.Hp, 0.05f, 1f));
            var vcc = obj.GetComponent<VccCreature>();
            if (vcc != null)
            {
                vcc.ApplySpeed();
            }
            Fx.All(Tables.Items.fx.summon, foe.Spot);
            return c;
        }

        public static void Despawn(Character c)
        {
            if (c == null)
            {
                return;
            }
            ZNetView nview = c.m_nview;
            if (nview == null || !nview.IsValid())
            {
                return;
            }
            // Ownership is claimed first so that this client can destroy the object.
            if (!nview.IsOwner())
            {
                nview.ClaimOwnership();
            }
            Fx.All(Tables.Items.fx.recall, c.GetCenterPoint());
            ZNetScene.instance.Destroy(c.gameObject);
        }

        /// <summary>
        /// Clean-up for a fight that ended badly: champions left behind (fight crashed, zone
        /// torn down) would otherwise accumulate in the world forever.
        /// </summary>
        public static void Sweep()
        {
            if (Time.time < _nextSweep)
            {
                return;
            }
            _nextSweep = Time.time + 3f;
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return;
            }
            // The character list is copied before the loop because destroying objects while
            // iterating could change the live list.
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                ZDO z = Stats.ZdoOf(c);
                // No check is made for a fight in progress, so a champion still fighting is also
                // removed if this runs.
                if (Stats.IsChampion(z) && c.m_nview.IsOwner() && z.GetLong(ZdoKeys.Owner) == p.GetPlayerID())
                {
                    ZNetScene.instance.Destroy(c.gameObject);
                }
            }
        }
    }
}
