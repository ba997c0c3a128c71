// Stand-in for the game's store of networked objects, written from this project's callers.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Every live ZDO of this peer by id; hands out new ids under this peer's session id. With a linked
/// peer, each ZDO this peer owns goes out when its data revision moved, and received ones are made
/// or updated under the sender's ids: a claim with a higher owner revision wins, a tie goes to the
/// higher peer id.
/// </summary>
public class ZDOMan
{
    public static ZDOMan instance;

    /// <summary>This peer's id (the session id that owns what it creates).</summary>
    public static long s_sessionID;

    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public uint m_nextUid = 1;
    /// <summary>Each ZDO's data revision as the linked peer last had it (sent or received).</summary>
    public readonly Dictionary<ZDOID, uint> m_peerRevisions = new Dictionary<ZDOID, uint>();
    /// <summary>Called with each ZDO this peer owned as it is destroyed (the host's link sends it on).</summary>
    public Action<ZDOID> m_onDestroyed;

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
        if (m_peerRevisions.Remove(zdo.m_uid) && zdo.IsOwner()) m_onDestroyed?.Invoke(zdo.m_uid);
    }

    /// <summary>Writes every ZDO this peer owns whose data changed since the linked peer had it; returns how many.</summary>
    public int WriteChanges(ZPackage pkg)
    {
        var changed = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (zdo.IsOwner() && (!m_peerRevisions.TryGetValue(zdo.m_uid, out uint had) || had != zdo.m_dataRevision)) changed.Add(zdo);
        }
        pkg.Write(changed.Count);
        foreach (ZDO zdo in changed)
        {
            zdo.Serialize(pkg);
            m_peerRevisions[zdo.m_uid] = zdo.m_dataRevision;
        }
        return changed.Count;
    }

    /// <summary>Takes the ZDOs a linked peer sent; returns the ones new here (their instances are still to make).</summary>
    public List<ZDO> ReadChanges(ZPackage pkg)
    {
        var made = new List<ZDO>();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            int start = pkg.GetPos();
            ZDOID id = pkg.ReadZDOID();
            pkg.ReadInt();
            long owner = pkg.ReadLong();
            uint ownerRevision = pkg.ReadUInt();
            pkg.SetPos(start);
            ZDO zdo = GetZDO(id);
            if (zdo != null && (ownerRevision < zdo.m_ownerRevision || (ownerRevision == zdo.m_ownerRevision && owner < zdo.m_owner)))
            {
                // This peer's own later (or winning) claim stands: the sender takes ours when it arrives.
                new ZDO().Deserialize(pkg);
                continue;
            }
            if (zdo == null)
            {
                zdo = new ZDO();
                made.Add(zdo);
            }
            zdo.Deserialize(pkg);
            m_objectsByID[id] = zdo;
            m_peerRevisions[id] = zdo.m_dataRevision;
        }
        return made;
    }
}
