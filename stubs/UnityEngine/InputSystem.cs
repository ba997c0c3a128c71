// Stand-in for the input system's devices and controls, written from this project's callers.
// The host drives it through EngineLoop.Press/Hold/Release/TypeText/PlugGamepad/PressButton.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        public string name { get; internal set; } = "";
        public string displayName { get; internal set; } = "";
        public string path => device == null || device == this ? "/" + name : device.path + "/" + name;
        public InputDevice device { get; internal set; }
        public InputControl parent { get; internal set; }
        public override string ToString() => path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public class InputDevice : InputControl
    {
        internal readonly List<InputControl> m_controls = new List<InputControl>();
        /// <summary>
        /// Holds only the controls added directly to the device, so nested ones such as dpad/up or
        /// position/x are not listed; Unity's allControls covers the whole control tree.
        /// </summary>
        public IReadOnlyList<InputControl> allControls => m_controls;

        internal T Add<T>(T c, string name, string display = null) where T : InputControl
        {
            c.name = name;
            c.displayName = display ?? name;
            c.device = this;
            c.parent = this;
            m_controls.Add(c);
            return c;
        }
        /// <summary>
        /// Matches only the name of a direct child, ignoring case, so a nested path such as
        /// "dpad/up" gives null here; Unity's TryGetChildControl resolves multi-part paths.
        /// </summary>
        public InputControl TryGetChildControl(string path) => m_controls.FirstOrDefault(c => string.Equals(c.name, path, StringComparison.OrdinalIgnoreCase));
    }

    public class Keyboard : InputDevice
    {
        static Keyboard s_current;
        readonly KeyControl[] m_keys;

        public static Keyboard current { get => s_current; internal set => s_current = value; }
        public event Action<char> onTextInput;
        internal void RaiseText(char c) => onTextInput?.Invoke(c);

        public Keyboard()
        {
            name = "Keyboard";
            displayName = "Keyboard";
            var all = (Key[])Enum.GetValues(typeof(Key));
            m_keys = new KeyControl[all.Max(k => (int)k) + 1];
            foreach (var k in all)
            {
                if (k == Key.None || k == Key.IMESelected) continue;
                m_keys[(int)k] = Add(new KeyControl { keyCode = k }, Lower(k.ToString()), Display(k));
            }
            shiftKey = Add(new AnyKeyControl(this[Key.LeftShift], this[Key.RightShift]), "shift", "Shift");
            ctrlKey = Add(new AnyKeyControl(this[Key.LeftCtrl], this[Key.RightCtrl]), "ctrl", "Ctrl");
            altKey = Add(new AnyKeyControl(this[Key.LeftAlt], this[Key.RightAlt]), "alt", "Alt");
            anyKey = Add(new AnyKeyControl(m_keys.Where(x => x != null).Cast<ButtonControl>().ToArray()), "anyKey", "Any Key");
        }
        static string Lower(string s) => char.ToLowerInvariant(s[0]) + s.Substring(1);
        static string Display(Key k)
        {
            string s = k.ToString();
            if (s.StartsWith("Digit")) return s.Substring(5);
            switch (k)
            {
                case Key.LeftCtrl: return "Left Control";
                case Key.RightCtrl: return "Right Control";
                case Key.LeftShift: return "Left Shift";
                case Key.RightShift: return "Right Shift";
                case Key.LeftAlt: return "Left Alt";
                case Key.RightAlt: return "Right Alt";
                case Key.Period: return ".";
                case Key.Comma: return ",";
                case Key.Slash: return "/";
                case Key.Minus: return "-";
                case Key.Equals: return "=";
                case Key.Semicolon: return ";";
                case Key.Quote: return "'";
                case Key.Backquote: return "`";
                case Key.LeftBracket: return "[";
                case Key.RightBracket: return "]";
                case Key.Backslash: return "\\";
            }
            return s;
        }

        /// <summary>
        /// Key.None or a value past the table gives null in this stub, unlike Unity, which throws
        /// ArgumentOutOfRangeException for a key outside its range.
        /// </summary>
        public KeyControl this[Key key] => key > Key.None && (int)key < m_keys.Length ? m_keys[(int)key] : null;
        public IReadOnlyList<KeyControl> allKeys => m_keys.Where(k => k != null).ToList();
        public AnyKeyControl shiftKey { get; }
        public AnyKeyControl ctrlKey { get; }
        public AnyKeyControl altKey { get; }
        public AnyKeyControl anyKey { get; }
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; internal set; }
        public Mouse()
        {
            name = "Mouse";
            displayName = "Mouse";
            position = Add(new Vector2Control(), "position");
            delta = Add(new Vector2Control(), "delta");
            scroll = Add(new Vector2Control(), "scroll");
            leftButton = Add(new ButtonControl(), "leftButton", "Left Button");
            rightButton = Add(new ButtonControl(), "rightButton", "Right Button");
            middleButton = Add(new ButtonControl(), "middleButton", "Middle Button");
        }
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; internal set; }

        public Gamepad()
        {
            name = "Gamepad";
            displayName = "Gamepad";
            buttonSouth = Add(new ButtonControl(), "buttonSouth", "A");
            buttonEast = Add(new ButtonControl(), "buttonEast", "B");
            buttonWest = Add(new ButtonControl(), "buttonWest", "X");
            buttonNorth = Add(new ButtonControl(), "buttonNorth", "Y");
            leftShoulder = Add(new ButtonControl(), "leftShoulder", "LB");
            rightShoulder = Add(new ButtonControl(), "rightShoulder", "RB");
            leftTrigger = Add(new ButtonControl(), "leftTrigger", "LT");
            rightTrigger = Add(new ButtonControl(), "rightTrigger", "RT");
            leftStickButton = Add(new ButtonControl(), "leftStickPress", "L3");
            rightStickButton = Add(new ButtonControl(), "rightStickPress", "R3");
            startButton = Add(new ButtonControl(), "start", "Start");
            selectButton = Add(new ButtonControl(), "select", "Select");
            dpad = Add(new DpadControl(this), "dpad", "D-Pad");
            leftStick = Add(new StickControl(this, "leftStick"), "leftStick", "Left Stick");
            rightStick = Add(new StickControl(this, "rightStick"), "rightStick", "Right Stick");
        }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public DpadControl dpad { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }

        /// <summary>The button with this control name ("buttonSouth", "dpad/up", "leftStick/left", ...).</summary>
        internal ButtonControl Button(string n)
        {
            n = n.Replace('.', '/');
            int slash = n.IndexOf('/');
            if (slash > 0)
            {
                var parentName = n.Substring(0, slash);
                var child = n.Substring(slash + 1);
                var p = TryGetChildControl(parentName) as Vector2Control;
                return p?.Direction(child);
            }
            if (n.StartsWith("dpad", StringComparison.OrdinalIgnoreCase) && n.Length > 4) return dpad.Direction(n.Substring(4));
            return TryGetChildControl(n) as ButtonControl;
        }
    }

    public static class InputSystem
    {
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        internal static void Changed(InputDevice d, InputDeviceChange c) => onDeviceChange?.Invoke(d, c);
    }

    public enum InputDeviceChange { Added, Removed, Disconnected, Reconnected, Enabled, Disabled, UsageChanged, ConfigurationChanged, SoftReset, HardReset }

    /// <summary>The state the host feeds in between frames.</summary>
    internal static class InputState
    {
        internal static readonly List<ButtonControl> s_press = new List<ButtonControl>();
        internal static readonly List<ButtonControl> s_release = new List<ButtonControl>();
        internal static readonly List<ButtonControl> s_autoRelease = new List<ButtonControl>();
        static readonly List<ButtonControl> s_releaseNext = new List<ButtonControl>();
        internal static readonly Queue<char> s_text = new Queue<char>();

        /// <summary>Applies queued presses and releases at the start of a frame.</summary>
        internal static void Apply()
        {
            int f = Time.frameCount;
            // A one-frame press goes up the frame after it went down.
            foreach (var b in s_releaseNext) b.SetDown(false, f);
            s_releaseNext.Clear();
            foreach (var b in s_release) b.SetDown(false, f);
            s_release.Clear();
            foreach (var b in s_press) b.SetDown(true, f);
            s_press.Clear();
            s_releaseNext.AddRange(s_autoRelease);
            s_autoRelease.Clear();
            var kb = Keyboard.current;
            while (s_text.Count > 0)
            {
                char c = s_text.Dequeue();
                kb?.RaiseText(c);
            }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float m_value;
        public override float ReadValue() => m_value;
    }

    public class ButtonControl : AxisControl
    {
        internal bool m_down;
        internal int m_pressFrame = -1;
        internal int m_releaseFrame = -1;
        /// <summary>
        /// isPressed follows the down flag the host sets through SetDown, not the value measured
        /// against a press point as in Unity, so writing m_value alone never presses the button.
        /// </summary>
        public virtual bool isPressed => m_down;
        public virtual bool wasPressedThisFrame => m_pressFrame == Time.frameCount && Time.frameCount > 0;
        public virtual bool wasReleasedThisFrame => m_releaseFrame == Time.frameCount && Time.frameCount > 0;
        internal void SetDown(bool down, int frame)
        {
            if (down == m_down) return;
            m_down = down;
            m_value = down ? 1f : 0f;
            if (down) m_pressFrame = frame; else m_releaseFrame = frame;
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    /// <summary>A button that is down when any of its parts is.</summary>
    public class AnyKeyControl : ButtonControl
    {
        readonly ButtonControl[] m_parts;
        internal AnyKeyControl(params ButtonControl[] parts) { m_parts = parts; }
        public override bool isPressed => m_parts.Any(p => p != null && p.isPressed);
        public override bool wasPressedThisFrame => m_parts.Any(p => p != null && p.wasPressedThisFrame);
        public override bool wasReleasedThisFrame => m_parts.Any(p => p != null && p.wasReleasedThisFrame) && !isPressed;
        public override float ReadValue() => isPressed ? 1f : 0f;
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 m_value;
        /// <summary>
        /// The axis children get no device or parent here, so their path is just "/x" or "/y"; in
        /// Unity they are child controls under the vector's own path.
        /// </summary>
        public AxisControl x { get; } = new AxisControl { name = "x" };
        public AxisControl y { get; } = new AxisControl { name = "y" };
        public override Vector2 ReadValue() => m_value;
        internal virtual ButtonControl Direction(string n) => null;
        /// <summary>Host: sets the vector value.</summary>
        internal void Set(Vector2 v)
        {
            m_value = v;
            x.m_value = v.x;
            y.m_value = v.y;
        }
    }

    /// <summary>Four direction buttons; the vector follows them.</summary>
    public class DpadControl : Vector2Control
    {
        internal DpadControl(InputDevice d)
        {
            up = new ButtonControl { name = "up", displayName = "Up", device = d, parent = this };
            down = new ButtonControl { name = "down", displayName = "Down", device = d, parent = this };
            left = new ButtonControl { name = "left", displayName = "Left", device = d, parent = this };
            right = new ButtonControl { name = "right", displayName = "Right", device = d, parent = this };
        }
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }
        /// <summary>
        /// The vector is the four buttons plus whatever the host stored with Set, so right held
        /// with Set(1,0) reads (2,0); Unity's dpad value comes from its buttons alone.
        /// </summary>
        public override Vector2 ReadValue()
            => new Vector2((right.isPressed ? 1f : 0f) - (left.isPressed ? 1f : 0f), (up.isPressed ? 1f : 0f) - (down.isPressed ? 1f : 0f)) + m_value;
        internal override ButtonControl Direction(string n)
        {
            switch (n.ToLowerInvariant())
            {
                case "up": return up;
                case "down": return down;
                case "left": return left;
                case "right": return right;
            }
            return null;
        }
    }

    public class StickControl : DpadControl
    {
        /// <summary>
        /// A stick reuses the dpad's button-plus-vector value and ignores n; in Unity a stick's
        /// direction buttons are derived from its x and y axes instead of feeding them.
        /// </summary>
        internal StickControl(InputDevice d, string n) : base(d) { }
    }
}
