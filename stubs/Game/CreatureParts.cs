// Stand-in for the game's smaller creature components (taming, breeding, growing up, drops, ragdolls, looks, animation events, talk, timed despawn), written from this project's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Makes a creature tameable: fed and calm long enough, it becomes tamed.</summary>
public class Tameable : MonoBehaviour
{
    public Sadle m_saddle;
    public Character m_character;
    public ZNetView m_nview;

    public void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

}

/// <summary>Tamed creatures near each other make offspring over time.</summary>
public class Procreation : MonoBehaviour
{
}

/// <summary>A young creature that grows into its adult form after a while.</summary>
public class Growup : MonoBehaviour
{
    [Serializable]
    public class GrownEntry
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
    }

    public float m_growTime = 60f;
    public bool m_inheritTame = true;
    public GameObject m_grownPrefab;
    public List<GrownEntry> m_altGrownPrefabs = new List<GrownEntry>();
    public float m_age;

    public void Update()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid() && !nview.IsOwner())
        {
            return;
        }
        m_age += Time.deltaTime;
        if (m_age < m_growTime || m_grownPrefab == null)
        {
            return;
        }
        Character me = GetComponent<Character>();
        GameObject grown = Instantiate(m_grownPrefab, transform.position, transform.rotation);
        Character adult = grown.GetComponent<Character>();
        if (m_inheritTame && me != null && adult != null && me.IsTamed())
        {
            adult.SetTamed(true);
        }
        if (ZNetScene.instance != null && nview != null && nview.IsValid())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }
}

/// <summary>What a creature drops when it dies.</summary>
public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();
    public bool m_dropsEnabled = true;
    public Character m_character;

    public void Awake()
    {
        m_character = GetComponent<Character>();
    }

    /// <summary>Called by the character's death: drops what the drop list rolls.</summary>
    public void OnDeath()
    {
        if (!m_dropsEnabled)
        {
            return;
        }
        DropItems(GenerateDropList(), transform.position + m_spawnOffset, 0.5f);
    }

    /// <summary>Rolls each drop's chance and amount (more with the creature's level).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? Mathf.Max(1, m_character.GetLevel()) : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null)
            {
                continue;
            }
            float chance = drop.m_chance;
            if (drop.m_levelMultiplier)
            {
                chance *= level;
            }
            if (UnityEngine.Random.value > chance)
            {
                continue;
            }
            int amount = UnityEngine.Random.Range(drop.m_amountMin, Mathf.Max(drop.m_amountMin, drop.m_amountMax) + 1);
            if (drop.m_levelMultiplier)
            {
                amount *= level;
            }
            if (amount > 0)
            {
                list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
            }
        }
        return list;
    }

    /// <summary>Puts the drops on the ground around <paramref name="centerPos"/>, split into stacks.</summary>
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea, bool autoPickupDelay = true)
    {
        if (drops == null)
        {
            return;
        }
        foreach (KeyValuePair<GameObject, int> kv in drops)
        {
            if (kv.Key == null)
            {
                continue;
            }
            int left = kv.Value;
            while (left > 0)
            {
                Vector2 off = UnityEngine.Random.insideUnitCircle * dropArea;
                GameObject go = Instantiate(kv.Key, centerPos + new Vector3(off.x, 0f, off.y), Quaternion.identity);
                ItemDrop item = go.GetComponent<ItemDrop>();
                if (item == null)
                {
                    left--;
                    continue;
                }
                int stack = Mathf.Min(left, Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize));
                item.SetStack(stack);
                if (!autoPickupDelay)
                {
                    item.m_spawnTime = -10f;
                }
                left -= stack;
            }
        }
    }
}

/// <summary>The body a dead creature leaves for a while.</summary>
public class Ragdoll : MonoBehaviour
{
}

/// <summary>What a humanoid visibly wears and holds, kept as item hashes.</summary>
public class VisEquipment : MonoBehaviour
{
    public int m_modelIndex;
    public int m_rightItem;
    public int m_leftItem;
    public int m_chestItem;
    public int m_legItem;
    public int m_helmetItem;
    public int m_shoulderItem;
    public int m_hairItem;
    public int m_beardItem;
    public Vector3 m_hairColor = Vector3.one;
    public Vector3 m_skinColor = Vector3.one;

    public void SetModel(int index) => m_modelIndex = index;

    public void SetHairItem(int hash) => m_hairItem = hash;

    public void SetBeardItem(int hash) => m_beardItem = hash;

    public void SetHairColor(Vector3 color) => m_hairColor = color;

    public void SetSkinColor(Vector3 color) => m_skinColor = color;

    public void SetHelmetItem(int hash) => m_helmetItem = hash;

    public void SetChestItem(int hash) => m_chestItem = hash;

    public void SetLegItem(int hash) => m_legItem = hash;

    public void SetShoulderItem(int hash, int variant, int itemWorldLevel) => m_shoulderItem = hash;

    public void SetLeftItem(int hash, int variant, int itemWorldLevel) => m_leftItem = hash;

    public void SetRightItem(int hash, int itemWorldLevel) => m_rightItem = hash;
}

/// <summary>The animation events of a character's body: the moment an attack lands.</summary>
public class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;
    public Animator m_animator;

    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    /// <summary>The attack's trigger frame: the attack lands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_character is Humanoid h)
        {
            h.OnAttackTrigger();
        }
    }

    /// <summary>The hit frame of a creature's own attack animation.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit()
    {
        if (m_character is Humanoid h && h.m_currentAttack != null)
        {
            h.OnAttackTrigger();
        }
    }
}

/// <summary>Lets a creature say a line when a player comes near.</summary>
public class NpcTalk : MonoBehaviour
{
    public string m_name = "";

}

/// <summary>Removes a character after a set time.</summary>
public class CharacterTimedDestruction : MonoBehaviour
{
    public float m_timeoutMin = 1f;
    public float m_timeoutMax = 1f;
    public bool m_triggerOnAwake;
    public float m_left = -1f;

    public void Awake()
    {
        if (m_triggerOnAwake)
        {
            Trigger(UnityEngine.Random.Range(m_timeoutMin, m_timeoutMax));
        }
    }

    /// <summary>Starts the countdown: after <paramref name="timeout"/> seconds the character goes.</summary>
    public void Trigger(float timeout)
    {
        m_left = timeout;
    }

    public void Update()
    {
        if (m_left < 0f)
        {
            return;
        }
        m_left -= Time.deltaTime;
        if (m_left > 0f)
        {
            return;
        }
        m_left = -1f;
        ZNetView nview = GetComponent<ZNetView>();
        if (ZNetScene.instance != null && nview != null && nview.IsValid())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }
}
