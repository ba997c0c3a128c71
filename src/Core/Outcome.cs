/*
 * Enumerates battle results: continue, forced switch, won, caught, lost, ran, draw.
 */
using HarmonyLib;
using static ItemDrop.ItemData;

namespace VCC.Core
{
    public enum Outcome
    {
        Continue, ForcedSwitch, Won, Caught, Lost, Ran, Draw
    }
}
