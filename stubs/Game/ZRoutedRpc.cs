// Stand-in for the game's routed remote calls, written from this project's callers.
using System;
using System.Collections.Generic;

/// <summary>
/// Remote calls by name to one peer or to everybody (the sender included). Arguments travel as
/// bytes in a ZPackage, so local delivery reads back exactly what was written. The host links a
/// second process through m_send and HandlePacket.
/// </summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    /// <summary>This peer's id.</summary>
    public long m_id;
    public int m_rpcMsgID = 1;
    public readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();

    /// <summary>Ids of the linked remote peers.</summary>
    public readonly List<long> m_peers = new List<long>();
    /// <summary>The host's link: sends one packet to a remote peer.</summary>
    public Action<long, byte[]> m_send;

    public ZRoutedRpc(long id)
    {
        m_id = id;
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U>(f);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
        => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    /// <summary>Calls the method on one peer, or on every peer (this one too) for Everybody; with a target ZDO, on its ZNetView.</summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = m_id + m_rpcMsgID++,
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode(),
        };
        ZRpc.Serialize(parameters, data.m_parameters);
        var pkg = new ZPackage();
        data.Serialize(pkg);
        byte[] bytes = pkg.GetArray();
        if (targetPeerID == Everybody || targetPeerID != m_id)
        {
            foreach (long peer in m_peers.ToArray())
                if (targetPeerID == Everybody || targetPeerID == peer) m_send?.Invoke(peer, bytes);
        }
        if (targetPeerID == Everybody || targetPeerID == m_id) HandlePacket(bytes);
    }

    /// <summary>Delivers one packet (from this peer or from the host's link).</summary>
    public void HandlePacket(byte[] bytes)
    {
        var data = new RoutedRPCData();
        data.Deserialize(new ZPackage(bytes));
        HandleRoutedRPC(data);
    }

    public void HandleRoutedRPC(RoutedRPCData data)
    {
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out var f))
                f.Invoke(data.m_senderPeerID, data.m_parameters);
            return;
        }
        ZDO zdo = ZDOMan.instance?.GetZDO(data.m_targetZDO);
        ZNetView view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view != null) view.HandleRoutedRPC(data);
    }

    /// <summary>One routed call as it travels.</summary>
    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }
}
