/*
 * With infinite orbs on, Attack.ConsumeItem is skipped for any weapon that maps to an orb. Other
 * weapons are always consumed as in vanilla.
 */
using HarmonyLib;
using VCC.Catching;

namespace VCC.Patches
{
    // With infinite orbs on, a thrown orb is never consumed.
    [HarmonyPatch(typeof(Attack), nameof(Attack.ConsumeItem))]
    public static class Patch_InfiniteOrbs
    {
        private static bool Prefix(Attack __instance)
        {
            return !VccConfig.InfiniteOrbs.Value || Orbs.For(__instance.m_weapon) == null;
        }
    }
}
