// Stand-in for the game's ship, written from this project's callers.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A boat and the players aboard it.</summary>
public class Ship : MonoBehaviour
{
    public static readonly List<Ship> s_currentShips = new List<Ship>();

    public List<Player> m_players = new List<Player>();

    void Awake()
    {
        m_players = new List<Player>();
        s_currentShips.Add(this);
    }

    void OnDestroy() => s_currentShips.Remove(this);

    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);

    /// <summary>The ship the local player is aboard, or null.</summary>
    public static Ship GetLocalShip()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return null;
        foreach (Ship s in s_currentShips)
            if (s != null && s.IsPlayerInBoat(p)) return s;
        return null;
    }
}
