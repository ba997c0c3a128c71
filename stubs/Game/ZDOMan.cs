// Stand-in for the game's store of networked objects, written from this project's callers.
using System.Collections.Generic;
using UnityEngine;

/// <summary>Every live ZDO of this peer by id; hands out new ids under this peer's session id.</summary>
public class ZDOMan
{
    public static ZDOMan instance;

    /// <summary>This peer's id (the session id that owns what it creates).</summary>
    public static long s_sessionID;

    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position)
        {
            m_prefab = prefabHash,
            m_owner = s_sessionID,
        };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : (m_objectsByID.TryGetValue(id, out var z) ? z : null);

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || zdo.m_destroyed) return;
        zdo.m_destroyed = true;
        m_objectsByID.Remove(zdo.m_uid);
    }
}
