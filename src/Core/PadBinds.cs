/*
 * Reads the mod's configured gamepad binds and stops the game from also acting on the same
 * buttons. Pressed checks one bind for the current frame, requiring the left trigger as a modifier
 * when that setting is on. AfterZInputTick uses a cache built by Map, which lists every game
 * button definition bound to each control of the current pad. It then resets those definitions:
 * all pad definitions while a mod window is open, or only the ones under the mod's own buttons
 * while the modifier is held.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace VCC.Core
{
    // Gamepad shortcuts for the mod's own actions. While they are used, the
    // game's bindings on the same buttons are kept from firing too.
    public static class PadBinds
    {
        /// <summary>
        /// The pad the cache was last built for; a different pad makes Map rebuild at once.
        /// </summary>
        static Gamepad _mappedFor;
        /// <summary>
        /// Unscaled time, so the five-second refresh keeps counting even when game time is paused
        /// or slowed.
        /// </summary>
        static float _nextMap;

        public static Gamepad Pad => Gamepad.current;

        public static bool Using
        {
            get
            {
                // Any exception from the game's check counts as the pad not being in use.
                try { return Pad != null && ZInput.IsGamepadActive(); }
                catch { return false; }
            }
        }

        /// <summary>
        /// Returns null for a null pad and for any value without a case, such as None.
        /// </summary>
        public static ButtonControl Control(Gamepad g, PadButton b)
        {
            if (g == null) return null;
            switch (b)
            {
                case PadButton.A: return g.buttonSouth;
                case PadButton.B: return g.buttonEast;
                case PadButton.X: return g.buttonWest;
                case PadButton.Y: return g.buttonNorth;
                case PadButton.LB: return g.leftShoulder;
                case PadButton.RB: return g.rightShoulder;
                case PadButton.RT: return g.rightTrigger;
                case PadButton.LeftStick: return g.leftStickButton;
                case PadButton.RightStick: return g.rightStickButton;
                case PadButton.DPadUp: return g.dpad.up;
                case PadButton.DPadDown: return g.dpad.down;
                case PadButton.DPadLeft: return g.dpad.left;
                case PadButton.DPadRight: return g.dpad.right;
                case PadButton.View: return g.selectButton;
                default: return null;
            }
        }

        /// <summary>
        /// Buttons without a case here, such as A or RB, show their enum name.
        /// </summary>
        public static string Label(PadButton b)
        {
            switch (b)
            {
                case PadButton.LeftStick: return "L-stick";
                case PadButton.RightStick: return "R-stick";
                case PadButton.DPadUp: return "D-pad up";
                case PadButton.DPadDown: return "D-pad down";
                case PadButton.DPadLeft: return "D-pad left";
                case PadButton.DPadRight: return "D-pad right";
                case PadButton.None: return "-";
                default: return b.ToString();
            }
        }

        /// <summary>
        /// Gives "-" for a missing or unset entry. Otherwise it gives the label, with "LT + " in
        /// front when the modifier is on, so RB shows as "LT + RB".
        /// </summary>
        public static string Name(ConfigEntry<PadButton> e)
            => e != null && e.Value != PadButton.None
                ? (VccConfig.PadModifier.Value ? "LT + " : "") + Label(e.Value)
                : "-";

        /// <summary>
        /// Always true when no modifier is configured; otherwise the left trigger must read above
        /// 0.5.
        /// </summary>
        public static bool ModifierHeld(Gamepad g)
            => !VccConfig.PadModifier.Value || (g != null && g.leftTrigger.ReadValue() > 0.5f);

        public static bool Pressed(ConfigEntry<PadButton> e)
        {
            var pad = Pad;
            if (pad == null || e == null || e.Value == PadButton.None) return false;
            var button = Control(pad, e.Value);
            // Only the frame the button went down counts, not every frame it stays held.
            if (button == null || !button.wasPressedThisFrame || !ModifierHeld(pad)) return false;
            // Both sticks pressed together count as neither stick.
            return !(BothSticks(pad) && (e.Value == PadButton.LeftStick || e.Value == PadButton.RightStick));
        }

        static bool BothSticks(Gamepad g) => g.leftStickButton.isPressed && g.rightStickButton.isPressed;

        // Which of the game's buttons sit on each control of this pad; rebuilt at
        // most every five seconds, or when the pad changes.
        static void Map(Gamepad g)
        {
            // Both caches are cleared before the ZInput check below, so with no input instance
            // they stay empty until the next rebuild.
            if (g == _mappedFor && Time.unscaledTime < _nextMap) return;
            _mappedFor = g;
            _nextMap = Time.unscaledTime + 5f;
            _byControl.Clear();
            _padDefs.Clear();
            var input = ZInput.m_instance;
            if (input?.m_buttons == null) return;
            // One control can carry several game definitions, and one definition can sit under
            // several controls.
            foreach (var def in input.m_buttons.Values)
            {
                var action = def?.ButtonAction;
                if (action == null) continue;
                bool onPad = false;
                foreach (InputControl control in action.controls)
                {
                    // Bindings on any other device, such as the keyboard, are skipped.
                    if (control.device != g) continue;
                    onPad = true;
                    if (!_byControl.TryGetValue(control, out var defs))
                        _byControl[control] = defs = new List<ZInput.ButtonDef>();
                    defs.Add(def);
                }
                // JoyMenu and JoyStart are left out, so the modal reset below never clears them.
                if (onPad && def.Name != "JoyMenu" && def.Name != "JoyStart")
                    _padDefs.Add(def);
            }
        }

        public static void AfterZInputTick()
        {
            var pad = Pad;
            if (pad == null) return;
            var player = Player.m_localPlayer;
            if (player == null) return;
            // While one of our windows is open, the pad belongs to it.
            if (VCC.UI.Hud.Modal)
            {
                // The modal reset only happens while the pad is the active input and neither the
                // game's menu nor text input is showing.
                if (!Using || Menu.IsVisible() || TextInput.IsVisible()) return;
                Map(pad);
                foreach (var def in _padDefs) def.ResetState();
                return;
            }
            // Outside mod windows, nothing is reset unless a modifier is configured and held.
            // Without one, the game's bindings on the same buttons still fire.
            if (!VccConfig.PadModifier.Value || !ModifierHeld(pad)) return;
            if (player.InPlaceMode() || Hud.InRadial() || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()) return;
            Map(pad);
            // With the modifier held, our buttons do not also press the game's.
            foreach (var bind in All)
            {
                var button = Control(pad, bind.Entry.Value);
                // For example, with LT held and a bind set to Y, every game definition on the
                // pad's north button is reset.
                if (button != null && _byControl.TryGetValue(button, out var defs))
                    foreach (var def in defs) def.ResetState();
            }
        }

        /// <summary>
        /// AfterZInputTick walks this list to find which controls to clear; Label and Description
        /// are display text.
        /// </summary>
        public static readonly List<Bind> All = new List<Bind>
        {
            new Bind { Label = "Open the Collector", Description = "Your Party, the Compendium, the Champions, Stats, the Guide and the Options.", Entry = VccConfig.PadMenu },
            new Bind { Label = "Summon / recall", Description = "Bring out your chosen companion, or call it back.", Entry = VccConfig.PadSummon },
            new Bind { Label = "Companion command", Description = "Defend, Attack, Stay, Do nothing.", Entry = VccConfig.PadCommand },
            new Bind { Label = "Companion ability", Description = "It uses its ability, then rests a while.", Entry = VccConfig.PadAbility },
            new Bind { Label = "Challenge to a battle", Description = "The wild creature you're pointing at.", Entry = VccConfig.PadBattle },
            new Bind { Label = "Next party member", Description = "Swap the one that's out for the next (or pick the next).", Entry = VccConfig.PadNextMember },
            new Bind { Label = "Open the Compendium", Description = "Straight to the Compendium.", Entry = VccConfig.PadCompendium },
        };

        /// <summary>
        /// Built by Map: each pad control maps to the game definitions bound to it.
        /// </summary>
        static readonly Dictionary<InputControl, List<ZInput.ButtonDef>> _byControl = new Dictionary<InputControl, List<ZInput.ButtonDef>>();
        /// <summary>
        /// Built by Map: each game definition with any binding on the current pad, except JoyMenu
        /// and JoyStart.
        /// </summary>
        static readonly List<ZInput.ButtonDef> _padDefs = new List<ZInput.ButtonDef>();

        public class Bind
        {
            public string Label;
            public string Description;
            public ConfigEntry<PadButton> Entry;
        }
    }
}
