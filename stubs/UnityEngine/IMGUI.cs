// Stand-in for the engine's immediate-mode GUI (GUI, GUIStyle, GUIContent, GUISkin, GUIUtility, Event), written from this project's callers.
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
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FocusType { Passive = 2, Keyboard = 1 }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21 }
    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip ?? ""; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text ?? ""; this.image = image; this.tooltip = tooltip ?? ""; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
        public static GUIContent none => new GUIContent("");
        internal static GUIContent Temp(string t) => new GUIContent(t);
    }

    [Serializable]
    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        public Texture2D[] scaledBackgrounds { get; set; } = new Texture2D[0];
    }

    /// <summary>A text style; sizes are measured from text length and font size.</summary>
    [Serializable]
    public class GUIStyle
    {
        public GUIStyle()
        {
            normal = new GUIStyleState(); hover = new GUIStyleState(); active = new GUIStyleState(); focused = new GUIStyleState();
            onNormal = new GUIStyleState(); onHover = new GUIStyleState(); onActive = new GUIStyleState(); onFocused = new GUIStyleState();
            border = new RectOffset(); margin = new RectOffset(); padding = new RectOffset(); overflow = new RectOffset();
        }
        public GUIStyle(GUIStyle other) : this()
        {
            if (other == null) return;
            name = other.name;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
            border = CopyO(other.border); margin = CopyO(other.margin); padding = CopyO(other.padding); overflow = CopyO(other.overflow);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition; contentOffset = other.contentOffset;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }
        static GUIStyleState Copy(GUIStyleState s) => s == null ? new GUIStyleState() : new GUIStyleState { background = s.background, textColor = s.textColor, scaledBackgrounds = s.scaledBackgrounds };
        static RectOffset CopyO(RectOffset o) => o == null ? new RectOffset() : new RectOffset(o.left, o.right, o.top, o.bottom);

        public static GUIStyle none => new GUIStyle { name = "none" };
        public static implicit operator GUIStyle(string str) => GUI.skin.GetStyle(str);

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
        public RectOffset margin { get; set; }
        public RectOffset padding { get; set; }
        public RectOffset overflow { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public float lineHeight => Size * 1.2f;
        public bool isHeightDependantOnWidth => fixedHeight == 0f && wordWrap;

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
            if (fixedWidth > 0f) w = fixedWidth;
            if (fixedHeight > 0f) h = fixedHeight;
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
            if (fixedHeight > 0f) return fixedHeight;
            float h = LineCount(content?.text, width - padding.horizontal) * lineHeight;
            if (content?.image != null) h = Math.Max(h, content.image.height);
            return h + padding.vertical;
        }
        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth)
        {
            maxWidth = CalcSize(content).x;
            string t = Visible(content?.text, richText);
            minWidth = (t.Split(' ', '\n').Select(w => w.Length).DefaultIfEmpty(0).Max()) * CharWidth + padding.horizontal;
        }
        public Vector2 CalcScreenSize(Vector2 contentSize) => new Vector2(contentSize.x + padding.horizontal, contentSize.y + padding.vertical);

        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
            => GUI.Record(position, content?.text, "Style");
        public void Draw(Rect position, GUIContent content, int controlID) => GUI.Record(position, content?.text, "Style");
        public void Draw(Rect position, GUIContent content, int controlID, bool on) => GUI.Record(position, content?.text, "Style");
        public void Draw(Rect position, string text, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => GUI.Record(position, text, "Style");
        public override string ToString() => "GUIStyle '" + name + "'";
    }

    [Serializable]
    public class GUISettings
    {
        public Color cursorColor { get; set; } = Color.white;
        public float cursorFlashSpeed { get; set; } = 1f;
        public Color selectionColor { get; set; } = new Color(0.5f, 0.5f, 1f);
        public bool doubleClickSelectsWord { get; set; } = true;
    }

    public class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = Make("box", TextAnchor.UpperCenter, Color.white);
        public GUIStyle label { get; set; } = Make("label", TextAnchor.UpperLeft, Color.white, wrap: true);
        public GUIStyle textField { get; set; } = Make("textfield", TextAnchor.UpperLeft, Color.white);
        public GUIStyle textArea { get; set; } = Make("textarea", TextAnchor.UpperLeft, Color.white, wrap: true);
        public GUIStyle button { get; set; } = Make("button", TextAnchor.MiddleCenter, Color.white);
        public GUIStyle toggle { get; set; } = Make("toggle", TextAnchor.UpperLeft, Color.white);
        public GUIStyle window { get; set; } = Make("window", TextAnchor.UpperCenter, Color.white);
        public GUIStyle horizontalSlider { get; set; } = Make("horizontalslider", TextAnchor.UpperLeft, Color.white);
        public GUIStyle horizontalSliderThumb { get; set; } = Make("horizontalsliderthumb", TextAnchor.UpperLeft, Color.white);
        public GUIStyle verticalSlider { get; set; } = Make("verticalslider", TextAnchor.UpperLeft, Color.white);
        public GUIStyle verticalSliderThumb { get; set; } = Make("verticalsliderthumb", TextAnchor.UpperLeft, Color.white);
        public GUIStyle horizontalScrollbar { get; set; } = Make("horizontalscrollbar", TextAnchor.UpperLeft, Color.white);
        public GUIStyle horizontalScrollbarThumb { get; set; } = Make("horizontalscrollbarthumb", TextAnchor.UpperLeft, Color.white);
        public GUIStyle verticalScrollbar { get; set; } = Make("verticalscrollbar", TextAnchor.UpperLeft, Color.white);
        public GUIStyle verticalScrollbarThumb { get; set; } = Make("verticalscrollbarthumb", TextAnchor.UpperLeft, Color.white);
        public GUIStyle scrollView { get; set; } = Make("scrollview", TextAnchor.UpperLeft, Color.white);
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];
        public GUISettings settings { get; } = new GUISettings();

        static GUIStyle Make(string n, TextAnchor a, Color text, bool wrap = false)
        {
            var s = new GUIStyle { name = n, alignment = a, wordWrap = wrap, fontSize = 0 };
            s.normal.textColor = text;
            s.hover.textColor = text;
            s.active.textColor = text;
            s.padding = new RectOffset(4, 4, 3, 3);
            return s;
        }

        public GUIStyle FindStyle(string styleName)
        {
            foreach (var s in new[] { box, label, textField, textArea, button, toggle, window, horizontalSlider, horizontalSliderThumb, verticalSlider, verticalSliderThumb, horizontalScrollbar, horizontalScrollbarThumb, verticalScrollbar, verticalScrollbarThumb, scrollView }.Concat(customStyles))
            {
                if (s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
            }
            return null;
        }
        public GUIStyle GetStyle(string styleName) => FindStyle(styleName) ?? GUIStyle.none;
    }

    public class Event
    {
        internal static Event s_current;
        /// <summary>The event being processed; null outside OnGUI, as in the engine.</summary>
        public static Event current { get => s_current; set => s_current = value; }

        public Event() { }
        public Event(Event other)
        {
            type = other.type; mousePosition = other.mousePosition; delta = other.delta; button = other.button; modifiers = other.modifiers;
            clickCount = other.clickCount; character = other.character; keyCode = other.keyCode;
        }
        public EventType type { get; set; }
        public EventType rawType => type;
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public EventModifiers modifiers { get; set; }
        public int clickCount { get; set; }
        public char character { get; set; }
        public KeyCode keyCode { get; set; }
        public string commandName { get; set; } = "";
        public float pressure => 0f;
        public bool shift { get => (modifiers & EventModifiers.Shift) != 0; set => modifiers = value ? modifiers | EventModifiers.Shift : modifiers & ~EventModifiers.Shift; }
        public bool control { get => (modifiers & EventModifiers.Control) != 0; set => modifiers = value ? modifiers | EventModifiers.Control : modifiers & ~EventModifiers.Control; }
        public bool alt { get => (modifiers & EventModifiers.Alt) != 0; set => modifiers = value ? modifiers | EventModifiers.Alt : modifiers & ~EventModifiers.Alt; }
        public bool command { get => (modifiers & EventModifiers.Command) != 0; set => modifiers = value ? modifiers | EventModifiers.Command : modifiers & ~EventModifiers.Command; }
        public bool capsLock => (modifiers & EventModifiers.CapsLock) != 0;
        public bool numeric => (modifiers & EventModifiers.Numeric) != 0;
        public bool functionKey => (modifiers & EventModifiers.FunctionKey) != 0;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;
        public bool isScrollWheel => type == EventType.ScrollWheel;
        public EventType GetTypeForControl(int controlID) => type;
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
        public static Event KeyboardEvent(string key) => new Event { type = EventType.KeyDown, keyCode = Enum.TryParse<KeyCode>(key, true, out var k) ? k : KeyCode.None };
        public static int GetEventCount() => 0;
        public static bool PopEvent(Event outEvent) => false;
    }

    public static class GUIUtility
    {
        static int s_nextId = 1;
        public static int keyboardControl { get; set; }
        public static int hotControl { get; set; }
        public static string systemCopyBuffer { get; set; } = "";
        public static bool hasModalWindow => false;
        public static int GetControlID(FocusType focus) => s_nextId++;
        public static int GetControlID(int hint, FocusType focus) => s_nextId++;
        public static int GetControlID(FocusType focus, Rect position) => s_nextId++;
        public static int GetControlID(int hint, FocusType focusType, Rect rect) => s_nextId++;
        internal static void ResetIds() => s_nextId = 1;
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GUI.matrix.MultiplyPoint3x4(guiPoint + GUI.Offset);
        public static Rect GUIToScreenRect(Rect guiRect)
        {
            var a = GUIToScreenPoint(guiRect.min);
            var b = GUIToScreenPoint(guiRect.max);
            return Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        }
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => (Vector2)GUI.matrix.inverse.MultiplyPoint3x4(screenPoint) - GUI.Offset;
        public static Rect ScreenToGUIRect(Rect screenRect)
        {
            var a = ScreenToGUIPoint(screenRect.min);
            var b = ScreenToGUIPoint(screenRect.max);
            return Rect.MinMaxRect(a.x, a.y, b.x, b.y);
        }
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
            => GUI.matrix = Matrix4x4.TRS(pivotPoint, Quaternion.identity, new Vector3(scale.x, scale.y, 1f)) * Matrix4x4.TRS(-pivotPoint, Quaternion.identity, Vector3.one) * GUI.matrix;
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
            => GUI.matrix = Matrix4x4.TRS(pivotPoint, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-pivotPoint, Quaternion.identity, Vector3.one) * GUI.matrix;
        public static void ExitGUI() => throw new ExitGUIException();
    }

    /// <summary>The visible part of the current clip area in GUI space (read by reflection, as in the engine).</summary>
    internal static class GUIClip
    {
        internal static Rect visibleRect => GUI.s_clip;
    }

    public sealed class ExitGUIException : Exception
    {
    }

    /// <summary>Immediate-mode controls; texts are recorded, buttons answer the host's pending click.</summary>
    public static class GUI
    {
        static GUISkin s_skin;
        static readonly Stack<Vector2> s_offsets = new Stack<Vector2>();
        static Vector2 s_offset;
        static string s_nextName;
        static readonly Dictionary<string, Rect> s_named = new Dictionary<string, Rect>();
        static string s_focused = "";

        public static GUISkin skin { get => s_skin ??= ScriptableObject.CreateInstance<GUISkin>(); set => s_skin = value; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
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
        public static string tooltip { get; set; } = "";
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
            backgroundColor = Color.white;
            contentColor = Color.white;
            enabled = true;
            changed = false;
            s_depth = 0;
            GUIUtility.ResetIds();
            GUILayout.Reset();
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
                return false;
            }
            if (e.type != EventType.MouseUp) return false;
            if (EngineLoop.s_clickNamed ? !named : !position.Contains(e.mousePosition)) return false;
            EngineLoop.s_pendingClick = null;
            EngineLoop.ClickAnswered = true;
            changed = true;
            e.Use();
            return true;
        }

        public static void Label(Rect position, string text) => Record(position, text, "Label");
        public static void Label(Rect position, Texture image) { }
        public static void Label(Rect position, GUIContent content) => Record(position, content?.text, "Label");
        public static void Label(Rect position, string text, GUIStyle style) => Record(position, text, "Label");
        public static void Label(Rect position, Texture image, GUIStyle style) { }
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record(position, content?.text, "Label");

        public static void Box(Rect position, string text) => Record(position, text, "Box");
        public static void Box(Rect position, Texture image) { }
        public static void Box(Rect position, GUIContent content) => Record(position, content?.text, "Box");
        public static void Box(Rect position, string text, GUIStyle style) => Record(position, text, "Box");
        public static void Box(Rect position, Texture image, GUIStyle style) { }
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record(position, content?.text, "Box");

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, Texture image) => Button(position, new GUIContent(image), skin.button);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, Texture image, GUIStyle style) => Button(position, new GUIContent(image), style);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            string t = content?.text;
            if (string.IsNullOrEmpty(t) && content?.image != null) t = content.image.name;
            Record(position, t, "Button");
            return Clicked(position, t);
        }
        public static bool RepeatButton(Rect position, string text) => Button(position, text);
        public static bool RepeatButton(Rect position, string text, GUIStyle style) => Button(position, text, style);

        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, new GUIContent(text), skin.toggle);
        public static bool Toggle(Rect position, bool value, GUIContent content) => Toggle(position, value, content, skin.toggle);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, new GUIContent(text), style);
        public static bool Toggle(Rect position, bool value, Texture image, GUIStyle style) => Toggle(position, value, new GUIContent(image), style);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            string t = content?.text;
            if (string.IsNullOrEmpty(t) && content?.image != null) t = content.image.name;
            Record(position, t, value ? "Toggle:on" : "Toggle:off");
            return Clicked(position, t) ? !value : value;
        }
        public static int Toolbar(Rect position, int selected, string[] texts) => Toolbar(position, selected, texts, skin.button);
        public static int Toolbar(Rect position, int selected, string[] texts, GUIStyle style)
        {
            float w = texts.Length == 0 ? 0f : position.width / texts.Length;
            int result = selected;
            for (int i = 0; i < texts.Length; i++)
            {
                if (Button(new Rect(position.x + i * w, position.y, w, position.height), texts[i], style)) result = i;
            }
            return result;
        }
        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount)
        {
            int cols = Math.Max(1, xCount), rows = Math.Max(1, (texts.Length + cols - 1) / cols);
            float w = position.width / cols, h = position.height / rows;
            int result = selected;
            for (int i = 0; i < texts.Length; i++)
            {
                if (Button(new Rect(position.x + i % cols * w, position.y + i / cols * h, w, h), texts[i])) result = i;
            }
            return result;
        }

        public static string TextField(Rect position, string text) => TextField(position, text, -1, skin.textField);
        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textField);
        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text, -1, style);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            string name = s_nextName;
            s_nextName = null;
            text ??= "";
            var e = Event.current;
            if (e != null && e.type == EventType.MouseDown && position.Contains(e.mousePosition)) s_focused = name ?? "";
            if (e != null && e.type == EventType.KeyDown && name != null && name == s_focused)
            {
                if (e.keyCode == KeyCode.Backspace && text.Length > 0) { text = text.Substring(0, text.Length - 1); changed = true; }
                else if (e.character != '\0' && !char.IsControl(e.character)) { text += e.character; changed = true; }
                if (maxLength > 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            }
            Record(position, text, "TextField");
            return text;
        }
        public static string TextArea(Rect position, string text) => TextField(position, text);
        public static string TextArea(Rect position, string text, GUIStyle style) => TextField(position, text, style);
        public static string PasswordField(Rect position, string password, char maskChar) => TextField(position, password);

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
            => Slider(position, value, leftValue, rightValue);
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
            => Slider(position, value, leftValue, rightValue);
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue)
            => Slider(position, value, topValue, bottomValue);
        static float Slider(Rect position, float value, float a, float b)
        {
            var e = Event.current;
            if (e != null && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag) && position.Contains(e.mousePosition) && enabled && position.width > 0f)
            {
                float v = Mathf.Lerp(a, b, (e.mousePosition.x - position.x) / position.width);
                if (v != value) { changed = true; value = v; }
            }
            return value;
        }

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, Vector4 borderWidths, float borderRadius) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, Vector4 borderWidths, Vector4 borderRadiuses) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        public static void BeginGroup(Rect position) => BeginGroup(position, GUIContent.none, GUIStyle.none);
        public static void BeginGroup(Rect position, GUIStyle style) => BeginGroup(position, GUIContent.none, style);
        public static void BeginGroup(Rect position, GUIContent content, GUIStyle style)
        {
            Record(position, content?.text, "Group");
            PushClip(position, Vector2.zero);
        }
        public static void EndGroup() => PopClip();
        public static void BeginClip(Rect position) => PushClip(position, Vector2.zero);
        public static void EndClip() => PopClip();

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

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
            => BeginScrollView(position, scrollPosition, viewRect, false, false);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            var e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && position.Contains(e.mousePosition))
            {
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + e.delta.y * 20f, 0f, Math.Max(0f, viewRect.height - position.height));
                e.Use();
            }
            PushClip(position, scrollPosition);
            return scrollPosition;
        }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
            => BeginScrollView(position, scrollPosition, viewRect, false, false);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
            => BeginScrollView(position, scrollPosition, viewRect, false, false);
        public static void EndScrollView() => PopClip();
        public static void EndScrollView(bool handleScrollWheel) => PopClip();

        public delegate void WindowFunction(int id);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, text, skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Record(clientRect, text, "Window");
            PushClip(clientRect, Vector2.zero);
            try { func(id); }
            finally { PopClip(); }
            return clientRect;
        }
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, text);
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
        public static void BringWindowToFront(int windowID) { }
        public static void FocusWindow(int windowID) { }

        public static void SetNextControlName(string name) => s_nextName = name;
        public static string GetNameOfFocusedControl() => s_focused;
        public static void FocusControl(string name) => s_focused = name ?? "";
        public static void UnfocusWindow() { }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string m_kind;
        internal readonly float m_value;
        internal GUILayoutOption(string kind, float value) { m_kind = kind; m_value = value; }
    }

    /// <summary>Automatic layout: a simple flow of rows and columns inside areas.</summary>
    public static class GUILayout
    {
        sealed class Group
        {
            public Rect Area;
            public Vector2 Cursor;
            public bool Horizontal;
            public float Extent;
        }
        static readonly Stack<Group> s_groups = new Stack<Group>();
        internal static void Reset()
        {
            s_groups.Clear();
            s_groups.Push(new Group { Area = new Rect(0f, 0f, Screen.width, Screen.height) });
        }
        static Group Top { get { if (s_groups.Count == 0) Reset(); return s_groups.Peek(); } }

        static Rect Next(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            var g = Top;
            var size = (style ?? GUI.skin.label).CalcSize(content ?? GUIContent.none);
            if (options != null)
            {
                foreach (var o in options)
                {
                    if (o.m_kind == "w" || o.m_kind == "minw" && size.x < o.m_value || o.m_kind == "maxw" && size.x > o.m_value) size.x = o.m_value;
                    if (o.m_kind == "h" || o.m_kind == "minh" && size.y < o.m_value || o.m_kind == "maxh" && size.y > o.m_value) size.y = o.m_value;
                }
            }
            if (!g.Horizontal && (options == null || !options.Any(o => o.m_kind == "w"))) size.x = Math.Max(size.x, g.Area.width - g.Cursor.x);
            return Place(size);
        }
        static Rect Place(Vector2 size)
        {
            var g = Top;
            var r = new Rect(g.Area.x + g.Cursor.x, g.Area.y + g.Cursor.y, size.x, size.y);
            if (g.Horizontal) { g.Cursor.x += size.x + 4f; g.Extent = Math.Max(g.Extent, size.y); }
            else { g.Cursor.y += size.y + 2f; g.Extent = Math.Max(g.Extent, size.x); }
            return r;
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption("w", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("h", height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption("minw", minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption("maxw", maxWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption("minh", minHeight);
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption("maxh", maxHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ew", expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("eh", expand ? 1f : 0f);

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Label(Next(new GUIContent(text), GUI.skin.label, options), text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(Next(new GUIContent(text), style, options), text, style);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.Label(Next(content, GUI.skin.label, options), content);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(Next(content, style, options), content, style);
        public static void Label(Texture image, params GUILayoutOption[] options) => Next(new GUIContent(image), GUI.skin.label, options);
        public static void Box(string text, params GUILayoutOption[] options) => GUI.Box(Next(new GUIContent(text), GUI.skin.box, options), text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Box(Next(new GUIContent(text), style, options), text, style);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(Next(new GUIContent(text), GUI.skin.button, options), text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(Next(new GUIContent(text), style, options), text, style);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => GUI.Button(Next(content, GUI.skin.button, options), content);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(Next(content, style, options), content, style);
        public static bool Button(Texture image, params GUILayoutOption[] options) => GUI.Button(Next(new GUIContent(image), GUI.skin.button, options), image);
        public static bool RepeatButton(string text, params GUILayoutOption[] options) => Button(text, options);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Toggle(Next(new GUIContent(text), GUI.skin.toggle, options), value, text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Toggle(Next(new GUIContent(text), style, options), value, text, style);
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) => GUI.Toggle(Next(content, GUI.skin.toggle, options), value, content);
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.TextField(Next(new GUIContent(text), GUI.skin.textField, options), text);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.TextField(Next(new GUIContent(text), GUI.skin.textField, options), text, maxLength);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.TextField(Next(new GUIContent(text), style, options), text, style);
        public static string TextArea(string text, params GUILayoutOption[] options) => GUI.TextArea(Next(new GUIContent(text), GUI.skin.textArea, options), text);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
            => GUI.HorizontalSlider(Next(GUIContent.none, GUI.skin.horizontalSlider, options.Append(Height(12f)).ToArray()), value, leftValue, rightValue);
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            int result = selected;
            BeginHorizontal();
            for (int i = 0; i < texts.Length; i++) if (Button(texts[i], options)) result = i;
            EndHorizontal();
            return result;
        }
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options)
        {
            int result = selected;
            for (int i = 0; i < texts.Length; i++)
            {
                if (i % Math.Max(1, xCount) == 0) { if (i > 0) EndHorizontal(); BeginHorizontal(); }
                if (Button(texts[i], options)) result = i;
            }
            if (texts.Length > 0) EndHorizontal();
            return result;
        }

        public static void Space(float pixels) => Place(Top.Horizontal ? new Vector2(pixels, 0f) : new Vector2(0f, pixels));
        public static void FlexibleSpace() { }

        static void Begin(bool horizontal, GUIStyle style, GUILayoutOption[] options)
        {
            var parent = Top;
            var at = new Rect(parent.Area.x + parent.Cursor.x, parent.Area.y + parent.Cursor.y, Math.Max(0f, parent.Area.width - parent.Cursor.x), Math.Max(0f, parent.Area.height - parent.Cursor.y));
            if (options != null)
            {
                foreach (var o in options)
                {
                    if (o.m_kind == "w") at.width = o.m_value;
                    if (o.m_kind == "h") at.height = o.m_value;
                }
            }
            s_groups.Push(new Group { Area = at, Horizontal = horizontal });
        }
        static void End()
        {
            if (s_groups.Count <= 1) return;
            var g = s_groups.Pop();
            var size = g.Horizontal ? new Vector2(g.Cursor.x, g.Extent) : new Vector2(g.Extent, g.Cursor.y);
            Place(size);
        }
        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(true, null, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Begin(true, style, options);
        public static void BeginHorizontal(string text, GUIStyle style, params GUILayoutOption[] options) => Begin(true, style, options);
        public static void EndHorizontal() => End();
        public static void BeginVertical(params GUILayoutOption[] options) => Begin(false, null, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Begin(false, style, options);
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) => Begin(false, style, options);
        public static void EndVertical() => End();
        public static void BeginArea(Rect screenRect) => s_groups.Push(new Group { Area = screenRect });
        public static void BeginArea(Rect screenRect, GUIStyle style) => BeginArea(screenRect);
        public static void BeginArea(Rect screenRect, string text) { GUI.Box(screenRect, text); BeginArea(screenRect); }
        public static void BeginArea(Rect screenRect, string text, GUIStyle style) { GUI.Box(screenRect, text, style); BeginArea(screenRect); }
        public static void EndArea() { if (s_groups.Count > 1) s_groups.Pop(); }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            Begin(false, null, options);
            var g = Top;
            g.Cursor -= scrollPosition;
            return scrollPosition;
        }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => BeginScrollView(scrollPosition, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => BeginScrollView(scrollPosition, options);
        public static void EndScrollView() => End();
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            BeginArea(screenRect);
            var r = GUI.Window(id, screenRect, i => { }, text);
            try { func(id); }
            finally { EndArea(); }
            return r;
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height) => new Rect(0f, 0f, width, height);
        public static Rect GetRect(GUIContent content, GUIStyle style) => new Rect(Vector2.zero, style.CalcSize(content));
        public static Rect GetLastRect() => new Rect(0f, 0f, 1f, 1f);
    }
}
