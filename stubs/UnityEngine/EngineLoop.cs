// Stand-in for the engine's player loop, written from this project's callers and the host program.
//
// Host-facing API (static class UnityEngine.EngineLoop):
//   Step              seconds of game time per frame (default 0.05); Time.fixedDeltaTime is the physics step.
//   Frame()           runs one frame: input, pending Starts, Update, coroutines, FixedUpdate once per
//                     fixed step due (+ WaitForFixedUpdate), LateUpdate, OnGUI, due Destroys.
//                     OnGUI gets a KeyDown pass when a key was pressed, MouseDown+MouseUp passes when a click is
//                     pending, then the Repaint pass whose texts become Screen.
//   Run(seconds)      runs frames until that much unscaled time has passed.
//   Screen            texts drawn during the last frame's Repaint pass (DrawnText: Text without rich-text tags,
//                     screen Rect, Kind = Label/Button/Toggle:on/Toggle:off/Box/Style, or Texture: a picture
//                     as its name and size).
//   Click(text, button)  pending click (0 left, 1 right) for the next frame: the mouse moves to that text's rect on the last Screen;
//                     the first Button/Toggle drawn with that text answers true, or when none has it, the first
//                     one whose rect holds the mouse (invisible buttons over labels). ClickAnswered tells.
//                     Click("") clicks where MousePosition is.
//   MousePosition     the GUI mouse position (screen pixels, y down); set it to hover.
//   Scroll(notches)   turns the mouse wheel next frame: the GUI's ScrollWheel event over the view under the mouse,
//                     and Mouse.scroll (120 a notch, up is positive) for that one frame.
//   Press(key)        a key down for one frame (wasPressedThisFrame, isPressed), released the frame after.
//   Hold(key)/Release(key)  keep a key down / let it go.
//   TypeText(text)    raises Keyboard.onTextInput for each character during the next frame.
//   PlugGamepad()/UnplugGamepad()  Gamepad.current appears / goes back to null.
//   PressButton(name)/HoldButton/ReleaseButton  gamepad buttons by control name ("buttonSouth", "leftShoulder",
//                     "rightTrigger", "start", "select", "leftStickPress", "dpad/up", ...).
//   Also for the host: SpriteAtlas.Add(sprite) fills an atlas; Physics.GroundCollider is what ground hits
//   report (a "Ground" TerrainCollider on the terrain layer unless set); RuntimeAnimatorController.m_parameters
//   lists what Animator.parameters returns, and m_event names the function that a trigger's clip calls on the
//   animator's object AnimationEventDelay seconds after Animator.SetTrigger (run after Update, before LateUpdate).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    /// <summary>A text drawn by the immediate-mode GUI during a frame.</summary>
    public sealed record DrawnText(string Text, Rect Rect, string Kind);

    /// <summary>The frame loop that the host program drives.</summary>
    public static class EngineLoop
    {
        public static float Step = 0.05f;
        public static List<DrawnText> Screen { get; private set; } = new List<DrawnText>();
        public static Vector2 MousePosition = new Vector2(-1000f, -1000f);

        internal static float s_time, s_unscaledTime, s_fixedTime, s_deltaTime, s_unscaledDelta;
        internal static int s_frame;
        internal static bool s_inFixed;
        internal static string s_pendingClick;
        internal static List<DrawnText> s_drawing;

        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> s_destroys = new List<(Object, float)>();

        public static void Click(string text, int button = 0)
        {
            s_pendingClick = text;
            s_clickButton = button;
            ClickAnswered = false;
        }
        /// <summary>Turns the mouse wheel over the scroll view under the mouse next frame (positive scrolls down).</summary>
        public static void Scroll(float notches) => s_scroll = notches;
        static float s_scroll;

        /// <summary>True when a control answered the last click.</summary>
        public static bool ClickAnswered { get; internal set; }
        internal static bool s_clickNamed, s_clickPlaced, s_clickDown;
        static int s_clickButton;

        static EngineLoop()
        {
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
        }

        /// <summary>A key press seen for one frame: down at the next frame, up the frame after.</summary>
        public static void Press(Key key)
        {
            var k = Keyboard.current?[key];
            if (k == null) return;
            InputState.s_press.Add(k);
            InputState.s_autoRelease.Add(k);
            s_guiKeys.Enqueue(key);
        }
        /// <summary>Keeps a key down from the next frame until Release.</summary>
        public static void Hold(Key key)
        {
            var k = Keyboard.current?[key];
            if (k != null) InputState.s_press.Add(k);
        }
        public static void Release(Key key)
        {
            var k = Keyboard.current?[key];
            if (k != null) InputState.s_release.Add(k);
        }
        /// <summary>Raises Keyboard.onTextInput for each character during the next frame.</summary>
        public static void TypeText(string text)
        {
            foreach (char c in text ?? "") InputState.s_text.Enqueue(c);
        }
        /// <summary>Makes Gamepad.current non-null.</summary>
        public static void PlugGamepad()
        {
            if (Gamepad.current != null) return;
            Gamepad.current = new Gamepad();
            InputSystem.InputSystem.Changed(Gamepad.current, InputDeviceChange.Added);
        }
        public static void UnplugGamepad()
        {
            var g = Gamepad.current;
            if (g == null) return;
            Gamepad.current = null;
            InputSystem.InputSystem.Changed(g, InputDeviceChange.Removed);
        }
        /// <summary>Presses a gamepad button for one frame: "buttonSouth", "leftShoulder", "dpad/up", "start", ...</summary>
        public static bool PressButton(string name) => PadButton(name, true, true);
        public static bool HoldButton(string name) => PadButton(name, true, false);
        public static bool ReleaseButton(string name) => PadButton(name, false, false);
        static bool PadButton(string name, bool down, bool once)
        {
            var b = Gamepad.current?.Button(name);
            if (b == null) return false;
            if (!down) { InputState.s_release.Add(b); return true; }
            InputState.s_press.Add(b);
            if (once) InputState.s_autoRelease.Add(b);
            return true;
        }

        static readonly Queue<Key> s_guiKeys = new Queue<Key>();
        static KeyCode ToKeyCode(Key k)
        {
            string n = k.ToString();
            if (n.StartsWith("Digit")) return KeyCode.Alpha0 + (n[5] - '0');
            if (n.StartsWith("Numpad") && n.Length == 7) return KeyCode.Keypad0 + (n[6] - '0');
            switch (k)
            {
                case Key.Enter: return KeyCode.Return;
                case Key.NumpadEnter: return KeyCode.KeypadEnter;
                case Key.LeftCtrl: return KeyCode.LeftControl;
                case Key.RightCtrl: return KeyCode.RightControl;
                case Key.Backquote: return KeyCode.BackQuote;
            }
            return Enum.TryParse<KeyCode>(n, out var kc) ? kc : KeyCode.None;
        }

        /// <summary>Runs one frame.</summary>
        public static void Frame()
        {
            // Destroys asked for between frames (the host's lines) end with the frame those lines stand in for.
            RunDestroys();
            s_frame++;
            s_deltaTime = Step * Time.timeScale;
            s_unscaledDelta = Step;
            s_time += s_deltaTime;
            s_unscaledTime += Step;
            InputState.Apply();
            // The wheel reads for the one frame it turns in; a notch down (positive) is -120.
            Mouse.current?.scroll.Set(new Vector2(0f, -s_scroll * 120f));
            GuiKeyDown = s_guiKeys.Count > 0 ? ToKeyCode(s_guiKeys.Dequeue()) : KeyCode.None;

            var list = Behaviours();
            foreach (var mb in list)
            {
                if (!mb.m_started && mb.m_awoken && mb.isActiveAndEnabled)
                {
                    mb.m_started = true;
                    Messages.Call(mb, "Start");
                }
            }
            Send(list, "Update");
            RunCoroutines(c => !c.m_waitFixed);
            // FixedUpdate runs once per fixed step that fits into the time that passed.
            float fdt = Math.Max(1e-4f, Time.fixedDeltaTime);
            int steps = 0;
            while (s_fixedTime + fdt <= s_time + 1e-5f && steps < 50)
            {
                s_fixedTime += fdt;
                s_inFixed = true;
                try
                {
                    Send(Behaviours(), "FixedUpdate");
                }
                finally
                {
                    s_inFixed = false;
                }
                RunCoroutines(c => c.m_waitFixed);
                steps++;
            }
            RunAnimationEvents();
            Send(Behaviours(), "LateUpdate");
            RunGui();
            RunDestroys();
        }

        /// <summary>Runs frames for that much game time.</summary>
        public static void Run(float seconds)
        {
            // Counted in unscaled time, so a paused game (timeScale 0) still gets its frames.
            float end = s_unscaledTime + seconds;
            while (s_unscaledTime + 1e-5f < end) Frame();
        }

        static void RunGui()
        {
            var drawn = new List<DrawnText>();
            s_drawing = drawn;
            var list = Behaviours().Where(b => Messages.Has(b, "OnGUI")).ToList();
            try
            {
                // Input events reach the topmost script (lowest GUI.depth) first; Repaint draws bottom up.
                var top = list.OrderBy(b => GuiDepth(b)).ToList();
                if (GuiKeyDown != KeyCode.None)
                {
                    Pass(top, new Event { type = EventType.KeyDown, keyCode = GuiKeyDown, mousePosition = MousePosition });
                }
                if (s_pendingClick != null)
                {
                    string want = s_pendingClick.Trim();
                    var target = Screen.FirstOrDefault(d => d.Text.Trim() == want);
                    if (target != null) MousePosition = target.Rect.center;
                    s_clickPlaced = target != null || want.Length == 0;
                    s_clickNamed = s_clickDown = false;
                    Pass(top, new Event { type = EventType.MouseDown, button = s_clickButton, clickCount = 1, mousePosition = MousePosition });
                    Pass(top, new Event { type = EventType.MouseUp, button = s_clickButton, clickCount = 1, mousePosition = MousePosition });
                }
                if (s_scroll != 0f)
                {
                    Pass(top, new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, s_scroll * 3f), mousePosition = MousePosition });
                    s_scroll = 0f;
                }
                (Mouse.current?.position)?.Set(new Vector2(MousePosition.x, UnityEngine.Screen.height - MousePosition.y));
                drawn.Clear();
                Pass(list.OrderByDescending(b => GuiDepth(b)).ToList(), new Event { type = EventType.Repaint, mousePosition = MousePosition });
            }
            finally
            {
                s_drawing = null;
                Event.s_current = null;
                GuiKeyDown = KeyCode.None;
                s_pendingClick = null;
            }
            Screen = drawn;
        }

        static void Pass(List<MonoBehaviour> list, Event e)
        {
            Event.s_current = e;
            foreach (var mb in list)
            {
                if (!mb.isActiveAndEnabled) continue;
                // Each script's OnGUI starts from a fresh GUI state and the screen mouse position.
                GUI.BeginPass();
                e.mousePosition = MousePosition;
                s_calling = mb;
                Messages.Call(mb, "OnGUI");
            }
            s_calling = null;
        }

        internal static KeyCode GuiKeyDown;
        static readonly Dictionary<MonoBehaviour, int> s_depth = new Dictionary<MonoBehaviour, int>();
        static int GuiDepth(MonoBehaviour b) => s_depth.TryGetValue(b, out var d) ? d : 0;
        internal static void SetDepth(MonoBehaviour b, int depth) { if (b != null) s_depth[b] = depth; }
        internal static MonoBehaviour s_calling;

        static List<MonoBehaviour> Behaviours()
        {
            s_behaviours.RemoveAll(b => b.m_destroyed);
            return s_behaviours.ToList();
        }

        static void Send(List<MonoBehaviour> list, string message)
        {
            foreach (var mb in list)
            {
                if (!mb.isActiveAndEnabled) continue;
                if (message != "OnGUI" && !mb.m_started) continue;
                s_calling = mb;
                Messages.Call(mb, message);
            }
            s_calling = null;
        }

        internal static void Register(MonoBehaviour mb) => s_behaviours.Add(mb);

        // ---- destroys ----
        internal static void QueueDestroy(Object obj, float at) => s_destroys.Add((obj, at));

        static void RunDestroys()
        {
            var due = s_destroys.Where(d => d.at <= s_time + 1e-6f).ToList();
            s_destroys.RemoveAll(d => d.at <= s_time + 1e-6f);
            foreach (var d in due)
            {
                if (Object.Alive(d.obj)) d.obj.DestroyNow();
            }
        }

        // ---- animation events ----
        /// <summary>Seconds from a trigger to its clip's animation event.</summary>
        public const float AnimationEventDelay = 0.5f;
        static readonly List<(Animator animator, string function, float at)> s_animationEvents = new List<(Animator, string, float)>();

        internal static void QueueAnimationEvent(Animator animator, string function) => s_animationEvents.Add((animator, function, s_time + AnimationEventDelay));

        static void RunAnimationEvents()
        {
            var due = s_animationEvents.Where(e => e.at <= s_time + 1e-6f).ToList();
            s_animationEvents.RemoveAll(e => e.at <= s_time + 1e-6f);
            foreach (var e in due)
            {
                if (!Object.Alive(e.animator) || !e.animator.isActiveAndEnabled) continue;
                foreach (MonoBehaviour mb in e.animator.gameObject.GetComponents<MonoBehaviour>())
                {
                    if (mb.isActiveAndEnabled) Messages.Call(mb, e.function);
                }
            }
        }

        // ---- coroutines ----
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_owner = owner, m_root = routine };
            c.m_stack.Push(routine);
            s_coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void Stop(Coroutine c)
        {
            if (c == null) return;
            c.m_done = true;
            s_coroutines.Remove(c);
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var c in s_coroutines.Where(c => ReferenceEquals(c.m_owner, owner)).ToList()) Stop(c);
        }

        static void RunCoroutines(Func<Coroutine, bool> phase)
        {
            foreach (var c in s_coroutines.ToList())
            {
                if (c.m_done) continue;
                if (c.m_owner.m_destroyed || !c.m_owner.gameObject.activeInHierarchy)
                {
                    Stop(c);
                    continue;
                }
                if (!phase(c)) continue;
                if (c.m_waitFrame >= s_frame && !c.m_waitFixed) continue;
                if (c.m_waitUntil >= 0f && s_time < c.m_waitUntil - 1e-6f) continue;
                if (c.m_waitFor != null && !c.m_waitFor.m_done) continue;
                Advance(c);
            }
        }

        static void Advance(Coroutine c)
        {
            c.m_waitUntil = -1f;
            c.m_waitFixed = false;
            c.m_waitFor = null;
            c.m_waitFrame = s_frame;
            while (!c.m_done)
            {
                if (c.m_stack.Count == 0)
                {
                    c.m_done = true;
                    s_coroutines.Remove(c);
                    return;
                }
                var top = c.m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    Stop(c);
                    return;
                }
                if (c.m_done) return;
                if (!more)
                {
                    c.m_stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case null:
                        return;
                    case WaitForSeconds w:
                        c.m_waitUntil = s_time + w.m_Seconds;
                        return;
                    case WaitForFixedUpdate _:
                        c.m_waitFixed = true;
                        return;
                    case Coroutine other:
                        if (!other.m_done) { c.m_waitFor = other; return; }
                        continue;
                    case IEnumerator nested:
                        c.m_stack.Push(nested);
                        continue;
                    default:
                        return;
                }
            }
        }
    }
}
