/*
 * Turns controller buttons into keys of the game's gamepad sprite map, picks a sprite set from the
 * chosen glyph style or the connected pad type, and renders those keys either as TMP sprite tags
 * for rich text or as textures drawn directly with IMGUI. Find resolves a key to a region of the
 * matching TMP sprite sheet and caches each result per set and sprite name, misses included, so
 * each sprite is searched for at most once. Width and Draw lay glyphs out left to right with a
 * 2-unit gap, and Draw falls back to a text label for keys without a glyph.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;
using Valheim.SettingsGui;
using VCC.Core;

namespace VCC.UI
{
    // Face buttons as pictures: the glyph art ships inside Valheim's own TMP sprite
    // pack.
    public static class PadIcons
    {
        /// <summary>
        /// A sprite's sheet texture, its rectangle on that sheet in normalized 0..1 coordinates,
        /// and the ratio used to scale drawn width to a given height.
        /// </summary>
        struct Glyph
        {
            public Texture Tex;
            public Rect Uv;
            public float Aspect;           // width / height
        }

        /// <summary>
        /// Keyed by set name; a stored null is searched for again on the next uncached glyph
        /// lookup, since Find checks for null as well as absence.
        /// </summary>
        static readonly Dictionary<string, TMP_SpriteAsset> _assets = new Dictionary<string, TMP_SpriteAsset>();
        /// <summary>
        /// Keyed "set/name"; a null is also stored when the lookup threw, so failures are not
        /// retried.
        /// </summary>
        static readonly Dictionary<string, Glyph?> _glyphs = new Dictionary<string, Glyph?>();   // null = not in the pack

        /// <summary>
        /// KeyOf never returns this key; Keys adds it in front when the modifier setting is on.
        /// </summary>
        public const string LT = "leftTrigger";

        // Core button -> key in ZInput.s_gamepadSpriteMap.
        public static string KeyOf(PadButton b)
        {
            switch (b)
            {
                case PadButton.A: return "buttonSouth";
                case PadButton.B: return "buttonEast";
                case PadButton.X: return "buttonWest";
                case PadButton.Y: return "buttonNorth";
                case PadButton.LB: return "leftShoulder";
                case PadButton.RB: return "rightShoulder";
                case PadButton.RT: return "rightTrigger";
                case PadButton.LeftStick: return "leftStickPress";
                case PadButton.RightStick: return "rightStickPress";
                case PadButton.DPadUp: return "dpad_up";
                case PadButton.DPadDown: return "dpad_down";
                case PadButton.DPadLeft: return "dpad_left";
                case PadButton.DPadRight: return "dpad_right";
                case PadButton.View: return "select";
            }
            // Buttons without a case map to null, which makes Keys return an empty list and the
            // tag and icon output empty.
            return null;
        }

        // A bind's whole chord in order: the trigger first when the modifier is on,
        // then the button.
        public static List<string> Keys(BepInEx.Configuration.ConfigEntry<PadButton> e)
        {
            var list = new List<string>();
            var key = e == null ? null : KeyOf(e.Value);
            if (key == null) return list;
            // Example: with the modifier on, B yields [leftTrigger, buttonEast]; with it off, just
            // [buttonEast].
            if (VccConfig.PadModifier.Value) list.Add(LT);
            list.Add(key);
            return list;
        }

        /// <summary>
        /// Both the TMP sprite asset's name and the column read from the sprite map; an explicit
        /// glyph style wins over the detected pad type, and anything unmatched or throwing gives
        /// "xbox".
        /// </summary>
        public static string Set
        {
            get
            {
                try
                {
                    switch (ZInput.CurrentGlyph)
                    {
                        case GamepadGlyphs.Xbox: return "xbox";
                        case GamepadGlyphs.PS: return "ps5";
                        case GamepadGlyphs.Switch: return "switch2";
                    }
                    switch (ZInput.ConnectedGamepadType)
                    {
                        case GamepadType.PS4:
                        case GamepadType.PS5: return "ps5";
                        case GamepadType.SwitchPro:
                        case GamepadType.Switch_JoyCons:
                        case GamepadType.Switch_JoyCons_Single: return "switch2";
                    }
                }
                catch { }
                return "xbox";
            }
        }

        static string SpriteName(string key, string set)
        {
            try
            {
                // Two-level lookup, key then set, giving the sprite name; a missing map or entry
                // yields null.
                if (key != null && ZInput.s_gamepadSpriteMap.TryGetValue(key, out var m)
                    && m.TryGetValue(set, out var name)) return name;
            }
            catch { }
            return null;
        }

        public static string Tag(string key)
        {
            var set = Set;
            var name = SpriteName(key, set);
            // Example: buttonSouth with set ps5 gives a sprite tag naming the ps5 asset and the
            // mapped sprite; an unmapped key gives an empty string, so Tags simply skips it.
            return name != null ? "<sprite=\"" + set + "\" name=\"" + name + "\">" : "";
        }

        public static string Tags(BepInEx.Configuration.ConfigEntry<PadButton> e)
            => string.Concat(Keys(e).Select(Tag));

        static Glyph? Find(string key)
        {
            var set = Set;
            var name = SpriteName(key, set);
            if (name == null) return null;

            // The set is part of the cache key, so switching controllers looks up that set's
            // glyphs instead of reusing the previous ones.
            var id = set + "/" + name;
            if (_glyphs.TryGetValue(id, out var cached)) return cached;

            Glyph? found = null;
            try
            {
                if (!_assets.TryGetValue(set, out var asset) || asset == null)
                {
                    // Searches every loaded TMP sprite asset, inactive ones included, for an exact
                    // ordinal name match.
                    asset = Resources.FindObjectsOfTypeAll<TMP_SpriteAsset>()
                        .FirstOrDefault(a => a != null && a.name.Equals(set, System.StringComparison.Ordinal));
                    _assets[set] = asset;
                }

                var sheet = asset != null ? asset.spriteSheet : null;
                var index = asset != null ? asset.GetSpriteIndexFromName(name) : -1;
                // Guards against a name absent from the asset (index -1) and a table shorter than
                // the index.
                if (sheet != null && index >= 0 && index < asset.spriteCharacterTable.Count)
                {
                    var r = asset.spriteCharacterTable[index].glyph.glyphRect;
                    found = new Glyph
                    {
                        Tex = sheet,
                        Uv = new Rect((float)r.x / sheet.width, (float)r.y / sheet.height,
                                      (float)r.width / sheet.width, (float)r.height / sheet.height),
                        Aspect = r.height > 0 ? (float)r.width / r.height : 1f,
                    };
                }
            }
            catch (System.Exception e) { VccLog.Debug("Pad icon " + id + ": " + e.Message); }
            _glyphs[id] = found;
            return found;
        }

        public static float Width(IList<string> keys, float h)
        {
            float width = 0;
            foreach (var key in keys)
            {
                var g = Find(key);
                width += (g != null ? h * g.Value.Aspect : h) + 2f;
            }
            // Each key adds its width plus a 2-unit gap and the last gap is removed; a key with no
            // glyph counts as a square of side h. Example: aspects 1 and 1.5 at h = 20 give 22 +
            // 32 - 2 = 52; no keys give 0.
            return Mathf.Max(0f, width - 2f);
        }

        public static float Draw(Rect r, IList<string> keys, GUIStyle fallback = null)
        {
            float x = r.x;
            foreach (var key in keys)
            {
                var g = Find(key);
                if (g != null)
                {
                    float w = r.height * g.Value.Aspect;
                    // x advances on every event, not only Repaint, so the layout stays the same
                    // across IMGUI passes.
                    if (Event.current.type == EventType.Repaint)
                        GUI.DrawTextureWithTexCoords(new Rect(x, r.y, w, r.height), g.Value.Tex, g.Value.Uv, true);
                    x += w + 2f;
                }
                else
                {
                    var label = Fallback(key);
                    var style = fallback ?? GUI.skin.label;
                    float w = style.CalcSize(new GUIContent(label)).x;
                    GUI.Label(new Rect(x, r.y, w, r.height), label, style);
                    x += w + 2f;
                }
            }
            // Total width used, with the trailing gap removed the same way as in Width.
            return Mathf.Max(0f, x - r.x - 2f);
        }

        static string Fallback(string key)
        {
            switch (key)
            {
                case LT: return "LT";
                case "rightTrigger": return "RT";
                case "buttonSouth": return "A";
                case "buttonEast": return "B";
                case "buttonWest": return "X";
                case "buttonNorth": return "Y";
                case "leftShoulder": return "LB";
                case "rightShoulder": return "RB";
                case "leftStickPress": return "L3";
                case "rightStickPress": return "R3";
                case "select": return "View";
                // Remaining keys, such as dpad_up, become "D-pad up".
                default: return key.Replace("dpad_", "D-pad ");
            }
        }
    }
}
