// Stand-in for the game's session object and the saved character (player profile), written from this project's callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The running game: world level and difficulty, boss kills, saving the character, logging out.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;

    public static int m_worldLevel;
    public static float m_playerDamageRate = 1f;
    public static float m_enemyDamageRate = 1f;

    public float m_worldLevelEnemyHPMultiplier = 2f;
    public float m_difficultyScaleRange = 200f;
    public PlayerProfile m_playerProfile = new PlayerProfile(null);
    public bool m_shuttingDown;
    public bool m_started;

    void Awake()
    {
        instance = this;
        // The nameplates belong to the game scene, which loads after the plug-ins.
        if (EnemyHud.instance == null) new GameObject("_EnemyHud").AddComponent<EnemyHud>();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Starts the session: registers the game's routed calls.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.Register<string>("RegisterKill", RPC_RegisterKill);
        m_started = true;
    }

    /// <summary>Counts a boss kill in the character's profile.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RegisterKill(long sender, string enemyName)
    {
        if (string.IsNullOrEmpty(enemyName) || m_playerProfile == null) return;
        m_playerProfile.m_enemyKills.TryGetValue(enemyName, out int n);
        m_playerProfile.m_enemyKills[enemyName] = n + 1;
    }

    /// <summary>
    /// Makes the game's scene objects: input, network, prefab scene, zones, tutorials, HUDs, menus,
    /// console and camera (everything but Game itself, which the host adds when its Start may run).
    /// </summary>
    public static GameObject CreateScene()
    {
        ZInput.Initialize();
        new GameObject("_ZInput").AddComponent<ZInputTicker>();
        var main = new GameObject("_NetSceneRoot");
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<Tutorial>();
        var gui = new GameObject("_GameGui");
        gui.AddComponent<Hud>();
        gui.AddComponent<MessageHud>();
        gui.AddComponent<Minimap>();
        gui.AddComponent<Chat>();
        gui.AddComponent<Console>();
        gui.AddComponent<Menu>();
        gui.AddComponent<TextInput>();
        gui.AddComponent<InventoryGui>();
        gui.AddComponent<StoreGui>();
        new GameObject("_GameCamera").AddComponent<GameCamera>();
        return main;
    }

    /// <summary>Puts the local player into the world from the "Player" prefab, with the profile's id, name and saved state.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
        if (prefab == null) return null;
        GameObject go = Instantiate(prefab, spawnPoint, Quaternion.identity);
        Player p = go.GetComponent<Player>();
        Player.m_localPlayer = p;
        if (m_playerProfile.m_playerID == 0L) m_playerProfile.m_playerID = new System.Random().NextInt64(1L, long.MaxValue);
        m_playerProfile.LoadPlayerData(p);
        return p;
    }

    public bool IsShuttingDown() => m_shuttingDown;

    /// <summary>Writes the local player into the profile, and the profile to its file when it has one.</summary>
    public void SavePlayerProfile(bool setLogoutPoint, bool logout = false)
    {
        Player p = Player.m_localPlayer;
        if (p != null && m_playerProfile != null)
        {
            if (setLogoutPoint) m_playerProfile.m_logoutPoint = p.transform.position;
            m_playerProfile.SavePlayerData(p);
        }
        m_playerProfile?.Save();
    }

    /// <summary>Saves and leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (m_shuttingDown) return;
        if (save) SavePlayerProfile(true, true);
        m_shuttingDown = true;
        System.Console.WriteLine("[Game] Logged out");
    }

    /// <summary>Players within the difficulty range of a point (at least 1).</summary>
    public int GetPlayerDifficulty(Vector3 pos)
    {
        int n = 0;
        foreach (Player p in Player.GetAllPlayers())
            if (p != null && Vector3.Distance(p.transform.position, pos) <= m_difficultyScaleRange) n++;
        return Mathf.Max(1, n);
    }

    public float GetDifficultyDamageScalePlayer(Vector3 pos) => 1f + (GetPlayerDifficulty(pos) - 1) * 0.04f;

    public float GetDifficultyDamageScaleEnemy(Vector3 pos) => 1f / (1f + (GetPlayerDifficulty(pos) - 1) * 0.3f);
}

/// <summary>The saved character: name, id, the player's own saved state and boss kills, in one file.</summary>
public class PlayerProfile
{
    public string m_filename;
    public string m_playerName = "Player";
    public long m_playerID;
    public byte[] m_playerData;
    public Vector3 m_logoutPoint;
    public Dictionary<string, int> m_enemyKills = new Dictionary<string, int>();

    public PlayerProfile(string filename)
    {
        m_filename = filename;
    }

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    /// <summary>Gives the player this profile's id, name and saved state.</summary>
    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData != null && m_playerData.Length > 0) player.Load(new ZPackage(m_playerData));
    }

    public bool Save()
    {
        if (string.IsNullOrEmpty(m_filename)) return false;
        var pkg = new ZPackage();
        pkg.Write(m_playerName);
        pkg.Write(m_playerID);
        pkg.Write(m_logoutPoint);
        pkg.Write(m_enemyKills.Count);
        foreach (KeyValuePair<string, int> kv in m_enemyKills)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        pkg.Write(m_playerData ?? Array.Empty<byte>());
        string dir = Path.GetDirectoryName(Path.GetFullPath(m_filename));
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(m_filename, pkg.GetArray());
        return true;
    }

    public bool Load()
    {
        if (string.IsNullOrEmpty(m_filename) || !File.Exists(m_filename)) return false;
        var pkg = new ZPackage(File.ReadAllBytes(m_filename));
        m_playerName = pkg.ReadString();
        m_playerID = pkg.ReadLong();
        m_logoutPoint = pkg.ReadVector3();
        m_enemyKills.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_enemyKills[pkg.ReadString()] = pkg.ReadInt();
        m_playerData = pkg.ReadByteArray();
        return true;
    }
}
