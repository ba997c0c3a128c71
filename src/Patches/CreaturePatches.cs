using HarmonyLib;
using VCC.Core;
using VCC.Wild;

namespace VCC.Patches;

// Every creature with an AI gets the wild-creature component as it wakes. Players, and creatures that
// already carry the component, are left alone.
[HarmonyPatch(typeof(Character), nameof(Character.Awake))]
public static class Patch_CreatureAttach
{
    private static void Postfix(Character __instance)
    {
        // Skipping creatures that already carry the component keeps a second one from being added.
        if (__instance is Player || __instance.GetComponent<VccCreature>() != null) return;
        // Only characters with an AI get it.
        if (__instance.GetComponent<BaseAI>() == null) return;
        __instance.gameObject.AddComponent<VccCreature>();
    }
}

/// <summary>
/// After the game sets up a character's maximum health, a levelled creature that this client owns gets
/// the maximum its level gives it. One that was at full health stays full; one below keeps its health,
/// up to the new maximum.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth))]
public static class Patch_MaxHealth
{
    /// <summary>Only a non-player this client owns, with a level, wants its maximum put back.</summary>
    private static bool Ours(Character c, out ZDO zdo)
    {
        zdo = null;
        if (c.IsPlayer()) return false;
        var nv = c.m_nview;
        // Only the owner changes health, so one creature is not set by every client.
        if (nv == null || !nv.IsValid() || !nv.IsOwner()) return false;
        zdo = nv.GetZDO();
        // Level 0 creatures keep the game's own maximum.
        return Stats.Level(zdo) > 0;
    }

    private static void Prefix(Character __instance, out float __state)
    {
        // NaN marks a creature that is not ours, and Postfix restores nothing for it.
        __state = float.NaN;
        if (!Ours(__instance, out _)) return;
        var hp = __instance.GetHealth();
        // A character at full health keeps being full health afterwards. One below it keeps whichever is
        // smaller: its own health against the new maximum.
        __state = hp >= __instance.GetMaxHealth() - 0.01f ? float.PositiveInfinity : hp;
    }

    private static void Postfix(Character __instance, float __state)
    {
        if (!Ours(__instance, out var zdo)) return;
        __instance.SetMaxHealth(Stats.MaxHealth(__instance, zdo));
        if (float.IsNaN(__state)) return;
        var restored = UnityEngine.Mathf.Min(__state, __instance.GetMaxHealth());
        // Health is only raised, never lowered. At 80 of 100 with a new maximum of 60, health
        // becomes 60, and only if it is now below that.
        if (restored > __instance.GetHealth()) __instance.SetHealth(restored);
    }
}
