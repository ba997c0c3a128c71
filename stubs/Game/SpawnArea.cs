// Stand-in for the game's local spawners (spawn areas and single creature spawners), written from this project's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Spawns weighted creatures round itself while the player is near and too few are about.</summary>
public class SpawnArea : MonoBehaviour
{
    [System.Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
    }

    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_levelupChance = 15f;
    public float m_spawnIntervalSec = 30f;
    public float m_triggerDistance = 256f;
    public float m_spawnRadius = 2f;
    public float m_nearRadius = 10f;
    public int m_maxNear = 3;
    float m_spawnTimer;

    void Update()
    {
        Player p = Player.m_localPlayer;
        // The stub only spawns when the local player is within m_triggerDistance, and it caps
        // creatures by m_maxNear alone. The game's spawn area runs on the peer that owns its
        // network object and also limits the total count farther out.
        if (p == null || Vector3.Distance(p.transform.position, transform.position) > m_triggerDistance) return;
        m_spawnTimer += Time.deltaTime;
        if (m_spawnTimer < m_spawnIntervalSec) return;
        m_spawnTimer = 0f;
        if (CountNear() < m_maxNear) SpawnOne();
    }

    int CountNear()
    {
        int n = 0;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || Vector3.Distance(c.transform.position, transform.position) > m_nearRadius) continue;
            string name = Utils.GetPrefabName(c.gameObject);
            if (m_prefabs.Exists(d => d.m_prefab != null && d.m_prefab.name == name)) n++;
        }
        return n;
    }

    /// <summary>Spawns one creature picked by weight.</summary>
    public GameObject SpawnOne()
    {
        float total = 0f;
        foreach (SpawnData d in m_prefabs) if (d.m_prefab != null) total += d.m_weight;
        float roll = Random.Range(0f, total);
        foreach (SpawnData d in m_prefabs)
        {
            if (d.m_prefab == null) continue;
            roll -= d.m_weight;
            if (roll > 0f) continue;
            Vector2 off = Random.insideUnitCircle * m_spawnRadius;
            GameObject go = Instantiate(d.m_prefab, transform.position + new Vector3(off.x, 0f, off.y), Quaternion.identity);
            Character c = go.GetComponent<Character>();
            int level = Mathf.Max(1, d.m_minLevel);
            while (level < d.m_maxLevel && Random.Range(0f, 100f) <= GetLevelUpChance()) level++;
            if (c != null && level > 1) c.SetLevel(level);
            return go;
        }
        return null;
    }

    /// <summary>The chance (percent) of each extra level: this area's chance, raised by the world level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetLevelUpChance() => SpawnSystem.GetLevelUpChance(transform.position, m_levelupChance);
}

/// <summary>Keeps one creature at its spot: spawns it when the player comes near, again a while after it is gone.</summary>
public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public int m_minLevel = 1;
    public int m_maxLevel = 1;
    public float m_levelupChance = 10f;
    public float m_respawnTimeMinuts = 20f;
    public float m_triggerDistance = 60f;
    public GameObject m_spawned;
    public float m_respawnAt;

    void Update()
    {
        Player p = Player.m_localPlayer;
        if (m_creaturePrefab == null || p == null || m_spawned != null || Time.time < m_respawnAt) return;
        if (Vector3.Distance(p.transform.position, transform.position) > m_triggerDistance) return;
        m_spawned = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        m_respawnAt = Time.time + m_respawnTimeMinuts * 60f;
        int level = Mathf.Max(1, m_minLevel);
        while (level < m_maxLevel && Random.Range(0f, 100f) <= SpawnSystem.GetLevelUpChance(transform.position, m_levelupChance)) level++;
        Character c = m_spawned.GetComponent<Character>();
        if (c != null && level > 1) c.SetLevel(level);
    }
}
