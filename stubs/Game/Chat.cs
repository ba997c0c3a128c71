// Stand-in for the game's chat window and speech over characters, written from this project's callers.
using UnityEngine;

/// <summary>The chat: focus while typing, and lines spoken by characters (printed).</summary>
public class Chat : Terminal
{
    public static Chat instance;
    public bool m_focused;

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

    /// <summary>Shows a line over a character for ttl seconds; printed with the speaker's name.</summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        if (string.IsNullOrEmpty(text)) return;
        if (Localization.instance != null) text = Localization.instance.Localize(text);
        string who = talker != null ? Utils.GetPrefabName(talker) : "?";
        System.Console.WriteLine("[Say " + who + "] " + (string.IsNullOrEmpty(topic) ? "" : topic + ": ") + text);
    }
}
