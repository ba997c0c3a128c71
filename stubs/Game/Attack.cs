// Stand-in for the game's Attack (one swing or throw of a weapon), written from this project's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>One attack with a weapon: a melee hit on what is in reach, or a thrown/shot projectile.</summary>
[Serializable]
public class Attack
{
    public enum AttackType
    {
        Horizontal, Vertical, Projectile, None, Area, TriggerProjectile
    }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public bool m_loopingAttack;
    public bool m_consumeItem;
    public bool m_attackKillsSelf;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_attackRange = 1.5f;
    public float m_attackAngle = 90f;
    public float m_attackHitNoise = 30f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public int m_projectiles = 1;
    public GameObject m_spawnOnTrigger;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance;

    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public Character m_target;
    public ItemDrop.ItemData m_ammoItem;
    public bool m_done;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Starts the attack for <paramref name="character"/> with <paramref name="weapon"/>.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Character target = null)
    {
        // Unlike the game's Attack.Start, this stub neither checks nor spends stamina or eitr
        // before the attack begins. It fails only on a missing character or weapon, or when ammo
        // is needed and none fits.
        if (character == null || weapon == null)
        {
            return false;
        }
        m_character = character;
        m_weapon = weapon;
        m_target = target;
        m_done = false;
        if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
        {
            // The worn ammo if it fits the weapon, else the first that does in the inventory.
            m_ammoItem = character.m_ammoItem != null && character.m_ammoItem.m_shared.m_ammoType == weapon.m_shared.m_ammoType
                && character.GetInventory().ContainsItem(character.m_ammoItem) ? character.m_ammoItem
                : character.GetInventory().GetAllItems().Find(i => i.m_shared.m_ammoType == weapon.m_shared.m_ammoType && i != weapon);
            if (m_ammoItem == null)
            {
                return false;
            }
        }
        if (character.m_zanim != null && !string.IsNullOrEmpty(m_attackAnimation))
        {
            character.m_zanim.SetTrigger(m_attackAnimation);
        }
        weapon.m_shared.m_startEffect?.Create(character.transform.position, character.transform.rotation, character.transform);
        return true;
    }

    public bool IsDone() => m_done;

    /// <summary>The moment the attack lands: spawns, throws or hits, then consumes the item if it is spent.</summary>
    public void OnAttackTrigger()
    {
        if (m_done || m_character == null)
        {
            return;
        }
        m_weapon.m_shared.m_triggerEffect?.Create(m_character.transform.position, m_character.transform.rotation, m_character.transform);
        if (m_spawnOnTrigger != null)
        {
            GameObject spawned = UnityEngine.Object.Instantiate(m_spawnOnTrigger, m_character.transform.position, m_character.transform.rotation);
            SpawnAbility ability = spawned.GetComponent<SpawnAbility>();
            if (ability != null)
            {
                ability.SetupAoe(m_character, m_character.transform.position);
            }
            Aoe aoe = spawned.GetComponent<Aoe>();
            if (aoe != null)
            {
                aoe.Setup(m_character, Vector3.zero, m_attackHitNoise, CreateHitData(), m_weapon, null);
            }
        }
        switch (m_attackType)
        {
            case AttackType.Projectile:
            case AttackType.TriggerProjectile:
                FireProjectile();
                break;
            case AttackType.None:
                break;
            default:
                DoMeleeAttack();
                break;
        }
        if (m_consumeItem)
        {
            ConsumeItem();
        }
        if (m_attackKillsSelf)
        {
            HitData self = new HitData();
            self.m_damage.m_damage = 9999999f;
            self.m_hitType = HitData.HitType.Self;
            m_character.Damage(self);
        }
        m_done = true;
    }

    /// <summary>The hit this attack deals: the weapon's damage, force, skill and (by chance) its status effect.</summary>
    public HitData CreateHitData()
    {
        HitData hit = new HitData();
        hit.m_damage = m_weapon.GetDamage();
        if (m_ammoItem != null)
        {
            hit.m_damage.Add(m_ammoItem.GetDamage());
        }
        hit.m_damage.Modify(m_damageMultiplier);
        hit.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
        hit.m_backstabBonus = m_weapon.m_shared.m_backstabBonus;
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_dodgeable = m_weapon.m_shared.m_dodgeable;
        hit.m_blockable = m_weapon.m_shared.m_blockable;
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.m_skillLevel = m_character.GetSkillLevel(m_weapon.m_shared.m_skillType);
        hit.m_itemLevel = (short)m_weapon.m_quality;
        hit.m_itemWorldLevel = (byte)m_weapon.m_worldLevel;
        hit.m_toolTier = (short)m_weapon.m_shared.m_toolTier;
        hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        ItemDrop.ItemData.SharedData carrier = m_ammoItem != null && m_ammoItem.m_shared.m_attackStatusEffect != null ? m_ammoItem.m_shared : m_weapon.m_shared;
        StatusEffect se = carrier.m_attackStatusEffect;
        if (se != null && UnityEngine.Random.Range(0f, 1f) < carrier.m_attackStatusEffectChance)
        {
            hit.m_statusEffectHash = se.NameHash();
        }
        hit.SetAttacker(m_character);
        HitData modified = hit;
        m_character.GetSEMan()?.ModifyAttack(m_weapon.m_shared.m_skillType, ref modified);
        return modified;
    }

    void FireProjectile()
    {
        // Shot ammo flies as its own projectile, and one of it is used up.
        GameObject projectilePrefab = m_ammoItem != null && m_ammoItem.m_shared.m_attack.m_attackProjectile != null
            ? m_ammoItem.m_shared.m_attack.m_attackProjectile : m_attackProjectile;
        if (projectilePrefab == null)
        {
            return;
        }
        if (m_ammoItem != null)
        {
            if (m_ammoItem.m_stack <= 1 && m_character.IsItemEquiped(m_ammoItem))
            {
                m_character.UnequipItem(m_ammoItem, false);
            }
            m_character.GetInventory().RemoveOneItem(m_ammoItem);
        }
        Vector3 origin = m_character.GetEyePoint() + m_character.transform.forward * 0.5f;
        Vector3 dir = m_character.GetLookDir();
        if (m_target != null)
        {
            dir = (m_target.GetCenterPoint() - origin).normalized;
        }
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            GameObject go = UnityEngine.Object.Instantiate(projectilePrefab, origin, Quaternion.LookRotation(dir));
            Projectile projectile = go.GetComponent<Projectile>();
            if (projectile != null)
            {
                // Aimed a little up so gravity brings it down on the target.
                float flight = m_target != null ? Vector3.Distance(m_target.GetCenterPoint(), origin) / Mathf.Max(0.1f, m_projectileVel) : 0f;
                Vector3 velocity = dir * m_projectileVel + Vector3.up * (Mathf.Max(0f, projectile.m_gravity) * flight * 0.5f);
                projectile.Setup(m_character, velocity, m_attackHitNoise, CreateHitData(), m_weapon, m_ammoItem);
            }
        }
        if (m_character.IsPlayer())
        {
            m_character.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
        }
    }

    /// <summary>
    /// Unlike the game's melee attack, which sweeps its arc with physics casts and can strike
    /// several characters and other hittable objects, this stub hits one character at most. It
    /// keeps the given target while it is within reach. Otherwise it takes the nearest living
    /// character within range whose direction lies within half the attack angle plus 10 degrees of
    /// the look direction.
    /// </summary>
    void DoMeleeAttack()
    {
        Character best = m_target;
        float reach = m_attackRange + m_character.GetRadius();
        if (best == null || Vector3.Distance(best.transform.position, m_character.transform.position) > reach + best.GetRadius())
        {
            best = null;
            float bestDist = float.MaxValue;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == m_character || c.IsDead())
                {
                    continue;
                }
                Vector3 to = c.transform.position - m_character.transform.position;
                to.y = 0f;
                float dist = to.magnitude - c.GetRadius();
                if (dist > reach || Vector3.Angle(m_character.GetLookDir(), to) > m_attackAngle * 0.5f + 10f)
                {
                    continue;
                }
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = c;
                }
            }
        }
        if (best == null)
        {
            return;
        }
        HitData hit = CreateHitData();
        hit.m_point = best.GetCenterPoint();
        hit.m_dir = (best.transform.position - m_character.transform.position).normalized;
        best.Damage(hit);
        m_weapon.m_shared.m_hitEffect?.Create(hit.m_point, Quaternion.identity);
        if (m_spawnOnHit != null && UnityEngine.Random.Range(0f, 1f) < m_spawnOnHitChance)
        {
            UnityEngine.Object.Instantiate(m_spawnOnHit, hit.m_point, Quaternion.identity);
        }
        if (m_character.IsPlayer())
        {
            m_character.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
        }
    }

    /// <summary>Takes one of the weapon (a thrown item) out of the attacker's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeItem()
    {
        if (m_character == null || m_weapon == null)
        {
            return;
        }
        if (m_weapon.m_stack <= 1 && m_character.IsItemEquiped(m_weapon))
        {
            m_character.UnequipItem(m_weapon, false);
        }
        m_character.GetInventory().RemoveOneItem(m_weapon);
    }
}
