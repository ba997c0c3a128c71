/*
 * Immediate-mode GUI helpers for a settings screen. Widgets lays rows out top to bottom by
 * advancing a caller-owned y through ref parameters. Each row draws its label and optional
 * description on the left and returns a rect on the right where the control goes. The toggle and
 * slider rows build on Row, accept both a mouse click and PadNav input, and return the new value
 * for the caller to store. WorldDraw draws lines and dots as stretched white textures, and can
 * project world points through a camera into GUI space divided by Hud.Scale. Helpers that tint
 * GUI.color put it back before returning.
 */
using System.Linq;
using UnityEngine;
using VCC.Care;
using VCC.Core;

namespace VCC.UI;

public static class Widgets
{
    /// <summary>
    /// Minimum row height; Row makes a row taller when its description wraps.
    /// </summary>
    public const float RowH = 50f;
    private static GUIStyle _label, _desc, _section;

    private static void Ensure()
    {
        // All three styles are built together on the first call, so a non-null _label means they
        // all exist; unlike the toast styles, they are never rebuilt afterwards.
        if (_label != null) return;
        _label = new(Styles.Body) { fontSize = 15, wordWrap = false, clipping = TextClipping.Clip };
        _desc = new(Styles.Body) { fontSize = 13, wordWrap = true, clipping = TextClipping.Clip };
        _desc.normal.textColor = new Color(0.9f, 0.8f, 0.62f);
        _section = new(Styles.Heading) { fontSize = 16, alignment = TextAnchor.LowerLeft };
        _section.normal.textColor = Theme.Orange;
    }

    public static void Section(ref float y, float x, float w, string title)
    {
        Ensure();
        // A section takes 36 px in all: 4 above, a 24 px heading, and a faint rule at +26, then y
        // moves on by 32.
        y += 4f;
        GUI.Label(new(x + 2f, y, w, 24f), title, _section);
        var prev = GUI.color;
        GUI.color = new(Theme.Beige.r, Theme.Beige.g, Theme.Beige.b, 0.3f);
        GUI.DrawTexture(new(x, y + 26f, w, 1f), Texture2D.whiteTexture);
        GUI.color = prev;
        y += 32f;
    }

    /// <summary>The settings' checkbox: a dark panel, an orange inlay when on. Not the engine's blue tick.</summary>
    public static void Checkbox(Rect box, bool on)
    {
        Ensure();
        var prev = GUI.color;
        // A translucent dark fill, then four 1 px beige edges drawn as thin strips.
        GUI.color = new(0f, 0f, 0f, 0.55f);
        GUI.DrawTexture(box, Texture2D.whiteTexture);
        GUI.color = new(Theme.Beige.r, Theme.Beige.g, Theme.Beige.b, 0.6f);
        GUI.DrawTexture(new(box.x, box.y, box.width, 1f), Texture2D.whiteTexture);
        GUI.DrawTexture(new(box.x, box.yMax - 1f, box.width, 1f), Texture2D.whiteTexture);
        GUI.DrawTexture(new(box.x, box.y, 1f, box.height), Texture2D.whiteTexture);
        GUI.DrawTexture(new(box.xMax - 1f, box.y, 1f, box.height), Texture2D.whiteTexture);
        if (on)
        {
            GUI.color = Theme.Orange;
            GUI.DrawTexture(new(box.x + 3f, box.y + 3f, box.width - 6f, box.height - 6f), Texture2D.whiteTexture);
            // a dark tick on the orange inlay
            var tick = new Color(0.12f, 0.07f, 0.03f);
            // The tick is two strokes placed in proportions of the box, (25%,52%) to (43%,72%) and
            // then up to (76%,30%), so it scales with any box size.
            WorldDraw.Line(new(box.x + box.width * 0.25f, box.y + box.height * 0.52f), new(box.x + box.width * 0.43f, box.y + box.height * 0.72f), tick, 2.5f);
            WorldDraw.Line(new(box.x + box.width * 0.43f, box.y + box.height * 0.72f), new(box.x + box.width * 0.76f, box.y + box.height * 0.3f), tick, 2.5f);
        }
        GUI.color = prev;
    }

    /// <summary>A settings checkbox and its label as one control. True when clicked.</summary>
    public static bool Check(Rect r, bool on, string label, string tip, GUIStyle style = null)
    {
        Ensure();
        Tip.Area(r, tip);
        // The box side is 20 px, or the rect height minus 4 when that is smaller; with an 18 px
        // rect it is 14 px, centred 2 px down.
        var s = Mathf.Min(20f, r.height - 4f);
        Checkbox(new(r.x, r.y + (r.height - s) / 2f, s, s), on);
        var lr = new Rect(r.x + s + 8f, r.y, r.width - s - 8f, r.height);
        GUI.Label(lr, label, style ?? new GUIStyle(_label) { alignment = TextAnchor.MiddleLeft });
        var pressed = PadNav.Item(r, GUI.enabled, out var pad);
        if (pad) Tip.Focused(tip);
        // The non-short-circuit | makes GUI.Button run even when a pad press already counted. The
        // invisible button covers the whole rect, so clicking the label toggles too.
        var clicked = GUI.Button(r, GUIContent.none, GUIStyle.none) | pressed;
        return clicked ? !on : on;
    }

    /// <summary>One settings row: the name, a word about it beneath, and room on the right for the control.</summary>
    public static Rect Row(ref float y, float x, float w, string label, string desc, float controlW = 200f, string tip = null)
        => Row(ref y, x, w, label, desc, controlW, tip, out _);

    public static Rect Row(ref float y, float x, float w, string label, string desc, float controlW, string tip, out Rect row)
    {
        Ensure();
        var textW = w - controlW - 28f;
        // Text gets the width left after the control and 28 px of padding. A description is at
        // least 18 px tall, or as tall as it wraps.
        var descH = string.IsNullOrEmpty(desc) ? 0f : Mathf.Max(18f, _desc.CalcHeight(new(desc), textW));
        // 5 px of padding, a 22 px label, the description and 5 px more: a one-line description
        // gives 50, and one wrapping to 36 px gives 68.
        var h = Mathf.Max(RowH, 5f + 22f + descH + 5f);
        row = new(x, y, w, h);
        if (row.Contains(Event.current.mousePosition))
        {
            var prev = GUI.color;
            GUI.color = new(1f, 0.85f, 0.55f, 0.07f);
            GUI.DrawTexture(row, Texture2D.whiteTexture);
            GUI.color = prev;
        }
        GUI.Label(new(x + 8f, y + 5f, textW, 22f), label, _label);
        if (!string.IsNullOrEmpty(desc))
            GUI.Label(new(x + 8f, y + 27f, textW, descH), desc, _desc);
        if (!string.IsNullOrEmpty(tip)) Tip.Area(row, tip);
        // Rows are separated by a 2 px gap.
        y += h + 2f;
        // The control rect is 30 px tall, centred vertically in the row, and sits 8 px in from the
        // right edge.
        return new(x + w - controlW - 8f, row.y + (h - 30f) / 2f, controlW, 30f);
    }

    public static bool ToggleRow(ref float y, float x, float w, string label, string desc, bool on, string tip = null)
    {
        // A 26 px control width makes the rect hold just the checkbox; drawing it 2 px down
        // centres 26 px inside the 30 px control height.
        var control = Row(ref y, x, w, label, desc, 26f, tip, out var row);
        Checkbox(new(control.x, control.y + 2f, 26f, 26f), on);
        var pressed = PadNav.Item(row, GUI.enabled, out var pad);
        if (pad) Tip.Focused(tip);
        var clicked = GUI.Button(row, GUIContent.none, GUIStyle.none) | pressed;
        return clicked ? !on : on;
    }

    public static float SliderRow(ref float y, float x, float w, string label, string desc, float value, float min, float max, float step, string valueText, string tip = null)
    {
        Ensure();
        var control = Row(ref y, x, w, label, desc, 290f, tip, out var row);
        // Of the 290 px control, the right 104 px hold the value text; the slider gets the rest
        // minus a 10 px gap.
        Styles.Fit(new(control.xMax - 104f, control.y, 104f, 30f), valueText, new GUIStyle(_label) { alignment = TextAnchor.MiddleRight }, 11);
        var dragged = GUI.HorizontalSlider(new(control.x, control.y + 8f, control.width - 114f, 16f), value, min, max);
        var nudged = PadNav.Slider(row, out var focused);
        // A pad nudge moves by the step or by 1% of the range, whichever is larger: range 0–500
        // with step 1 moves 5. Nudges are ignored while the GUI is disabled.
        if (nudged != 0 && GUI.enabled) dragged = Mathf.Clamp(value + nudged * Mathf.Max(step, (max - min) / 100f), min, max);
        if (focused) Tip.Focused(tip);
        // The result is snapped to a multiple of step: with step 0.5, a dragged 1.37 becomes 1.5.
        return Mathf.Round(dragged / step) * step;
    }
}

/// <summary>Draws lines and dots on the GUI, also at world points seen through a camera.</summary>
public static class WorldDraw
{
    /// <summary>Where a world point sits on the screen in GUI space; false when it is behind the camera.</summary>
    public static bool ToGui(Camera cam, Vector3 world, out Vector2 gui)
    {
        var p = cam.WorldToScreenPoint(world);
        // Screen y grows upward but GUI y grows downward, hence the flip; dividing by Hud.Scale
        // matches the scaled GUI coordinates.
        gui = new Vector2(p.x, Screen.height - p.y) / Hud.Scale;
        return p.z > 0.1f;
    }

    public static void Line(Camera cam, Vector3 a, Vector3 b, Color color, float width)
    {
        // A segment is dropped whole when either end is behind the camera.
        if (!ToGui(cam, a, out var ga) || !ToGui(cam, b, out var gb)) return;
        Line(ga, gb, color, width);
    }

    public static void Line(Vector2 a, Vector2 b, Color color, float width)
    {
        var d = b - a;
        var len = d.magnitude;
        // Segments shorter than half a pixel are skipped.
        if (len < 0.5f) return;
        var angle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
        var prevMat = GUI.matrix;
        var prevColor = GUI.color;
        // Moving a to the origin, rotating, and moving back turns a horizontal strip starting at a
        // toward b. Composing with the existing matrix keeps any GUI scaling in place.
        GUI.matrix = prevMat * Matrix4x4.TRS(a, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-a, Quaternion.identity, Vector3.one);
        GUI.color = color;
        // The strip is centred on the line across its width.
        GUI.DrawTexture(new(a.x, a.y - width / 2f, len, width), Texture2D.whiteTexture);
        GUI.color = prevColor;
        GUI.matrix = prevMat;
    }

    public static void Quad(Camera cam, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color, float width)
    {
        // Each edge projects on its own, so one corner behind the camera hides only the two edges
        // that touch it.
        Line(cam, a, b, color, width);
        Line(cam, b, c, color, width);
        Line(cam, c, d, color, width);
        Line(cam, d, a, color, width);
    }

    public static void Dot(Camera cam, Vector3 world, Color color, float size)
    {
        if (!ToGui(cam, world, out var g)) return;
        var prev = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(new(g.x - size / 2f, g.y - size / 2f, size, size), Texture2D.whiteTexture);
        GUI.color = prev;
    }
}
