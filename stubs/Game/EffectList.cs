// Stand-in for the game's EffectList (effect prefabs spawned together) and DamageText (floating numbers), written from this project's callers.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A list of effect prefabs that are spawned together at a point.</summary>
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_inheritParentRotation;
        public bool m_randomRotation;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Spawns every enabled effect at the point; attached ones go under <paramref name="baseParent"/>.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs ?? new EffectData[0])
        {
            if (e == null || !e.m_enabled || e.m_prefab == null || (e.m_variant >= 0 && variant >= 0 && e.m_variant != variant))
            {
                continue;
            }
            Quaternion rot = e.m_inheritParentRotation ? baseRot : Quaternion.identity;
            if (e.m_randomRotation)
            {
                rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            }
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, rot);
            if (e.m_scale)
            {
                go.transform.localScale = Vector3.one * scale;
            }
            if (e.m_attach && baseParent != null)
            {
                go.transform.SetParent(baseParent, true);
            }
            made.Add(go);
        }
        return made.ToArray();
    }
}

/// <summary>The floating damage and heal numbers; the last ones shown are kept in <see cref="m_shown"/>.</summary>
public class DamageText : MonoBehaviour
{
    public enum TextType
    {
        Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus
    }

    public static DamageText instance;

    /// <summary>The texts shown most recently (at most 50), newest last.</summary>
    public readonly List<string> m_shown = new List<string>();

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false)
    {
        TextType t = TextType.Normal;
        switch (type)
        {
            case HitData.DamageModifier.Immune:
            case HitData.DamageModifier.Ignore:
                t = TextType.Immune;
                break;
            case HitData.DamageModifier.Resistant:
            case HitData.DamageModifier.VeryResistant:
            case HitData.DamageModifier.SlightlyResistant:
                t = TextType.Resistant;
                break;
            case HitData.DamageModifier.Weak:
            case HitData.DamageModifier.VeryWeak:
            case HitData.DamageModifier.SlightlyWeak:
                t = TextType.Weak;
                break;
        }
        ShowText(t, pos, dmg, player);
    }

    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false)
        => ShowText(type, pos, Mathf.CeilToInt(dmg).ToString(), player);

    /// <summary>
    /// This stub draws nothing: it only adds the type and text to m_shown, dropping the oldest
    /// entry once there are more than 50, and it ignores pos and player, whereas the game's
    /// DamageText shows the text as a floating number at pos.
    /// </summary>
    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        m_shown.Add(type + ": " + text);
        if (m_shown.Count > 50)
        {
            m_shown.RemoveAt(0);
        }
    }
}
