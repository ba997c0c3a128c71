// Stand-in for the game's burning and poison effects (damage over time), written from this project's callers.
using UnityEngine;

/// <summary>Fire or poison on a character: deals what it holds a second at a time over its time.</summary>
public class SE_Burning : StatusEffect
{
    public bool m_poison;
    public float m_damageLeft;
    public float m_damagePerTick;
    public float m_tickTimer;

    /// <summary>Takes on a hit's fire or poison and starts its time again.</summary>
    public void AddDamage(float damage)
    {
        m_damageLeft += damage;
        m_time = 0f;
        m_damagePerTick = m_damageLeft / Mathf.Max(1f, m_ttl);
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_tickTimer += dt;
        while (m_tickTimer >= 1f && m_damageLeft > 0f && m_character != null && !m_character.IsDead())
        {
            m_tickTimer -= 1f;
            float d = Mathf.Min(m_damagePerTick, m_damageLeft);
            m_damageLeft -= d;
            HitData hit = new HitData { m_point = m_character.GetCenterPoint(), m_hitType = m_poison ? HitData.HitType.Poisoned : HitData.HitType.Burning };
            if (m_poison)
            {
                hit.m_damage.m_poison = d;
            }
            else
            {
                hit.m_damage.m_fire = d;
            }
            hit.SetAttacker(m_attacker);
            m_character.ApplyDamage(hit, true, false);
        }
    }

    public override bool IsDone() => m_damageLeft <= 0f || base.IsDone();
}
