// Stand-in for the game's ObjectDB (the item prefabs, recipes and status effects) and Recipe, written from this project's callers.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The world's item prefabs, recipes and status effects, found by name or hash.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    int m_itemsIndexed = -1;

    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Rebuilds the lookup of items by name hash (after items were added).</summary>
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject go in m_items)
        {
            if (go != null)
            {
                m_itemByHash[go.name.GetStableHashCode()] = go;
            }
        }
        m_itemsIndexed = m_items.Count;
    }

    public GameObject GetItemPrefab(string name) => string.IsNullOrEmpty(name) ? null : GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemsIndexed != m_items.Count)
        {
            UpdateRegisters();
        }
        return m_itemByHash.TryGetValue(hash, out GameObject go) && go != null ? go : null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
        {
            if (se != null && se.NameHash() == nameHash)
            {
                return se;
            }
        }
        return null;
    }
}

/// <summary>How to craft an item: what it takes and where.</summary>
public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
