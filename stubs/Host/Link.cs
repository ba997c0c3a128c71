// The host's part: a stand-in for the game's network link between two players' games, written from this project's callers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

namespace VccHost
{
    /// <summary>
    /// Links this process with one other host process over a TCP socket on loopback only, as the
    /// game's network does: each side sends the ZDOs it owns whenever their data changed (all of them
    /// to a new link) and their destruction, and makes the other side's ZDOs and their instances
    /// here under the same ids (its player among them); it sends its player's name and place for the
    /// player list; routed RPCs cross through ZRoutedRpc.m_send and HandlePacket. A dropped link
    /// removes the other side's objects (the persistent ones pass to this side); the listening side
    /// takes the next join.
    /// </summary>
    public class Link : MonoBehaviour
    {
        const byte KindState = 1;
        const byte KindRpc = 2;
        const byte KindZdos = 3;
        const byte KindDestroyed = 4;

        readonly ConcurrentQueue<(TcpClient From, byte[] Frame)> m_inbox = new ConcurrentQueue<(TcpClient, byte[])>();
        readonly object m_gate = new object();
        TcpClient m_client;
        bool m_greeted;
        long m_peer;
        string m_otherName;
        Vector3 m_sentAt = new Vector3(float.NaN, 0f, 0f);
        int m_sentFrames;

        /// <summary>Waits on 127.0.0.1:port for the other process (and for it again after a drop).</summary>
        public static void Listen(int port)
        {
            Link link = Make();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            System.Console.WriteLine("[Link] listening on 127.0.0.1:" + port);
            Background(() =>
            {
                while (true) link.Take(listener.AcceptTcpClient());
            });
        }

        /// <summary>Joins the process listening on 127.0.0.1:port (retrying for up to 20 s while it starts).</summary>
        public static bool Join(int port)
        {
            Link link = Make();
            for (int i = 0; i < 100; i++)
            {
                var client = new TcpClient();
                try
                {
                    client.Connect(IPAddress.Loopback, port);
                    link.Take(client);
                    System.Console.WriteLine("[Link] joined 127.0.0.1:" + port);
                    return true;
                }
                catch (SocketException)
                {
                    client.Dispose();
                    Thread.Sleep(200);
                }
            }
            System.Console.WriteLine("[Link] nobody listens on 127.0.0.1:" + port);
            return false;
        }

        static Link Make()
        {
            var go = new GameObject("_Link");
            Object.DontDestroyOnLoad(go);
            Link link = go.AddComponent<Link>();
            ZDOMan.instance.m_onDestroyed = id =>
            {
                var pkg = new ZPackage();
                pkg.Write(id);
                link.Send(KindDestroyed, pkg.GetArray());
            };
            return link;
        }

        static void Background(Action run) => new Thread(() => { try { run(); } catch (Exception) { } }) { IsBackground = true }.Start();

        // A new connection replaces the old one; its frames are read on their own thread.
        void Take(TcpClient client)
        {
            client.NoDelay = true;
            lock (m_gate)
            {
                m_client?.Dispose();
                m_client = client;
                m_greeted = false;
            }
            Background(() =>
            {
                var reader = new BinaryReader(client.GetStream());
                try
                {
                    while (true)
                    {
                        int length = reader.ReadInt32();
                        m_inbox.Enqueue((client, reader.ReadBytes(length)));
                    }
                }
                finally
                {
                    m_inbox.Enqueue((client, null));
                }
            });
        }

        void Send(byte kind, byte[] payload)
        {
            lock (m_gate)
            {
                if (m_client == null) return;
                try
                {
                    var w = new BinaryWriter(m_client.GetStream());
                    w.Write(payload.Length + 1);
                    w.Write(kind);
                    w.Write(payload);
                    w.Flush();
                }
                catch (Exception)
                {
                    // The reader sees the drop too and reports it.
                }
            }
        }

        void Update()
        {
            while (m_inbox.TryDequeue(out var item))
            {
                if (item.From != m_client) continue;
                if (item.Frame == null)
                {
                    lock (m_gate)
                    {
                        m_client.Dispose();
                        m_client = null;
                    }
                    Dropped();
                    continue;
                }
                if (item.Frame.Length == 0) continue;
                var pkg = new ZPackage(item.Frame[1..]);
                switch (item.Frame[0])
                {
                    case KindState:
                        OnState(pkg);
                        break;
                    case KindRpc:
                        if (m_peer != 0L) ZRoutedRpc.instance?.HandlePacket(item.Frame[1..]);
                        break;
                    case KindZdos:
                        // The other side's objects, new here: made from their prefabs, as the game's scene does.
                        foreach (ZDO zdo in ZDOMan.instance.ReadChanges(pkg)) ZNetScene.instance.CreateObject(zdo);
                        break;
                    case KindDestroyed:
                        ZDO gone = ZDOMan.instance.GetZDO(pkg.ReadZDOID());
                        if (gone != null) ZNetScene.instance.DestroyRemote(gone);
                        break;
                }
            }
            SendZdos();
            SendState();
        }

        // The ZDOs this side owns that changed since the other side had them (all of them to a new link).
        void SendZdos()
        {
            if (m_client == null || ZDOMan.instance == null) return;
            if (!m_greeted) ZDOMan.instance.m_peerRevisions.Clear();
            var pkg = new ZPackage();
            if (ZDOMan.instance.WriteChanges(pkg) > 0) Send(KindZdos, pkg.GetArray());
        }

        // This side's player for the player list, when it moved or the link is new (and every 20 frames besides).
        void SendState()
        {
            Player me = Player.m_localPlayer;
            if (me == null || m_client == null || ZRoutedRpc.instance == null) return;
            Vector3 at = me.transform.position;
            if (m_greeted && at == m_sentAt && ++m_sentFrames < 20) return;
            m_greeted = true;
            m_sentAt = at;
            m_sentFrames = 0;
            var pkg = new ZPackage();
            pkg.Write(ZRoutedRpc.instance.m_id);
            pkg.Write(me.GetZDOID());
            pkg.Write(me.GetPlayerName());
            pkg.Write(at);
            pkg.Write(ZNet.instance.m_netTime);
            Send(KindState, pkg.GetArray());
        }

        // The other side's player: its character came as a ZDO; here it joins the player list.
        void OnState(ZPackage pkg)
        {
            long peer = pkg.ReadLong();
            ZDOID character = pkg.ReadZDOID();
            string name = pkg.ReadString();
            Vector3 at = pkg.ReadVector3();
            // A client takes the server's network time.
            double time = pkg.ReadDouble();
            if (!ZNet.instance.IsServer()) ZNet.instance.m_netTime = time;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            if (peer != m_peer)
            {
                Dropped();
                m_peer = peer;
                m_otherName = name;
                rpc.m_peers.Add(peer);
                rpc.m_send = (to, bytes) =>
                {
                    if (to == m_peer) Send(KindRpc, bytes);
                };
                System.Console.WriteLine("[Link] " + name + " joined the world");
            }
            ZNet.instance.m_remotePlayers.Clear();
            ZNet.instance.m_remotePlayers.Add(new ZNet.PlayerInfo
            {
                m_name = name,
                m_host = "127.0.0.1",
                m_characterID = character,
                m_publicPosition = true,
                m_position = at,
            });
            ZNet.instance.UpdatePlayerList();
        }

        // The other side is gone: its player leaves the player list, and its objects this world (the persistent ones stay, now this side's).
        void Dropped()
        {
            if (m_peer == 0L) return;
            ZRoutedRpc.instance?.m_peers.Remove(m_peer);
            ZNet.instance?.m_remotePlayers.Clear();
            ZNet.instance?.UpdatePlayerList();
            foreach (ZDO zdo in new List<ZDO>(ZDOMan.instance.m_objectsByID.Values))
            {
                if (zdo.GetOwner() != m_peer) continue;
                if (zdo.Persistent) zdo.SetOwner(ZDOMan.GetSessionID());
                else ZNetScene.instance.DestroyRemote(zdo);
            }
            System.Console.WriteLine("[Link] " + m_otherName + " left the world");
            m_peer = 0L;
        }
    }
}
