// Stand-in for the game's cursor wrapper, written from this project's callers.
using UnityEngine;

/// <summary>The mouse cursor's lock and visibility.</summary>
public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }

    public static bool Visible
    {
        get => Cursor.visible;
        set => Cursor.visible = value;
    }

    public static void Show() => Cursor.visible = true;
}
