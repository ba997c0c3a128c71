using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VCC.UI;

namespace VCC.Core {
    // Keybind list, capture and naming for the menu.
    public static class Keybinds {
        public class Bind {
            public string Label;
            public string Description;
            public ConfigEntry<Key> Entry;
        }

        private static List<Bind> _all;
        /// <summary>
        /// Built on first read and then kept. Each Entry is read from VccConfig at that moment, so
        /// those entries must already be bound, or the bind keeps a null Entry for good.
        /// </summary>
        public static IReadOnlyList<Bind> All => _all ?? (_all = new List<Bind> {
            new Bind { Label = "Open the Collector", Description = "Your Party, the Compendium, the Champions, Stats, the Guide and the Options.", Entry = VccConfig.MenuKey },
            new Bind { Label = "Summon / recall", Description = "Bring out your chosen companion, or call it back.", Entry = VccConfig.SummonKey },
            new Bind { Label = "Companion command", Description = "Defend, Attack, Stay, Do nothing: each press goes to the next.", Entry = VccConfig.CommandKey },
            new Bind { Label = "Companion ability", Description = "It uses its ability (each kind has its own), then rests a while.", Entry = VccConfig.AbilityKey },
            new Bind { Label = "Open the Compendium", Description = "Straight to the Compendium (press again to close it).", Entry = VccConfig.CompendiumKey },
            new Bind { Label = "Challenge to a battle", Description = "With a companion out, point at a wild creature: a turn-based battle.", Entry = VccConfig.BattleKey },
            new Bind { Label = "Next party member", Description = "Swap the one that's out for the next on your battle team (or pick the next).", Entry = VccConfig.NextMemberKey },
            new Bind { Label = "Previous party member", Description = "The same, back to the previous one.", Entry = VccConfig.PrevMemberKey },
        });

        // The key being captured for (its row turns into cancel) - the menu reads this to
        // show the button as ours while it waits.
        public static ConfigEntry<Key> Capturing { get; private set; }
        public static bool Active => Capturing != null;

        // Ending a capture swallows that same press, so Esc - or the bound open key - pressed
        // to cancel does not also close the whole menu that frame.
        private static int _endedFrame = -1;
        public static bool EndedThisFrame => _endedFrame == Time.frameCount;

        /// <summary>
        /// Restarts the 0.15 s grace timer. A capture already running is replaced without marking
        /// the frame.
        /// </summary>
        public static void Begin(ConfigEntry<Key> entry) { Capturing = entry; _since = Time.unscaledTime; }
        public static void Cancel() {
            // Only ending a real capture marks the frame, so a Cancel with nothing captured does
            // not swallow the next Escape.
            if (Capturing != null) _endedFrame = Time.frameCount;
            Capturing = null;
        }

        // Nothing reads the keyboard for the first moment of a capture: the press that
        // started it may still be down and must not be recorded as the bind.
        private static float _since;

        public static void Update() {
            if (Capturing == null) return;
            var kb = Keyboard.current;
            // Unscaled time lets the grace period run out even while the game is paused.
            if (kb == null || Time.unscaledTime - _since < 0.15f) return;
            // The first pressed key in allKeys order wins. Other keys pressed the same frame are
            // ignored.
            foreach (var k in kb.allKeys) {
                if (k == null || !k.wasPressedThisFrame) continue;
                Key code = k.keyCode;
                // The frame is marked before the branches, so Escape and a new bind both swallow
                // this press.
                _endedFrame = Time.frameCount;
                if (code == Key.Escape) { Capturing = null; return; }            // Escape cancels (keeps the old one)
                if (code == Key.Backspace || code == Key.Delete) code = Key.None; // Backspace/Delete = clear the binding
                // Assigning Value is what stores the bind. Key.None stored here means unbound.
                Capturing.Value = code; Capturing = null;
                return;
            }
        }

        // The readable name of a key from the keyboard layout; the enum name when the
        // keyboard has none for it.
        public static string Name(Key k) {
            if (k == Key.None) return "None";
            // With no keyboard present, the enum name is used.
            string dn = Keyboard.current?[k]?.displayName;
            if (!string.IsNullOrEmpty(dn)) return dn;
            return k.ToString();
        }

        // What the menu shows as bound. With a pad in use the pad names win.
        public static string Shown(ConfigEntry<Key> key, ConfigEntry<PadButton> pad = null) {
            // With a pad in use, a missing pad bind reads as unbound even when a key is set.
            if (PadBinds.Using) return (pad == null || pad.Value == PadButton.None) ? null : PadBinds.Name(pad);
            if (key != null && key.Value != Key.None) return Name(key.Value);
            return null;
        }

        // What the row's button reads.
        public static string Say(ConfigEntry<Key> key, ConfigEntry<PadButton> pad = null) =>
            Shown(key, pad) ?? "-";

        // The same, with the real glyph when the TextMesh Pro rich-text tag works.
        public static string SayTmp(ConfigEntry<Key> key, ConfigEntry<PadButton> pad = null) {
            if (PadBinds.Using && pad != null && pad.Value != PadButton.None) {
                var tag = PadIcons.Tags(pad);
                if (!string.IsNullOrEmpty(tag)) return tag;
            }
            return Say(key, pad);
        }

        // Keys Valheim itself answers to; bind one of these and the game answers that key as well.
        static readonly Dictionary<Key, string> Vanilla = new Dictionary<Key, string> {
            { Key.W, "move" }, { Key.A, "move" }, { Key.S, "move" }, { Key.D, "move" },
            { Key.Space, "jump" }, { Key.LeftShift, "run" }, { Key.LeftCtrl, "crouch" },
            { Key.E, "use" }, { Key.R, "hide weapons" }, { Key.Q, "auto-run" },
            { Key.F, "forsaken power" }, { Key.X, "sit" }, { Key.C, "walk" },
            { Key.V, "auto-pickup" }, { Key.Tab, "inventory" }, { Key.M, "map" },
            { Key.G, "radial menu" }, { Key.T, "emotes" }, { Key.Enter, "chat" }, { Key.F5, "console" },
            { Key.Escape, "menu" }, { Key.Comma, "map zoom" }, { Key.Period, "map zoom" },
            { Key.Digit1, "hotbar" }, { Key.Digit2, "hotbar" }, { Key.Digit3, "hotbar" },
            { Key.Digit4, "hotbar" }, { Key.Digit5, "hotbar" }, { Key.Digit6, "hotbar" },
            { Key.Digit7, "hotbar" }, { Key.Digit8, "hotbar" },
        };

        // The note shown by a bind that collides with anything - the vanilla game, or another
        // VCC bind. Nothing is refused.
        public static string Conflict(Bind b) {
            Key k = b.Entry.Value;
            if (k == Key.None) return null;
            // Compared by reference, so a bind never conflicts with itself. Only the first other
            // bind in list order is named, and an own-bind clash is reported before a vanilla one.
            var own = All.FirstOrDefault(o => o != b && o.Entry.Value == k);
            if (own != null) return "also " + own.Label;
            return Vanilla.TryGetValue(k, out string v) ? "Valheim uses it for " + v : null;
        }

        public static bool Pressed(Keyboard kb, ConfigEntry<Key> entry) {
            Key k = entry.Value;
            // An unbound entry never counts as pressed.
            return k != Key.None && kb[k].wasPressedThisFrame;
        }
    }
}
