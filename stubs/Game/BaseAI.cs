// Stand-in for the game's creature AI (BaseAI, MonsterAI, AnimalAI), written from this project's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A creature's AI: moves its character, follows, looks, alerts; the owner runs UpdateAI each frame.</summary>
public class BaseAI : MonoBehaviour
{
    static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 30f;
    public float m_hearRange = 20f;
    public bool m_afraidOfFire;
    public bool m_avoidFire;
    public EffectList m_alertedEffects = new EffectList();

    public ZNetView m_nview;
    public Character m_character;
    public Animator m_animator;
    public Rigidbody m_body;
    public bool m_alerted;
    public bool m_patrol;
    public Vector3 m_patrolPoint = Vector3.zero;
    public Vector3 m_spawnPoint = Vector3.zero;
    public Character m_lastAttacker;
    public float m_timeSinceHurt = 99999f;
    // The step the AI orders while it runs: the body moves once it is done, so the last order wins and the AI reads where it stands.
    Vector3 m_step;
    bool m_thinking;

    public virtual void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_body = GetComponent<Rigidbody>();
        m_animator = GetComponentInChildren<Animator>();
        m_spawnPoint = transform.position;
        if (m_nview != null && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            m_alerted = zdo.GetBool("alert", false);
            m_patrol = zdo.GetBool("patrol", false);
            m_patrolPoint = zdo.GetVec3("patrolPoint", m_patrolPoint);
        }
    }

    public virtual void OnDestroy()
    {
        s_instances.Remove(this);
    }

    /// <summary>The owner runs the AI while the character lives.</summary>
    public virtual void Update()
    {
        if (m_nview != null && (!m_nview.IsValid() || !m_nview.IsOwner()))
        {
            return;
        }
        if (m_character == null || m_character.IsDead())
        {
            return;
        }
        float dt = Time.deltaTime;
        m_timeSinceHurt += dt;
        m_step = Vector3.zero;
        m_thinking = true;
        UpdateAI(dt);
        m_thinking = false;
        // The stub moves the transform directly by the ordered step. In the game the AI only sets
        // the character's move direction, and the character's physics body moves it, with
        // pathfinding around obstacles.
        transform.position += m_step;
    }

    /// <summary>One step of the AI.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateAI(float dt)
    {
        if (m_patrol && !m_alerted)
        {
            MoveTo(dt, m_patrolPoint, 1f, false);
        }
    }

    // ---- movement ----

    /// <summary>Walks (or runs) toward <paramref name="point"/>; true once within <paramref name="dist"/>.</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (m_character == null)
        {
            return true;
        }
        Vector3 to = point - transform.position;
        if (!m_character.IsFlying())
        {
            to.y = 0f;
        }
        float gap = to.magnitude;
        if (gap <= Mathf.Max(0.05f, dist))
        {
            StopMoving();
            return true;
        }
        Vector3 dir = to / gap;
        float speed = m_character.m_flying ? (run ? m_character.m_flyFastSpeed : m_character.m_flySlowSpeed)
            : (run ? m_character.m_runSpeed : m_character.m_walkSpeed);
        m_character.GetSEMan()?.ApplyStatusEffectSpeedMods(ref speed, dir);
        float step = Mathf.Min(speed * dt, gap - dist);
        m_character.m_moveDir = dir;
        m_character.m_run = run;
        m_character.SetLookDir(dir);
        if (step > 0f && m_thinking)
        {
            m_step = dir * step;
        }
        else if (step > 0f)
        {
            transform.position += dir * step;
        }
        return false;
    }

    public void StopMoving()
    {
        m_step = Vector3.zero;
        if (m_character != null)
        {
            m_character.m_moveDir = Vector3.zero;
        }
    }

    public void LookAt(Vector3 point)
    {
        if (m_character != null)
        {
            m_character.SetLookDir(point - transform.position);
        }
    }

    /// <summary>Keeps close to <paramref name="go"/>: runs when far, walks when near, stops beside it.</summary>
    public void Follow(GameObject go, float dt)
    {
        if (go == null)
        {
            return;
        }
        float dist = Vector3.Distance(go.transform.position, transform.position);
        if (dist < 3f)
        {
            StopMoving();
            return;
        }
        MoveTo(dt, go.transform.position, 2.5f, dist > 10f);
    }

    // ---- state ----

    public bool IsAlerted() => m_alerted;

    public virtual void SetAlerted(bool alert)
    {
        if (m_alerted == alert)
        {
            return;
        }
        m_alerted = alert;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set("alert", alert);
        }
        if (alert)
        {
            m_alertedEffects?.Create(transform.position, Quaternion.identity);
        }
    }

    public void SetPatrolPoint()
    {
        m_patrol = true;
        m_patrolPoint = transform.position;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set("patrol", true);
            m_nview.GetZDO().Set("patrolPoint", m_patrolPoint);
        }
    }

    public void ResetPatrolPoint()
    {
        m_patrol = false;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set("patrol", false);
        }
    }

    public void SetDespawnInDay(bool despawn)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("DespawnInDay", despawn);
        }
    }

    public void SetEventCreature(bool eventCreature)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("EventCreature", eventCreature);
        }
    }

    public bool IsEventCreature() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("EventCreature", false);

    /// <summary>Told by the character when it is hit.</summary>
    public virtual void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        m_lastAttacker = attacker;
        SetAlerted(true);
    }

    // ---- riding ----

    /// <summary>Whether a player sits in this creature's saddle.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRider()
    {
        Sadle sadle = GetComponentInChildren<Sadle>();
        return sadle != null && sadle.HaveValidUser();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRiderSkill()
    {
        Sadle sadle = GetComponentInChildren<Sadle>();
        return sadle != null && sadle.HaveValidUser() ? sadle.GetRiderSkill() : 0f;
    }

    // ---- who fights whom ----

    /// <summary>Whether <paramref name="a"/> and <paramref name="b"/> are hostile: by faction, with the tamed on the players' side.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }
        if (!string.IsNullOrEmpty(a.m_group) && a.m_group == b.m_group)
        {
            return false;
        }
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.GetFaction();
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        if (fa == fb)
        {
            return false;
        }
        if (fa == Character.Faction.PlayerSpawned || fb == Character.Faction.PlayerSpawned)
        {
            return fa != Character.Faction.Players && fb != Character.Faction.Players;
        }
        // Dverger never count as hostile in this stub. In the game they turn on players once
        // aggravated.
        if (fa == Character.Faction.Dverger || fb == Character.Faction.Dverger)
        {
            return false;
        }
        if (fa == Character.Faction.Players || fb == Character.Faction.Players)
        {
            return true;
        }
        return false;
    }
}

/// <summary>The AI of monsters: finds targets, chases and attacks them, sleeps, follows a tamer.</summary>
public class MonsterAI : BaseAI
{
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public bool m_fleeIfNotAlerted;
    public float m_fleeIfLowHealth;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public float m_minAttackInterval;
    public bool m_sleeping;
    public float m_wakeupRange = 5f;
    public EffectList m_wakeupEffects = new EffectList();

    public Character m_targetCreature;
    public float m_updateTargetTimer;
    public GameObject m_follow;
    public float m_attackTimer;

    public override void Awake()
    {
        base.Awake();
        if (m_nview != null && m_nview.IsValid())
        {
            m_sleeping = m_nview.GetZDO().GetBool(ZDOVars.s_sleeping, m_sleeping);
        }
    }

    /// <summary>Sleeps until something comes near; else keeps a target, chases and attacks it, or follows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateAI(float dt)
    {
        if (m_sleeping)
        {
            UpdateSleep(dt);
            return;
        }
        Humanoid humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        m_attackTimer -= dt;
        if (m_targetCreature != null)
        {
            float range = AttackRange(humanoid) + m_targetCreature.GetRadius() + m_character.GetRadius();
            if (Vector3.Distance(transform.position, m_targetCreature.transform.position) > range)
            {
                MoveTo(dt, m_targetCreature.transform.position, range * 0.8f, true);
                return;
            }
            StopMoving();
            LookAt(m_targetCreature.GetCenterPoint());
            if (m_attackTimer <= 0f && humanoid != null && !humanoid.InAttack())
            {
                ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
                m_attackTimer = Mathf.Max(m_minAttackInterval, weapon != null ? weapon.m_shared.m_aiAttackInterval : 2f);
                humanoid.StartAttack(m_targetCreature, false);
            }
            return;
        }
        if (m_follow != null)
        {
            Follow(m_follow, dt);
            return;
        }
        base.UpdateAI(dt);
    }

    static float AttackRange(Humanoid humanoid)
    {
        ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
        if (weapon == null)
        {
            return 2f;
        }
        // A melee blow reaches no further than its attack: the AI closes to within that.
        Attack attack = weapon.m_shared.m_attack;
        bool melee = attack.m_attackType == Attack.AttackType.Horizontal || attack.m_attackType == Attack.AttackType.Vertical;
        return melee ? Mathf.Min(weapon.m_shared.m_aiAttackRange, attack.m_attackRange) : weapon.m_shared.m_aiAttackRange;
    }

    void UpdateSleep(float dt)
    {
        // Only a living player inside the wake-up range rouses the sleeper here. In the game a
        // sleeping monster also wakes on noise it hears.
        foreach (Player p in Player.GetAllPlayers())
        {
            if (p != null && !p.IsDead() && Vector3.Distance(p.transform.position, transform.position) < m_wakeupRange)
            {
                Wakeup();
                return;
            }
        }
    }

    public void Wakeup()
    {
        if (!m_sleeping)
        {
            return;
        }
        m_sleeping = false;
        if (m_animator != null)
        {
            m_animator.SetBool("sleeping", false);
        }
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_sleeping, false);
        }
        m_wakeupEffects?.Create(transform.position, Quaternion.identity);
    }

    public bool IsSleeping() => m_sleeping;

    /// <summary>Keeps the target while it lives; looks for the nearest enemy in view when the timer runs out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = false;
        canSeeTarget = false;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || m_targetCreature == null))
        {
            m_targetCreature = null;
        }
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = m_character != null && m_character.IsTamed() ? 1f : 2f;
            Character enemy = FindEnemy();
            if (enemy != null)
            {
                m_targetCreature = enemy;
            }
        }
        if (m_targetCreature != null)
        {
            float dist = Vector3.Distance(m_targetCreature.transform.position, transform.position);
            canSeeTarget = dist <= m_viewRange;
            canHearTarget = dist <= m_hearRange;
            if (!canSeeTarget && !canHearTarget && m_updateTargetTimer <= 0f)
            {
                m_targetCreature = null;
            }
            else
            {
                SetAlerted(true);
            }
        }
    }

    /// <summary>The nearest living enemy in view range.</summary>
    public Character FindEnemy()
    {
        // This stub picks the target by straight-line distance alone, with no line-of-sight test.
        // The game's AI also requires that it can see the target.
        Character best = null;
        float bestDist = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == m_character || c.IsDead() || !IsEnemy(m_character, c))
            {
                continue;
            }
            if (c.IsPlayer() && !m_enableHuntPlayer && !m_alerted && !(m_lastAttacker == c))
            {
                float near = Vector3.Distance(c.transform.position, transform.position);
                if (near > m_hearRange * 0.5f)
                {
                    continue;
                }
            }
            float dist = Vector3.Distance(c.transform.position, transform.position);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = c;
            }
        }
        return best;
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        Wakeup();
        if (attacker != null && m_targetCreature == null && IsEnemy(m_character, attacker))
        {
            m_targetCreature = attacker;
        }
    }

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }

    public GameObject GetFollowTarget() => m_follow;

    /// <summary>Tames the creature: tamed, calm, no target.</summary>
    public void MakeTame()
    {
        if (m_character != null)
        {
            m_character.SetTamed(true);
        }
        SetAlerted(false);
        m_targetCreature = null;
    }
}

/// <summary>The AI of animals: wanders, and runs from what hurt it.</summary>
public class AnimalAI : BaseAI
{
    public float m_timeToSafe = 4f;
    public Character m_target;
    public float m_inDangerTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateAI(float dt)
    {
        if (m_inDangerTimer > 0f)
        {
            m_inDangerTimer -= dt;
            if (m_lastAttacker != null)
            {
                Vector3 away = transform.position - m_lastAttacker.transform.position;
                away.y = 0f;
                if (away.sqrMagnitude < 0.01f)
                {
                    away = transform.forward;
                }
                MoveTo(dt, transform.position + away.normalized * 10f, 0.5f, true);
                return;
            }
        }
        else if (m_alerted)
        {
            SetAlerted(false);
        }
        base.UpdateAI(dt);
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        m_inDangerTimer = m_timeToSafe;
        m_target = attacker;
    }
}
