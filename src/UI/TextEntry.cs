using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace VCC.UI {
  /// Typing into a window's own box, without going through the game's keyboard.
  ///
  /// Characters come from the keyboard's text stream, which works out shift and layout; control characters are
  /// ignored. Enter and backspace are read from the keys themselves once a frame in Tick, and holding backspace
  /// repeats it.
  public static class TextEntry {
    private static bool _hooked;
    private static float _repeatAt;
    /// <summary>
    /// Starting far back keeps Blocking false before any box has been released.
    /// </summary>
    private static int _releasedFrame = -10;

    public static SearchField Focused { get; private set; }

    /// True while a visible box has focus, and for the frame after a box was released.
    public static bool Blocking => (Focused != null && Focused.Visible) || Time.frameCount <= _releasedFrame + 1;

    public static void Focus(SearchField f) {
      Hook();
      Focused = f;
    }

    public static void Release(SearchField f) {
      if (f == null || Focused != f) return;
      Focused = null;
      _releasedFrame = Time.frameCount;
    }

    private static void Hook() {
      if (_hooked) return;
      var k = Keyboard.current;
      if (k == null) return; // tried again when a box is next focused
      k.onTextInput += OnChar;
      _hooked = true;
    }

    private static void OnChar(char c) {
      var f = Focused;
      if (f == null || !f.Visible || char.IsControl(c)) return;
      f.Type(c);
    }

    /// Run once a frame while anything might have focus: release stale boxes, submit on Enter, repeat backspace.
    public static void Tick() {
      var f = Focused;
      if (f == null) return;
      // A box that hasn't been drawn for more than two frames is dropped from focus here.
      if (!f.Visible) { Release(f); return; }
      var k = Keyboard.current;
      if (k == null) return;
      if (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame) {
        // Release runs before Submitted, so a handler that focuses a box again is not undone.
        Release(f);
        f.Submitted?.Invoke();
      } else if (k.backspaceKey.wasPressedThisFrame) {
        f.Backspace();
        // A held backspace starts repeating after 0.45 s, then deletes every 0.04 s (about 25 a
        // second).
        _repeatAt = Time.unscaledTime + 0.45f;
      } else if (k.backspaceKey.isPressed && Time.unscaledTime >= _repeatAt) {
        f.Backspace();
        _repeatAt = Time.unscaledTime + 0.04f;
      }
    }
  }
}
