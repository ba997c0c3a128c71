// Stand-in for the engine's immediate-mode GUI (GUI, GUIStyle, GUIContent, GUISkin, GUIUtility, GUIClip, Event), written from this project's callers.
// Drawn texts go into EngineLoop.Screen with their screen rects; clicks come from EngineLoop.Click.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip, Ellipsis }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21 }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        /// <summary>
        /// Each read gives a new instance in this stub. Unity's GUIContent.none is a single shared
        /// static instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");
    }

    [Serializable]
    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    /// <summary>A text style; sizes are measured from text length and font size.</summary>
    [Serializable]
    public class GUIStyle
    {
        public GUIStyle()
        {
            normal = new GUIStyleState(); hover = new GUIStyleState(); active = new GUIStyleState(); focused = new GUIStyleState();
            onNormal = new GUIStyleState(); onHover = new GUIStyleState(); onActive = new GUIStyleState(); onFocused = new GUIStyleState();
            border = new RectOffset(); padding = new RectOffset();
        }
        public GUIStyle(GUIStyle other) : this()
        {
            if (other == null) return;
            name = other.name;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
            border = CopyO(other.border); padding = CopyO(other.padding);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping;
        }
        static GUIStyleState Copy(GUIStyleState s) => s == null ? new GUIStyleState() : new GUIStyleState { background = s.background, textColor = s.textColor };
        static RectOffset CopyO(RectOffset o) => o == null ? new RectOffset() : new RectOffset(o.left, o.right, o.top, o.bottom);

        public static GUIStyle none => new GUIStyle { name = "none" };

        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; }
        public GUIStyleState hover { get; set; }
        public GUIStyleState active { get; set; }
        public GUIStyleState focused { get; set; }
        public GUIStyleState onNormal { get; set; }
        public GUIStyleState onHover { get; set; }
        public GUIStyleState onActive { get; set; }
        public GUIStyleState onFocused { get; set; }
        public RectOffset border { get; set; }
        public RectOffset padding { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public float lineHeight => Size * 1.2f;

        /// <summary>
        /// Sizes are estimated from the character count and the font size, not from glyph metrics
        /// as Unity measures them. For example, 10 plain characters at fontSize 20 are 10 × 20 ×
        /// 0.52 = 104 wide.
        /// </summary>
        internal float Size => fontSize > 0 ? fontSize : font != null && font.fontSize > 0 ? font.fontSize : 13f;
        internal float CharWidth => Size * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.58f : 0.52f);

        static readonly Regex s_tags = new Regex("</?(b|i|color|size|material|quad|u|s|sup|sub|mark|align)(=[^>]*)?>", RegexOptions.IgnoreCase);
        internal static string Visible(string text, bool rich) => rich && text != null ? s_tags.Replace(text, "") : text ?? "";

        float LineWidth(string line) => line.Length * CharWidth;

        public Vector2 CalcSize(GUIContent content)
        {
            string t = Visible(content?.text, richText);
            var lines = t.Split('\n');
            float w = lines.Max(l => LineWidth(l)), h = Math.Max(1, lines.Length) * lineHeight;
            if (content?.image != null)
            {
                w += content.image.width;
                h = Math.Max(h, content.image.height);
            }
            w += padding.horizontal;
            h += padding.vertical;
            return new Vector2(w, h);
        }

        /// <summary>Lines the text needs at this width (word wrapping when wordWrap is set).</summary>
        internal int LineCount(string text, float width)
        {
            string t = Visible(text, richText);
            int count = 0;
            foreach (var line in t.Split('\n'))
            {
                if (!wordWrap || width <= 0f) { count++; continue; }
                float cw = CharWidth;
                int perLine = Math.Max(1, (int)(width / cw));
                int n = 1, len = 0;
                foreach (var word in line.Split(' '))
                {
                    int wl = word.Length;
                    if (len == 0) len = wl;
                    else if (len + 1 + wl <= perLine) len += 1 + wl;
                    else { n++; len = wl; }
                    while (len > perLine) { n++; len -= perLine; }
                }
                count += n;
            }
            return Math.Max(1, count);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            float h = LineCount(content?.text, width - padding.horizontal) * lineHeight;
            if (content?.image != null) h = Math.Max(h, content.image.height);
            return h + padding.vertical;
        }
        /// <summary>
        /// Only the text is recorded. The rect is not rendered, and the hover, active, on and focus
        /// flags are ignored, unlike Unity, which draws the style for that state.
        /// </summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
            => GUI.Record(position, content?.text, "Style");
        public override string ToString() => "GUIStyle '" + name + "'";
    }

    /// <summary>
    /// Only the box, label and button styles exist in this stub. Unity's skin also carries styles
    /// such as textField, toggle, window and the scrollbar styles.
    /// </summary>
    public class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = Make("box", TextAnchor.UpperCenter);
        public GUIStyle label { get; set; } = Make("label", TextAnchor.UpperLeft, wrap: true);
        public GUIStyle button { get; set; } = Make("button", TextAnchor.MiddleCenter);

        static GUIStyle Make(string n, TextAnchor a, bool wrap = false)
        {
            var s = new GUIStyle { name = n, alignment = a, wordWrap = wrap, padding = new RectOffset(4, 4, 3, 3) };
            s.normal.textColor = Color.white;
            s.hover.textColor = Color.white;
            s.active.textColor = Color.white;
            return s;
        }
    }

    public class Event
    {
        internal static Event s_current;
        /// <summary>The event being processed; null outside OnGUI, as in the engine.</summary>
        public static Event current { get => s_current; set => s_current = value; }

        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public KeyCode keyCode { get; set; }
        /// <summary>
        /// On Repaint and Layout events this call silently does nothing. Unity logs an error when
        /// Use is called on those event types.
        /// </summary>
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GUI.matrix.MultiplyPoint3x4(guiPoint + GUI.Offset);
        public static Rect GUIToScreenRect(Rect guiRect)
        {
            var a = GUIToScreenPoint(guiRect.min);
            var b = GUIToScreenPoint(guiRect.max);
            return Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        }
    }

    /// <summary>The engine's internal clip stack, read by PadNav through reflection.</summary>
    internal static class GUIClip
    {
        /// <summary>The visible part of the innermost clip (scroll view) in the current GUI coordinates.</summary>
        internal static Rect visibleRect => GUI.s_clip;
    }

    /// <summary>Immediate-mode controls; texts are recorded, buttons answer the host's pending click.</summary>
    public static class GUI
    {
        static GUISkin s_skin;
        static readonly Stack<Vector2> s_offsets = new Stack<Vector2>();
        static Vector2 s_offset;

        public static GUISkin skin { get => s_skin ??= ScriptableObject.CreateInstance<GUISkin>(); set => s_skin = value; }
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth
        {
            get => s_depth;
            set
            {
                s_depth = value;
                EngineLoop.SetDepth(EngineLoop.s_calling, value);
            }
        }
        static int s_depth;
        static Matrix4x4 s_matrix = Matrix4x4.identity;
        /// <summary>GUI to screen transform; setting it moves Event.current.mousePosition into the new GUI space.</summary>
        public static Matrix4x4 matrix
        {
            get => s_matrix;
            set
            {
                var e = Event.current;
                Vector2 screen = e != null ? (Vector2)s_matrix.MultiplyPoint3x4(e.mousePosition + s_offset) : Vector2.zero;
                s_matrix = value;
                if (e != null) e.mousePosition = (Vector2)value.inverse.MultiplyPoint3x4(screen) - s_offset;
            }
        }
        internal static Vector2 Offset => s_offset;

        /// <summary>Resets per-pass state before each OnGUI pass.</summary>
        internal static void BeginPass()
        {
            s_offsets.Clear();
            s_clips.Clear();
            s_clip = new Rect(-1e6f, -1e6f, 2e6f, 2e6f);
            s_offset = Vector2.zero;
            s_matrix = Matrix4x4.identity;
            color = Color.white;
            enabled = true;
            changed = false;
            s_depth = 0;
        }

        /// <summary>Adds a drawn text (screen rect) to the frame's list during the Repaint pass.</summary>
        internal static void Record(Rect position, string text, string kind)
        {
            if (string.IsNullOrEmpty(text) || EngineLoop.s_drawing == null) return;
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            if (color.a <= 0f || !s_clip.Overlaps(position)) return;
            EngineLoop.s_drawing.Add(new DrawnText(GUIStyle.Visible(text, true), GUIUtility.GUIToScreenRect(position), kind));
        }

        /// <summary>
        /// A pending host click, as the engine delivers a mouse click: in the MouseDown pass the controls
        /// are looked at; in the MouseUp pass the first control drawn with the clicked text answers true,
        /// or, when none has that text, the first control whose rect holds the mouse (invisible buttons
        /// over labels). The click is consumed by the control that answers.
        /// </summary>
        internal static bool Clicked(Rect position, string text)
        {
            string want = EngineLoop.s_pendingClick;
            var e = Event.current;
            if (want == null || e == null || !enabled) return false;
            bool named = !string.IsNullOrEmpty(text) && (text == want || GUIStyle.Visible(text, true).Trim() == want.Trim());
            if (e.type == EventType.MouseDown)
            {
                if (named) EngineLoop.s_clickNamed = true;
                // A control takes the click (becomes hot) only when the press reaches it unused.
                EngineLoop.s_clickDown |= named || EngineLoop.s_clickPlaced && position.Contains(e.mousePosition);
                return false;
            }
            if (e.type != EventType.MouseUp || !EngineLoop.s_clickDown) return false;
            if (EngineLoop.s_clickNamed ? !named : !EngineLoop.s_clickPlaced || !position.Contains(e.mousePosition)) return false;
            EngineLoop.s_pendingClick = null;
            EngineLoop.ClickAnswered = true;
            changed = true;
            e.Use();
            return true;
        }

        /// <summary>
        /// The style argument is ignored by every control in this stub. Unity uses it to lay out
        /// and draw the control.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record(position, text, "Label");
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record(position, content?.text, "Label");

        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record(position, content?.text, "Box");

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        /// <summary>
        /// The result does not come from real mouse handling. It answers true only for the host's
        /// pending click, which is matched by the control's text or, failing that, by its rect.
        /// When the content has no text, the image name stands in as the text to match.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            string t = content?.text;
            if (string.IsNullOrEmpty(t) && content?.image != null) t = content.image.name;
            Record(position, t, "Button");
            return Clicked(position, t);
        }
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, new GUIContent(text), style);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            string t = content?.text;
            if (string.IsNullOrEmpty(t) && content?.image != null) t = content.image.name;
            Record(position, t, value ? "Toggle:on" : "Toggle:off");
            return Clicked(position, t) ? !value : value;
        }
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
            => Slider(position, value, leftValue, rightValue);
        static float Slider(Rect position, float value, float a, float b)
        {
            var e = Event.current;
            if (e != null && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag) && position.Contains(e.mousePosition) && enabled && position.width > 0f)
            {
                // The value jumps straight to the pointer's position along the width. For example,
                // a click 30 into a 120-wide slider from 0 to 10 gives 2.5. No thumb or drag
                // offset is kept here as it is in Unity.
                float v = Mathf.Lerp(a, b, (e.mousePosition.x - position.x) / position.width);
                if (v != value) { changed = true; value = v; }
            }
            return value;
        }

        /// <summary>A drawn picture goes into the frame's list as its name and size.</summary>
        public static void DrawTexture(Rect position, Texture image) { if (image != null) Record(position, (image.name + " " + image.width + "x" + image.height).Trim(), "Texture"); }
        /// <summary>
        /// Scale mode, alpha blending, aspect, colour, border and texture-coordinate arguments are
        /// ignored by all these overloads. Only the texture's name and size are recorded for the
        /// rect.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) => DrawTexture(position, image);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTexture(position, image);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => DrawTexture(position, image);

        static readonly Stack<Rect> s_clips = new Stack<Rect>();
        internal static Rect s_clip = new Rect(-1e6f, -1e6f, 2e6f, 2e6f);

        /// <summary>Starts a clip area: rect in current GUI space, content scrolled by scroll.</summary>
        static void PushClip(Rect area, Vector2 scroll)
        {
            s_clips.Push(s_clip);
            var vis = Intersect(s_clip, area);
            Push(area.position - scroll);
            s_clip = new Rect(vis.x - area.x + scroll.x, vis.y - area.y + scroll.y, vis.width, vis.height);
        }
        static void PopClip()
        {
            Pop();
            if (s_clips.Count > 0) s_clip = s_clips.Pop();
        }
        static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Math.Max(a.xMin, b.xMin), y0 = Math.Max(a.yMin, b.yMin), x1 = Math.Min(a.xMax, b.xMax), y1 = Math.Min(a.yMax, b.yMax);
            return Rect.MinMaxRect(x0, y0, Math.Max(x0, x1), Math.Max(y0, y1));
        }

        static void Push(Vector2 delta)
        {
            s_offsets.Push(s_offset);
            s_offset += delta;
            var e = Event.current;
            if (e != null) e.mousePosition -= delta;
        }
        static void Pop()
        {
            if (s_offsets.Count == 0) return;
            var prev = s_offset;
            s_offset = s_offsets.Pop();
            var e = Event.current;
            if (e != null) e.mousePosition += prev - s_offset;
        }

        /// <summary>
        /// No scrollbars are drawn or hit-tested, and both alwaysShow flags are ignored in this
        /// stub. Scrolling happens only through the wheel branch below.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            var e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && position.Contains(e.mousePosition))
            {
                // Each wheel step moves the view by delta.y × 20, then clamps it to the content.
                // For example, with a 500-high content in a 200-high view, the largest scroll y is
                // 300.
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + e.delta.y * 20f, 0f, Math.Max(0f, viewRect.height - position.height));
                e.Use();
            }
            // The scrollbars hold the position inside the content, as the engine's do.
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Math.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Math.Max(0f, viewRect.height - position.height));
            PushClip(position, scrollPosition);
            return scrollPosition;
        }
        public static void EndScrollView() => PopClip();
    }
}
