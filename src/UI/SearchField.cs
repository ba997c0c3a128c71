using UnityEngine;
using UnityEngine.InputSystem;
using VCC.Core;

namespace VCC.UI {
  /// A search box that takes typed text through TextEntry, or through the game's text prompt when a gamepad is in use.
  public class SearchField {
    private readonly string _hint;
    private readonly int _max;
    private readonly bool _clearButton;
    /// <summary>
    /// Starting far in the past keeps a new box from counting as Visible before its first draw, so
    /// it can't take keys yet.
    /// </summary>
    private int _drawn = -10;
    private static GUIStyle _style;

    public string Text = "";
    /// Raised when Enter is pressed, or when the gamepad text prompt returns its text.
    public System.Action Submitted;

    public SearchField(string hint = "Search...", int maxLength = 30, bool clearButton = true) {
      _hint = hint;
      _max = maxLength;
      _clearButton = clearButton;
    }

    public bool Empty => string.IsNullOrWhiteSpace(Text);
    public bool Focused => TextEntry.Focused == this;
    /// While true the window should swallow keys, so typing doesn't trigger its own shortcuts.
    public bool WantsKeyboard => Focused && Visible;

    /// A box counts as on screen only while it was drawn within the last two frames.
    internal bool Visible => Time.frameCount - _drawn <= 2;

    public void Focus() => TextEntry.Focus(this);
    public void Unfocus() => TextEntry.Release(this);
    public void Clear() { Text = ""; Unfocus(); }

    /// <summary>
    /// Characters past the length limit are dropped. A null Text counts as empty.
    /// </summary>
    internal void Type(char c) { if ((Text ?? "").Length < _max) Text += c; }
    internal void Backspace() { if (!string.IsNullOrEmpty(Text)) Text = Text.Substring(0, Text.Length - 1); }

    /// Draw the box, with a cross that clears it while it holds text.
    /// The cross stops where the field ends.
    public void Draw(Rect r, string tip) {
      // Stamping the frame keeps Visible true. A window that stops drawing the box loses its focus
      // in TextEntry.Tick about two frames later.
      _drawn = Time.frameCount;
      if (Core.PadBinds.Using && TextInput.instance != null) {
        // Trailing dots are cut from the hint, so "Search..." holding "wolf" shows "Search: wolf".
        string shown = Empty ? _hint : _hint.TrimEnd('.') + ": " + Text;
        if (Tip.Button(r, shown, tip, Styles.Small)) TextInput.instance.RequestText(new Receiver(this), _hint.TrimEnd('.'), _max);
        return;
      }
      Tip.Area(r, tip);
      // The cross takes 28 px from the right of the rect, so the text area ends where the cross
      // begins.
      float cross = _clearButton && !Empty ? 28f : 0f;
      Rect text = new Rect(r.x, r.y, r.width - cross, r.height);
      Event e = Event.current;
      if (e.type == EventType.MouseDown) {
        if (text.Contains(e.mousePosition)) Focus();
        else if (Focused) Unfocus();
      }
      if (e.type == EventType.Repaint) {
        Styles.Strip.Draw(text, GUIContent.none, false, false, false, Focused);
        GUIStyle st = Style();
        Rect inner = new Rect(text.x + 8f, text.y, text.width - 16f, text.height);
        if (Empty && !Focused) {
          st.normal.textColor = new Color(0.6f, 0.55f, 0.48f);
          GUI.Label(inner, _hint, st);
        } else {
          st.normal.textColor = Theme.Text;
          // The caret shows for 0.55 s of every second.
          string caret = Focused && Mathf.Repeat(Time.unscaledTime, 1f) < 0.55f ? "|" : " ";
          string shown = Text ?? "";
          // Keep the end of a long word visible: the part just typed is the part that matters.
          while (shown.Length > 0 && st.CalcSize(new GUIContent(shown + "|")).x > inner.width) shown = shown.Substring(1);
          GUI.Label(inner, shown + caret, st);
        }
      }
      if (cross > 0f && GUI.Button(new Rect(text.xMax, text.y, cross, text.height), "x", Styles.Small)) Clear();
    }

    private static GUIStyle Style() {
      // One style is shared by every field, so Draw sets its text colour each repaint before using
      // it.
      if (_style == null) _style = new GUIStyle(Styles.Body) { fontSize = 14, alignment = TextAnchor.MiddleLeft, wordWrap = false, richText = false, clipping = TextClipping.Clip };
      return _style;
    }

    private class Receiver : TextReceiver {
      private readonly SearchField _f;
      public Receiver(SearchField f) => _f = f;
      public string GetText() => _f.Text ?? "";
      /// <summary>
      /// Returned text is trimmed, and Submitted is raised every time text comes back.
      /// </summary>
      public void SetText(string text) { _f.Text = (text ?? "").Trim(); _f.Submitted?.Invoke(); }
    }
  }
}
