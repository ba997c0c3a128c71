// Stand-in for the Tower Defense plug-in that Core/Compat.cs looks for, written from this project's callers.
using BepInEx;

namespace VTD
{
    /// <summary>The other plug-in, under the GUID Compat looks for; the host loads it only when started with it.</summary>
    [BepInPlugin("com.noxious.valheimtowerdefense", "TowerDefense", "1.0.0")]
    public class TowerDefensePlugin : BaseUnityPlugin
    {
    }
}

namespace VTD.Mode
{
    /// <summary>The other plug-in's mode switch, read by reflection; the host switches it.</summary>
    public static class ModeController
    {
        public static bool Active { get; set; }
    }
}
