// Stand-in for the game's chat window and speech over characters, written from this project's callers.
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>The chat: Enter opens its input, which takes typed text, Enter sends it (printed) and Escape closes it; lines spoken by characters (printed).</summary>
public class Chat : Terminal
{
    public static Chat instance;
    public bool m_focused;
    /// <summary>The line typed into the open input.</summary>
    public string m_inputText = "";

    public override void Awake()
    {
        base.Awake();
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HasFocus() => m_focused;

    void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Return, false)) return;
        if (m_focused && m_inputText.Length > 0) System.Console.WriteLine("[Chat] " + Player.m_localPlayer?.GetPlayerName() + ": " + m_inputText);
        Focus(!m_focused);
    }

    // Escape closes the input after this frame's readers (the menu among them) have seen it open.
    void LateUpdate()
    {
        if (m_focused && ZInput.GetKeyDown(KeyCode.Escape, false)) Focus(false);
    }

    void Focus(bool on)
    {
        m_focused = on;
        m_inputText = "";
        Keyboard.current.onTextInput -= Type;
        if (on) Keyboard.current.onTextInput += Type;
    }

    void Type(char c) => m_inputText += c;

    /// <summary>Shows a line over a character for ttl seconds; printed with the speaker's name.</summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        if (string.IsNullOrEmpty(text)) return;
        if (Localization.instance != null) text = Localization.instance.Localize(text);
        string who = talker != null ? Utils.GetPrefabName(talker) : "?";
        System.Console.WriteLine("[Say " + who + "] " + (string.IsNullOrEmpty(topic) ? "" : topic + ": ") + text);
    }
}
