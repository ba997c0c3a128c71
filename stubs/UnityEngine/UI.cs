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
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        /// <summary>
        /// Setting this overwrites sprite itself, unlike Unity's Image, which keeps the override
        /// apart and goes back to sprite once the override is cleared.
        /// </summary>
        public Sprite overrideSprite { get => sprite; set => sprite = value; }
        public bool preserveAspect { get; set; }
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
    }

    public class Glyph
    {
        public GlyphRect glyphRect { get; set; }
    }
}

namespace UnityEngine.U2D
{
    /// <summary>A named set of sprites.</summary>
    public class SpriteAtlas : Object
    {
        readonly List<Sprite> m_sprites = new List<Sprite>();
        public int spriteCount => m_sprites.Count;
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
    }

    public class TMP_FontAsset : TMP_Asset
    {
    }

    public class TMP_SpriteCharacter
    {
        public string name { get; set; } = "";
        public Glyph glyph { get; set; } = new Glyph();
    }

    /// <summary>A sprite sheet with named characters, looked up by name.</summary>
    public class TMP_SpriteAsset : TMP_Asset
    {
        public Texture spriteSheet { get; set; }
        public List<TMP_SpriteCharacter> spriteCharacterTable { get; set; } = new List<TMP_SpriteCharacter>();
        public int GetSpriteIndexFromName(string name) => spriteCharacterTable.FindIndex(c => c.name == name);
    }

    /// <summary>A text component: the text and its look as values; sizes measured from length and font size.</summary>
    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;

        string Visible => GUIStyle.Visible(m_text, richText);
        float CharWidth => fontSize * ((fontStyle & FontStyles.Bold) != 0 ? 0.58f : 0.52f);
        /// <summary>
        /// Sizes come from character and line counts, not from glyphs as in TextMesh Pro: width is
        /// the longest visible line's length times 0.52 of font size (0.58 when bold), and height
        /// is lines times 1.2 font size, so 10 characters on one line at size 36 give 187.2 by
        /// 43.2.
        /// </summary>
        public float preferredWidth => Visible.Split('\n').Max(l => l.Length) * CharWidth;
        public float preferredHeight => Visible.Split('\n').Length * fontSize * 1.2f;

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
        /// <summary>
        /// Does nothing here, while TextMesh Pro rebuilds the text mesh.
        /// </summary>
        public void ForceMeshUpdate() { }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
