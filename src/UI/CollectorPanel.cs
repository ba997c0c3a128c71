/*
 * Draws a centered modal window over a dimmed screen while it is open. The window shows a pending
 * trade offer (or else a title), a row of six tab buttons with live counts, a Close button, the
 * selected tab's content and a key-hint footer. Open and Tab are shared static state: Show sets
 * both after hiding the inventory and den panel, Toggle reopens the last tab, and Close clears
 * party-tab state before hiding. Draw runs every GUI pass and does nothing while closed or while
 * text input is showing.
 */
using BepInEx.Configuration;
using UnityEngine;
using VCC.Companions;
using VCC.Core;
using VCC.Data;

namespace VCC.UI
{
    /// <summary>
    /// The main collector window: six tabs, a trade-offer strip in the title row
    /// while an offer is waiting, and a key-hint footer.
    /// </summary>
    public static class CollectorPanel
    {
        /// <summary>
        /// These indices follow the order of the tabs array in Draw, and the switch there relies on
        /// that match.
        /// </summary>
        public const int PartyTabIndex = 0;
        public const int CompendiumTabIndex = 1;
        public const int ChampionsTabIndex = 2;
        public const int StatsTabIndex = 3;
        public const int GuideTabIndex = 4;
        public const int OptionsTabIndex = 5;
        public const int TabCount = 6;

        public static bool Open;
        public static int Tab;
        private static GUIStyle _onTab;
        private static GUIStyle _onTabFrom;

        public static void Toggle()
        {
            if (Open) { Close(); return; }
            Show(Tab);
        }

        public static void Show(int tab)
        {
            // Without a local player the panel stays closed.
            if (Player.m_localPlayer == null) return;
            // Hides the inventory and den panel first, so only this window is showing.
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            DenPanel.Close();
            Open = true;
            Tab = tab;
        }

        public static void Close()
        {
            // Clears party-tab state and calls Keybinds.Cancel before Open drops.
            PartyTab.Reset();
            Keybinds.Cancel();
            Open = false;
        }

        /// <summary>Draws the panel while it is open and no text input is showing.</summary>
        public static void Draw(Player p)
        {
            if (!Open || TextInput.IsVisible()) return;

            // The window is capped at 1140 by 730 and keeps a 20 px margin on each side of smaller
            // screens; for example, Hud.W of 1000 gives w 960 and x 20, rounded to whole pixels.
            float w = Mathf.Min(1140f, Hud.W - 40f);
            float h = Mathf.Min(730f, Hud.H - 40f);
            Rect r = new Rect(Mathf.Round((Hud.W - w) / 2f), Mathf.Round((Hud.H - h) / 2f), w, h);

            Color prev = GUI.color;
            // Dims the whole screen with 35% black, then restores the previous color so later
            // drawing is unaffected.
            GUI.color = new Color(0f, 0f, 0f, 0.35f);
            GUI.DrawTexture(new Rect(0f, 0f, Hud.W, Hud.H), Texture2D.whiteTexture);
            GUI.color = prev;
            Styles.Box(r);

            // Only the first incoming offer is shown, and it takes the title's place.
            var offer = Trading.FirstIncoming;
            if (offer != null) DrawOffer(new Rect(r.x + 22f, r.y + 10f, r.width - 44f, 40f), offer);
            else GUI.Label(new Rect(r.x, r.y + 8f, r.width, 44f), "Creature Collector", Styles.Title);

            var totals = Compendium.Count();
            var tabs = new[]
            {
                ($"Party ({Roster.Count})",
                    "Your caught creatures and their stats: summon them, give commands, pick your battle team, fit saddles, heal, train, rename or release them."),
                ($"Compendium ({totals.Caught}/{totals.Listed})",
                    "Every creature in the world: what you've seen and caught, how rare, its stats, passive and ability."),
                ($"Champions ({Champions.RuneCount}/{Champions.All.Count})",
                    "The biome champions: who they are, where they stand, their teams, and the Runes you've earned from them."),
                ("Stats", "Your numbers: catches, shinies, companions, battles, eggs."),
                ("Guide", "How it all works: catching, levels, stats and bloodlines, companions, abilities, riding, care, battles, breeding, keys."),
                ("Options", "Spawn and shiny rates, catching, stats, companions, abilities, breeding, battles, cheats, display, keys and controller.")
            };
            // After reserving 170 px for the Close button and margins, the remaining width minus 6
            // px gaps is split among the tabs and capped at 196. At width 1140 that gives (1140 -
            // 170 - 36) / 6, about 155.7 px each.
            float tw = Mathf.Min(196f, (r.width - 170f - tabs.Length * 6f) / tabs.Length);
            for (int i = 0; i < tabs.Length; i++)
            {
                // A click sets Tab, and the switch below draws the new tab in the same pass.
                if (Styles.FitButton(new Rect(r.x + 22f + i * (tw + 6f), r.y + 56f, tw, 34f),
                        tabs[i].Item1, tabs[i].Item2, Tab == i ? OnTab : Styles.Button))
                    Tab = i;
            }
            // The tooltip names the gamepad binding while a pad is in use and the keyboard key
            // otherwise.
            string closeKey = PadBinds.Using ? "Close (" + PadBinds.Name(VccConfig.PadMenu) + " or B)"
                                             : "Close (" + Keybinds.Name(VccConfig.MenuKey.Value) + " or Escape)";
            // Returns right after Close, so no content is drawn once the panel is shut.
            if (Tip.Button(new Rect(r.xMax - 122f, r.y + 56f, 100f, 34f), "Close", closeKey, Styles.Button))
            { Close(); return; }

            // The content area starts below the tab row and leaves 34 px at the bottom for the
            // footer.
            Rect content = new Rect(r.x + 20f, r.y + 100f, r.width - 40f, r.height - 100f - 34f);
            switch (Tab)
            {
                case PartyTabIndex: PartyTab.Draw(content, p); break;
                case CompendiumTabIndex: CompendiumTab.Draw(content, p); break;
                case ChampionsTabIndex: ChampionsTab.Draw(content); break;
                case StatsTabIndex: StatsTab.Draw(content); break;
                case GuideTabIndex: GuideTab.Draw(content); break;
                // Options also catches any Tab value outside 0 to 4.
                default: OptionsTab.Draw(content); break;
            }
            GUIStyle footer = new GUIStyle(Styles.Body) { fontSize = 12, alignment = TextAnchor.MiddleCenter };
            footer.normal.textColor = Theme.Beige;
            // The footer is taller while a gamepad is in use.
            KeyHints.DrawFooter(new Rect(r.x, r.yMax - (PadBinds.Using ? 33f : 32f), r.width, PadBinds.Using ? 30f : 22f), footer);
        }

        /// <summary>
        /// The trade strip: who offers what, with Accept and Decline.
        /// </summary>
        private static void DrawOffer(Rect r, Trading.Incoming offer)
        {
            Styles.Card(r);
            var e = offer.Entry;
            Rect iconRect = new Rect(r.x + 6f, r.y + 2f, 36f, 36f);
            Icons.Draw(iconRect, Icons.Creature(e.prefab));
            if (e.shiny) Glyphs.DrawSparkle(new Rect(iconRect.xMax - 12f, iconRect.y - 2f, 14f, 14f), Glyphs.ShinyPink);
            // Seconds remaining, rounded up and never below zero.
            int left = Mathf.Max(0, Mathf.CeilToInt(offer.Until - Time.time));
            // A nickname is followed by the species name in parentheses.
            string creature = string.IsNullOrEmpty(e.nick) ? CreatureNames.Name(e.prefab) : e.nick + " (" + CreatureNames.Name(e.prefab) + ")";
            string text = $"<b>{offer.FromName}</b> offers you <color=#ffa03c>{creature}</color>, " +
                          $"{Text.Rarity(e.stars)}, Lv {e.lvl}" +
                          $"{(e.shiny ? " <color=#ff9ef5>shiny</color>" : "")}   <color=#bbbbbb>({left} s)</color>";
            GUIStyle body = new GUIStyle(Styles.Body) { fontSize = 15, alignment = TextAnchor.MiddleLeft };
            // The text width leaves room for the icon and the 236 px taken by the two buttons.
            Styles.Fit(new Rect(iconRect.xMax + 10f, r.y, r.width - iconRect.width - 30f - 236f, r.height), text, body, 11);
            if (Tip.Button(new Rect(r.xMax - 236f, r.y + 4f, 110f, r.height - 8f), "Accept", "It joins your Party.", Styles.Button)) Trading.Accept(offer);
            if (Tip.Button(new Rect(r.xMax - 118f, r.y + 4f, 110f, r.height - 8f), "Decline", "No thanks: it stays with them.", Styles.Button)) Trading.Decline(offer);
        }

        private static GUIStyle OnTab
        {
            get
            {
                // The cached style is reused only while Styles.Button is the same instance;
                // otherwise it is rebuilt, so the selected tab follows style changes.
                if (_onTab != null && _onTabFrom == Styles.Button) return _onTab;
                _onTabFrom = Styles.Button;
                _onTab = new GUIStyle(Styles.Button);
                // The selected tab takes the button's on-states for normal and hover, so it looks
                // pressed.
                _onTab.normal = Styles.Button.onNormal;
                _onTab.hover = Styles.Button.onHover;
                return _onTab;
            }
        }
    }
}
