// Stand-in for the game's biome spawn system and its spawn lists, written from this project's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Spawns creatures round the local player from its spawn lists: each entry of the player's biome
/// gets a turn every m_spawnInterval seconds, spawns while fewer than m_maxSpawned of its prefab
/// are near and its chance roll passes, and levels up by GetLevelUpChance rolls.
/// </summary>
public class SpawnSystem : MonoBehaviour
{
    /// <summary>One entry of a spawn table.</summary>
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnRadiusMin;
        public float m_spawnRadiusMax;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public float m_groundOffset = 0.5f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public float m_overrideLevelupChance = -1f;

    }

    /// <summary>Distance round the player within which spawned instances count against m_maxSpawned.</summary>
    public const float c_countRadius = 80f;

    public static readonly List<SpawnSystem> m_instances = new List<SpawnSystem>();

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public float m_levelupChance = 10f;
    public float m_updateInterval = 4f;
    public Dictionary<SpawnData, double> m_lastSpawn = new Dictionary<SpawnData, double>();
    float m_updateTimer;

    void Awake()
    {
        m_lastSpawn = new Dictionary<SpawnData, double>();
        m_instances.Add(this);
    }

    void OnDestroy() => m_instances.Remove(this);

    void Update()
    {
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < m_updateInterval) return;
        m_updateTimer = 0f;
        UpdateSpawning();
    }

    /// <summary>One turn of every spawn list.</summary>
    public void UpdateSpawning()
    {
        // Only the peer that owns this spawn system spawns from it.
        ZNetView nview = GetComponent<ZNetView>();
        if (Player.m_localPlayer == null || (nview != null && nview.IsValid() && !nview.IsOwner())) return;
        DateTime now = ZNet.instance != null ? ZNet.instance.GetTime() : DateTime.MinValue;
        foreach (SpawnSystemList list in m_spawnLists)
            if (list != null) UpdateSpawnList(list.m_spawners, now, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners)
    {
        Player player = Player.m_localPlayer;
        if (player == null || spawners == null) return;
        Vector3 center = player.transform.position;
        Heightmap.Biome biome = Heightmap.FindBiome(center);
        double now = currentTime.Ticks / (double)TimeSpan.TicksPerSecond;
        foreach (SpawnData data in spawners)
        {
            if (data == null || !data.m_enabled || data.m_prefab == null || (data.m_biome & biome) == 0) continue;
            if (m_lastSpawn.TryGetValue(data, out double last) && now - last < data.m_spawnInterval) continue;
            m_lastSpawn[data] = now;
            if (CountNear(data.m_prefab, center) >= data.m_maxSpawned) continue;
            if (UnityEngine.Random.Range(0f, 100f) > data.m_spawnChance) continue;
            if (!FindSpawnPoint(data, center, biome, out Vector3 point)) continue;
            int group = UnityEngine.Random.Range(data.m_groupSizeMin, data.m_groupSizeMax + 1);
            for (int i = 0; i < Mathf.Max(1, group); i++)
            {
                Vector2 off = i == 0 ? Vector2.zero : UnityEngine.Random.insideUnitCircle * data.m_groupRadius;
                Spawn(data, point + new Vector3(off.x, 0f, off.y), eventSpawners);
            }
        }
    }

    static int CountNear(GameObject prefab, Vector3 center)
    {
        if (ZNetScene.instance == null) return 0;
        int hash = prefab.name.GetStableHashCode(), n = 0;
        foreach (KeyValuePair<ZDO, ZNetView> kv in ZNetScene.instance.m_instances)
        {
            if (kv.Key.GetPrefab() != hash || kv.Value == null) continue;
            if (Utils.DistanceXZ(kv.Value.transform.position, center) < c_countRadius) n++;
        }
        return n;
    }

    static bool FindSpawnPoint(SpawnData data, Vector3 center, Heightmap.Biome biome, out Vector3 point)
    {
        float min = data.m_spawnRadiusMin > 0f ? data.m_spawnRadiusMin : 20f;
        float max = data.m_spawnRadiusMax > 0f ? data.m_spawnRadiusMax : 40f;
        for (int i = 0; i < 10; i++)
        {
            Vector2 dir = UnityEngine.Random.insideUnitCircle.normalized;
            if (dir == Vector2.zero) dir = Vector2.up;
            float d = UnityEngine.Random.Range(min, max);
            point = new Vector3(center.x + dir.x * d, 0f, center.z + dir.y * d);
            if ((data.m_biome & Heightmap.FindBiome(point)) == 0) continue;
            point.y = Heightmap.GetHeight(point) + data.m_groundOffset;
            return true;
        }
        point = center;
        return false;
    }

    /// <summary>Puts one creature of the entry into the world at its rolled level.</summary>
    public GameObject Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        GameObject go = Instantiate(critter.m_prefab, spawnPoint, rot);
        Character c = go.GetComponent<Character>();
        if (c != null)
        {
            float chance = critter.m_overrideLevelupChance >= 0f ? critter.m_overrideLevelupChance : m_levelupChance;
            int level = Mathf.Max(1, critter.m_minLevel);
            while (level < critter.m_maxLevel && UnityEngine.Random.Range(0f, 100f) <= GetLevelUpChance(spawnPoint, chance)) level++;
            if (level > 1) c.SetLevel(level);
        }
        return go;
    }

    /// <summary>The chance (percent) of each extra level at a point: the base chance, raised by the world level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetLevelUpChance(Vector3 position, float levelUpChance)
    {
        float chance = levelUpChance >= 0f ? levelUpChance : 10f;
        if (Game.m_worldLevel > 0) chance *= 1f + Game.m_worldLevel * 0.25f;
        return Mathf.Min(chance, 100f);
    }
}

/// <summary>A spawn table: the entries SpawnSystem goes through.</summary>
public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}
