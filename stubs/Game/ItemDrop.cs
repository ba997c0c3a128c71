// Stand-in for the game's ItemDrop (an item on the ground and its item data), written from this project's callers.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>An item lying in the world; its <see cref="ItemData"/> is what inventories hold.</summary>
public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>Every item on the ground.</summary>
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    /// <summary>One stack of an item: its count, quality and the shared definition.</summary>
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15,
            Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23, Trinket = 24
        }

        public enum AiTarget
        {
            Enemy, FriendHurt, Friends
        }

        /// <summary>What every stack of an item shares: names, icons, stacking, damage, attacks and effects.</summary>
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_armor;
            public float m_armorPerLevel;
            public string m_setName = "";
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public float m_maxAdrenaline;
            public StatusEffect m_fullAdrenalineSE;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public string m_ammoType = "";
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_dodgeable;
            public bool m_blockable;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public GameObject m_spawnOnHit;
            public GameObject m_spawnOnHitTerrain;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_aiAttackRange = 2f;
            public float m_aiAttackInterval = 2f;
            public bool m_aiPrioritized;
            public AiTarget m_aiTargetType;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_pickedUp;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        [NonSerialized]
        public GameObject m_dropPrefab;

        /// <summary>A copy of the stack (the shared definition stays shared).</summary>
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Tool:
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Shield:
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Shoulder:
                case ItemType.Ammo:
                case ItemType.Torch:
                case ItemType.Utility:
                case ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsWeapon()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Torch:
                case ItemType.Tool:
                    return true;
                default:
                    return false;
            }
        }

        public Sprite GetIcon()
        {
            if (m_shared.m_icons == null || m_shared.m_icons.Length == 0)
            {
                return null;
            }
            return m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        }

        public float GetArmor() => m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;

        /// <summary>The weapon's damage at its quality.</summary>
        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes damage = m_shared.m_damages.Clone();
            if (m_quality > 1)
            {
                damage.Add(m_shared.m_damagesPerLevel, m_quality - 1);
            }
            return damage;
        }

    }

    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;
    public float m_spawnTime;

    public void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        if (m_itemData.m_dropPrefab == null)
        {
            m_itemData.m_dropPrefab = FindPrefab(gameObject);
        }
        ItemDrop prefabDrop = m_itemData.m_dropPrefab != null ? m_itemData.m_dropPrefab.GetComponent<ItemDrop>() : null;
        if (prefabDrop != null && prefabDrop != this)
        {
            m_itemData.m_shared = prefabDrop.m_itemData.m_shared;
        }
        if (m_nview != null && m_nview.IsValid())
        {
            LoadFromZDO(m_itemData, m_nview.GetZDO());
        }
    }

    public void OnDestroy()
    {
        s_instances.Remove(this);
    }

    /// <summary>The registered prefab of an item object (by its prefab name).</summary>
    static GameObject FindPrefab(GameObject go)
    {
        if (ObjectDB.instance == null)
        {
            return null;
        }
        return ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(go));
    }

    /// <summary>
    /// Only these seven values go to the ZDO here. The game's version also stores the item's custom
    /// data, so a stack saved by this stub loses its m_customData.
    /// </summary>
    public static void SaveToZDO(ItemData itemData, ZDO zdo)
    {
        zdo.Set("durability", itemData.m_durability);
        zdo.Set("stack", itemData.m_stack);
        zdo.Set("quality", itemData.m_quality);
        zdo.Set("variant", itemData.m_variant);
        zdo.Set("crafterID", itemData.m_crafterID);
        zdo.Set("crafterName", itemData.m_crafterName);
        zdo.Set("worldLevel", itemData.m_worldLevel);
    }

    public static void LoadFromZDO(ItemData itemData, ZDO zdo)
    {
        itemData.m_durability = zdo.GetFloat("durability", itemData.m_durability);
        itemData.m_stack = zdo.GetInt("stack", itemData.m_stack);
        itemData.m_quality = zdo.GetInt("quality", itemData.m_quality);
        itemData.m_variant = zdo.GetInt("variant", itemData.m_variant);
        itemData.m_crafterID = zdo.GetLong("crafterID", itemData.m_crafterID);
        itemData.m_crafterName = zdo.GetString("crafterName", itemData.m_crafterName);
        itemData.m_worldLevel = zdo.GetInt("worldLevel", itemData.m_worldLevel);
    }

    public void Save()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            SaveToZDO(m_itemData, m_nview.GetZDO());
        }
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (m_nview != null && !m_nview.IsValid())
        {
            return false;
        }
        return !autoPickupDelay || Time.time - m_spawnTime > 0.5f;
    }

    /// <summary>Removes the item from the world (it went into an inventory).</summary>
    public void Pickup()
    {
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    /// <summary>Makes a stack of the item lie in the world.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null)
        {
            return null;
        }
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null)
        {
            return null;
        }
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.Save();
        return drop;
    }

    /// <summary>
    /// Here the hover text is only the localized name with " xN" when more than one is stacked, as
    /// in "Wood x3". The game's version also adds the pick-up key prompt.
    /// </summary>
    public string GetHoverText() => GetHoverName() + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");

    public string GetHoverName() => Localization.instance != null
        ? Localization.instance.Localize(m_itemData.m_shared.m_name)
        : m_itemData.m_shared.m_name;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        return !repeat && character != null && character.Pickup(gameObject, true, false);
    }

    public bool UseItem(Humanoid user, ItemData item) => false;
}
