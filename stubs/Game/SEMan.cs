// Stand-in for the game's SEMan (a character's running status effects), written from this project's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Runs a character's status effects: adds clones, updates them and removes the finished ones.</summary>
public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    public static readonly int s_statusEffectLightning = "Lightning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectSmoked = "Smoked".GetStableHashCode();
    public static readonly int s_statusEffectTared = "Tared".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public HashSet<int> m_statusEffectsHashSet = new HashSet<int>();
    public Character m_character;
    public ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    /// <summary>Adds the effect that ObjectDB knows by this name hash.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        // This stub always adds the effect locally. The game's SEMan, when the character's
        // ZNetView is not owned on this machine, sends the effect to the owner by RPC instead.
        if (nameHash == 0 || ObjectDB.instance == null)
        {
            return null;
        }
        StatusEffect template = ObjectDB.instance.GetStatusEffect(nameHash);
        return template == null ? null : AddStatusEffect(template, resetTime, itemLevel, skillLevel);
    }

    /// <summary>Adds a running clone of <paramref name="statusEffect"/>, or refreshes the one already running; returns the running one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        if (statusEffect == null || m_character == null)
        {
            return null;
        }
        StatusEffect running = GetStatusEffect(statusEffect.NameHash());
        if (running != null)
        {
            if (resetTime)
            {
                running.ResetTime();
                running.SetLevel(itemLevel, skillLevel);
            }
            return running;
        }
        if (!statusEffect.CanAdd(m_character))
        {
            return null;
        }
        StatusEffect clone = statusEffect.Clone();
        m_statusEffects.Add(clone);
        m_statusEffectsHashSet.Add(clone.NameHash());
        clone.Setup(m_character);
        clone.SetLevel(itemLevel, skillLevel);
        return clone;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            StatusEffect se = m_statusEffects[i];
            if (se.NameHash() != nameHash)
            {
                continue;
            }
            if (quiet)
            {
                se.m_stopEffects = null;
            }
            se.Stop();
            m_statusEffects.RemoveAt(i);
            m_statusEffectsHashSet.Remove(nameHash);
            Object.Destroy(se);
            return true;
        }
        return false;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in new List<StatusEffect>(m_statusEffects))
        {
            RemoveStatusEffect(se.NameHash(), quiet);
        }
    }

    public bool HaveStatusEffect(int nameHash) => m_statusEffectsHashSet.Contains(nameHash);

    public StatusEffect GetStatusEffect(int nameHash)
    {
        if (!m_statusEffectsHashSet.Contains(nameHash))
        {
            return null;
        }
        foreach (StatusEffect se in m_statusEffects)
        {
            if (se.NameHash() == nameHash)
            {
                return se;
            }
        }
        return null;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    /// <summary>Advances every effect by <paramref name="dt"/> through its virtual update and removes the done ones.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(ZDO zdo, float dt)
    {
        // The zdo argument is never read in this stub. The game's SEMan stores the running
        // effects' attribute flags on it.
        if (m_statusEffects.Count == 0)
        {
            return;
        }
        List<StatusEffect> done = null;
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone())
            {
                (done ??= new List<StatusEffect>()).Add(se);
            }
        }
        if (done == null)
        {
            return;
        }
        foreach (StatusEffect se in done)
        {
            se.Stop();
            m_statusEffects.Remove(se);
            m_statusEffectsHashSet.Remove(se.NameHash());
            Object.Destroy(se);
        }
    }

    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifySpeed(baseSpeed, ref speed, m_character, dir);
        }
    }

    public void ApplyDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyDamageMods(ref mods);
        }
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyAttack(skill, ref hitData);
        }
    }

    public void ModifyArmor(ref float armor)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyArmor(ref armor);
        }
    }

    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifySkillLevel(skill, ref level);
        }
    }

    /// <summary>A hit passes every running effect before it lands (shields absorb it).</summary>
    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.OnDamaged(hit, attacker);
        }
    }
}
