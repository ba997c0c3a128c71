using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using VCC.Core;

namespace VCC.UI
{
    /// Controller-first menus: a focus highlight, directional moves, A to press and B
    /// to go back. Widgets ask with
    ///   if (PadNav.Item(r, enabled)) { ... }
    /// PadNav keeps its own list of what it drew each frame, so it has no opinion on
    /// how a widget is built: the same call covers Skin.Button, GUI.Button, toggles
    /// and anything else that ends up being a clickable rectangle. One line per
    /// control, everywhere, instead of one changed method signature per control.
    public static class PadNav
    {
        /// <summary>
        /// Rects are kept in screen pixels, so controls inside different groups and scroll views
        /// can be compared and navigated between.
        /// </summary>
        struct Entry { public Rect Screen; public bool Slider; }

        static List<Entry> _items = new List<Entry>();
        /// <summary>
        /// This holds last frame's controls. _items fills during the current frame, and EndFrame
        /// swaps the two lists.
        /// </summary>
        static List<Entry> _last = new List<Entry>();
        /// <summary>
        /// The focus is identified only by its screen rect. A control that moves by 2 px or more
        /// loses it, and EndFrame then picks the nearest control.
        /// </summary>
        static Rect _focus;
        static bool _haveFocus, _focusSeen;
        static bool _focusIsSlider;
        static Vector2Int _move;
        static int _slide;
        static float _pixelsPerUnit = 1f;
        static PropertyInfo _visibleRect;
        static bool _lookedForClip;

        public static bool On => Hud.Modal && PadBinds.Using && !Menu.IsVisible() && !TextInput.IsVisible();

        // Where the hover tooltip should draw instead of at the pointer: bottom-left of
        // the focused control, in GUI units.
        public static Vector2? TipAnchor
        {
            get
            {
                if (!On || !_haveFocus) return null;
                // Converts screen pixels back to GUI units. At a GUI scale of 1.5, a focus at
                // x=300 px anchors at 200.
                return new Vector2(_focus.x / _pixelsPerUnit, _focus.yMax / _pixelsPerUnit);
            }
        }

        public static void Tick()
        {
            var gp = Gamepad.current;
            // Pending input is dropped while off, so nothing fires the moment navigation comes
            // back.
            if (!On || gp == null) { _activate = false; _move = Vector2Int.zero; _slide = 0; _held = Vector2Int.zero; return; }

            Vector2Int dir = Vector2Int.zero;
            if (gp.dpad.up.isPressed) dir.y = -1;
            else if (gp.dpad.down.isPressed) dir.y = 1;
            if (gp.dpad.left.isPressed) dir.x = -1;
            else if (gp.dpad.right.isPressed) dir.x = 1;
            var stick = gp.leftStick.ReadValue();
            // The stick is used only when the d-pad is idle, only past 0.6, and only on its
            // dominant axis. Stick up is positive y but moves the focus to a smaller screen y.
            if (dir == Vector2Int.zero && stick.magnitude > 0.6f)
            {
                if (Mathf.Abs(stick.x) > Mathf.Abs(stick.y)) dir.x = stick.x > 0 ? 1 : -1;
                else dir.y = stick.y > 0 ? -1 : 1;
            }
            if (dir != Vector2Int.zero)
            {
                // A new direction steps at once, waits 0.35 s, then repeats every 0.12 s. Unscaled
                // time keeps this working while the game is paused.
                if (dir != _held) { _nextRepeat = Time.unscaledTime + 0.35f; Step(dir); }
                else if (Time.unscaledTime >= _nextRepeat) { _nextRepeat = Time.unscaledTime + 0.12f; Step(dir); }
            }
            _held = dir;

            // Pressed, not isPressed, so holding the button presses only once.
            if (gp.buttonSouth.wasPressedThisFrame) _activate = true;
            if (gp.buttonEast.wasPressedThisFrame) Back();

            // The shoulder buttons step through the collector's tabs.
            if (CollectorPanel.Open && !Hud.WorldPanelOpen)
            {
                if (gp.leftShoulder.wasPressedThisFrame)
                    CollectorPanel.Show((CollectorPanel.Tab + CollectorPanel.TabCount - 1) % CollectorPanel.TabCount);
                if (gp.rightShoulder.wasPressedThisFrame)
                    CollectorPanel.Show((CollectorPanel.Tab + 1) % CollectorPanel.TabCount);
            }

            // The right stick scrolls whatever list is focused.
            float y = gp.rightStick.ReadValue().y;
            // The dead zone is 0.2. Full deflection scrolls 1100 units per second whatever the
            // frame rate, and pushing up scrolls up.
            if (Mathf.Abs(y) > 0.2f) _scroll += -y * 1100f * Time.unscaledDeltaTime;
        }

        static void Step(Vector2Int dir)
        {
            // Left/right on a slider changes its value instead of crossing to a
            // neighbour. Up/down still leaves the slider.
            if (_focusIsSlider && dir.x != 0 && dir.y == 0) { _slide += dir.x; return; }
            _move = dir;
        }

        // B is the "back" of whichever menu is open, top of the stack first. The
        // battle menu is the exception rather than part of the stack.
        static void Back()
        {
            // Order matters: a pending keybind capture is cancelled before any menu is closed.
            if (Keybinds.Active) { Keybinds.Cancel(); return; }
            if (Battle.BattleManager.Active && !CollectorPanel.Open && !Hud.WorldPanelOpen) { BattleUi.Back(); return; }
            Hud.CloseTop();
        }

        /// Whatever is focused scrolls when the right stick moves, regardless of where
        /// the pointer happens to be, and when a move finds nothing further up or down
        /// the list scrolls on. Call once, inside the list, as its first thing: the
        /// value it returns becomes this frame's wheel delta, so it must be summed with
        /// the mouse wheel rather than choosing between them.
        static float _scrollRequest, _scrollNext;      // _scrollNext is applied at the next frame
        static Vector2Int _held;
        static bool _focusInList, _focusWasInList;

        public static float TakeScroll(Rect view)
        {
            // Scroll is handed out only on Repaint, so each frame's amount is consumed once.
            if (!On || Event.current.type != EventType.Repaint) return 0f;
            // No focus yet, or the focus is inside this list: it takes the stick and any pending request.
            float pad;
            // With no focus, the first list to ask takes the whole stick amount. _scroll is zeroed
            // afterwards, so later lists get nothing.
            if (!_haveFocus || GUIUtility.GUIToScreenRect(view).Contains(_focus.center))
            { _focusInList = true; pad = _scroll + _scrollRequest; _scrollRequest = 0f; }
            else if (!_focusWasInList)
                pad = _scroll;        // the focus sat in no list last frame: the stick scrolls here
            else return 0f;           // someone else's list: the stick belongs to them
            _scroll = 0f;
            return pad;
        }

        static float _scroll, _nextRepeat;

        static bool _activate;

        /// True once, on the frame A is pressed while this control has focus. The
        /// out-parameter tells whether it has focus at all, so the return value stays a
        /// drop-in replacement for `GUI.Button(...)` inside an `if`.
        public static bool Item(Rect r, bool enabled, out bool focused)
        {
            focused = false;
            if (!On || Event.current.type != EventType.Repaint || !Visible(r)) return false;
            var screen = GUIUtility.GUIToScreenRect(r);
            _items.Add(new Entry { Screen = screen, Slider = false });
            // Every visible control is registered even when not focused, because EndFrame picks
            // moves from these entries.
            if (!_haveFocus || !Same(screen, _focus)) return false;

            focused = true;
            _focusSeen = true;
            _focusIsSlider = false;
            Highlight(r);
            KeepInView(r);
            // A disabled control leaves the press unclaimed, and EndFrame drops it. Clearing
            // _activate ensures only one control fires per press.
            if (!_activate || !enabled) return false;
            _activate = false;
            return true;
        }

        public static bool Item(Rect r, bool enabled = true) => Item(r, enabled, out _);

        public static void Restart()
        {
            _haveFocus = false;
            // Once focus is dropped, Prefer can claim it this frame. Without a Prefer call,
            // EndFrame falls back to the top-left control.
            _restart = true;
        }

        static bool _restart;

        /// After Restart, the first control asked for here takes the focus.
        public static void Prefer(Rect r)
        {
            if (!_restart || !On || Event.current.type != EventType.Repaint) return;
            _focus = GUIUtility.GUIToScreenRect(r);
            _haveFocus = true;
            _focusIsSlider = false;
            _restart = false;
        }

        /// A slider's step for this frame: -1, 0 or 1 per left/right press while focused.
        public static int Slider(Rect r, out bool focused)
        {
            focused = false;
            if (!On || Event.current.type != EventType.Repaint || !Visible(r)) return 0;
            var screen = GUIUtility.GUIToScreenRect(r);
            _items.Add(new Entry { Screen = screen, Slider = true });
            if (!_haveFocus || !Same(screen, _focus)) return 0;

            focused = true;
            _focusSeen = true;
            _focusIsSlider = true;
            Highlight(r);
            KeepInView(r);
            // The step is consumed, so one press moves the slider once.
            int step = _slide;
            _slide = 0;
            return step;
        }

        /// Call after everything was drawn: swaps this frame's list in, keeps the focus
        /// on something that exists and carries out the pending move.
        public static void EndFrame()
        {
            if (Event.current.type != EventType.Repaint) return;
            if (!On)
            {
                _items.Clear();
                // Focus is dropped while off, so reopening a menu starts again at its top-left
                // control.
                _haveFocus = false;
                _scroll = _scrollRequest = _scrollNext = 0f;
                return;
            }

            // Measures the GUI scale over a 1000-unit span for precision: a scale of 1.25 gives
            // 1250 px, so 1.25. A degenerate matrix keeps the previous value.
            float px = GUIUtility.GUIToScreenPoint(new Vector2(1000f, 0f)).x - GUIUtility.GUIToScreenPoint(Vector2.zero).x;
            if (px > 1f) _pixelsPerUnit = px / 1000f;

            _scroll = 0f;
            // TakeScroll reads where the focus sat during the frame just drawn.
            _focusWasInList = _focusInList;
            _focusInList = false;
            // KeepInView corrections gathered this frame are applied next frame, since the lists
            // have already taken their scroll.
            _scrollRequest = _scrollNext;
            _focus.y -= _scrollNext * _pixelsPerUnit;   // the focus moves with the list it scrolls into view
            _scrollNext = 0f;

            var swap = _last;
            _last = _items;
            _items = swap;
            _items.Clear();
            _activate = false;
            _slide = 0;
            // With nothing drawn, focus and any pending move stay as they are until controls
            // appear.
            if (_last.Count == 0) return;

            // The focused control was not drawn: take the nearest one, or the top-left
            // one when nothing had focus yet.
            if (!_focusSeen)
            {
                int best = -1;
                float bestScore = float.MaxValue;
                for (int i = 0; i < _last.Count; i++)
                {
                    var s = _last[i].Screen;
                    // Nearest means squared centre distance. Top-left weights y by 10000 so the
                    // row wins: (500,10) scores 100500 and beats (0,20) at 200000.
                    float score = _haveFocus ? (s.center - _focus.center).sqrMagnitude : s.y * 10000f + s.x;
                    if (score < bestScore) { bestScore = score; best = i; }
                }
                if (best >= 0)
                {
                    _focus = _last[best].Screen;
                    _haveFocus = true;
                    _focusIsSlider = _last[best].Slider;
                }
            }
            _focusSeen = false;
            _restart = false;

            if (_move != Vector2Int.zero && _haveFocus)
            {
                var dir = new Vector2(_move.x, _move.y);
                var from = _focus.center;
                int best = -1;
                float bestScore = float.MaxValue;
                for (int i = 0; i < _last.Count; i++)
                {
                    var s = _last[i].Screen;
                    if (Same(s, _focus)) continue;
                    var d = s.center - from;
                    float along = Vector2.Dot(d, dir);
                    // A candidate must lie at least 4 px ahead in the move direction, which rules
                    // out controls beside or behind the focus.
                    if (along < 4f) continue;
                    float across = Mathf.Abs(dir.x != 0f ? d.y : d.x);
                    // Sideways offset costs 2.2 times more than distance ahead. Moving down, a
                    // control 100 px below scores 100, while one 30 px below and 40 aside scores
                    // 118.
                    float score = along + across * 2.2f;
                    if (score < bestScore) { bestScore = score; best = i; }
                }
                if (best >= 0)
                {
                    _focus = _last[best].Screen;
                    _focusIsSlider = _last[best].Slider;
                }
                else if (_move.y != 0) _scrollRequest += _move.y * 140f;
                _move = Vector2Int.zero;
            }
        }

        // Scrolls the enclosing view so the focused control is fully inside it.
        static void KeepInView(Rect r)
        {
            // A control taller than the view can never fit, so it does not scroll.
            if (!TryVisible(out var view) || view.height <= 0f || r.height > view.height) return;
            // The 6 px margin keeps the highlight border off the view's edge.
            if (r.yMax > view.yMax) { _scrollNext += r.yMax - view.yMax + 6f; return; }
            if (r.y < view.y) _scrollNext -= view.y - r.y + 6f;
        }

        static bool Same(Rect a, Rect b)
            => Mathf.Abs(a.x - b.x) < 2f && Mathf.Abs(a.y - b.y) < 2f
            && Mathf.Abs(a.width - b.width) < 2f && Mathf.Abs(a.height - b.height) < 2f;

        /// <summary>
        /// When the clip rect cannot be read, every control counts as visible. Controls a scroll
        /// step (140) above or below the view count too, so a move reaches them and scrolls them in.
        /// </summary>
        static bool Visible(Rect r) => !TryVisible(out var view) || new Rect(view.x, view.y - 140f, view.width, view.height + 280f).Overlaps(r);

        // GUIClip.visibleRect is internal, so it is read through reflection.
        static bool TryVisible(out Rect visible)
        {
            visible = default;
            if (!_lookedForClip)
            {
                // The lookup runs once. A null result is kept, so a failed reflection lookup is
                // not retried.
                _lookedForClip = true;
                _visibleRect = typeof(GUI).Assembly.GetType("UnityEngine.GUIClip")?.GetProperty("visibleRect",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            }
            if (_visibleRect == null) return false;
            try
            {
                visible = (Rect)_visibleRect.GetValue(null);
                return true;
            }
            catch { return false; }
        }

        static void Highlight(Rect r)
        {
            var old = GUI.color;
            // A faint fill, then a 2 px border drawn just outside the rect so it does not cover
            // the control. GUI.color is restored afterwards.
            GUI.color = new Color(1f, 0.82f, 0.35f, 0.16f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = new Color(1f, 0.82f, 0.35f, 0.95f);
            GUI.DrawTexture(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, 2f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x - 2f, r.yMax, r.width + 4f, 2f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x - 2f, r.y, 2f, r.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.xMax, r.y, 2f, r.height), Texture2D.whiteTexture);
            GUI.color = old;
        }
    }
}
