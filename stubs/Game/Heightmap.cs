// Stand-in for the game's terrain heightmap and biomes, written from this project's callers.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The terrain. The ground is flat at height 0; biomes lie in rings round the origin, one ring
/// per entry of s_biomeRings, each s_ringWidth wide (the last ring reaches to the world's edge).
/// </summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = Meadows | Swamp | Mountain | BlackForest | Plains | AshLands | DeepNorth | Ocean | Mistlands,
    }

    [Flags]
    public enum BiomeArea
    {
        Edge = 1,
        Median = 2,
        Everything = 3,
    }

    /// <summary>The biome of each ring, from the origin out.</summary>
    public static List<Biome> s_biomeRings = new List<Biome> { Biome.Meadows };
    /// <summary>Width of each ring in metres.</summary>
    public static float s_ringWidth = 500f;

    public static Biome FindBiome(Vector3 point)
    {
        if (s_biomeRings.Count == 0) return Biome.Meadows;
        float d = Mathf.Sqrt(point.x * point.x + point.z * point.z);
        int ring = Mathf.Clamp(Mathf.FloorToInt(d / Mathf.Max(1f, s_ringWidth)), 0, s_biomeRings.Count - 1);
        return s_biomeRings[ring];
    }

    /// <summary>A point in the middle of the biome's first ring, along the given bearing (degrees).</summary>
    public static Vector3 PointInBiome(Biome biome, float bearing)
    {
        int ring = Mathf.Max(0, s_biomeRings.IndexOf(biome));
        float d = (ring + 0.5f) * s_ringWidth;
        float a = bearing * Mathf.Deg2Rad;
        return new Vector3(Mathf.Sin(a) * d, 0f, Mathf.Cos(a) * d);
    }

    public static float GetHeight(Vector3 point) => 0f;
}
