// Stand-in for the game's Skills (a player's skill levels), written from this project's callers.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A player's skills: a level 0..100 per skill type, raised by use.</summary>
public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Ride = 110, All = 999
    }

    /// <summary>A skill's definition: its type, icon and how fast it rises.</summary>
    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    /// <summary>One skill a player has.</summary>
    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info)
        {
            m_info = info;
        }

        /// <summary>Adds progress; true when the level went up.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f)
            {
                return false;
            }
            m_accumulator += (m_info != null ? m_info.m_increseStep : 1f) * factor;
            float need = GetNextLevelRequirement();
            if (m_accumulator < need)
            {
                return false;
            }
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }

        public float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;

    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public Player m_player;

    public void Awake()
    {
        m_player = GetComponent<Player>();
        m_skillData = new Dictionary<SkillType, Skill>();
    }

    public SkillDef GetSkillDef(SkillType type)
    {
        foreach (SkillDef def in m_skills)
        {
            if (def.m_skill == type)
            {
                return def;
            }
        }
        return null;
    }

    /// <summary>The player's skill of this type, made on first use.</summary>
    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill))
        {
            return skill;
        }
        SkillDef def = GetSkillDef(skillType) ?? new SkillDef { m_skill = skillType };
        skill = new Skill(def);
        m_skillData.Add(skillType, skill);
        return skill;
    }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None)
        {
            return;
        }
        Skill skill = GetSkill(skillType);
        if (skill.Raise(factor) && m_player != null && m_player == Player.m_localPlayer)
        {
            m_player.OnSkillLevelup(skillType, skill.m_level);
        }
    }

    public float GetSkillLevel(SkillType skillType)
    {
        if (skillType == SkillType.None)
        {
            return 0f;
        }
        float level = GetSkill(skillType).m_level;
        if (m_player != null)
        {
            m_player.GetSEMan()?.ModifySkillLevel(skillType, ref level);
        }
        return level;
    }

    public float GetSkillFactor(SkillType skillType) => Mathf.Clamp01(GetSkillLevel(skillType) / 100f);

    /// <summary>Writes the levels to a package.</summary>
    public void Save(ZPackage pkg)
    {
        // In this stub the count is the first value written. The game's Skills.Save writes a
        // format version number before the count, and its Load reads it back, so packages from the
        // stub and from the game cannot be read by each other.
        pkg.Write(m_skillData.Count);
        foreach (KeyValuePair<SkillType, Skill> kv in m_skillData)
        {
            pkg.Write((int)kv.Key);
            pkg.Write(kv.Value.m_level);
            pkg.Write(kv.Value.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            Skill s = GetSkill((SkillType)pkg.ReadInt());
            s.m_level = pkg.ReadSingle();
            s.m_accumulator = pkg.ReadSingle();
        }
    }
}
