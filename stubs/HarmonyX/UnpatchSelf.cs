// Stand-in for HarmonyX's Harmony.UnpatchSelf (absent from Lib.Harmony), written from this project's callers.
namespace HarmonyLib
{
    /// <summary>HarmonyX's extra Harmony member.</summary>
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch this Harmony instance made, and no one else's.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
