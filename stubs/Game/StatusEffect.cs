// Stand-in for the game's StatusEffect (a timed effect on a character), written from this project's callers.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A timed effect on a character. The running copy is a clone made by <see cref="SEMan"/>.</summary>
public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    public float m_time;
    public Character m_character;
    public Character m_attacker;
    int m_nameHash;

    /// <summary>The stable hash of the asset name, the key the effect is found by.</summary>
    public int NameHash()
    {
        if (m_nameHash == 0)
        {
            m_nameHash = (name ?? "").GetStableHashCode();
        }
        return m_nameHash;
    }

    public StatusEffect Clone()
    {
        StatusEffect copy = Object.Instantiate(this);
        copy.name = name;
        copy.m_nameHash = 0;
        return copy;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
        if (character != null && m_startEffects != null)
        {
            m_startEffects.Create(character.GetCenterPoint(), character.transform.rotation, character.transform);
        }
    }

    public virtual void SetLevel(int itemLevel, float skillLevel)
    {
    }

    public virtual void SetAttacker(Character attacker)
    {
        m_attacker = attacker;
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void ResetTime()
    {
        m_time = 0f;
    }

    /// <summary>
    /// This stub does not keep the start effects that Setup makes, so nothing here removes them;
    /// the game's class keeps those instances and removes them when the effect stops, before its
    /// stop effects play.
    /// </summary>
    public virtual void Stop()
    {
        if (m_character != null && m_stopEffects != null)
        {
            m_stopEffects.Create(m_character.GetCenterPoint(), m_character.transform.rotation);
        }
    }

    public virtual void OnDestroy()
    {
    }

    public virtual string GetTooltipString() => m_tooltip;

    public virtual bool CanAdd(Character character) => true;

    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
    }

    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
    }

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }

    public virtual void ModifyArmor(ref float armor)
    {
    }

    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
    }

    public virtual void ModifyHealthRegen(ref float regenMultiplier)
    {
    }

    public virtual void ModifyStaminaRegen(ref float staminaRegen)
    {
    }

    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
    }

    public virtual void ModifyNoise(float baseNoise, ref float noise)
    {
    }

    public virtual void ModifyStealth(float baseStealth, ref float stealth)
    {
    }

    public virtual void ModifyFallDamage(float baseDamage, ref float damage)
    {
    }

    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
    {
    }

    /// <summary>A hit on the character passes every running effect first (shields absorb here).</summary>
    public virtual void OnDamaged(HitData hit, Character attacker)
    {
    }
}
