// Stand-in for the game's HitData (a hit: damage types, modifiers, attacker), written from this project's callers.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>One hit: its damage by type, where and how it lands, and who dealt it.</summary>
public class HitData
{
    public enum DamageType
    {
        Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128,
        Poison = 256, Spirit = 512, Physical = 31, Elemental = 224
    }

    /// <summary>The numbering the code's effectiveness tables read (Resistant = 1 ... SlightlyWeak = 8).</summary>
    public enum DamageModifier
    {
        Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak
    }

    public enum HitType
    {
        Undefined, PlayerHit, EnemyHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld,
        Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    /// <summary>The damage of each type.</summary>
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage()
            => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public DamageTypes Clone() => this;

        /// <summary>Scales every type by <paramref name="multiplier"/>.</summary>
        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        /// <summary>Armor takes damage off the physical and elemental types in proportion.</summary>
        public void ApplyArmor(float ac)
        {
            if (ac <= 0f)
            {
                return;
            }
            float total = m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_spirit;
            if (total <= 0f)
            {
                return;
            }
            float left = ApplyArmor(total, ac);
            float k = left / total;
            m_blunt *= k;
            m_slash *= k;
            m_pierce *= k;
            m_fire *= k;
            m_frost *= k;
            m_lightning *= k;
            m_spirit *= k;
        }

        /// <summary>Damage left from <paramref name="dmg"/> after armor <paramref name="ac"/>.</summary>
        public static float ApplyArmor(float dmg, float ac)
        {
            float left = Mathf.Clamp01(dmg / (ac * 4f)) * dmg;
            if (ac < dmg / 2f)
            {
                left = dmg - ac;
            }
            return left;
        }

        /// <summary>Applies the resistance table to each type.</summary>
        public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
        {
            significantModifier = DamageModifier.Normal;
            m_blunt = Apply(m_blunt, modifiers.m_blunt, ref significantModifier);
            m_slash = Apply(m_slash, modifiers.m_slash, ref significantModifier);
            m_pierce = Apply(m_pierce, modifiers.m_pierce, ref significantModifier);
            m_chop = Apply(m_chop, modifiers.m_chop, ref significantModifier);
            m_pickaxe = Apply(m_pickaxe, modifiers.m_pickaxe, ref significantModifier);
            m_fire = Apply(m_fire, modifiers.m_fire, ref significantModifier);
            m_frost = Apply(m_frost, modifiers.m_frost, ref significantModifier);
            m_lightning = Apply(m_lightning, modifiers.m_lightning, ref significantModifier);
            m_poison = Apply(m_poison, modifiers.m_poison, ref significantModifier);
            m_spirit = Apply(m_spirit, modifiers.m_spirit, ref significantModifier);
        }

        static float Apply(float dmg, DamageModifier mod, ref DamageModifier significant)
        {
            if (dmg <= 0f)
            {
                return dmg;
            }
            if (mod != DamageModifier.Normal)
            {
                significant = mod;
            }
            return dmg * DamageModifiers.Multiplier(mod);
        }
    }

    /// <summary>How a character takes each damage type.</summary>
    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        public DamageModifiers Clone() => this;

        public static float Multiplier(DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.Immune: return 0f;
                case DamageModifier.Ignore: return 0f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                default: return 1f;
            }
        }

        /// <summary>Sets the listed types; a stronger resistance or weakness wins over a weaker one.</summary>
        public void Apply(List<DamageModPair> modifiers)
        {
            if (modifiers == null)
            {
                return;
            }
            foreach (DamageModPair pair in modifiers)
            {
                switch (pair.m_type)
                {
                    case DamageType.Blunt: m_blunt = Pick(m_blunt, pair.m_modifier); break;
                    case DamageType.Slash: m_slash = Pick(m_slash, pair.m_modifier); break;
                    case DamageType.Pierce: m_pierce = Pick(m_pierce, pair.m_modifier); break;
                    case DamageType.Chop: m_chop = Pick(m_chop, pair.m_modifier); break;
                    case DamageType.Pickaxe: m_pickaxe = Pick(m_pickaxe, pair.m_modifier); break;
                    case DamageType.Fire: m_fire = Pick(m_fire, pair.m_modifier); break;
                    case DamageType.Frost: m_frost = Pick(m_frost, pair.m_modifier); break;
                    case DamageType.Lightning: m_lightning = Pick(m_lightning, pair.m_modifier); break;
                    case DamageType.Poison: m_poison = Pick(m_poison, pair.m_modifier); break;
                    case DamageType.Spirit: m_spirit = Pick(m_spirit, pair.m_modifier); break;
                }
            }
        }

        static DamageModifier Pick(DamageModifier current, DamageModifier wanted)
        {
            if (current == DamageModifier.Ignore || current == DamageModifier.Immune)
            {
                return current;
            }
            if (wanted == DamageModifier.Ignore || wanted == DamageModifier.Immune)
            {
                return wanted;
            }
            return Multiplier(wanted) < Multiplier(current) || current == DamageModifier.Normal ? wanted : current;
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable = true;
    public bool m_blockable = true;
    public bool m_ranged;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public ZDOID m_attacker;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public short m_itemLevel;
    public byte m_itemWorldLevel;
    public HitType m_hitType;

    /// <summary>The attacker as a character, null when it is gone or was never set.</summary>
    Character m_attackerCharacter;

    public HitData()
    {
    }

    public HitData Clone() => (HitData)MemberwiseClone();

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attackerCharacter != null)
        {
            return m_attackerCharacter;
        }
        if (m_attacker.IsNone() || ZNetScene.instance == null)
        {
            return null;
        }
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    /// <summary>Writes the hit as it travels to the owner of the character it lands on.</summary>
    public void Serialize(ZPackage pkg)
    {
        DamageTypes d = m_damage;
        foreach (float f in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit })
        {
            pkg.Write(f);
        }
        pkg.Write(m_dodgeable);
        pkg.Write(m_blockable);
        pkg.Write(m_ranged);
        pkg.Write(m_toolTier);
        pkg.Write(m_pushForce);
        pkg.Write(m_backstabBonus);
        pkg.Write(m_staggerMultiplier);
        pkg.Write(m_point);
        pkg.Write(m_dir);
        pkg.Write(m_statusEffectHash);
        pkg.Write(m_attacker);
        pkg.Write((int)m_skill);
        pkg.Write(m_skillLevel);
        pkg.Write(m_itemLevel);
        pkg.Write(m_itemWorldLevel);
        pkg.Write((int)m_hitType);
    }

    public void Deserialize(ZPackage pkg)
    {
        m_damage = new DamageTypes
        {
            m_damage = pkg.ReadSingle(), m_blunt = pkg.ReadSingle(), m_slash = pkg.ReadSingle(), m_pierce = pkg.ReadSingle(),
            m_chop = pkg.ReadSingle(), m_pickaxe = pkg.ReadSingle(), m_fire = pkg.ReadSingle(), m_frost = pkg.ReadSingle(),
            m_lightning = pkg.ReadSingle(), m_poison = pkg.ReadSingle(), m_spirit = pkg.ReadSingle(),
        };
        m_dodgeable = pkg.ReadBool();
        m_blockable = pkg.ReadBool();
        m_ranged = pkg.ReadBool();
        m_toolTier = pkg.ReadShort();
        m_pushForce = pkg.ReadSingle();
        m_backstabBonus = pkg.ReadSingle();
        m_staggerMultiplier = pkg.ReadSingle();
        m_point = pkg.ReadVector3();
        m_dir = pkg.ReadVector3();
        m_statusEffectHash = pkg.ReadInt();
        m_attacker = pkg.ReadZDOID();
        m_skill = (Skills.SkillType)pkg.ReadInt();
        m_skillLevel = pkg.ReadSingle();
        m_itemLevel = pkg.ReadShort();
        m_itemWorldLevel = pkg.ReadByte();
        m_hitType = (HitType)pkg.ReadInt();
    }

    public void ApplyArmor(float ac) => m_damage.ApplyArmor(ac);

    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
        => m_damage.ApplyResistance(modifiers, out significantModifier);

}
