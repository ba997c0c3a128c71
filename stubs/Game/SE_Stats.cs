// Stand-in for the game's SE_Stats and SE_Shield status effects, written from this project's callers.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A status effect that changes the character's numbers while it runs.</summary>
public class SE_Stats : StatusEffect
{
    public float m_addMaxCarryWeight;
    public float m_speedModifier;
    public float m_swimSpeedModifier;
    /// <summary>
    /// This stub has no override for the swim, jump, dodge and attack stamina-use modifiers or for
    /// m_eitrRegenMultiplier, so setting them changes nothing here. The game's SE_Stats applies
    /// them.
    /// </summary>
    public float m_swimStaminaUseModifier;
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public float m_dodgeStaminaUseModifier;
    public float m_attackStaminaUseModifier;
    public float m_staminaRegenMultiplier = 1f;
    public float m_healthRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_damageModifier = 1f;
    public float m_addArmor;
    public float m_fallDamageModifier;
    public float m_noiseModifier;
    public float m_stealthModifier;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public Skills.SkillType m_skillLevel = Skills.SkillType.None;
    public float m_skillLevelModifier;
    public Skills.SkillType m_skillLevel2 = Skills.SkillType.None;
    public float m_skillLevelModifier2;
    public Skills.SkillType m_modifyAttackSkill = Skills.SkillType.None;
    public float m_healthPerTick;
    public float m_tickInterval = 1f;
    float m_tickTimer;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_character == null || m_healthPerTick == 0f || m_tickInterval <= 0f)
        {
            return;
        }
        m_tickTimer += dt;
        while (m_tickTimer >= m_tickInterval)
        {
            m_tickTimer -= m_tickInterval;
            if (m_healthPerTick > 0f)
            {
                m_character.Heal(m_healthPerTick, true);
            }
            else
            {
                HitData hit = new HitData();
                hit.m_damage.m_damage = -m_healthPerTick;
                hit.m_point = m_character.GetTopPoint();
                m_character.Damage(hit);
            }
        }
    }

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        speed += baseSpeed * (character != null && character.IsSwimming() ? m_swimSpeedModifier : m_speedModifier);
        if (speed < 0f)
        {
            speed = 0f;
        }
    }

    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers) => modifiers.Apply(m_mods);

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (hitData == null || Mathf.Approximately(m_damageModifier, 1f))
        {
            return;
        }
        if (m_modifyAttackSkill == Skills.SkillType.None || m_modifyAttackSkill == Skills.SkillType.All || m_modifyAttackSkill == skill)
        {
            hitData.m_damage.Modify(m_damageModifier);
        }
    }

    public override void ModifyArmor(ref float armor) => armor += m_addArmor;

    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) => limit += m_addMaxCarryWeight;

    public override void ModifyHealthRegen(ref float regenMultiplier) => regenMultiplier *= m_healthRegenMultiplier;

    public override void ModifyStaminaRegen(ref float staminaRegen) => staminaRegen *= m_staminaRegenMultiplier;

    public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (m_skillLevel != Skills.SkillType.None && (m_skillLevel == Skills.SkillType.All || m_skillLevel == skill))
        {
            level += m_skillLevelModifier;
        }
        if (m_skillLevel2 != Skills.SkillType.None && (m_skillLevel2 == Skills.SkillType.All || m_skillLevel2 == skill))
        {
            level += m_skillLevelModifier2;
        }
    }

    public override void ModifyNoise(float baseNoise, ref float noise) => noise += baseNoise * m_noiseModifier;

    public override void ModifyStealth(float baseStealth, ref float stealth) => stealth += baseStealth * m_stealthModifier;

    public override void ModifyFallDamage(float baseDamage, ref float damage)
    {
        damage += baseDamage * m_fallDamageModifier;
        if (damage < 0f)
        {
            damage = 0f;
        }
    }

    public override void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
        => drain += baseDrain * m_runStaminaDrainModifier;
}

/// <summary>A shield that soaks up damage until it has absorbed its worth, then breaks.</summary>
public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f;
    public float m_absorbDamageWorldLevel;
    public float m_absorbDamagePerSkillLevel;
    public EffectList m_breakEffects = new EffectList();
    public EffectList m_hitEffects = new EffectList();
    float m_damage;
    float m_totalAbsorbDamage;

    public override void Setup(Character character)
    {
        base.Setup(character);
        m_damage = 0f;
        m_totalAbsorbDamage = m_absorbDamage + m_absorbDamageWorldLevel * (Game.m_worldLevel);
    }

    public override void SetLevel(int itemLevel, float skillLevel)
    {
        m_totalAbsorbDamage = m_absorbDamage + m_absorbDamageWorldLevel * Game.m_worldLevel + m_absorbDamagePerSkillLevel * skillLevel;
    }

    public override void OnDamaged(HitData hit, Character attacker)
    {
        float total = hit.GetTotalDamage();
        if (total <= 0f)
        {
            return;
        }
        float left = m_totalAbsorbDamage - m_damage;
        float taken = Mathf.Min(left, total);
        m_damage += taken;
        hit.m_damage.Modify(total > 0f ? (total - taken) / total : 1f);
        if (m_character != null)
        {
            m_hitEffects?.Create(hit.m_point, Quaternion.identity);
        }
        if (m_damage >= m_totalAbsorbDamage - 0.001f)
        {
            m_time = m_ttl + 1f;
            if (m_ttl <= 0f)
            {
                m_ttl = 0.001f;
            }
            if (m_character != null)
            {
                m_breakEffects?.Create(m_character.GetCenterPoint(), Quaternion.identity);
            }
        }
    }

}
