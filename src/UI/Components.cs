using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.U2D;
using VCC.Core;

namespace VCC.UI
{
    /// <summary>
    /// Vanilla UI kit lifted from the game's own sprites: Crop() copies a sprite region/border out of its source atlas texture, Tint() derives the hover and down states,
    /// Sprite()/DumpSprites() locate and enumerate atlas art. When a sprite can't be copied a warning is logged and the Unity skin fallback in
    /// Styles stays in place.
    /// </summary>
    public static class Theme
    {
        public static Font Body, Bold, Norse;
        public static Texture2D Panel, Button, ButtonHover, ButtonDown, ButtonOn, Field;
        public static readonly Color Beige = new Color(0.85f, 0.73f, 0.53f);
        public static readonly Color Orange = new Color(1f, 0.63f, 0.24f);
        public static readonly Color Text = new Color(0.93f, 0.89f, 0.8f);
        // Default 9-slice border widths, replaced by the sprite's own border when it has one.
        public static RectOffset PanelBorder = new(12, 12, 12, 12);
        public static RectOffset ButtonBorder = new(8, 8, 8, 8);

        public static bool Loaded { get; private set; }
        private static float _nextTry;

        public static bool Ensure()
        {
            if (Loaded) return true;
            // Retries at most once every 2 seconds of unscaled time. Polling keeps running while
            // the game is paused, and the atlas work is not repeated every frame.
            if (Time.unscaledTime < _nextTry) return false;
            _nextTry = Time.unscaledTime + 2f;
            var gui = GUIManager.Instance;
            if (gui == null) return false;
            Body = gui.AveriaSerif;
            Bold = gui.AveriaSerifBold;
            Norse = gui.NorseBold != null ? gui.NorseBold : gui.Norse;
            // Returning here leaves Loaded false, so the next call after the delay tries again.
            // Once the bold font exists, Loaded is set even if some art is missing, and missing
            // art is never retried.
            if (Bold == null) return false;              // not loaded yet; keep polling
            // Falls back to the trophy panel when the settings panel is not found. The sprite's
            // own 9-slice border replaces the default only when it has one.
            Panel = Crop(Sprite("woodpanel_settings") ?? Sprite("woodpanel_trophys"), out var panelB); if (panelB != null) PanelBorder = panelB;
            Button = Crop(Sprite("button"), out var buttonB); if (buttonB != null) ButtonBorder = buttonB;
            ButtonHover = Crop(Sprite("button_highlight"), out _);
            // Without dedicated hover art, hover is the button brightened by 25%; pressed is the
            // button darkened by 25%.
            if (ButtonHover == null && Button != null) ButtonHover = Tint(Button, 1.25f);
            ButtonDown = Button != null ? Tint(Button, 0.75f) : null;
            // Toggled-on art is the hover art brightened by 1.1 and warmed. A pixel of (0.5, 0.5,
            // 0.5) becomes about (0.55, 0.47, 0.30).
            ButtonOn = ButtonHover != null ? Tint(ButtonHover, 1.1f, new Color(1f, 0.85f, 0.55f)) : null;
            Field = Crop(Sprite("text_field"), out _);
            Loaded = true;
            VccLog.Info("UI theme: font " + (Bold != null ? "ok" : "missing") + ", panel " + (Panel != null ? "ok" : "missing") + ", button " + (Button != null ? "ok" : "missing") + ", field " + (Field != null ? "ok" : "missing"));
            return true;
        }


        // Look the sprite up in the UIAtlas first, falling back to a loose sprite prefab of the same name.

        private static Sprite Sprite(string name)
        {
            var atlas = PrefabManager.Cache.GetPrefab<SpriteAtlas>("UIAtlas");
            var sprite = atlas != null ? atlas.GetSprite(name) : null;
            return sprite != null ? sprite : PrefabManager.Cache.GetPrefab<Sprite>(name);
        }


        /// <summary>Copy a sprite's texture region (and 9-slice border) out of its source texture.
        /// The region may sit inside a shared atlas, so it is blitted through a RenderTexture and read back instead of handing IMGUI the whole texture.
        /// Returns null (and logs a warning) when the copy fails.</summary>
        public static Texture2D Crop(Sprite sprite, out RectOffset border)
        {
            border = null;
            try
            {
                return CropUnsafe(sprite, out border);
            }
            catch (Exception e)
            {
                VccLog.Warn("UI theme: could not copy sprite " + (sprite != null ? sprite.name : null) + ": " + e.Message);
                return null;
            }
        }

        private static Texture2D CropUnsafe(Sprite sprite, out RectOffset border)
        {
            border = null;
            if (sprite == null || sprite.texture == null) return null;
            var src = sprite.texture;
            var r = sprite.textureRect;
            int W = Mathf.RoundToInt(r.width), H = Mathf.RoundToInt(r.height);
            if (W <= 0 || H <= 0) return null;
            // The temporary target has the full source size so the sprite's textureRect
            // coordinates address the same pixels after the blit. Copying through the GPU also
            // reaches atlas textures whose pixels cannot be read on the CPU.
            var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            Graphics.Blit(src, rt);
            // ReadPixels reads from the active render texture, so this must be set before the
            // read. The previous target is restored before the temporary one is released.
            RenderTexture.active = rt;
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.ReadPixels(new Rect(r.x, r.y, W, H), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "vcc_" + sprite.name;
            var b = sprite.border; // (left, bottom, right, top)
            // Unity's sprite border is (left, bottom, right, top), but RectOffset takes (left,
            // right, top, bottom), so the components are reordered. For example, a border of (10,
            // 4, 12, 6) becomes RectOffset(10, 12, 6, 4). An all-zero border leaves border null,
            // so the default widths stay.
            if (b.sqrMagnitude > 0f) border = new RectOffset(Mathf.RoundToInt(b.x), Mathf.RoundToInt(b.z), Mathf.RoundToInt(b.w), Mathf.RoundToInt(b.y));
            return tex;
        }

        /// <summary>Brighten or recolour a button texture for the hover and pressed states.</summary>
        public static Texture2D Tint(Texture2D src, float k, Color? mul = null)
        {
            // GetPixels needs a CPU-readable texture. The textures produced by Crop are created in
            // code, so they can be read here.
            var px = src.GetPixels();
            var m = mul ?? Color.white;
            for (int i = 0; i < px.Length; i++)
                px[i] = new Color(Mathf.Clamp01(px[i].r * k * m.r), Mathf.Clamp01(px[i].g * k * m.g), Mathf.Clamp01(px[i].b * k * m.b), px[i].a);
            var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        /// <summary>Write every sprite name in the game's UI atlases to <paramref name="dir"/>/sprites.txt so the right art can be browsed.</summary>
        public static string DumpSprites(string dir)
        {
            var names = new List<string>();
            foreach (var atlasName in new[] { "UIAtlas", "IconAtlas" })
            {
                var atlas = PrefabManager.Cache.GetPrefab<SpriteAtlas>(atlasName);
                if (atlas == null) continue;
                var ss = new Sprite[atlas.spriteCount];
                atlas.GetSprites(ss);
                // GetSprites returns clones, so "(Clone)" is stripped to list the names that
                // Sprite() looks up.
                names.AddRange(ss.Where(s => s != null).Select(s => $"{atlasName}\t{s.name.Replace("(Clone)", "")}\t{s.rect.width}x{s.rect.height}"));
            }
            var path = Path.Combine(dir, "sprites.txt");
            // Overwrites any earlier file. Each line starts with the atlas name, so sorting keeps
            // each atlas's entries together.
            File.WriteAllLines(path, names.OrderBy(n => n));
            return $"{names.Count} sprites -> {path}";
        }
    }

    public static class Styles
    {
        public static GUIStyle Title, Heading, Stat, Body, Small, Button, BigButton, Panel, Tooltip, Center, Strip, Inset;
        public static readonly Color Gold = new Color(1f, 0.86f, 0.55f);
        private static readonly Dictionary<GUIStyle, GUIStyle> _fitCopies = new Dictionary<GUIStyle, GUIStyle>();
        private static readonly GUIContent _fitContent = new GUIContent();

        /// <summary>Rebuilt whenever the theme resolves or changes, so assets loaded asynchronously by the game are picked up.</summary>
        private static bool _themed;
        public static void Ensure()
        {
            bool themed = Theme.Ensure();
            // Styles are built on the first call and rebuilt whenever the theme flips between
            // loaded and not loaded. They read GUI.skin, which Unity only provides inside OnGUI.
            if (Title != null && _themed == themed) return;
            _themed = themed;

            Title = new GUIStyle(GUI.skin.label) { fontSize = 30, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, richText = true };
            Title.normal.textColor = new Color(1f, 0.82f, 0.4f);
            Heading = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, richText = true, clipping = TextClipping.Clip };
            Heading.normal.textColor = Gold;
            Stat = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, richText = true, clipping = TextClipping.Clip };
            Stat.normal.textColor = Gold;
            Body = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true, richText = true };
            Body.normal.textColor = Color.white;
            // Copies Body, so it must be built after Body.
            Center = new GUIStyle(Body) { alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Clip };
            Small = new GUIStyle(GUI.skin.button) { fontSize = 13, wordWrap = true, richText = true };
            Button = new GUIStyle(GUI.skin.button) { fontSize = 14, fontStyle = FontStyle.Bold, wordWrap = true, richText = true };
            BigButton = new GUIStyle(GUI.skin.button) { fontSize = 16, fontStyle = FontStyle.Bold, wordWrap = true, richText = true };
            Panel = new GUIStyle(GUI.skin.box);
            Strip = new GUIStyle(GUI.skin.box);
            // The 2-pixel border matches the 2-pixel frame of InsetTexture. The frame keeps its
            // width at any size and only the fill stretches.
            Inset = new GUIStyle(GUI.skin.box) { border = new RectOffset(2, 2, 2, 2) };
            Inset.normal.background = InsetTexture();
            Tooltip = new GUIStyle(GUI.skin.box) { fontSize = 14, wordWrap = true, richText = true, alignment = TextAnchor.UpperLeft, padding = new RectOffset(12, 12, 10, 10) };
            Tooltip.normal.textColor = Color.white;
            if (themed) ApplyTheme();
        }

        // Game styling applied on top of the base layout once the atlas sprites are readable: display face on the title,
        // bold game font on headings and buttons, game body font elsewhere, and real button art for every clickable style,
        // including the `on` states used by toggles.
        private static void ApplyTheme()
        {
            if (Theme.Norse != null) { Title.font = Theme.Norse; Title.fontSize = 36; Title.fontStyle = FontStyle.Normal; }
            foreach (var s in new[] { Heading, Stat, Small, Button, BigButton, Tooltip })
                if (Theme.Bold != null) { s.font = Theme.Bold; s.fontStyle = FontStyle.Normal; }
            foreach (var s in new[] { Body, Center })
                if (Theme.Body != null) s.font = Theme.Body;
            Heading.normal.textColor = Theme.Orange;
            Stat.normal.textColor = Gold;
            Body.normal.textColor = Theme.Text;
            Center.normal.textColor = Theme.Text;

            if (Theme.Panel != null)
            {
                Panel.normal.background = Theme.Panel; Panel.border = Theme.PanelBorder;
                Tooltip.normal.background = Theme.Panel; Tooltip.border = Theme.PanelBorder; Tooltip.normal.textColor = Theme.Text;
            }
            if (Theme.Field != null) { Strip.normal.background = Theme.Field; Strip.border = new RectOffset(6, 6, 6, 6); }

            // Without button art, the clickable styles keep the skin's button look but still get
            // the game font set above.
            if (Theme.Button == null) return;
            foreach (var s in new[] { Small, Button, BigButton })
            {
                s.border = Theme.ButtonBorder;
                s.normal.background = Theme.Button; s.hover.background = Theme.ButtonHover; s.active.background = Theme.ButtonDown; s.focused.background = Theme.Button;
                // The "on" states are what GUI.Toggle draws while a toggle is on, which is how
                // item cards show that they are selected.
                s.onNormal.background = Theme.ButtonOn; s.onHover.background = Theme.ButtonOn; s.onActive.background = Theme.ButtonDown; s.onFocused.background = Theme.ButtonOn;
                s.normal.textColor = Theme.Text; s.focused.textColor = Theme.Text;
                s.hover.textColor = Color.white; s.active.textColor = Theme.Orange;
                s.onNormal.textColor = Theme.Orange; s.onHover.textColor = Theme.Orange; s.onActive.textColor = Theme.Orange; s.onFocused.textColor = Theme.Orange;
                s.padding = new RectOffset(6, 6, 4, 4);
            }
        }

        /// <summary>A noticeably dark, framed panel drawn behind rows of bright, solidly backed cards so the eye separates the two layers.</summary>
        private static Texture2D InsetTexture()
        {
            // Point filtering keeps the frame edge sharp when the 8x8 texture is stretched.
            var t = new Texture2D(8, 8, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Point };
            var fill = new Color(0.07f, 0.055f, 0.045f, 0.82f); var frame = new Color(0.62f, 0.5f, 0.34f, 0.55f);
            for (int y = 0; y < 8; y++) for (int x = 0; x < 8; x++) t.SetPixel(x, y, x < 2 || y < 2 || x >= 6 || y >= 6 ? frame : fill);
            t.Apply(); return t;
        }

        /// <summary>Draw the dark framed inset behind a group of cards.</summary>
        public static void Card(Rect r) => GUI.Box(r, GUIContent.none, Inset);

        /// <summary>Draw a panel plate; without the theme art the skin box is drawn twice so it reads more solid.</summary>
        public static void Box(Rect r) { GUI.Box(r, GUIContent.none, Panel); if (Theme.Panel == null) GUI.Box(r, GUIContent.none, Panel); }

        /// <summary>A soft dark shade behind a banner/panel plate: a wide middle band plus narrower lips on both sides,
        /// drawn before the plate.</summary>
        public static void Shade(Rect r, float alpha = 0.38f)
        {
            var prev = GUI.color; GUI.color = new Color(0.07f, 0.04f, 0.02f, alpha);
            GUI.DrawTexture(new Rect(r.x + 2, r.y, r.width - 4, r.height), Texture2D.whiteTexture);        // wide mid-band
            GUI.DrawTexture(new Rect(r.x, r.y + 2, 2, r.height - 4), Texture2D.whiteTexture);              // left lip
            GUI.DrawTexture(new Rect(r.xMax - 2, r.y + 2, 2, r.height - 4), Texture2D.whiteTexture);       // right lip
            GUI.color = prev;
        }

        /// <summary>Draw text on one line, shrinking the font until the measured width fits the plate (down to <paramref name="minSize"/>).</summary>
        public static void Fit(Rect r, string text, GUIStyle style, int minSize = 10)
        {
            // A font size of 0 means the font's default, so 14 is assumed as the starting size for
            // the shrink loop.
            int size = style.fontSize > 0 ? style.fontSize : 14;
            // The shrink-to-fit probe measures in a cached no-wrap copy carrying the caller's colour/alignment/richness,
            // so repeated calls with the same style don't allocate a new style.
            if (!_fitCopies.TryGetValue(style, out var probe))
            {
                // Callers that build a fresh GUIStyle on every draw, such as FitButton and Card,
                // add a new key each call. The cache is therefore emptied once it passes 64
                // entries instead of growing without bound.
                if (_fitCopies.Count > 64)
                    _fitCopies.Clear(); // cap the cache
                _fitCopies[style] = probe = new GUIStyle(style) { wordWrap = false, clipping = TextClipping.Clip };
            }
            // These are copied on every call because the caller's style may have changed since its
            // copy was cached.
            probe.normal.textColor = style.normal.textColor;
            probe.alignment = style.alignment;
            probe.fontStyle = style.fontStyle;
            probe.richText = style.richText;
            _fitContent.text = text;
            // Steps down one point at a time and stops at minSize even if the text is still too
            // wide, in which case the probe clips it. A 14-point label with minSize 10 is tried at
            // 14, 13, 12 and 11, then drawn at 10 if none fit.
            for (; size > minSize; size--) { probe.fontSize = size; if (probe.CalcSize(_fitContent).x <= r.width) break; }
            probe.fontSize = size;
            GUI.Label(r, _fitContent, probe);
        }

        /// <summary>Pick the first candidate that fits at the given style size — used to drop decoration before shrinking real data.</summary>
        public static string FirstThatFits(float width, GUIStyle style, params string[] labels)
        {
            foreach (var l in labels)
                if (FitsOneLine(width, l, style, 10)) return l;
            // Labels are measured at size 10 regardless of the style's own size. The last label is
            // returned even when it does not fit, so labels must hold at least one entry.
            return labels[labels.Length - 1];
        }

        /// <summary>Whether text measures within the width at the minimum size it may draw at — the test that decides
        /// between keeping an item card's one-line data row and letting its name claim the second line a long name needs.</summary>
        private static bool FitsOneLine(float width, string text, GUIStyle style, int minSize)
        {
            var probe = new GUIStyle(style) { wordWrap = false, fontSize = minSize };
            return probe.CalcSize(new GUIContent(text)).x <= width;
        }

        /// <summary>Split overflowing text at the space nearest its midpoint, two short lines centred over the
        /// data row instead of one clipped word. Falls back to a single shrunk line when there is no space
        /// or not enough room. Returns how many lines it occupies.</summary>
        private static int TwoLines(Rect r, string text, GUIStyle style, float room)
        {
            int mid = text.Length / 2, space = -1;
            // Searches outward from the midpoint, checking the right side first at each distance.
            // For "Iron Sword" the midpoint is index 5, the space at index 4 is found at distance
            // 1, and the result is "Iron" and "Sword".
            for (int d = 0; d <= mid && space < 0; d++)
            {
                if (mid + d < text.Length && text[mid + d] == ' ') space = mid + d;
                else if (mid - d >= 0 && text[mid - d] == ' ') space = mid - d;
            }
            // The two lines span from r.y - 1 to r.y + 26. With less than 26 pixels of room, the
            // name is shrunk onto a single line instead.
            if (space < 0 || room < 26f) { Fit(r, text, style); return 1; }
            // Both halves are drawn at 12 points at most, with 13 assumed when the style has no
            // size.
            var half = new GUIStyle(style) { fontSize = Mathf.Min(style.fontSize > 0 ? style.fontSize : 13, 12) };
            Fit(new Rect(r.x, r.y - 1, r.width, 14), text.Substring(0, space), half, 10);
            Fit(new Rect(r.x, r.y + 12, r.width, 14), text.Substring(space + 1), half, 10);
            return 2;
        }

        /// <summary>Button whose label is drawn separately on top of the button art, shrunk to fit its width.</summary>
        public static bool FitButton(Rect r, string label, string tip, GUIStyle style, bool enabled = true)
        {
            bool disabled = !enabled || !GUI.enabled;
            bool hit = Tip.Button(r, "", tip, style, enabled);
            // The label is drawn separately from the button, so it needs its own dim tint to match
            // the disabled art.
            var prev = GUI.color; if (disabled) GUI.color = Tip.Dim(prev);
            var txt = new GUIStyle(style) { alignment = TextAnchor.MiddleCenter };
            // Tip.Button has already drawn the button art, so clearing the backgrounds keeps the
            // label pass from drawing it a second time.
            txt.normal.background = txt.hover.background = txt.active.background = null;
            // With the themed padding of 6 on each side this comes to 16, leaving 8 pixels at each
            // edge of the label.
            float pad = (style.padding.left + style.padding.right) + 4f;
            Fit(new Rect(r.x + pad / 2f, r.y, r.width - pad, r.height), label, txt, 10);
            GUI.color = prev;
            return hit;
        }

        /// <summary>Small sprite + label row, text shrunk to fit the rest of the width.</summary>
        public static void IconText(Rect r, Sprite icon, string text, GUIStyle style)
        {
            float s = r.height;
            bool iconDrawn = Icons.Draw(new Rect(r.x, r.y, s, s), icon);
            // The 4-pixel gap after the icon applies only when an icon was actually drawn;
            // otherwise the text takes the full width.
            float x = iconDrawn ? r.x + s + 4 : r.x;
            Fit(new Rect(x, r.y, r.xMax - x, r.height), text, style);
        }

        /// <summary>Toggle card on the button art: the item's icon above its name and the detail line underneath it;
        /// the name turns orange while the card is on.</summary>
        public static bool Card(Rect r, bool on, Sprite icon, string title, string detail, string tip, bool enabled)
        {
            bool disabled = !enabled || !GUI.enabled;
            bool clicked = Tip.Toggle(r, on, "", tip, Button, enabled);
            var prev = GUI.color; if (disabled) GUI.color = Tip.Dim(prev);
            // The icon gets at most 30 pixels and leaves 40 for the text rows. A 60-pixel card
            // gets a 20-pixel icon; at 48 pixels or less the icon is skipped.
            float side = Mathf.Min(30f, r.height - 40f);
            float y = r.y + 4;                                      // keeps the icon off the card edge
            if (side > 8f && Icons.Draw(new Rect(r.x + 4, y, r.width - 8, side), icon)) y += side + 1;
            else y += 6;
            var bold = new GUIStyle(Center) { fontSize = 13 };      // long names shrink to fit the card width
            if (Theme.Bold != null) bold.font = Theme.Bold;
            bold.normal.textColor = on ? Theme.Orange : Theme.Text; // orange marks the selected card
            var nameRect = new Rect(r.x + 4, y, r.width - 8, 17);
            // A name that fits on one line keeps the detail row right below it; one that needs two
            // pushes the detail row down by the extra line, so neither overlaps.
            bool twoLines = !FitsOneLine(nameRect.width, title, bold, 11);
            // Room is the height left from the name row to the card bottom, after reserving the
            // 16-pixel detail row and a 2-pixel gap.
            int lines = twoLines ? TwoLines(nameRect, title, bold, r.yMax - y - 16f - 2f) : 1;
            if (!twoLines) Fit(nameRect, title, bold);
            var stat = new GUIStyle(Center) { fontSize = 12, richText = true };
            stat.normal.textColor = Gold;
            // The detail row sits 16 pixels below the name top for one line, or 28 for two,
            // clearing the second line drawn at y + 12.
            Fit(new Rect(r.x + 4, y + (lines == 2 ? 28 : 16), r.width - 8, 16), detail, stat);
            GUI.color = prev;
            return clicked;
        }
    }

    /// <summary>
    /// Hover tooltips drawn in one batch: components register text while drawing, the batch draws it above everything, no popup windows.
    /// </summary>
    public static class Tip
    {
        private static string _current;
        private static GUIStyle _style;
        /// <summary>
        /// Call at the start of each frame's OnGUI. Registrations then overwrite each other, so the
        /// last hovered or focused control in draw order wins.
        /// </summary>
        public static void Begin() { _current = null; _custom = null; }

        // Custom tooltips hand the frame rect to a draw callback instead of drawing plain word-wrapped text.
        private static Action<Rect> _custom;
        private static Vector2 _customSize;

        public static void Custom(Rect r, Vector2 size, Action<Rect> draw)
        {
            if (draw == null || !r.Contains(Event.current.mousePosition)) return;
            // Custom and plain tooltips clear each other, except Show, which leaves a custom
            // tooltip in place. Draw prefers the custom one.
            _custom = draw; _customSize = size; _current = null;
        }

        public static void Show(string tip) { if (!string.IsNullOrEmpty(tip)) _current = tip; }

        /// <summary>Register a tooltip for an area that should show the same text no matter which child control is hovered.</summary>
        public static void Area(Rect r, string tip)
        {
            if (string.IsNullOrEmpty(tip) || !r.Contains(Event.current.mousePosition)) return;
            _current = tip;
            _custom = null;
        }

        /// <summary>A button that also shows the tooltip on hover. Returns true when clicked.</summary>
        public static bool Button(Rect r, string label, string tip, GUIStyle style, bool enabled = true)
        {
            Area(r, tip);
            bool active = enabled && GUI.enabled;
            bool clicked;
            // The disabled path draws only and handles no input, so mouse clicks on it do nothing.
            // PadNav still receives the rect, with active false.
            if (!active) { Disabled(r, label, style); clicked = false; }
            else clicked = GUI.Button(r, label, style);
            bool padClick = PadNav.Item(r, active, out bool focused);
            if (focused) Focused(tip);
            return clicked || padClick;
        }

        /// <summary>A checkbox that keeps its label next to the box and also shows the tooltip on hover. Returns the new value.</summary>
        public static bool Toggle(Rect r, bool on, string label, string tip, GUIStyle style, bool enabled = true)
        {
            Area(r, tip);
            bool active = enabled && GUI.enabled;
            bool value = on;
            // Drawn as a plain box when unavailable and still reported as mouse-over so the tooltip shows the reason.
            if (!active) Disabled(r, label, style, on);
            else value = GUI.Toggle(r, on, label, style);
            bool padClick = PadNav.Item(r, active, out bool focused);
            if (focused) Focused(tip);
            // A gamepad press flips the value passed in, overriding any mouse result from the same
            // call.
            return padClick ? !on : value;
        }

        /// <summary>Show the tooltip for a gamepad-focused item too.</summary>
        public static void Focused(string tip)
        {
            if (string.IsNullOrEmpty(tip)) return;
            _current = tip;
            _custom = null;
        }

        /// <summary>Faded look for controls that can't be changed right now: dimmed, no hover state.</summary>
        public static void Disabled(Rect r, string label, GUIStyle style, bool on = false)
        {
            // Only the Repaint event draws anything, so other event types return early.
            if (Event.current.type != EventType.Repaint) return;
            var prev = GUI.color; GUI.color = Dim(prev);
            // Draw without hover/active state and with GUI enabled, so the style renders at full opacity under the dim tint.
            var was = GUI.enabled; GUI.enabled = true;
            style.Draw(r, new GUIContent(label), false, false, on, false);
            GUI.enabled = was;
            GUI.color = prev;
        }

        /// <summary>
        /// For example, white becomes (0.68, 0.68, 0.68, 1).
        /// </summary>
        public static Color Dim(Color c) => new(c.r * 0.68f, c.g * 0.68f, c.b * 0.68f, c.a);

        /// <summary>A label that also shows the tooltip on hover (text that carries help, e.g. requirement lines).</summary>
        public static void Label(Rect r, string text, string tip, GUIStyle style)
        {
            Area(r, tip);
            GUI.Label(r, text, style);
            // Only labels with a tip become gamepad stops, so plain text is skipped during pad
            // navigation.
            if (string.IsNullOrEmpty(tip)) return;
            PadNav.Item(r, true, out bool focused);
            if (focused) Focused(tip);
        }

        /// <summary>Draw the batched tooltip at the mouse (sized to the live screen; tall texts are widened first). Call last in OnGUI so it overdraws everything.</summary>
        public static void Draw()
        {
            if (_custom != null)
            {
                // Anchor the custom frame at the mouse, flipping up when it would run off the bottom edge.
                var mp = Event.current.mousePosition;
                float cx = Mathf.Clamp(mp.x + 18, 8, Hud.W - _customSize.x - 8);
                float cy = mp.y + 22;
                if (cy + _customSize.y > Hud.H - 8) cy = mp.y - _customSize.y - 12;
                var cr = new Rect(cx, Mathf.Clamp(cy, 8, Hud.H - _customSize.y - 8), _customSize.x, _customSize.y);
                // Lower GUI.depth draws on top, so -1000 puts the frame above other controls.
                int cPrev = GUI.depth; GUI.depth = -1000;
                GUI.Box(cr, GUIContent.none, Styles.Tooltip ?? GUI.skin.box);
                // Without the panel art the box is drawn twice, as in Styles.Box, so it reads more
                // solid.
                if (Theme.Panel == null) GUI.Box(cr, GUIContent.none, Styles.Tooltip ?? GUI.skin.box);
                _custom(cr);
                GUI.depth = cPrev;
                return;
            }
            if (string.IsNullOrEmpty(_current)) return;
            _style = Styles.Tooltip ?? GUI.skin.box;
            var content = new GUIContent(_current);
            // Height is measured 16 pixels narrower than the box and padded by 0.6 of a line.
            float Measure(float n) => _style.CalcHeight(content, n - 16) + _style.lineHeight * 0.6f;
            float w = 360; float h = Measure(w);
            // Tall text widens the box in 70-pixel steps from 360 while it is taller than 60% of
            // the screen, stopping at 640 (360, 430, 500, 570, 640).
            while (h > Hud.H * 0.6f && w < 640) { w += 70; h = Measure(w); }
            w = Mathf.Min(w, Hud.W - 16);
            h = Mathf.Min(h, Hud.H - 16);
            // On a game controller the tooltip follows the focused item instead of the (virtual) mouse.
            var m = PadNav.TipAnchor ?? Event.current.mousePosition;
            float x = Mathf.Clamp(m.x + 18, 8, Hud.W - w - 8);
            float y = m.y + 22;
            // Flips above the anchor when the box would run past the bottom edge, then clamps to
            // keep an 8-pixel margin.
            if (y + h > Hud.H - 8) y = m.y - h - 12;
            y = Mathf.Clamp(y, 8, Hud.H - h - 8);
            // Tooltip at the highest depth so it still shows over windows other mods draw later.
            int prev = GUI.depth; GUI.depth = -1000;
            var tipRect = new Rect(x, y, w, h);
            GUI.Box(tipRect, content, _style);
            if (Theme.Panel == null) GUI.Box(tipRect, content, _style);
            GUI.depth = prev;
        }
    }
}
