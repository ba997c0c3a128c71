// Stand-in for the game's nameplates and health bars over creatures, written from this project's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

/// <summary>
/// Keeps a nameplate (HudData) for every creature within m_maxShowDistance of the player; it shows
/// while the creature is a boss, alerted, the ridden mount, or was hovered within m_hoverShowDuration.
/// </summary>
public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public BaseAI m_ai;
        public GameObject m_gui;
        public GuiBar m_healthFast;
        public TextMeshProUGUI m_name;
        public float m_hoverTimer = 99999f;
    }

    public static EnemyHud instance;

    public GameObject m_hudRoot;
    public float m_maxShowDistance = 10f;
    public float m_hoverShowDuration = 60f;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        m_huds = new Dictionary<Character, HudData>();
        if (m_hudRoot == null)
        {
            m_hudRoot = new GameObject("huds");
            m_hudRoot.transform.SetParent(transform, false);
        }
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        UpdateHuds(player, player.GetDoodadController() as Sadle, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateHuds(Player player, Sadle sadle, float dt)
    {
        Character hover = player.GetHoverCreature();
        Character mount = sadle != null ? sadle.GetCharacter() : null;
        Vector3 here = player.transform.position;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == player || c.IsDead() || m_huds.ContainsKey(c)) continue;
            if (Vector3.Distance(c.transform.position, here) <= m_maxShowDistance) m_huds[c] = MakeHud(c);
        }
        var gone = new List<Character>();
        foreach (KeyValuePair<Character, HudData> kv in m_huds)
        {
            Character c = kv.Key;
            HudData hud = kv.Value;
            if (c == null || c.IsDead() || hud.m_gui == null || Vector3.Distance(c.transform.position, here) > m_maxShowDistance)
            {
                gone.Add(c);
                continue;
            }
            hud.m_hoverTimer = c == hover ? 0f : hud.m_hoverTimer + dt;
            bool show = c.IsBoss() || c == mount || hud.m_hoverTimer < m_hoverShowDuration
                || (hud.m_ai != null && hud.m_ai.IsAlerted());
            hud.m_gui.SetActive(show);
            if (!show) continue;
            hud.m_name.text = c.GetHoverName();
            hud.m_healthFast.SetValue(c.GetHealthPercentage());
        }
        foreach (Character c in gone)
        {
            HudData hud = m_huds[c];
            if (hud.m_gui != null) Destroy(hud.m_gui);
            m_huds.Remove(c);
        }
    }

    HudData MakeHud(Character c)
    {
        // Unlike the game, which clones its prepared hud prefabs (a separate one for bosses), this
        // stub builds empty objects with new text and bar components. The stub never moves a hud
        // over its creature on screen.
        var gui = new GameObject("hud " + c.name);
        gui.transform.SetParent(m_hudRoot.transform, false);
        var name = new GameObject("Name");
        name.transform.SetParent(gui.transform, false);
        var health = new GameObject("Health");
        health.transform.SetParent(gui.transform, false);
        gui.SetActive(false);
        return new HudData
        {
            m_character = c,
            m_ai = c.GetComponent<BaseAI>(),
            m_gui = gui,
            m_name = name.AddComponent<TextMeshProUGUI>(),
            m_healthFast = health.AddComponent<GuiBar>(),
        };
    }
}
