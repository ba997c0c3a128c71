// Stand-in for the game's floating objects and liquid levels, written from this project's callers.
using UnityEngine;

/// <summary>The liquids a level can be asked for.</summary>
public enum LiquidType
{
    Water,
    Tar,
    All = 10,
}

/// <summary>Keeps an object on a liquid surface; here it answers liquid levels.</summary>
public class Floating : MonoBehaviour
{
    /// <summary>The liquid surface height at a point: the world's water level, or -10000 without a world.</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        if (type == LiquidType.Tar) return -10000f;
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
    }
}
