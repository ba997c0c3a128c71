/*
 * Runs after every projectile is set up. It adds to the orbsThrown stat only when the owner is the
 * local player and the item maps to an orb.
 */
using HarmonyLib;
using VCC.Catching;
using VCC.Data;

namespace VCC.Patches
{
    // counts every orb the local player throws
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    public static class Patch_OrbThrown
    {
        private static void Postfix(Character owner, ItemDrop.ItemData item)
        {
            if (owner != null && owner == Player.m_localPlayer && Orbs.For(item) != null)
                PlayerStats.Add(s => s.orbsThrown++);
        }
    }
}
