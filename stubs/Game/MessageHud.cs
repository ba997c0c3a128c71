// Stand-in for the game's on-screen message display, written from this project's callers.
using UnityEngine;

/// <summary>Shows messages; here each one is printed to standard output.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance;

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

}
