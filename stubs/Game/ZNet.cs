// Stand-in for the game's network session, written from this project's callers.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The session: this peer's id, the network clock, server or client, and the player list (the
/// local player, plus any the host's link adds to m_remotePlayers).
/// </summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>The id this peer starts with; 0 picks one at random.</summary>
    public static long s_startSessionID;

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public bool m_isServer = true;
    public bool m_dedicated;
    public string m_worldName = "World";
    /// <summary>Seconds of network time.</summary>
    public double m_netTime;
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    /// <summary>Players on linked peers, kept up to date by the host.</summary>
    public List<PlayerInfo> m_remotePlayers = new List<PlayerInfo>();

    void Awake()
    {
        instance = this;
        long id = s_startSessionID != 0L ? s_startSessionID : new System.Random().NextInt64(1L, long.MaxValue);
        if (ZDOMan.instance == null) new ZDOMan(id);
        if (ZRoutedRpc.instance == null) new ZRoutedRpc(ZDOMan.GetSessionID());
        UpdatePlayerList();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update()
    {
        m_netTime += Time.deltaTime;
        UpdatePlayerList();
    }

    public void UpdatePlayerList()
    {
        m_players.Clear();
        Player p = Player.m_localPlayer;
        if (p != null)
        {
            m_players.Add(new PlayerInfo
            {
                m_name = p.GetPlayerName(),
                m_host = "local",
                m_characterID = p.GetZDOID(),
                m_publicPosition = true,
                m_position = p.transform.position,
            });
        }
        m_players.AddRange(m_remotePlayers);
    }

    public List<PlayerInfo> GetPlayerList() => m_players;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;
    public string GetWorldName() => m_worldName;
}
