// The host's part: a stand-in for the game's network link between two players' games, written from this project's callers.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

namespace VccHost
{
    /// <summary>
    /// Links this process with one other host process over a TCP socket on loopback only: each side
    /// sends its player (peer id, player id, name, position) whenever it changes and sees the other
    /// as a Player in its world and in ZNet's player list; routed RPCs cross through
    /// ZRoutedRpc.m_send and HandlePacket. A dropped link removes the other player; the listening
    /// side takes the next join.
    /// </summary>
    public class Link : MonoBehaviour
    {
        const byte KindState = 1;
        const byte KindRpc = 2;

        readonly ConcurrentQueue<(TcpClient From, byte[] Frame)> m_inbox = new ConcurrentQueue<(TcpClient, byte[])>();
        readonly object m_gate = new object();
        TcpClient m_client;
        bool m_greeted;
        long m_peer;
        Player m_other;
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
            return go.AddComponent<Link>();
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
                }
                else if (item.Frame.Length > 0 && item.Frame[0] == KindState) OnState(new ZPackage(item.Frame[1..]));
                else if (item.Frame.Length > 0 && item.Frame[0] == KindRpc && m_peer != 0L) ZRoutedRpc.instance?.HandlePacket(item.Frame[1..]);
            }
            SendState();
        }

        // This side's player, when it moved or the link is new (and every 20 frames besides).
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
            pkg.Write(me.GetPlayerID());
            pkg.Write(me.GetPlayerName());
            pkg.Write(at);
            Send(KindState, pkg.GetArray());
        }

        // The other side's player: a Player in this world (owned by its peer), and an entry in the player list.
        void OnState(ZPackage pkg)
        {
            long peer = pkg.ReadLong();
            long playerID = pkg.ReadLong();
            string name = pkg.ReadString();
            Vector3 at = pkg.ReadVector3();
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            if (peer != m_peer)
            {
                Dropped();
                m_peer = peer;
                rpc.m_peers.Add(peer);
                rpc.m_send = (to, bytes) =>
                {
                    if (to == m_peer) Send(KindRpc, bytes);
                };
            }
            if (m_other == null)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab("Player");
                m_other = Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Player>();
                m_other.m_nview.GetZDO().SetOwner(peer);
                System.Console.WriteLine("[Link] " + name + " joined the world");
            }
            m_other.SetPlayerID(playerID, name);
            m_other.transform.position = at;
            ZNet.instance.m_remotePlayers.Clear();
            ZNet.instance.m_remotePlayers.Add(new ZNet.PlayerInfo
            {
                m_name = name,
                m_host = "127.0.0.1",
                m_characterID = m_other.GetZDOID(),
                m_publicPosition = true,
                m_position = at,
            });
            ZNet.instance.UpdatePlayerList();
        }

        // The other side is gone: its player leaves this world and the player list.
        void Dropped()
        {
            if (m_peer != 0L)
            {
                ZRoutedRpc.instance?.m_peers.Remove(m_peer);
                m_peer = 0L;
            }
            ZNet.instance?.m_remotePlayers.Clear();
            ZNet.instance?.UpdatePlayerList();
            if (m_other != null)
            {
                System.Console.WriteLine("[Link] " + m_other.GetPlayerName() + " left the world");
                ZNetScene.instance.Destroy(m_other.gameObject);
                m_other = null;
            }
        }
    }
}
