/*
 * Lays out the battle interface: a log line, then a bottom panel with the `s.Mine` card, the team
 * strip and the menu, and the `s.Wild` card near the top right. While the battle camera is active
 * it also adds a camera-control hint. `Draw` recomputes every rectangle from `Hud.W` and `Hud.H`
 * on each call and passes them to `BattleUi`. `CameraHint` shows a single text line for keyboard
 * play, or centred pad-icon and label pairs when `PadBinds.Using` is set, using a style built once
 * and cached.
 */
using System.Linq;
using UnityEngine;
using VCC.Battle;
using VCC.Core;

namespace VCC.UI;

public static class BattleHud
{
    private static GUIStyle _hint;

    // drawn along the bottom of the screen, with the wild creature's card at the top right
    public static void Draw(BattleSession s)
    {
        var centreX = Hud.W * 0.5f;
        // The panel is 220 tall, and 21 more below it is left free for the keyboard hint at `baseY
        // + 221`. For example, `Hud.H` 1080 gives `baseY` 839.
        var baseY = Hud.H - 220f - 21f;
        // Width is capped at 1000, with at least 20 of margin per side. `Hud.W` 900 gives `w` 860
        // and `x` 20.
        var w = Mathf.Min(1000f, Hud.W - 40f);
        var x = centreX - w / 2f;
        BattleUi.LogLine(new Rect(x, baseY - 54f, w, 48f), s);

        Styles.Box(new Rect(x, baseY, w, 220f));
        BattleUi.Card(new Rect(x + 12f, baseY + 12f, 310f, 120f), s.Mine, false);
        BattleUi.TeamStrip(new Rect(x + 12f, baseY + 142f, 310f, 64f), s);
        // The menu starts 336 in and is `w - 350` wide, so it stops 14 short of the panel's right
        // edge.
        BattleUi.MenuArea(new Rect(x + 336f, baseY + 14f, w - 350f, 192f), s);

        // The card is 32% of `Hud.W`, capped at 400: 1920 gives 400, while 1000 gives 320.
        var card = Mathf.Min(400f, Hud.W * 0.32f);
        BattleUi.Card(new Rect(Hud.W - card - 24f, 70f, card, 132f), s.Wild, true);
        // The pad hint sits 30 above the log line; the keyboard hint fills the gap under the
        // panel.
        if (BattleCamera.Active)
            CameraHint(PadBinds.Using ? new Rect(x, baseY - 54f - 30f, w, 26f) : new Rect(x, baseY + 221f, w, 19f));
    }

    private static void CameraHint(Rect r)
    {
        if (_hint == null)
        {
            _hint = new GUIStyle(Styles.Body)
            {
                fontSize = 14, alignment = TextAnchor.MiddleCenter, wordWrap = false
            };
            _hint.normal.textColor = new Color(Theme.Beige.r, Theme.Beige.g, Theme.Beige.b, 0.8f);
        }

        if (!PadBinds.Using)
        {
            GUI.Label(r, "Right-drag or A / D, W / S: turn the camera" +
                         (BattleCamera.Turned ? "   ·   Middle-click: back to the usual view" : ""), _hint);
            return;
        }

        var items = new System.Collections.Generic.List<(string, string)>
        {
            ("rightStick", "turn the camera"),
        };
        if (BattleCamera.Turned)
            items.Add(("rightStickPress", "back to the usual view"));
        var h = r.height;
        var left = new GUIStyle(_hint) { alignment = TextAnchor.MiddleLeft };
        // Each entry's width is the icon width at row height, plus a 4 gap, plus the label's text
        // width.
        var widths = items.Select(p => PadIcons.Width(new[] { p.Item1 }, h) + 4f + left.CalcSize(new GUIContent(p.Item2)).x).ToList();
        // Centres the row, with 24 between entries. Entries of 150 and 200 in a 1000-wide rect
        // start at (1000 - 350 - 24) / 2 = 313.
        var sx = r.x + (r.width - widths.Sum() - 24f * (items.Count - 1)) / 2f;
        for (var i = 0; i < items.Count; i++)
        {
            // The icon's returned width decides where the label begins.
            var icon = PadIcons.Draw(new Rect(sx, r.y, 60f, h), new[] { items[i].Item1 }, left);
            GUI.Label(new Rect(sx + icon + 4f, r.y, widths[i], h), items[i].Item2, left);
            sx += widths[i] + 24f;
        }
    }
}
