// Stand-in for the game's scene of networked prefabs and instances, written from this project's callers.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Every prefab by name hash, and the live instance of each ZDO: an owned one writes its place into
/// its ZDO, any other one is put where its ZDO says. Received ZDOs get their instance here.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        foreach (GameObject p in m_nonNetViewPrefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void LateUpdate()
    {
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances)
        {
            if (kv.Value == null || !kv.Key.IsValid()) continue;
            Transform t = kv.Value.transform;
            if (kv.Key.IsOwner())
            {
                kv.Key.SetPosition(t.position);
                kv.Key.SetRotation(t.rotation);
            }
            else
            {
                t.position = kv.Key.m_position;
                t.rotation = kv.Key.m_rotation;
            }
        }
    }

    /// <summary>Makes the instance of a ZDO that came from a linked peer: its prefab, where the ZDO says, holding that ZDO.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        try
        {
            return Instantiate(prefab, zdo.m_position, zdo.m_rotation);
        }
        finally
        {
            ZNetView.m_initZDO = null;
        }
    }

    /// <summary>A ZDO that is gone elsewhere: its instance goes here, then the ZDO.</summary>
    public void DestroyRemote(ZDO zdo)
    {
        ZNetView view = FindInstance(zdo);
        ZDOMan.instance?.DestroyZDO(zdo);
        if (view != null) Destroy(view.gameObject);
    }

    /// <summary>Adds a prefab to the scene (the host's world building does this).</summary>
    public void AddPrefab(GameObject prefab)
    {
        if (prefab.GetComponent<ZNetView>() != null) m_prefabs.Add(prefab);
        else m_nonNetViewPrefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => string.IsNullOrEmpty(name) ? null : GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var go) && go != null ? go : null;

    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;

    public void RemoveInstance(ZDO zdo, ZNetView nview)
    {
        if (m_instances.TryGetValue(zdo, out var v) && ReferenceEquals(v, nview)) m_instances.Remove(zdo);
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var v) && v != null ? v : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView v = FindInstance(ZDOMan.instance?.GetZDO(id));
        return v != null ? v.gameObject : null;
    }

    /// <summary>Removes the object and its ZDO (taken over first when another peer owns it, so it goes there too).</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null)
        {
            ZDO zdo = nview.GetZDO();
            nview.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsValid()) zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }
}
