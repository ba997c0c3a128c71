using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;
using VCC.Battle;
using VCC.Core;

namespace VCC.UI
{
    /// <summary>Draws the mod's screen-space UI each frame and decides the order Escape closes it in.</summary>
    public static class Hud
    {
        /// <summary>The scale everything is drawn at: the player's chosen size on top of the base, capped at what the screen allows.</summary>
        public static float Scale
        {
            get
            {
                // A missing setting counts as 1, and the setting is held to 0.75–2 before the base
                // and the screen's cap apply. At 1920x1080 with a setting of 1.5: 1.5 x 1 = 1.5,
                // capped by Fits at min(1080/760, 1920/1240), about 1.42.
                float chosen = Mathf.Clamp(VccConfig.UiScale?.Value ?? 1.0f, 0.75f, 2.0f);
                return Mathf.Min(chosen * BaseScale, Fits);
            }
        }

        /// <summary>True when the chosen size is more than the screen allows, so it is capped. The options say so, because a bigger setting doing nothing is unexplained.</summary>
        public static bool AtLargest => Mathf.Clamp(VccConfig.UiScale?.Value ?? 1.0f, 0.75f, 2.0f) * BaseScale > Fits + 0.001f;

        // The largest scale the screen allows: a 1240x760 layout fitted into the screen, never under 0.75.
        private static float Fits => Mathf.Max(0.75f, Mathf.Min(Screen.height / 760f, Screen.width / 1240f));

        /// <summary>What every size is relative to: seven eighths of how far the display's resolution is past 1920x1080, never under 1 and never over what fits.</summary>
        private static float BaseScale
        {
            get
            {
                // The display's resolution, not the window's, sets the base; the window only
                // limits it, through Fits.
                Resolution r = Screen.currentResolution;
                float fit = Mathf.Min(r.width / 1920f, r.height / 1080f);
                // At 3840x2160 the fit is 2, and 0.875 x 2 = 1.75, under that screen's cap of
                // about 2.84. At 1920x1080, 0.875 is raised to 1.
                return Mathf.Min(Mathf.Max(1.0f, 0.875f * fit), Fits);
            }
        }

        /// <summary>The screen's width in the scaled layout, so a centred panel and an anchor placed from either edge use the width as it is once the scale is applied.</summary>
        public static float W => Screen.width / Scale;
        /// <summary>See <see cref="W"/>: screen height over scale, matching the width.</summary>
        public static float H => Screen.height / Scale;
        /// <summary>True while a text box is taking the keyboard, set each frame from the focused control, so a key typed into a box isn't also read as a command.</summary>
        public static bool Typing { get; private set; }

        /// <summary>Whether anything is holding the cursor: the Collector, a world panel or a battle.</summary>
        public static bool Modal => CollectorPanel.Open || WorldPanelOpen || BattleManager.Active;

        /// <summary>The two panels opened from something in the world: the den and the wares.</summary>
        public static bool WorldPanelOpen => DenPanel.Open || WaresPanel.Open;

        /// <summary>Escape's priority: a key being named, then an open world panel, then a party creature's read-out, the Guide's and the Options' own overlays, and last the Collector itself, so one press backs out of one layer.</summary>
        public static void CloseTop()
        {
            // Naming a key comes first, so the Escape that abandons a binding closes nothing else.
            if (Keybinds.Active) { Keybinds.Cancel(); return; }
            // The key that cancelled a name also closes the panel, since both read the same GUI event.
            if (Keybinds.EndedThisFrame) return;
            // World panels are drawn after the Collector, so they sit on top of it and close
            // first.
            if (DenPanel.Open) { DenPanel.Close(); return; }
            if (WaresPanel.Open) { WaresPanel.Close(); return; }
            // Each CloseOverlay reports whether it closed something; only false moves on to the
            // next layer.
            if (PartyTab.CloseOverlay()) return;
            if (CollectorPanel.Open && CollectorPanel.Tab == CollectorPanel.GuideTabIndex && GuideTab.CloseOverlay()) return;
            if (CollectorPanel.Open && CollectorPanel.Tab == CollectorPanel.OptionsTabIndex && OptionsTab.CloseOverlay()) return;
            // Reached only when no other layer closed, so this press shuts the Collector itself.
            CollectorPanel.Close();
        }

        public static void Draw()
        {
            Player player = Player.m_localPlayer;
            // With no local player nothing is drawn, and the panels are marked closed so none
            // comes back open once there is a player again.
            if (player == null)
            {
                CollectorPanel.Open = false;
                DenPanel.Open = false;
                WaresPanel.Open = false;
                return;
            }
            Styles.Ensure();
            // Tip is begun before the panels and drawn after them, so what it draws lands over
            // every panel.
            Tip.Begin();
            // While the Collector is open, keyboard focus is dropped unless a tab wants the keyboard, so the key that opens the panel doesn't also land in a box.
            if (CollectorPanel.Open && !PartyTab.WantsKeyboard && !GuideTab.WantsKeyboard && !OptionsTab.WantsKeyboard) GUIUtility.keyboardControl = 0;
            // A focused box, or another text entry that blocks input, has the key, whatever it is.
            Typing = GUIUtility.keyboardControl != 0 || TextEntry.Blocking;
            // Everything below is drawn in the scaled layout.
            GUI.matrix = Matrix4x4.Scale(new Vector3(Scale, Scale, 1f));
            if (!(global::Hud.IsUserHidden() || Menu.IsVisible() || Compat.TowerDefenseMode) && !Modal)
            {
                CompanionHud.Draw(player);
                Toasts.Draw();
            }
            // The pause menu covers the whole screen with its own buttons, so underneath it the Collector takes no input at all.
            if (Menu.IsVisible()) { PadNav.EndFrame(); return; }
            // With the battle camera on and the Collector closed, right mouse button presses are used up here, so the panels below don't react to them.
            if (BattleCamera.Active && !CollectorPanel.Open && Event.current.button == 1)
            {
                EventType t = Event.current.type;
                if (t == EventType.MouseDown || t == EventType.MouseUp || t == EventType.MouseDrag) Event.current.Use();
            }
            // Drawing order is stacking order: the battle UI sits under the Collector, and the
            // world panels over both.
            if (BattleManager.Active) BattleUi.Draw();
            CollectorPanel.Draw(player);
            DenPanel.Draw(player);
            WaresPanel.Draw(player);
            Tip.Draw();
            // Past the early returns, so a frame the panels don't run (the pause menu, an exit) still ends the pad's held movement and lets the next frame fire again.
            PadNav.EndFrame();
        }
    }
}
