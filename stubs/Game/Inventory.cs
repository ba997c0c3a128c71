// Stand-in for the game's Inventory (a grid of item stacks), written from this project's callers.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A grid of item stacks. Adds by prefab (name or object); counts and removes by the shared item name.</summary>
public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (Matches(item, name, quality, isPrefabName))
            {
                return item;
            }
        }
        return null;
    }

    static bool Matches(ItemDrop.ItemData item, string name, int quality, bool isPrefabName)
    {
        string itemName = isPrefabName ? (item.m_dropPrefab != null ? item.m_dropPrefab.name : "") : item.m_shared.m_name;
        return itemName == name && (quality < 0 || item.m_quality == quality);
    }

    /// <summary>How many of the item (by shared name) the inventory holds.</summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (Matches(item, name, quality, false))
            {
                n += item.m_stack;
            }
        }
        return n;
    }

    // ---- room ----

    /// <summary>Room for <paramref name="stack"/> more of this item: free space in stacks of it plus empty slots.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null)
        {
            return false;
        }
        if (stack <= 0)
        {
            stack = item.m_stack;
        }
        return FreeStackSpace(item.m_shared.m_name, item.m_quality, item.m_shared.m_maxStackSize) >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return false;
        }
        if (stack <= 0)
        {
            stack = drop.m_itemData.m_stack;
        }
        return FreeStackSpace(drop.m_itemData.m_shared.m_name, drop.m_itemData.m_quality, drop.m_itemData.m_shared.m_maxStackSize) >= stack;
    }

    int FreeStackSpace(string name, int quality, int maxStack)
    {
        maxStack = Mathf.Max(1, maxStack);
        int free = GetEmptySlots() * maxStack;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_quality == quality)
            {
                free += Mathf.Max(0, maxStack - item.m_stack);
            }
        }
        return free;
    }

    // ---- adding ----

    /// <summary>Adds <paramref name="amount"/> of the item prefab, filling stacks then empty slots; false when it didn't all fit.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0)
        {
            return false;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    /// <summary>Makes and adds a new stack of the named item prefab; null when unknown or no room.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp = false, bool isDrop = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, Mathf.Max(1, item.m_shared.m_maxStackSize));
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_pickedUp = pickedUp;
        if (!CanAddItem(item))
        {
            return null;
        }
        return AddItem(item) ? item : null;
    }

    /// <summary>Adds a stack: tops up stacks of the same item first, then takes empty slots.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0)
        {
            return false;
        }
        int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        foreach (ItemDrop.ItemData have in m_inventory)
        {
            if (left <= 0)
            {
                break;
            }
            if (have == item || have.m_shared.m_name != item.m_shared.m_name || have.m_quality != item.m_quality)
            {
                continue;
            }
            int put = Mathf.Min(left, maxStack - have.m_stack);
            if (put > 0)
            {
                have.m_stack += put;
                left -= put;
            }
        }
        bool first = true;
        while (left > 0 && GetEmptySlots() > 0)
        {
            ItemDrop.ItemData stack = first ? item : item.Clone();
            first = false;
            stack.m_stack = Mathf.Min(left, maxStack);
            stack.m_gridPos = FindEmptySlot();
            left -= stack.m_stack;
            m_inventory.Add(stack);
        }
        Changed();
        return left <= 0;
    }

    Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                bool used = false;
                foreach (ItemDrop.ItemData item in m_inventory)
                {
                    if (item.m_gridPos.x == x && item.m_gridPos.y == y)
                    {
                        used = true;
                        break;
                    }
                }
                if (!used)
                {
                    return new Vector2i(x, y);
                }
            }
        }
        return new Vector2i(-1, -1);
    }

    // ---- removing ----

    /// <summary>Takes <paramref name="amount"/> of the item (by shared name) out, across stacks.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0)
            {
                break;
            }
            if (!Matches(item, name, itemQuality, false))
            {
                continue;
            }
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0)
            {
                m_inventory.Remove(item);
            }
        }
        Changed();
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= Mathf.Min(item.m_stack, amount);
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    void Changed() => m_onChanged?.Invoke();

    // ---- saving ----

    /// <summary>Writes the stacks: prefab name, count, quality and the rest.</summary>
    public void Save(ZPackage pkg)
    {
        // The game's inventory saves a format version and each stack's grid position. This stub
        // writes neither, so a loaded inventory may not keep its layout.
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            string prefab = pkg.ReadString();
            int stack = pkg.ReadInt();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            // The equipped flag is read and dropped, so loaded items come back unequipped. The
            // game restores the flag on load.
            pkg.ReadBool();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            // Each saved stack is re-added through the name-based AddItem. That merges it into
            // earlier stacks of the same item and puts the rest in the first empty slots, rather
            // than back in its saved cell.
            ItemDrop.ItemData item = AddItem(prefab, stack, quality, variant, crafterID, crafterName);
            if (item != null)
            {
                item.m_durability = durability;
            }
        }
        Changed();
    }
}
