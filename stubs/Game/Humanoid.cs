// Stand-in for the game's Humanoid (a character with an inventory, equipment and attacks), written from this project's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A character that carries an inventory, wears equipment and attacks with its weapon.</summary>
public class Humanoid : Character
{
    /// <summary>A set of items a creature may be given at random.</summary>
    [Serializable]
    public class ItemSet
    {
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public ItemDrop m_unarmedWeapon;
    public EffectList m_pickupEffects = new EffectList();
    public EffectList m_equipEffects = new EffectList();

    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_ammoItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public Attack m_currentAttack;
    public Attack m_previousAttack;
    public VisEquipment m_visEquipment;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_rightItem = m_leftItem = m_chestItem = m_legItem = m_ammoItem = null;
        m_helmetItem = m_shoulderItem = m_utilityItem = m_trinketItem = null;
        m_currentAttack = m_previousAttack = null;
    }

    public virtual void Start()
    {
        if (!IsPlayer() && m_nview != null && m_nview.IsValid() && m_nview.IsOwner()
            && !m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems, false))
        {
            GiveDefaultItems();
            m_nview.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
        }
    }

    /// <summary>Puts the default items in the inventory and wields the first weapon.</summary>
    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems ?? new GameObject[0])
        {
            GiveDefaultItem(prefab);
        }
        if (m_randomWeapon != null && m_randomWeapon.Length > 0)
        {
            GiveDefaultItem(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
        }
        if (m_randomSets != null && m_randomSets.Length > 0)
        {
            foreach (GameObject prefab in m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)].m_items ?? new GameObject[0])
            {
                GiveDefaultItem(prefab);
            }
        }
    }

    void GiveDefaultItem(GameObject prefab)
    {
        if (prefab == null)
        {
            return;
        }
        if (!m_inventory.AddItem(prefab, 1))
        {
            return;
        }
        ItemDrop.ItemData item = m_inventory.GetItem(prefab.name, -1, true);
        if (item != null && item.IsEquipable() && m_rightItem == null)
        {
            EquipItem(item, false);
        }
    }

    public override void Update()
    {
        base.Update();
        if (m_currentAttack != null && m_currentAttack.IsDone())
        {
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
        }
    }

    public Inventory GetInventory() => m_inventory;

    // ---- equipment ----

    public ItemDrop.ItemData RightItem => m_rightItem;

    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon())
        {
            return m_rightItem;
        }
        if (m_leftItem != null && m_leftItem.IsWeapon())
        {
            return m_leftItem;
        }
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
        => item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem
            || item == m_ammoItem || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem
            || item == m_trinketItem);

    /// <summary>Puts the item in its slot (replacing what was there) and starts its equip status effect.</summary>
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || IsItemEquiped(item))
        {
            return false;
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
                {
                    m_leftItem = item;
                }
                else
                {
                    // In this stub a TwoHandedWeaponLeft takes the right-hand slot. The game holds
                    // it in the left hand, as it does a bow.
                    m_rightItem = item;
                }
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, false);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, false);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, false);
                m_ammoItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, false);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, false);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, false);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                UnequipItem(m_trinketItem, false);
                m_trinketItem = item;
                break;
            default:
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
        }
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect != null)
        {
            m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect, true);
        }
        if (triggerEquipEffects)
        {
            m_equipEffects?.Create(transform.position, Quaternion.identity);
        }
        return true;
    }

    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect != null)
        {
            m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash());
        }
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_ammoItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            UnequipItem(item, false);
        }
    }

    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
        {
            if (item != null)
            {
                armor += item.GetArmor();
            }
        }
        m_seman?.ModifyArmor(ref armor);
        return armor;
    }

    // ---- attacks ----

    public override bool InAttack() => m_currentAttack != null;

    /// <summary>Starts an attack with the wielded weapon; the attack lands on its trigger.</summary>
    public virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead())
        {
            return false;
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null)
        {
            return false;
        }
        Attack template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null)
        {
            return false;
        }
        Attack attack = template.Clone();
        if (!attack.Start(this, weapon, target))
        {
            return false;
        }
        m_currentAttack = attack;
        // The blow lands with the attack animation's event; a body with no such animation lands it at once.
        if (m_animator == null || !Array.Exists(m_animator.parameters, p => p.type == AnimatorControllerParameterType.Trigger && p.name == attack.m_attackAnimation))
        {
            OnAttackTrigger();
        }
        return true;
    }

    /// <summary>The moment the attack lands (an animation event in the game).</summary>
    public void OnAttackTrigger()
    {
        m_currentAttack?.OnAttackTrigger();
    }

    // ---- items on the ground ----

    /// <summary>Takes an item from the ground into the inventory.</summary>
    public virtual bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !drop.CanPickup(autoPickupDelay) || !m_inventory.CanAddItem(drop.m_itemData))
        {
            return false;
        }
        drop.m_itemData.m_pickedUp = true;
        if (!m_inventory.AddItem(drop.m_itemData))
        {
            return false;
        }
        m_pickupEffects?.Create(go.transform.position, Quaternion.identity);
        drop.Pickup();
        if (autoequip && m_inventory.ContainsItem(drop.m_itemData) && m_rightItem == null && drop.m_itemData.IsWeapon())
        {
            EquipItem(drop.m_itemData);
        }
        return true;
    }

    /// <summary>Uses an item from the inventory: eats a consumable, equips (or takes off) anything else.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory ??= m_inventory;
        if (item == null || !inventory.ContainsItem(item))
        {
            return;
        }
        // From the hotbar, the item is offered first to what the crosshair names (a saddle to a creature).
        GameObject hover = !fromInventoryGui && this is Player user ? user.GetHoverObject() : null;
        foreach (MonoBehaviour mb in hover != null ? hover.GetComponentsInParent<MonoBehaviour>(false) : new MonoBehaviour[0])
        {
            if (mb is Interactable target && mb.isActiveAndEnabled && target.UseItem(this, item))
            {
                return;
            }
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (this is Player player)
            {
                player.ConsumeItem(inventory, item);
            }
            return;
        }
        if (IsItemEquiped(item))
        {
            UnequipItem(item);
        }
        else
        {
            EquipItem(item);
        }
    }

}
