// Stand-in for the game's tutorial texts and the raven that tells them, written from this project's callers.
using System.Collections.Generic;
using UnityEngine;

/// <summary>The tutorial texts by name.</summary>
public class Tutorial : MonoBehaviour
{
    [System.Serializable]
    public class TutorialText
    {
        public string m_name = "";
        public string m_topic = "";
        public string m_label = "";
        public string m_text = "";
    }

    public static Tutorial instance;

    public List<TutorialText> m_texts = new List<TutorialText>();

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

}

/// <summary>The raven that reads tutorials out.</summary>
public class Raven : MonoBehaviour
{
    /// <summary>The game's setting: tutorials on or off.</summary>
    public static bool m_tutorialsEnabled = true;
}
