// Stand-in for the game's Projectile, Aoe and SpawnAbility (things thrown, areas that hurt, summons), written from this project's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A flying thing: moves under gravity, hits the first character on its path or the ground, then spawns and goes.</summary>
public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public float m_attackForce = 10f;
    public string m_statusEffect = "";
    public float m_gravity;
    public float m_rayRadius;
    public float m_ttl = 4f;
    public float m_hitNoise = 50f;
    public bool m_bounce;
    public bool m_staticHitOnly;
    public bool m_groundHitOnly;
    public bool m_respawnItemOnHit;
    public bool m_spawnOnTtl;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_hitWaterEffects = new EffectList();
    public EffectList m_spawnOnHitEffects = new EffectList();
    public GameObject m_visual;
    public float m_rotateVisual;

    public ZNetView m_nview;
    public Character m_owner;
    public Vector3 m_vel = Vector3.zero;
    public HitData m_originalHitData;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammo;
    public ItemDrop.ItemData m_spawnItem;
    public bool m_didHit;
    public float m_time;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>Launches the projectile for <paramref name="owner"/> with this velocity and hit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        if (hitNoise >= 0f)
        {
            m_hitNoise = hitNoise;
        }
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
        m_spawnItem = item != null && m_respawnItemOnHit ? item.Clone() : null;
        if (velocity.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(velocity.normalized);
        }
    }

    public void Update()
    {
        if (m_didHit)
        {
            return;
        }
        float dt = Time.deltaTime;
        m_time += dt;
        if (m_time > m_ttl)
        {
            if (m_spawnOnTtl)
            {
                SpawnOnHit(null, Vector3.up);
            }
            Remove();
            return;
        }
        Vector3 from = transform.position;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 to = from + m_vel * dt;
        // Only live characters other than the owner can be hit here. FindCharacterOnPath tests
        // each character's centre, radius and height against this frame's step, and the ground
        // height stands in for everything else. The game's projectile instead casts a ray, or a
        // sphere of m_rayRadius, through the physics scene, so it can also stop on buildings,
        // trees and other colliders.
        Character hitCharacter = m_groundHitOnly ? null : FindCharacterOnPath(from, to);
        if (hitCharacter != null)
        {
            transform.position = hitCharacter.GetCenterPoint();
            OnHit(hitCharacter, transform.position, Vector3.up);
            return;
        }
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(to) : 0f;
        if (to.y <= ground)
        {
            to.y = ground;
            transform.position = to;
            OnHit(null, to, Vector3.up);
            return;
        }
        transform.position = to;
    }

    Character FindCharacterOnPath(Vector3 from, Vector3 to)
    {
        Vector3 seg = to - from;
        float len = seg.magnitude;
        Character best = null;
        float bestT = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == m_owner || c.IsDead())
            {
                continue;
            }
            Vector3 p = c.GetCenterPoint();
            float t = len > 0.0001f ? Mathf.Clamp01(Vector3.Dot(p - from, seg) / (len * len)) : 0f;
            Vector3 closest = from + seg * t;
            float reach = c.GetRadius() + Mathf.Max(m_rayRadius, 0.1f);
            float dy = Mathf.Abs(closest.y - p.y);
            Vector3 flat = closest - p;
            flat.y = 0f;
            if (flat.magnitude <= reach && dy <= c.GetHeight() * 0.5f + m_rayRadius && t < bestT)
            {
                bestT = t;
                best = c;
            }
        }
        return best;
    }

    /// <summary>A hit: damages the character, plays the hit effects, spawns what it spawns, then goes.</summary>
    public void OnHit(Character character, Vector3 hitPoint, Vector3 normal)
    {
        if (m_didHit)
        {
            return;
        }
        m_didHit = true;
        if (character != null && !m_staticHitOnly)
        {
            HitData hit = m_originalHitData != null ? m_originalHitData.Clone() : new HitData();
            hit.m_damage.Add(m_damage);
            hit.m_point = hitPoint;
            hit.m_dir = m_vel.normalized;
            hit.m_pushForce += m_attackForce;
            hit.m_ranged = true;
            if (!string.IsNullOrEmpty(m_statusEffect))
            {
                hit.m_statusEffectHash = m_statusEffect.GetStableHashCode();
            }
            if (m_owner != null && hit.GetAttacker() == null)
            {
                hit.SetAttacker(m_owner);
            }
            character.Damage(hit);
        }
        bool water = ZoneSystem.instance != null && hitPoint.y < ZoneSystem.instance.m_waterLevel;
        (water ? m_hitWaterEffects : m_hitEffects)?.Create(hitPoint, Quaternion.identity);
        SpawnOnHit(character != null ? character.gameObject : null, normal);
        if (m_spawnItem != null)
        {
            ItemDrop.DropItem(m_spawnItem, 0, hitPoint + normal * 0.2f, Quaternion.identity);
        }
        Remove();
    }

    /// <summary>Spawns the hit's follow-up (an area, a creature) where the projectile landed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnOnHit(GameObject go, Vector3 normal)
    {
        GameObject prefab = m_spawnOnHit;
        if (m_randomSpawnOnHit != null && m_randomSpawnOnHit.Count > 0)
        {
            prefab = m_randomSpawnOnHit[Random.Range(0, m_randomSpawnOnHit.Count)];
        }
        if (prefab == null || Random.Range(0f, 1f) > m_spawnOnHitChance)
        {
            return;
        }
        Vector3 pos = transform.position + normal * 0.1f;
        GameObject spawned = Object.Instantiate(prefab, pos, Quaternion.identity);
        m_spawnOnHitEffects?.Create(pos, Quaternion.identity);
        Aoe aoe = spawned.GetComponent<Aoe>();
        if (aoe != null)
        {
            aoe.Setup(m_owner, m_vel, m_hitNoise, m_originalHitData, m_weapon, m_ammo);
        }
        SpawnAbility ability = spawned.GetComponent<SpawnAbility>();
        if (ability != null)
        {
            ability.SetupAoe(m_owner, pos);
        }
        Character spawnedCharacter = spawned.GetComponent<Character>();
        if (spawnedCharacter != null && m_owner != null && m_owner.IsTamed())
        {
            spawnedCharacter.SetTamed(true);
        }
    }

    void Remove()
    {
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Object.Destroy(gameObject);
        }
    }
}

/// <summary>An area that hurts every character in its radius once, when it starts.</summary>
public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f;
    public float m_attackForce;
    public bool m_hitOwner;
    public bool m_hitSame;
    public string m_statusEffect = "";
    public float m_ttl = 4f;
    public EffectList m_hitEffects = new EffectList();

    public Character m_owner;
    public HitData m_hitData;
    public ItemDrop.ItemData m_itemData;
    public bool m_hitDone;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_hitData = hitData;
        m_itemData = item;
    }

    public void Update()
    {
        if (!m_hitDone)
        {
            m_hitDone = true;
            DoHits();
        }
        m_ttl -= Time.deltaTime;
        if (m_ttl <= 0f)
        {
            Object.Destroy(gameObject);
        }
    }

    /// <summary>Hits every character in the radius (not the owner, not its side unless told to).</summary>
    public void DoHits()
    {
        // Every character is checked here by its distance from the area's centre, once, on the
        // first Update. The game's area finds its targets through physics overlaps instead, so it
        // can also strike things that are not characters.
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || c.IsDead() || Vector3.Distance(c.GetCenterPoint(), transform.position) > m_radius + c.GetRadius())
            {
                continue;
            }
            if (c == m_owner && !m_hitOwner)
            {
                continue;
            }
            if (m_owner != null && !m_hitSame && c != m_owner && !BaseAI.IsEnemy(m_owner, c))
            {
                continue;
            }
            HitData hit = new HitData();
            hit.m_damage = m_damage;
            if (m_hitData != null)
            {
                hit.m_damage.Add(m_hitData.m_damage);
                hit.m_statusEffectHash = m_hitData.m_statusEffectHash;
                hit.m_skillLevel = m_hitData.m_skillLevel;
                hit.m_itemLevel = m_hitData.m_itemLevel;
            }
            if (!string.IsNullOrEmpty(m_statusEffect))
            {
                hit.m_statusEffectHash = m_statusEffect.GetStableHashCode();
            }
            hit.m_point = c.GetCenterPoint();
            hit.m_dir = (c.transform.position - transform.position).normalized;
            hit.m_pushForce = m_attackForce;
            hit.SetAttacker(m_owner);
            c.Damage(hit);
            m_hitEffects?.Create(hit.m_point, Quaternion.identity);
        }
    }
}

/// <summary>Summons creatures around a point for its owner.</summary>
public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public int m_minToSpawn = 1;
    public int m_maxToSpawn = 1;
    public float m_spawnRadius = 3f;

    public Character m_owner;

    /// <summary>Set up by the attack or projectile that made it: spawns the creatures around <paramref name="spawnPoint"/> for <paramref name="owner"/>, the summoner, each tamed when the summoner is, and alerted.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupAoe(Character owner, Vector3 spawnPoint)
    {
        m_owner = owner;
        int n = Random.Range(m_minToSpawn, m_maxToSpawn + 1);
        for (int i = 0; i < n && m_spawnPrefab != null && m_spawnPrefab.Length > 0; i++)
        {
            GameObject prefab = m_spawnPrefab[Random.Range(0, m_spawnPrefab.Length)];
            if (prefab == null)
            {
                continue;
            }
            Vector2 off = Random.insideUnitCircle * m_spawnRadius;
            Vector3 pos = spawnPoint + new Vector3(off.x, 0f, off.y);
            Character c = Object.Instantiate(prefab, pos, Quaternion.identity).GetComponent<Character>();
            if (c == null)
            {
                continue;
            }
            if (owner != null && owner.IsTamed())
            {
                c.SetTamed(true);
            }
            BaseAI ai = c.GetBaseAI();
            if (ai != null)
            {
                ai.SetAlerted(true);
            }
        }
    }
}
