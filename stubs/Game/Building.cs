// Stand-in for the game's building pieces and placed things (Piece, PieceTable, WearNTear, PrivateArea, Fireplace, OfferingBowl, CraftingStation), written from this project's callers.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A buildable piece: its name, category and the resources it takes.</summary>
public class Piece : MonoBehaviour
{
    /// <summary>One resource a piece or recipe takes.</summary>
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

    }

    public static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    public ZNetView m_nview;

    public void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
    }

    public void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    /// <summary>The player who built it (0 for the world's own).</summary>
    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator", 0L) : 0L;

    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("creator", uid);
        }
    }

}

/// <summary>The pieces a building tool offers.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

/// <summary>The health of a built piece; broken at zero.</summary>
public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public void Damage(HitData hit)
    {
        hit.ApplyResistance(m_damages, out _);
        float health = GetHealth() - hit.GetTotalDamage();
        m_hitEffect?.Create(hit.m_point, Quaternion.identity);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, health);
        }
        else
        {
            m_health = health;
        }
        if (health <= 0f)
        {
            Remove();
        }
    }

    public void Remove()
    {
        m_destroyedEffect?.Create(transform.position, transform.rotation);
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }
}

/// <summary>A ward: inside its radius only its builder and the permitted may act.</summary>
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 10f;
    public ZNetView m_nview;
    public Piece m_piece;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    public void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    public bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled", false);

    public bool IsPermitted(long playerID)
    {
        if (m_piece != null && m_piece.GetCreator() == playerID)
        {
            return true;
        }
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("permitted_" + playerID, false);
    }

    public bool IsInside(Vector3 point, float radius)
    {
        Vector3 d = point - transform.position;
        d.y = 0f;
        return d.magnitude < m_radius + radius;
    }

    /// <summary>Whether the local player may act at <paramref name="point"/>: false inside another's enabled ward.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        Player p = Player.m_localPlayer;
        long id = p != null ? p.GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas)
        {
            if (area != null && area.IsEnabled() && area.IsInside(point, radius) && !area.IsPermitted(id))
            {
                if (flash && p != null)
                {
                    p.Message(MessageHud.MessageType.Center, "Private area");
                }
                return false;
            }
        }
        return true;
    }
}

/// <summary>A fire: fuel and the burning look.</summary>
public class Fireplace : MonoBehaviour
{
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
    public GameObject m_fullObject;
    public GameObject m_halfObject;
    public GameObject m_emptyObject;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }
}

/// <summary>An altar where an offering summons a boss.</summary>
public class OfferingBowl : MonoBehaviour
{
}

/// <summary>A crafting station (workbench, forge...): recipes and pieces that need it work within its range.</summary>
public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 10f;

    public void Awake()
    {
        m_allStations.Add(this);
    }

    public void OnDestroy()
    {
        m_allStations.Remove(this);
    }

    /// <summary>The nearest station with this name whose build range covers <paramref name="point"/>.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        CraftingStation best = null;
        float bestDist = float.MaxValue;
        foreach (CraftingStation s in m_allStations)
        {
            if (s == null || s.m_name != name)
            {
                continue;
            }
            float d = Vector3.Distance(s.transform.position, point);
            if (d < s.m_rangeBuild && d < bestDist)
            {
                bestDist = d;
                best = s;
            }
        }
        return best;
    }
}
