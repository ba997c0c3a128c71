// Stand-in for the game's Character (any living thing: health, levels, damage, death), written from this project's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A living thing. A hit goes <see cref="Damage"/> -> <see cref="RPC_Damage"/> -> <see cref="ApplyDamage"/>
/// -> health -> <see cref="CheckDeath"/> -> <see cref="OnDeath"/>; health, level and tamed state live in the ZDO.
/// </summary>
public class Character : MonoBehaviour, Hoverable
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss,
        MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy, Ocean
    }

    static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public bool m_flying;
    public bool m_tamed;
    public bool m_isDead;
    /// <summary>The prefab's base health (one level's worth).</summary>
    public float m_health = 10f;
    public float m_walkSpeed = 5f;
    public float m_speed = 10f;
    public float m_runSpeed = 20f;
    public float m_swimSpeed = 2f;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public float m_staggerDamageFactor;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public GameObject m_visual;
    public Transform m_eye;

    public ZNetView m_nview;
    public Rigidbody m_body;
    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public BaseAI m_baseAI;
    public SEMan m_seman;
    public HitData m_lastHit;
    public Vector3 m_moveDir = Vector3.zero;
    public Vector3 m_lookDir = Vector3.forward;
    public Vector3 m_currentVel = Vector3.zero;
    public Vector3 m_pushForce = Vector3.zero;
    public bool m_run;
    public bool m_onGround = true;
    public float m_staggerDamage;
    public float m_staggerTimer;
    public float m_maxHealthLocal;
    public float m_healthLocal;
    public int m_level = 1;
    public float m_radius = 0.5f;
    public float m_height = 1.8f;
    public Ship m_standingOnShip;

    // ---- life cycle ----

    /// <summary>Wakes the character: finds its parts, reads level and health from the ZDO, registers it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        s_characters.Add(this);
        m_lastHit = null;
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        m_lookDir = transform.forward;
        if (m_nview != null && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            m_level = zdo.GetInt(ZDOVars.s_level, m_level);
            if (zdo.GetBool(ZDOVars.s_tamed, false))
            {
                m_tamed = true;
            }
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        }
        SetupMaxHealth();
        if (!HasHealthSet())
        {
            SetHealth(GetMaxHealth());
        }
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    /// <summary>Each frame the owner runs the status effects, checks for death and settles the stagger.</summary>
    public virtual void Update()
    {
        if (m_nview != null && (!m_nview.IsValid() || !m_nview.IsOwner()))
        {
            return;
        }
        float dt = Time.deltaTime;
        m_seman.Update(m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null, dt);
        if (m_staggerTimer > 0f)
        {
            m_staggerTimer -= dt;
        }
        if (m_staggerDamage > 0f)
        {
            m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetMaxHealth() * 0.05f * dt);
        }
        if (m_pushForce != Vector3.zero)
        {
            transform.position += m_pushForce * dt;
            m_pushForce = Vector3.MoveTowards(m_pushForce, Vector3.zero, 20f * dt);
        }
        CheckDeath();
    }

    public static List<Character> GetAllCharacters() => s_characters;

    // ---- identity ----

    public virtual bool IsPlayer() => false;

    public bool IsBoss() => m_boss;

    public Faction GetFaction() => m_faction;

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public SEMan GetSEMan() => m_seman;

    public BaseAI GetBaseAI() => m_baseAI;

    public virtual bool IsTamed()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO().GetBool(ZDOVars.s_tamed, m_tamed);
        }
        return m_tamed;
    }

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
        }
    }

    /// <summary>The name shown: the ZDO's hover-name override when set, else the localized name.</summary>
    public virtual string GetHoverName()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            string over = m_nview.GetZDO().GetString(ZDOVars.s_overrideHoverName, "");
            if (!string.IsNullOrEmpty(over))
            {
                return over;
            }
            string tamedName = m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "");
            if (!string.IsNullOrEmpty(tamedName))
            {
                return tamedName;
            }
        }
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText()
    {
        string text = GetHoverName();
        if (IsTamed())
        {
            text += " ( tame )";
        }
        return text;
    }

    // ---- level ----

    public int GetLevel() => m_level;

    /// <summary>Sets the level (1 = no stars), stores it in the ZDO and refills health to the new maximum.</summary>
    public virtual void SetLevel(int level)
    {
        if (level < 1)
        {
            return;
        }
        m_level = level;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_level, level);
        }
        SetupMaxHealth();
        SetHealth(GetMaxHealth());
    }

    // ---- health ----

    /// <summary>The prefab's health with the world level's enemy bonus.</summary>
    public float GetMaxHealthBase()
    {
        float hp = m_health;
        if (!IsPlayer() && Game.m_worldLevel > 0 && Game.instance != null)
        {
            hp *= Game.m_worldLevel * Game.instance.m_worldLevelEnemyHPMultiplier;
        }
        return hp;
    }

    /// <summary>Maximum health from the base health and the level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetupMaxHealth()
    {
        int level = Mathf.Max(1, GetLevel());
        SetMaxHealth(GetMaxHealthBase() * level);
    }

    public virtual void SetMaxHealth(float health)
    {
        m_maxHealthLocal = health;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("max_health", health);
        }
        if (GetHealth() > health)
        {
            SetHealth(health);
        }
    }

    public float GetMaxHealth()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO().GetFloat("max_health", m_maxHealthLocal);
        }
        return m_maxHealthLocal;
    }

    bool HasHealthSet() => m_nview != null && m_nview.IsValid()
        ? m_nview.GetZDO().m_floats.ContainsKey(ZDOVars.s_health)
        : m_healthLocal > 0f;

    public float GetHealth()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_healthLocal);
        }
        return m_healthLocal;
    }

    public virtual void SetHealth(float health)
    {
        if (health < 0f)
        {
            health = 0f;
        }
        m_healthLocal = health;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, health);
        }
    }

    public float GetHealthPercentage()
    {
        float max = GetMaxHealth();
        return max > 0f ? GetHealth() / max : 0f;
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead())
        {
            return;
        }
        float before = GetHealth();
        float after = Mathf.Min(before + hp, GetMaxHealth());
        if (after > before)
        {
            SetHealth(after);
            if (showText && DamageText.instance != null)
            {
                DamageText.instance.ShowText(DamageText.TextType.Heal, GetTopPoint(), after - before, IsPlayer());
            }
        }
    }

    public bool IsDead() => m_isDead;

    // ---- damage ----

    /// <summary>A hit on this character: handed to the owner's RPC_Damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || this == null)
        {
            return;
        }
        if (m_nview != null && !m_nview.IsValid())
        {
            return;
        }
        if (m_nview != null && !m_nview.IsOwner())
        {
            // Someone else's character: the hit goes to its owner's game.
            m_nview.InvokeRPC("RPC_Damage", hit);
            return;
        }
        RPC_Damage(0L, hit);
    }

    /// <summary>The owner's handling of a hit: shields, resistances and armor, then the damage and the hit's status effect.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || IsDead() || GetHealth() <= 0f)
        {
            return;
        }
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }
        Character attacker = hit.GetAttacker();
        m_seman.OnDamaged(hit, attacker);
        if (m_baseAI != null && attacker != null)
        {
            m_baseAI.OnDamaged(hit.GetTotalDamage(), attacker);
        }
        HitData.DamageModifiers mods = GetDamageModifiers();
        hit.ApplyResistance(mods, out HitData.DamageModifier significant);
        if (IsPlayer())
        {
            hit.ApplyArmor(GetBodyArmor());
        }
        // Fire and poison burn and poison over time instead of landing at once.
        AddDamageOverTime("Burning", ref hit.m_damage.m_fire, attacker);
        AddDamageOverTime("Poison", ref hit.m_damage.m_poison, attacker);
        ApplyDamage(hit, true, true, significant);
        if (hit.m_statusEffectHash != 0)
        {
            StatusEffect se = m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel);
            if (se != null && attacker != null)
            {
                se.SetAttacker(attacker);
            }
        }
        CheckDeath();
    }

    void AddDamageOverTime(string name, ref float damage, Character attacker)
    {
        if (damage <= 0f)
        {
            return;
        }
        // The game takes its burning and poison effects from its configured status effects, and so
        // their durations and ticks. This stub builds bare SE_Burning instances with fixed lives
        // of 5 s for fire and 10 s for poison.
        if (!(m_seman.GetStatusEffect(name.GetStableHashCode()) is SE_Burning se))
        {
            SE_Burning template = ScriptableObject.CreateInstance<SE_Burning>();
            template.name = name;
            template.m_name = name;
            template.m_poison = name == "Poison";
            template.m_ttl = template.m_poison ? 10f : 5f;
            se = m_seman.AddStatusEffect(template) as SE_Burning;
        }
        se?.SetAttacker(attacker);
        se?.AddDamage(damage);
        damage = 0f;
    }

    /// <summary>Takes the hit's damage off the health, records the hit and builds up stagger.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead())
        {
            return;
        }
        float total = hit.GetTotalDamage();
        if (showDamageText && DamageText.instance != null)
        {
            DamageText.instance.ShowText(mod, hit.m_point, total, IsPlayer());
        }
        if (total <= 0f)
        {
            return;
        }
        float health = GetHealth() - total;
        SetHealth(health);
        m_lastHit = hit;
        AddStaggerDamage(total * hit.m_staggerMultiplier, hit.m_dir);
        if (triggerEffects && m_hitEffects != null)
        {
            m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        }
        if (hit.m_pushForce > 0f && m_body != null)
        {
            m_pushForce += hit.m_dir * (hit.m_pushForce / Mathf.Max(1f, m_body.mass));
        }
    }

    /// <summary>Dies when the health has run out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckDeath()
    {
        if (IsDead())
        {
            return;
        }
        if (GetHealth() <= 0f)
        {
            OnDeath();
        }
    }

    /// <summary>The death: effects, the kill registered, drops (through CharacterDrop), the object removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        m_isDead = true;
        m_deathEffects?.Create(transform.position, transform.rotation, transform);
        if (m_boss && ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "RegisterKill", m_name);
        }
        GetComponent<CharacterDrop>()?.OnDeath();
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Object.Destroy(gameObject);
        }
    }

    public HitData.DamageModifiers GetDamageModifiers()
    {
        HitData.DamageModifiers mods = m_damageModifiers.Clone();
        m_seman?.ApplyDamageMods(ref mods);
        return mods;
    }

    public virtual float GetBodyArmor()
    {
        float armor = 0f;
        m_seman?.ModifyArmor(ref armor);
        return armor;
    }

    // ---- stagger ----

    void AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        if (m_staggerDamageFactor <= 0f)
        {
            return;
        }
        m_staggerDamage += damage;
        if (m_staggerDamage >= m_staggerDamageFactor * GetMaxHealth())
        {
            m_staggerDamage = 0f;
            Stagger(forceDirection);
        }
    }

    public void Stagger(Vector3 forceDirection)
    {
        m_staggerTimer = 1f;
        if (forceDirection.sqrMagnitude > 0.001f)
        {
            SetLookDir(-forceDirection);
        }
        if (m_zanim != null)
        {
            m_zanim.SetTrigger("stagger");
        }
    }

    public bool IsStaggering() => m_staggerTimer > 0f;

    // ---- skills ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
    }

    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;

    // ---- body and movement ----

    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (GetHeight() * 0.5f);

    public Vector3 GetTopPoint() => transform.position + Vector3.up * GetHeight();

    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * (GetHeight() * 0.9f);

    public float GetRadius() => m_radius * transform.localScale.x;

    public float GetHeight() => m_height * transform.localScale.y;

    /// <summary>
    /// The transitionTime argument is ignored in this stub: the rotation snaps at once. The game
    /// instead turns the character toward the new direction over that time.
    /// </summary>
    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f)
        {
            return;
        }
        m_lookDir = dir.normalized;
        transform.rotation = Quaternion.LookRotation(m_lookDir);
    }

    public Vector3 GetLookDir() => m_lookDir;

    public bool IsFlying() => m_flying;

    /// <summary>
    /// m_onGround is never updated in this stub, so a walking character always counts as grounded.
    /// The game detects ground contact from the body's collisions.
    /// </summary>
    public bool IsOnGround() => m_flying ? false : m_onGround;

    public bool IsSwimming() => !m_flying && transform.position.y < GetLiquidLevel() - GetHeight() * 0.6f;

    /// <summary>
    /// The game tracks the surface of the water or other liquid a character stands in. This stub
    /// only reads the world's sea level, or a fixed 30 when there is no ZoneSystem.
    /// </summary>
    public float GetLiquidLevel() => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

    /// <summary>
    /// Unlike the game's jump, which also pushes the body upward, this stub only fires the
    /// animation trigger.
    /// </summary>
    public void Jump(bool force = false)
    {
        if (!force && !IsOnGround())
        {
            return;
        }
        m_zanim?.SetTrigger("jump");
    }

    public virtual bool InAttack() => false;

    public virtual bool IsAttached() => false;

    public virtual bool IsTeleporting() => false;

    public virtual bool InCutscene() => false;

    /// <summary>The ship this character stands on, set by the ship it boards.</summary>
    public Ship GetStandingOnShip() => m_standingOnShip;
}
