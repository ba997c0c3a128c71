using UnityEngine;
using VCC.Battle;

namespace VCC.UI;

public static class BattleScreen
{
    /// <summary>
    /// Records whether this class hid the HUD, so Leave never unhides a HUD the player hid.
    /// </summary>
    private static bool _hidHud;

    public static void Enter()
    {
        // the game's HUD is hidden only when the full battle screen is enabled
        if (!VccConfig.FullBattleScreen.Value)
            return;

        HideHud();
    }

    public static void Leave()
    {
        if (!_hidHud)
            return;
        _hidHud = false;
        if (global::Hud.instance != null)
            global::Hud.instance.m_userHidden = false;
    }

    private static void HideHud()
    {
        var hud = global::Hud.instance;
        if (hud == null || hud.m_userHidden)
            return;
        hud.m_userHidden = true;
        _hidHud = true;
    }

    public static void Draw(BattleSession s)
    {
        // This runs every frame, and HideHud does nothing while the HUD is already hidden.
        HideHud();

        // cinema bars at the top and bottom, drawn on repaint only
        var w = Hud.W;
        var h = Hud.H;
        // OnGUI runs once per event, so the bars are drawn only on Repaint.
        if (Event.current.type == EventType.Repaint)
        {
            // Each bar is 7% of the height, so 1080 gives 75.6 px.
            Bar(new Rect(0f, 0f, w, h * 0.07f), true);
            Bar(new Rect(0f, h - h * 0.07f, w, h * 0.07f), false);
        }

        BattleHud.Draw(s);
    }

    // the cinema bars: a solid black stripe with a soft fade toward the play area
    private static void Bar(Rect r, bool top)
    {
        var prev = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.92f);
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        // the fade: eight thin strips of the same black, each fainter, toward the play area
        var band = r.height * 0.6f;
        for (var i = 0; i < 8; i++)
        {
            var a = 0.92f * (1f - (i + 1) / 9f);
            GUI.color = new Color(0f, 0f, 0f, a * 0.5f);
            var y = top ? r.yMax + i * band / 8f : r.y - (i + 1) * band / 8f;
            GUI.DrawTexture(new Rect(r.x, y, r.width, band / 8f), Texture2D.whiteTexture);
        }

        // GUI.color is restored so later drawing is not tinted.
        GUI.color = prev;
    }
}
