// Stand-in for the game's small helpers, written from this project's callers.
using UnityEngine;

/// <summary>Helpers of the game.</summary>
public static class Utils
{
    /// <summary>An object's prefab name: its name without the "(Clone)" suffix and anything after it.</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        if (i >= 0) name = name.Substring(0, i);
        i = name.IndexOf(" (", System.StringComparison.Ordinal);
        if (i >= 0) name = name.Substring(0, i);
        return name.TrimEnd();
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}
