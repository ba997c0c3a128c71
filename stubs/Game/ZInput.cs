// Stand-in for the game's input layer (named buttons over the input devices), written from this project's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Valheim.SettingsGui;

/// <summary>
/// Named buttons bound to keyboard, mouse and gamepad controls, read once per frame by
/// InternalUpdate; keys by KeyCode; the scroll wheel; which gamepad glyphs to show.
/// </summary>
public class ZInput
{
    /// <summary>A button's bindings ("&lt;Keyboard&gt;/e", "&lt;Gamepad&gt;/buttonSouth", "&lt;Mouse&gt;/leftButton") and the controls they name on the current devices.</summary>
    public class BoundAction
    {
        public readonly List<string> m_bindings = new List<string>();

        public List<InputControl> controls
        {
            get
            {
                var list = new List<InputControl>();
                foreach (string b in m_bindings)
                {
                    int slash = b.IndexOf('/');
                    string dev = b.Substring(0, slash), ctl = b.Substring(slash + 1);
                    InputDevice device = dev == "<Keyboard>" ? Keyboard.current : dev == "<Mouse>" ? Mouse.current : dev == "<Gamepad>" ? Gamepad.current : (InputDevice)null;
                    InputControl c = device?.TryGetChildControl(ctl);
                    if (c != null) list.Add(c);
                }
                return list;
            }
        }

        public bool IsPressed()
        {
            foreach (InputControl c in controls)
                if (c is ButtonControl b && b.isPressed) return true;
            return false;
        }
    }

    /// <summary>One named button and its state this frame.</summary>
    public class ButtonDef
    {
        public string Name;
        public BoundAction ButtonAction = new BoundAction();
        public bool m_pressed;
        public bool m_down;
        public bool m_up;
        public bool m_wasPressed;

        public void Update()
        {
            bool now = ButtonAction.IsPressed();
            m_down = now && !m_wasPressed;
            m_up = !now && m_wasPressed;
            m_pressed = now;
            m_wasPressed = now;
        }

        /// <summary>Reads as not pressed until the control is next read.</summary>
        public void ResetState()
        {
            m_pressed = false;
            m_down = false;
            m_up = false;
        }
    }

    public static ZInput m_instance;

    /// <summary>Sprite names of each pad control (key) in each glyph set (xbox, ps5, switch2).</summary>
    public static Dictionary<string, Dictionary<string, string>> s_gamepadSpriteMap = BuildSpriteMap();
    public static GamepadGlyphs CurrentGlyph = GamepadGlyphs.Auto;
    public static GamepadType s_connectedType = GamepadType.Xbox;

    public Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();
    public bool m_gamepadActive;

    public static GamepadType ConnectedGamepadType => Gamepad.current == null ? GamepadType.None : s_connectedType;

    public static void Initialize()
    {
        if (m_instance != null) return;
        m_instance = new ZInput();
        m_instance.AddDefaultButtons();
    }

    void AddDefaultButtons()
    {
        // These bindings are fixed in code, whereas the game lets players rebind keys and keeps
        // their choices in its settings.
        AddButton("Forward", "<Keyboard>/w");
        AddButton("Backward", "<Keyboard>/s");
        AddButton("Left", "<Keyboard>/a");
        AddButton("Right", "<Keyboard>/d");
        AddButton("Jump", "<Keyboard>/space", "<Gamepad>/buttonSouth");
        AddButton("Crouch", "<Keyboard>/leftCtrl", "<Gamepad>/leftStickPress");
        AddButton("Run", "<Keyboard>/leftShift");
        AddButton("AutoRun", "<Keyboard>/q");
        AddButton("Use", "<Keyboard>/e", "<Gamepad>/buttonWest");
        AddButton("AltPlace", "<Keyboard>/leftShift", "<Gamepad>/leftShoulder");
        AddButton("Attack", "<Mouse>/leftButton", "<Gamepad>/rightShoulder");
        AddButton("SecondaryAttack", "<Mouse>/middleButton", "<Gamepad>/rightTrigger");
        AddButton("Block", "<Mouse>/rightButton", "<Gamepad>/leftTrigger");
        AddButton("Hide", "<Keyboard>/r", "<Gamepad>/rightStickPress");
        AddButton("Sit", "<Keyboard>/x");
        AddButton("GP", "<Keyboard>/f", "<Gamepad>/buttonNorth");
        AddButton("Inventory", "<Keyboard>/tab", "<Gamepad>/select");
        AddButton("Map", "<Keyboard>/m");
        AddButton("JoyMenu", "<Gamepad>/start");
        AddButton("JoyStart", "<Gamepad>/start");
        AddButton("JoyBack", "<Gamepad>/buttonEast");
    }

    public ButtonDef AddButton(string name, params string[] bindings)
    {
        var def = new ButtonDef { Name = name };
        def.ButtonAction.m_bindings.AddRange(bindings);
        m_buttons[name] = def;
        return def;
    }

    /// <summary>One frame: called by the frame loop through ZInputTicker.</summary>
    public static void Update(float dt) => m_instance?.InternalUpdate(dt);
    public static void FixedUpdate(float dt) => m_instance?.InternalUpdateFixed(dt);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalUpdate(float dt)
    {
        foreach (ButtonDef def in m_buttons.Values) def.Update();
        Gamepad pad = Gamepad.current;
        if (pad != null)
        {
            foreach (InputControl c in pad.allControls)
                if (c is ButtonControl b && b.wasPressedThisFrame) m_gamepadActive = true;
        }
        else m_gamepadActive = false;
        Keyboard kb = Keyboard.current;
        if ((kb != null && kb.anyKey.wasPressedThisFrame) || (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame))
            m_gamepadActive = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalUpdateFixed(float dt)
    {
        foreach (ButtonDef def in m_buttons.Values) def.m_pressed = def.m_pressed && def.ButtonAction.IsPressed();
    }

    public static bool IsGamepadActive() => m_instance != null && m_instance.m_gamepadActive && Gamepad.current != null;

    public static float GetMouseScrollWheel() => m_instance != null ? m_instance.Internal_GetMouseScrollWheel() : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float Internal_GetMouseScrollWheel()
    {
        Mouse m = Mouse.current;
        return m != null ? m.scroll.ReadValue().y : 0f;
    }

    // ---- named buttons ----
    static ButtonDef Def(string name)
        => m_instance != null && name != null && m_instance.m_buttons.TryGetValue(name, out var d) ? d : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => Def(name)?.m_pressed ?? false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Def(name)?.m_down ?? false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => Def(name)?.m_up ?? false;

    /// <summary>The display name of the first keyboard or mouse control bound to the button (a pad's while the pad is in use).</summary>
    public static string GetBoundKeyString(string name)
    {
        ButtonDef def = Def(name);
        if (def == null) return name;
        bool pad = IsGamepadActive();
        foreach (InputControl c in def.ButtonAction.controls)
            if ((c.device is Gamepad) == pad) return c.displayName;
        foreach (string b in def.ButtonAction.m_bindings)
            if (!b.StartsWith("<Gamepad>")) return b.Substring(b.IndexOf('/') + 1).ToUpperInvariant();
        return name;
    }

    // ---- keys ----
    static readonly Dictionary<KeyCode, Func<ButtonControl>> s_keyMap = new Dictionary<KeyCode, Func<ButtonControl>>();

    static ButtonControl Control(KeyCode key)
    {
        if (!s_keyMap.TryGetValue(key, out var f))
        {
            f = MapKey(key);
            s_keyMap[key] = f;
        }
        return f?.Invoke();
    }

    static Func<ButtonControl> MapKey(KeyCode key)
    {
        switch (key)
        {
            case KeyCode.Mouse0: return () => Mouse.current?.leftButton;
            case KeyCode.Mouse1: return () => Mouse.current?.rightButton;
            case KeyCode.Mouse2: return () => Mouse.current?.middleButton;
            case KeyCode.Return: return () => Keyboard.current?[Key.Enter];
            case KeyCode.LeftControl: return () => Keyboard.current?[Key.LeftCtrl];
            case KeyCode.RightControl: return () => Keyboard.current?[Key.RightCtrl];
        }
        string n = key.ToString();
        if (n.StartsWith("Alpha")) n = "Digit" + n.Substring(5);
        else if (n.StartsWith("Keypad")) n = "Numpad" + n.Substring(6);
        if (!Enum.TryParse(n, out Key k)) return null;
        return () => Keyboard.current?[k];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key, bool logWarning = true) => Control(key)?.isPressed ?? false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Control(key)?.wasPressedThisFrame ?? false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Control(key)?.wasReleasedThisFrame ?? false;

    static Dictionary<string, Dictionary<string, string>> BuildSpriteMap()
    {
        var map = new Dictionary<string, Dictionary<string, string>>();
        string[] keys =
        {
            "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "leftShoulder", "rightShoulder",
            "leftTrigger", "rightTrigger", "leftStickPress", "rightStickPress", "dpad_up", "dpad_down",
            "dpad_left", "dpad_right", "select", "start",
        };
        foreach (string k in keys)
        {
            map[k] = new Dictionary<string, string>
            {
                { "xbox", "xbox_" + k },
                { "ps5", "ps5_" + k },
                { "switch2", "switch2_" + k },
            };
        }
        return map;
    }
}

/// <summary>Runs ZInput's per-frame and fixed updates from the frame loop (made once, first).</summary>
public class ZInputTicker : MonoBehaviour
{
    void Update() => ZInput.Update(Time.deltaTime);
    void FixedUpdate() => ZInput.FixedUpdate(Time.fixedDeltaTime);
}
