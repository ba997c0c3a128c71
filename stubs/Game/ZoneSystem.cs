// Stand-in for the game's zone system (ground, water, locations), written from this project's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The world's zones: flat ground at 0, the water level, the locations the world places and
/// spawns (SpawnProxyLocation), and the zone control prefab that carries the spawn tables.
/// </summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    /// <summary>A kind of location the world can place.</summary>
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public GameObject m_prefab;
        public int m_hash;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public int m_quantity = 1;
        public bool m_unique;
        public bool m_centerFirst;
    }

    /// <summary>One placed location.</summary>
    public class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
        public GameObject m_instance;
    }

    public float m_zoneSize = 64f;
    public float m_waterLevel = -10f;
    public int m_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    public int m_blockRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
    public GameObject m_zoneCtrlPrefab;
    /// <summary>Whether Update puts the zone control (the spawn system) into the world.</summary>
    public bool m_spawnZoneCtrl = true;
    public GameObject m_zoneCtrl;

    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update()
    {
        if (m_spawnZoneCtrl && m_zoneCtrl == null && m_zoneCtrlPrefab != null && Player.m_localPlayer != null)
            m_zoneCtrl = Instantiate(m_zoneCtrlPrefab, Vector3.zero, Quaternion.identity);
    }

    // ---- ground ----
    public float GetGroundHeight(Vector3 p) => Heightmap.GetHeight(p);

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = Heightmap.GetHeight(p);
        return true;
    }

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = Heightmap.GetHeight(p);
        return true;
    }

    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        p.y = Heightmap.GetHeight(p);
        normal = Vector3.up;
        biome = Heightmap.FindBiome(p);
        biomeArea = Heightmap.BiomeArea.Median;
        hmap = null;
    }

    public bool IsZoneLoaded(Vector3 point) => true;
    public bool IsLava(Vector3 p) => false;

    public Vector2i GetZone(Vector3 point)
        => new Vector2i(Mathf.FloorToInt((point.x + m_zoneSize / 2f) / m_zoneSize), Mathf.FloorToInt((point.z + m_zoneSize / 2f) / m_zoneSize));

    public Vector3 GetZonePos(Vector2i id) => new Vector3(id.x * m_zoneSize, 0f, id.y * m_zoneSize);

    // ---- locations ----

    /// <summary>Adds a kind of location (the host's world building does this).</summary>
    public ZoneLocation RegisterLocation(GameObject prefab, Heightmap.Biome biome, bool unique = true, int quantity = 1, bool centerFirst = false)
    {
        var loc = new ZoneLocation
        {
            m_prefabName = prefab.name,
            m_prefab = prefab,
            m_hash = prefab.name.GetStableHashCode(),
            m_biome = biome,
            m_unique = unique,
            m_quantity = quantity,
            m_centerFirst = centerFirst,
        };
        m_locations.Add(loc);
        return loc;
    }

    public ZoneLocation GetLocation(int hash) => m_locations.Find(l => l != null && l.m_hash == hash);

    /// <summary>
    /// Gives every enabled location its places: a centre-first one at the origin, the others
    /// spread round the middle of their biome's ring, one zone each.
    /// </summary>
    public void PlaceLocations()
    {
        int n = 0;
        foreach (ZoneLocation loc in m_locations)
        {
            if (loc == null || !loc.m_enable) continue;
            for (int i = 0; i < Mathf.Max(1, loc.m_quantity); i++)
            {
                Vector3 pos = loc.m_centerFirst && i == 0 ? Vector3.zero : Heightmap.PointInBiome(loc.m_biome, 37f * ++n);
                Vector2i zone = GetZone(pos);
                while (m_locationInstances.ContainsKey(zone)) zone = new Vector2i(zone.x + 1, zone.y);
                pos = GetZonePos(zone);
                m_locationInstances[zone] = new LocationInstance { m_location = loc, m_position = pos };
            }
        }
    }

    /// <summary>Spawns every placed location not spawned yet.</summary>
    public void SpawnLocations()
    {
        foreach (var kv in new List<KeyValuePair<Vector2i, LocationInstance>>(m_locationInstances))
        {
            LocationInstance li = kv.Value;
            if (li.m_placed) continue;
            li.m_placed = true;
            li.m_instance = SpawnProxyLocation(li.m_location.m_hash, kv.Key.x * 7919 + kv.Key.y, li.m_position, Quaternion.identity);
        }
    }

    /// <summary>Puts one location's prefab into the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject SpawnProxyLocation(int hash, int seed, Vector3 position, Quaternion rotation)
    {
        ZoneLocation loc = GetLocation(hash);
        if (loc == null || loc.m_prefab == null)
        {
            Debug.LogWarning("Missing location " + hash);
            return null;
        }
        GameObject go = Instantiate(loc.m_prefab, position, rotation);
        go.name = loc.m_prefabName;
        return go;
    }
}
