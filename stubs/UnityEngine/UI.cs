// Stand-in for the engine's uGUI, TextMesh Pro text, TextCore glyphs and sprite atlases (values only), written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UI
{
    /// <summary>Base of uGUI drawables.</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public class Graphic : Behaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public void SetAllDirty() { }
        public void SetVerticesDirty() { }
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { var c = color; c.a = alpha; color = c; }
    }

    public class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => sprite; set => sprite = value; }
        public bool preserveAspect { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public float fillAmount { get; set; } = 1f;
        public void SetNativeSize() { if (sprite != null && rectTransform != null) rectTransform.sizeDelta = sprite.rect.size; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public float preferredWidth => GUIStyle.Visible(text, supportRichText).Length * fontSize * 0.52f;
        public float preferredHeight => fontSize * 1.2f;
    }
}

namespace UnityEngine.TextCore
{
    public struct GlyphRect
    {
        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        public GlyphRect(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public GlyphRect(Rect rect) : this((int)rect.x, (int)rect.y, (int)rect.width, (int)rect.height) { }
    }

    public struct GlyphMetrics
    {
        public float width { get; set; }
        public float height { get; set; }
        public float horizontalBearingX { get; set; }
        public float horizontalBearingY { get; set; }
        public float horizontalAdvance { get; set; }
    }

    public class Glyph
    {
        public uint index { get; set; }
        public GlyphRect glyphRect { get; set; }
        public GlyphMetrics metrics { get; set; }
        public float scale { get; set; } = 1f;
        public int atlasIndex { get; set; }
    }
}

namespace UnityEngine.U2D
{
    /// <summary>A named set of sprites.</summary>
    public class SpriteAtlas : Object
    {
        readonly List<Sprite> m_sprites = new List<Sprite>();
        public int spriteCount => m_sprites.Count;
        public bool isVariant => false;
        public string tag => name;
        /// <summary>Host: adds a sprite to the atlas.</summary>
        public void Add(Sprite sprite) => m_sprites.Add(sprite);
        public Sprite GetSprite(string name)
        {
            var s = m_sprites.FirstOrDefault(x => x != null && x.name == name);
            return s == null ? null : Instantiate(s);
        }
        public int GetSprites(Sprite[] sprites)
        {
            int n = Math.Min(sprites.Length, m_sprites.Count);
            for (int i = 0; i < n; i++) sprites[i] = Instantiate(m_sprites[i]);
            return n;
        }
        public int GetSprites(Sprite[] sprites, string name)
        {
            var l = m_sprites.Where(x => x != null && x.name == name).ToList();
            int n = Math.Min(sprites.Length, l.Count);
            for (int i = 0; i < n; i++) sprites[i] = Instantiate(l[i]);
            return n;
        }
        public bool CanBindTo(Sprite sprite) => m_sprites.Contains(sprite);
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.TextCore;

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196,
    }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public class TMP_Asset : ScriptableObject
    {
        public Material material { get; set; }
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public Font sourceFontFile { get; set; }
    }

    public class TMP_SpriteCharacter
    {
        public string name { get; set; } = "";
        public uint unicode { get; set; }
        public Glyph glyph { get; set; } = new Glyph();
        public uint glyphIndex { get; set; }
        public float scale { get; set; } = 1f;
    }

    public class TMP_SpriteGlyph : Glyph
    {
        public Sprite sprite { get; set; }
    }

    /// <summary>A sprite sheet with named characters, looked up by name.</summary>
    public class TMP_SpriteAsset : TMP_Asset
    {
        public Texture spriteSheet { get; set; }
        public List<TMP_SpriteCharacter> spriteCharacterTable { get; set; } = new List<TMP_SpriteCharacter>();
        public List<TMP_SpriteGlyph> spriteGlyphTable { get; set; } = new List<TMP_SpriteGlyph>();
        public List<TMP_SpriteAsset> fallbackSpriteAssets { get; set; } = new List<TMP_SpriteAsset>();
        public int GetSpriteIndexFromName(string name) => spriteCharacterTable.FindIndex(c => c.name == name);
        public int GetSpriteIndexFromUnicode(uint unicode) => spriteCharacterTable.FindIndex(c => c.unicode == unicode);
        public void UpdateLookupTables() { }
    }

    /// <summary>A text component: the text and its look as values; sizes measured from length and font size.</summary>
    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public Material fontMaterial { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public bool textWrappingMode { get; set; } = true;
        public bool autoSizeTextContainer { get; set; }
        public bool isTextObjectScaleStatic { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public Vector4 margin { get; set; }
        public Color32 faceColor { get; set; } = new Color32(255, 255, 255, 255);
        public Color outlineColor { get; set; } = Color.black;
        public float outlineWidth { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public int firstVisibleCharacter { get; set; }

        string Visible => GUIStyle.Visible(m_text, richText);
        float CharWidth => fontSize * ((fontStyle & FontStyles.Bold) != 0 ? 0.58f : 0.52f);
        public float preferredWidth => Visible.Split('\n').Max(l => l.Length) * CharWidth;
        public float preferredHeight => Visible.Split('\n').Length * fontSize * 1.2f;
        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string text) { var old = m_text; m_text = text ?? ""; var v = GetPreferredValues(); m_text = old; return v; }
        public float renderedWidth => preferredWidth;
        public float renderedHeight => preferredHeight;

        /// <summary>Bounds of the text in local space, placed by the alignment inside the rect.</summary>
        public Bounds textBounds
        {
            get
            {
                if (Visible.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
                float w = preferredWidth, h = preferredHeight;
                var rt = transform as RectTransform;
                var r = rt != null ? rt.rect : new Rect(-w / 2f, -h / 2f, w, h);
                int a = (int)alignment & 0xFF;
                float cx = (a & 1) != 0 ? r.xMin + w / 2f : (a & 4) != 0 ? r.xMax - w / 2f : r.center.x;
                return new Bounds(new Vector3(cx, r.center.y, 0f), new Vector3(w, h, 0f));
            }
        }
        public void ForceMeshUpdate() { }
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing) { }
        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, float arg0) => text = sourceText.Replace("{0}", arg0.ToString());
        public void SetAllDirtyText() { }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TextMeshPro : TMP_Text
    {
    }
}
