// Stand-in for the game's table of common ZDO keys, written from this project's callers.

/// <summary>Hashes of the ZDO keys the game itself uses.</summary>
public static class ZDOVars
{
    public static readonly int s_sleeping = "sleeping".GetStableHashCode();
    public static readonly int s_overrideHoverName = "HoverName".GetStableHashCode();
    public static readonly int s_attackers = "attackers".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
}
