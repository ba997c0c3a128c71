/*
 * Draws the mod's settings window with Unity's immediate-mode GUI, rebuilding it from scratch on
 * every Draw call. Draw lays out a search field, category chips and an advanced switch on the
 * left, then walks every setting in a fixed order inside a scroll view. Section and Sub set shared
 * static state that Shows reads to decide, row by row, whether a row passes the category, search
 * and advanced filters and whether a heading must be drawn first. Row helpers read a config entry,
 * draw its control and hand any change to Set, which marks the config dirty and sets a save time.
 * Tick must keep being called so the pending save happens after that delay, followed by a push of
 * server-owned changes through Jotunn's SynchronizationManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using VCC.Core;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.InputSystem;

namespace VCC.UI
{
    /// <summary>
    /// The settings screen, built by hand: category chips down the left, a list of sliders and
    /// toggles on the right.
    ///
    /// Every slider shows its value in words. Changes are saved to the config after a short delay,
    /// and server-synced settings are sent on to the server.
    /// </summary>
    public static class OptionsTab
    {
        /// <summary>
        /// Height of the scrolled list, measured at the end of each Draw and used as the content
        /// height on the next one; 1600 only serves the first frame, before any pass has measured
        /// it.
        /// </summary>
        private static float _contentH = 1600f;
        /// <summary>
        /// Scroll position of the list; it goes back to the top when the category changes, when the
        /// search text changes and on every DevShow call.
        /// </summary>
        private static Vector2 _scroll;
        private static readonly SearchField _search = new SearchField("Search...", 30);
        /// <summary>
        /// The search text seen on the previous pass; Draw compares it with the current text to
        /// notice a change.
        /// </summary>
        private static string _lastSearch = "";

        /// <summary>
        /// Chip order, and the names Shows compares against a section's category. A "(yours)"
        /// section falls under the chip without that suffix, so "Battles (yours)" shows under
        /// Battles. DevShow's prefix match takes the first name in this order.
        /// </summary>
        private static readonly string[] Categories =
        {
            "World", "Stats and bloodlines", "Catching", "Companions", "Breeding and young",
            "Champions", "Battles", "Cheats", "Display", "Controls",
        };

        /// <summary>The category on show; null shows them all.</summary>
        private static string _category;

        /// <summary>Which Controls tab is open; below zero until it's first chosen.</summary>
        private static int _controlsTab = -1;

        /// <summary>
        /// Values of _controlsTab, compared in Draw to pick which group of Controls rows runs.
        /// </summary>
        private const int KeyboardTab = 0, ControllerTab = 1;

        /// <summary>The search field has focus: the window must let them type.</summary>
        public static bool WantsKeyboard => _search.WantsKeyboard;

        /// <summary>Esc back once: put the search away first, then clear it, before it closes the window.</summary>
        public static bool CloseOverlay()
        {
            // Each call takes one step and returns true when it used the key. A focused search
            // holding text needs two presses, and only a third returns false so the caller can
            // close the window.
            if (_search.WantsKeyboard) { _search.Unfocus(); return true; }
            if (!_search.Empty) { _search.Clear(); return true; }
            return false;
        }

        /// <summary>
        /// A null becomes the empty string, so the field counts as having no search.
        /// </summary>
        public static void DevSearch(string text) => _search.Text = text ?? "";

        /// <summary>
        /// Switches the list from a typed command and returns a one-line report. Every command
        /// starts the list back at the top, including one that matches nothing.
        /// </summary>
        public static string DevShow(string what)
        {
            // Trimmed and lower-cased, so " Battles " and "battles" choose the same thing.
            var w = (what ?? "").Trim().ToLowerInvariant();
            _scroll = Vector2.zero;
            if (w == "all") { _category = null; return "options: all"; }
            if (w == "advanced on" || w == "advanced off")
            {
                // "advanced on" ends with "on" and "advanced off" does not, which is all that
                // tells the two apart here.
                VccConfig.ShowAdvancedOptions.Value = w.EndsWith("on");
                return "options: advanced " + (VccConfig.ShowAdvancedOptions.Value ? "shown" : "hidden");
            }
            // Checked before the prefix match, so "keyboard" and "controller" open the Controls
            // category on that tab rather than being read as a category prefix.
            if (w == "keyboard" || w == "controller") { _category = "Controls"; _controlsTab = w == "keyboard" ? KeyboardTab : ControllerTab; return "options: Controls, " + w + " tab"; }
            // First category that starts with the text wins: "c" picks Catching ahead of
            // Companions, Cheats and Controls. An empty command starts every name, so it picks
            // World.
            var pick = Categories.FirstOrDefault(c => c.ToLowerInvariant().StartsWith(w));
            // No match leaves the category as it was and lists the accepted commands.
            if (pick == null) return "options: no category '" + what + "'. Try: all, " + string.Join(", ", Categories) + ", advanced on|off, keyboard, controller";
            _category = pick;
            return "options: " + pick;
        }

        /// <summary>A player's own settings share their category with the server's.</summary>
        private static string CategoryOf(string section) => section.Replace(" (yours)", "");

        /// <summary>
        /// Starts a section. It draws nothing and leaves y where it is; the heading waits until
        /// Heading is called from the first row that shows. When the search hits the section name
        /// or its extra words, _sectionMatches lets every row under it through. It also clears any
        /// sub-group left over from the previous section.
        /// </summary>
        private static void Section(ref float y, float x, float w, string name, string words = null)
        {
            _section = name;
            _sectionCategory = CategoryOf(name);
            _sectionShown = false;
            _sectionMatches = !_search.Empty && PartyRules.Matches(_search.Text, name + " " + words);
            _subWords = null;
            _sub = null;
            _subShown = _subMatches = false;
        }

        /// <summary>
        /// A named group inside a section, with what a search runs against besides its label.
        /// </summary>
        private static void Sub(string heading, string words, bool headingBrowsing = true)
        {
            _sub = heading;
            _subWords = words;
            _subShown = false;
            _subHeadingBrowsing = headingBrowsing;
            // A search that hits the sub-heading or its words lets every row in the group through,
            // just as a section match does. Passing false for headingBrowsing keeps the heading
            // off screen unless a search is running.
            _subMatches = !_search.Empty && PartyRules.Matches(_search.Text, heading + " " + words);
        }

        /// <summary>
        /// A section heading shows once, and only if a row under it shows too: the first row
        /// that shows puts it there.
        /// </summary>
        private static void Heading(ref float y, float x, float w)
        {
            if (_sectionShown) return;
            // Widgets.Section receives y by ref, so the rows that follow start below the heading.
            Widgets.Section(ref y, x, w, _section);
            _sectionShown = true;
        }

        /// <summary>
        /// What the advanced-options setting hides: the fine-tuning behind a rate above it (bonus
        /// per level, heal seconds, hit-size percentages, the level a bonus stops at).
        ///
        /// Searching always finds the hidden settings, and the list says how many it hid.
        /// </summary>
        private static HashSet<ConfigEntryBase> _advanced;

        /// <summary>
        /// Built on first use and checked by entry reference, so the rows must pass these same
        /// ConfigEntry objects from VccConfig.
        /// </summary>
        private static HashSet<ConfigEntryBase> Advanced => _advanced ??= new HashSet<ConfigEntryBase>
        {
            VccConfig.ShinyComboLength, VccConfig.ShinyComboBonus, VccConfig.BiomeCompleteShinyBonus,
            VccConfig.WildStatsPerLevel, VccConfig.TradeRange, VccConfig.ArmorPerLevel,
            VccConfig.SpeedPerLevel, VccConfig.SpeedMaxBonus, VccConfig.BloodlineInheritChance,
            VccConfig.BossCatchMultiplier, VccConfig.UnawareCatchBonus, VccConfig.StunCatchBonus,
            VccConfig.CatchSkillCatchBonus, VccConfig.CatchSkillThrowBonus, VccConfig.CatchXp,
            VccConfig.CompanionStatsPerLevel, VccConfig.ShareXp, VccConfig.RosterHealSeconds,
            VccConfig.CareCooldownSeconds, VccConfig.LeashDistance, VccConfig.ShinyStatBonus,
            VccConfig.AbilityPowerScale, VccConfig.AbilityCooldownScale,
            VccConfig.BreedStarInheritChance, VccConfig.BreedShinyMultiplier,
            VccConfig.ChampionRematchMinutes, VccConfig.ChampionLevelOffset, VccConfig.ChampionXp, VccConfig.ChampionPriceMultiplier,
            VccConfig.BattleDamageScale, VccConfig.BattleMinHit, VccConfig.BattleMaxHit,
            VccConfig.BattleTurnSeconds, VccConfig.BattleMaxTurns, VccConfig.BattleIdleMinutes,
            VccConfig.BattleRunChance, VccConfig.BattleTeamXpShare, VccConfig.BattleMoveEvery,
            VccConfig.HudRange,
        };

        /// <summary>Settings the advanced switch hid in this pass, counted for the note under the list.</summary>
        private static int _hiddenAdvanced;

        private static bool HiddenAdvanced(ConfigEntryBase e)
        {
            // A row is hidden only when all three hold: the advanced switch is off, there is no
            // search, and the entry is in the set. A search therefore brings advanced rows back
            // whatever the switch says.
            if (VccConfig.ShowAdvancedOptions.Value || !_search.Empty || !Advanced.Contains(e)) return false;
            // Only counts rows that would otherwise show: any row while All is chosen, otherwise
            // only rows in the chosen category. The note under the list then gives the number that
            // turning the switch on would add here.
            if (_category == null || _category == _sectionCategory) _hiddenAdvanced++;
            return true;
        }

        /// <summary>
        /// Rich text is thrown away before matching, so a search can't find a row by its tags.
        /// The label, description, section heading and sub-heading are all there is to find
        /// anything by.
        /// </summary>
        private static string _section, _sectionCategory, _sub, _subWords;
        /// <summary>
        /// Set by Section and Sub, read by Shows. The two Shown flags keep each heading to at most
        /// one draw per section or group. The two Matches flags let a whole group through when the
        /// search hits its heading.
        /// </summary>
        private static bool _sectionShown, _sectionMatches, _subShown, _subMatches, _subHeadingBrowsing;

        /// <summary>Rows shown in this pass, so an empty search can say so.</summary>
        private static int _shownRows;

        /// <summary>
        /// Whether a row shows under the current category and search; if it does, its section
        /// heading and sub-heading go above it first.
        /// </summary>
        private static bool Shows(ref float y, float x, float w, string label, string desc)
        {
            // The category test uses the section name with " (yours)" stripped, so a player's own
            // section is filtered along with the server's section of the same name.
            if (_category != null && _sectionCategory != _category) return false;
            // Skipped when a section or sub match already let the row through. Otherwise the
            // search runs against the label, the description with its tags removed, the section,
            // the sub-heading and the sub's extra words.
            if (!_search.Empty && !_sectionMatches && !_subMatches
                && !PartyRules.Matches(_search.Text, label, Plain(desc), _section, _sub, _subWords)) return false;
            Heading(ref y, x, w);
            // The sub-heading goes above the first row of its group that shows. It is drawn always
            // while searching, and while browsing only for groups started with headingBrowsing
            // true.
            if (_sub != null && !_subShown && (!_search.Empty || _subHeadingBrowsing))
            {
                var heading = new GUIStyle(Styles.Body) { fontSize = 14, fontStyle = FontStyle.Bold };
                heading.normal.textColor = Theme.Beige;
                GUI.Label(new Rect(x + 8, y, w, 22), _sub, heading);
                y += 24;
                _subShown = true;
            }
            // Counted so Draw can tell, after the last row, that a search matched nothing.
            _shownRows++;
            _rowTop = y;  // where the row's control starts, for the pad icon below
            return true;
        }

        /// <summary>Top of the last row shown.</summary>
        private static float _rowTop;

        /// <summary>The Controls section's two tabs: keyboard keys and controller buttons.</summary>
        private static void ControlsTabs(ref float y, float x, float w)
        {
            Heading(ref y, x, w);
            // On first use the tab follows the input in use (PadBinds.Using). After that it keeps
            // whatever the player or DevShow last chose.
            if (_controlsTab < 0) _controlsTab = PadBinds.Using ? ControllerTab : KeyboardTab;
            const float bw = 150;
            if (Tip.Toggle(new Rect(x + 8, y, bw, 32), _controlsTab == KeyboardTab, "Keyboard", "The mod's keys.", Styles.Button)) _controlsTab = KeyboardTab;
            if (Tip.Toggle(new Rect(x + 8 + bw + 6, y, bw, 32), _controlsTab == ControllerTab, "Controller", "The mod's controller buttons.", Styles.Button)) _controlsTab = ControllerTab;
            var note = new GUIStyle(Styles.Body) { fontSize = 13, wordWrap = true };
            note.normal.textColor = new Color(0.75f, 0.7f, 0.6f);
            // The note starts after both 150-wide buttons and their gaps: x + 8 + 300 + 18, so x +
            // 326.
            float nx = x + 8 + 2 * bw + 18;
            GUI.Label(new Rect(nx, y, w - nx, 34), _controlsTab == KeyboardTab
                ? "Click a key's button, then press the key you want."
                : "Click a button to step to the next one (right-click goes back).", note);
            y += 42;
        }

        /// <summary>
        /// Drops everything between angle brackets, so "&lt;color=#ff8a7a&gt;(also
        /// X)&lt;/color&gt;" becomes "(also X)" and a search meets only the visible words.
        /// </summary>
        private static string Plain(string rich) => System.Text.RegularExpressions.Regex.Replace(rich ?? "", "<[^>]+>", "");

        /// <summary>
        /// Runs every frame. It draws the left column and the notice first, then the scrolled list,
        /// whose row calls run in a fixed order and each advance y by what they draw. The counters
        /// are reset before the first row, and the no-match and hidden-advanced notes come after
        /// the last.
        /// </summary>
        public static void Draw(Rect r)
        {
            // Asked every frame: the answer can change once the server's handshake is done.
            bool canEdit = CanEditServerSettings();

            var note = new GUIStyle(Styles.Body) { fontSize = 13, wordWrap = true };
            note.normal.textColor = Theme.Beige;

            _search.Draw(new Rect(r.x, r.y, 210, 30), "Find a setting by its name, what it does, or its section (breeding, shiny, controller...).");

            // Category chips sized to fit the window, between 26 and 38 pixels tall.
            int catCount = Categories.Length + 1;
            float catTop = r.y + 38, catW = 210;
            // The 11 chips (All plus ten categories) share the height left after the 38-pixel
            // search row and 44 pixels kept below, where the advanced checkbox sits. For a
            // 500-high window: (500 − 82) / 11 = 38. For 400: floor(318 / 11) = 28. For 300: 19,
            // clamped up to 26.
            float catH = Mathf.Clamp(Mathf.Floor((r.height - 38 - 44) / catCount), 26, 38);
            for (int i = 0; i < catCount; i++)
            {
                // Chip 0 is All, which stands for a null category; the others are offset by one
                // into Categories.
                string cat = i == 0 ? null : Categories[i - 1];
                bool chosen = _category == cat;
                var tip = cat == null ? "Every setting, section by section." : "Only the " + cat + " settings.";
                // A click on the chip already chosen changes nothing, so the scroll position is
                // kept.
                if (Tip.Toggle(new Rect(r.x, catTop + i * catH, catW, catH - 4), chosen, cat ?? "All", tip, Styles.Button) && !chosen)
                {
                    _category = cat; _scroll = Vector2.zero;
                }
            }
            // Advanced settings: the fine-tuning shown or hidden. Left at the bottom of the
            // category list.
            bool adv = VccConfig.ShowAdvancedOptions.Value;
            // Widgets.Check returns the box's new state, so a change shows up as a difference from
            // adv, and Set runs only then.
            if (Widgets.Check(new Rect(r.x + 4, catTop + catCount * catH + 8, 206, 30), adv, "Advanced settings",
                    "Show the fine-tuning settings too: exact bonuses, timings and battle numbers. A search always finds them.") != adv)
                Set(VccConfig.ShowAdvancedOptions, !adv);

            var body = new Rect(r.x + catW + 14, r.y, r.width - catW - 14, r.height);
            // Leaves 224 pixels on the right for the 210-wide reset button.
            GUI.Label(new Rect(body.x + 4, body.y - 2, body.width - 224, 36),
                canEdit ? "Changes apply at once. World and gameplay settings are shared with everyone on a server that runs the mod."
                        : "<color=#ff8a7a>This server sets the world and gameplay settings: only an admin can change them.</color> Your display options and keys are yours.", note);
            if (Tip.Button(new Rect(body.xMax - 210, body.y, 210, 30), "Reset all to defaults", "Every setting back to how the mod ships (keys too).", Styles.Small))
                ResetAll(canEdit);

            // A changed search moves the scroll back to the top; browsing without one is left where it is.
            _shownRows = _hiddenAdvanced = 0;
            // Only an actual change of text moves the list to the top; browsing keeps its place.
            if (_search.Text != _lastSearch) { _lastSearch = _search.Text; _scroll = Vector2.zero; }

            var viewport = new Rect(body.x, body.y + 40, body.width, body.height - 40);
            // 20 narrower than the viewport to leave room for the vertical bar, which the last
            // BeginScrollView argument keeps always on screen.
            var content = new Rect(0, 0, viewport.width - 20, _contentH);
            // Controller scrolling from PadNav is added before the scroll view reads the position.
            _scroll.y += PadNav.TakeScroll(viewport);
            _scroll = GUI.BeginScrollView(viewport, _scroll, content, false, true);

            // Inside the scroll view, coordinates start at 0, so rows are placed relative to the
            // content rather than the window.
            float x = 0, w = content.width, y = 0;

            Section(ref y, x, w, "World");
            // Server-owned rows pass canEdit; rows in the "(yours)" sections pass true, because
            // those settings belong to the player whatever the server says.
            LogInt(ref y, x, w, VccConfig.ShinyOdds, "Shiny odds", 1, 10000, v => $"1 in {v}", canEdit);
            Float(ref y, x, w, VccConfig.SpawnRateMultiplier, "Wild spawn rate", 0.1f, 10f, 0.1f, v => $"x{v:0.0}", canEdit);
            Float(ref y, x, w, VccConfig.StarChanceMultiplier, "Starred spawns", 0f, 10f, 0.1f, v => $"x{v:0.0}", canEdit);
            Int(ref y, x, w, VccConfig.ShinyComboLength, "Catch combo length", 0, 30, 1, v => v <= 0 ? "off" : $"{v} in a row", canEdit);
            Float(ref y, x, w, VccConfig.ShinyComboBonus, "Catch combo shiny bonus", 0f, 2f, 0.05f, v => $"+{v:0%}", canEdit);
            Float(ref y, x, w, VccConfig.BiomeCompleteShinyBonus, "Complete biome shiny bonus", 0f, 5f, 0.05f, v => $"+{v:0%}", canEdit);
            // The readout scales a fraction to a percentage: 0.015 reads "+1.5%".
            Float(ref y, x, w, VccConfig.WildStatsPerLevel, "Wild strength per level", 0f, 0.2f, 0.005f, v => $"+{v * 100:0.#}%", canEdit);

            // Trading and its range still sit in the World section; Sub only adds a heading and
            // search words.
            Sub("Trading", "trade players");
            Bool(ref y, x, w, VccConfig.AllowTrading, "Players can trade creatures", canEdit);
            Float(ref y, x, w, VccConfig.TradeRange, "Trade range", 3, 50, 1, v => $"{v:0} m", canEdit);

            Section(ref y, x, w, "Stats and bloodlines");
            Float(ref y, x, w, VccConfig.StatVariation, "Stat variation", 0f, 0.5f, 0.01f, v => v <= 0.001f ? "none" : $"±{v:0%}", canEdit);
            Float(ref y, x, w, VccConfig.BloodlineGrowth, "Bloodline growth", 0f, 0.9f, 0.05f, v => v <= 0.001f ? "none" : $"±{v:0%}", canEdit);
            Float(ref y, x, w, VccConfig.ArmorPerLevel, "Armor per level", 0f, 5f, 0.05f, v => $"+{v:0.##}", canEdit);
            Float(ref y, x, w, VccConfig.SpeedPerLevel, "Speed per level", 0f, 0.05f, 0.001f, v => $"+{v * 100:0.#}%", canEdit);
            Float(ref y, x, w, VccConfig.SpeedMaxBonus, "Most speed from levels", 0f, 1f, 0.05f, v => $"+{v:0%}", canEdit);
            Float(ref y, x, w, VccConfig.BloodlineInheritChance, "Young keep a bloodline", 0f, 1f, 0.05f, v => $"{v:0%}", canEdit);

            Section(ref y, x, w, "Catching");
            Float(ref y, x, w, VccConfig.CatchChanceMultiplier, "Catch chance", 0.1f, 10f, 0.1f, v => $"x{v:0.0}", canEdit);
            Float(ref y, x, w, VccConfig.BossCatchMultiplier, "Boss catch chance", 0.1f, 50f, 0.1f, v => $"x{v:0.0}", canEdit);
            Float(ref y, x, w, VccConfig.UnawareCatchBonus, "Sneak catch bonus", 1f, 3f, 0.05f, v => v <= 1.001f ? "off" : $"x{v:0.##}", canEdit);
            Float(ref y, x, w, VccConfig.StunCatchBonus, "Stun Arrow catch bonus", 0f, 1f, 0.01f, v => v <= 0.001f ? "off" : $"+{v:0%}", canEdit);
            Float(ref y, x, w, VccConfig.CatchSkillCatchBonus, "Catching skill: catch bonus", 0f, 1f, 0.01f, v => v <= 0.001f ? "off" : $"+{v:0%} at 100", canEdit);
            Float(ref y, x, w, VccConfig.CatchSkillThrowBonus, "Catching skill: throw speed", 0f, 2f, 0.05f, v => v <= 0.001f ? "off" : $"+{v:0%} at 100", canEdit);
            Bool(ref y, x, w, VccConfig.CatchLoot, "Loot from catches", canEdit);
            Float(ref y, x, w, VccConfig.CatchXp, "Catching gives XP", 0f, 5f, 0.05f, v => v <= 0.001f ? "off" : $"{v:0%}", canEdit);
            Bool(ref y, x, w, VccConfig.AllowBossCatch, "Bosses can be caught", canEdit);
            Int(ref y, x, w, VccConfig.RosterCapacity, "Party size limit", 10, 2000, 10, v => $"{v}", canEdit);

            Section(ref y, x, w, "Companions");
            Int(ref y, x, w, VccConfig.MaxActiveCompanions, "Companions out at once", 1, 5, 1, v => $"{v}", canEdit);
            Float(ref y, x, w, VccConfig.CompanionStatsPerLevel, "Strength per level", 0f, 0.2f, 0.005f, v => $"+{v * 100:0.#}%", canEdit);
            Int(ref y, x, w, VccConfig.MaxCompanionLevel, "Highest level", 10, 500, 5, v => $"{v}", canEdit);
            Float(ref y, x, w, VccConfig.XpMultiplier, "XP rate", 0f, 20f, 0.1f, v => $"x{v:0.0}", canEdit);
            Float(ref y, x, w, VccConfig.ShareXp, "XP from your kills", 0f, 1f, 0.05f, v => $"{v:0%}", canEdit);
            Float(ref y, x, w, VccConfig.FaintCooldownSeconds, "Faint rest", 0, 3600, 10, v => Text.Brief(v), canEdit);
            Float(ref y, x, w, VccConfig.RosterHealSeconds, "Heal while resting", 10, 7200, 10, v => Text.Brief(v), canEdit);
            Bool(ref y, x, w, VccConfig.BedHealsCompanions, "Sleeping heals the Party", canEdit);
            Float(ref y, x, w, VccConfig.CareCooldownSeconds, "Time between salves", 0, 60, 1, v => $"{v:0}s", canEdit);
            Float(ref y, x, w, VccConfig.LeashDistance, "Leash distance", 15, 200, 5, v => $"{v:0} m", canEdit);
            Float(ref y, x, w, VccConfig.ShinyStatBonus, "Shiny strength bonus", 0f, 2f, 0.05f, v => $"+{v:0%}", canEdit);
            Bool(ref y, x, w, VccConfig.AllowBossCompanions, "Bosses can be summoned", canEdit);
            Bool(ref y, x, w, VccConfig.CompanionsHuntAnimals, "Companions hunt animals", canEdit);

            Sub("Abilities", "passives ability perks");
            Bool(ref y, x, w, VccConfig.PassivesOn, "Companion passives", canEdit);
            Bool(ref y, x, w, VccConfig.AbilitiesOn, "Companion abilities", canEdit);
            Float(ref y, x, w, VccConfig.AbilityPowerScale, "Ability strength", 0f, 5f, 0.05f, v => $"x{v:0.##}", canEdit);
            Float(ref y, x, w, VccConfig.AbilityCooldownScale, "Ability rest time", 0.1f, 5f, 0.05f, v => $"x{v:0.##}", canEdit);

            Section(ref y, x, w, "Breeding and young", "growing up eggs den");
            // Stored in minutes but multiplied by 60 for Text.Brief, which the seconds-based rows
            // above also use; 90 reads as an hour and a half.
            Float(ref y, x, w, VccConfig.BreedingMinutes, "Time to an egg", 0.5f, 600, 0.5f, v => Text.Brief(v * 60), canEdit);
            Float(ref y, x, w, VccConfig.BreedStarInheritChance, "Stars passed on", 0f, 1f, 0.05f, v => $"{v:0%}", canEdit);
            Float(ref y, x, w, VccConfig.BreedShinyMultiplier, "Shiny parent bonus", 1f, 100f, 1f, v => $"x{v:0}", canEdit);
            Bool(ref y, x, w, VccConfig.AllowBossBreeding, "Bosses can breed", canEdit);
            Bool(ref y, x, w, VccConfig.HatchYoung, "Eggs hatch the young", canEdit);
            Int(ref y, x, w, VccConfig.GrowUpLevels, "Young grow up after", 0, 30, 1, v => v <= 0 ? "never" : $"{v} levels", canEdit);

            Section(ref y, x, w, "Champions");
            Bool(ref y, x, w, VccConfig.ChampionsOn, "Champions", canEdit);
            Choice(ref y, x, w, VccConfig.ChampionPlacement, "Where they stand", new[] { ChampionPlace.BossAltars, ChampionPlace.StartTemple }, v => v == ChampionPlace.BossAltars ? "At the boss altars" : "All at the start", canEdit);
            Bool(ref y, x, w, VccConfig.BossCatchNeedsRune, "Bosses need their Rune", canEdit);
            Bool(ref y, x, w, VccConfig.ChampionRematches, "Rematches", canEdit);
            Float(ref y, x, w, VccConfig.ChampionRematchMinutes, "Rematch wait", 0, 240, 5, v => v <= 0 ? "none" : Text.Brief(v * 60), canEdit);
            // Zero reads "as set", positives get a plus sign, and negatives already carry their
            // minus: 3 reads "+3", −5 reads "-5".
            Int(ref y, x, w, VccConfig.ChampionLevelOffset, "Champion team levels", -20, 20, 1, v => v == 0 ? "as set" : v > 0 ? $"+{v}" : $"{v}", canEdit);
            Float(ref y, x, w, VccConfig.ChampionXp, "XP from champions", 0f, 5f, 0.1f, v => $"x{v:0.0}", canEdit);
            Float(ref y, x, w, VccConfig.ChampionPriceMultiplier, "Wares prices", 0.1f, 5f, 0.1f, v => $"x{v:0.0}", canEdit);

            Section(ref y, x, w, "Battles");
            Bool(ref y, x, w, VccConfig.AllowBattles, "Turn-based battles", canEdit);
            Float(ref y, x, w, VccConfig.BattleDamageScale, "Battle hit strength", 0.1f, 5f, 0.1f, v => $"x{v:0.0}", canEdit);
            Float(ref y, x, w, VccConfig.BattleMinHit, "Smallest hit", 0f, 0.5f, 0.01f, v => $"{v:0%}", canEdit);
            Float(ref y, x, w, VccConfig.BattleMaxHit, "Biggest hit", 0.05f, 1f, 0.01f, v => $"{v:0%}", canEdit);
            Float(ref y, x, w, VccConfig.BattleTurnSeconds, "Lingering effects a turn", 0f, 10f, 0.5f, v => $"{v:0.#}s", canEdit);
            Int(ref y, x, w, VccConfig.BattleMaxTurns, "Turns before a draw", 0, 200, 5, v => v <= 0 ? "no limit" : v.ToString(), canEdit);
            Float(ref y, x, w, VccConfig.BattleIdleMinutes, "Waits for you", 0f, 60f, 1f, v => v <= 0.01f ? "for ever" : $"{v:0} min", canEdit);
            Float(ref y, x, w, VccConfig.BattleRunChance, "Chance to run", 0f, 1f, 0.05f, v => $"{v:0%}", canEdit);
            Float(ref y, x, w, VccConfig.BattleTeamXpShare, "Team XP share", 0f, 1f, 0.05f, v => $"{v:0%}", canEdit);
            Int(ref y, x, w, VccConfig.BattleMoveEvery, "Levels between new moves", 0, 30, 1, v => $"{v}", canEdit);
            Bool(ref y, x, w, VccConfig.BossBattles, "Bosses can be battled", canEdit);
            Bool(ref y, x, w, VccConfig.AutoBattleRaids, "Raids start auto battles", canEdit);

            Section(ref y, x, w, "Battles (yours)");
            Bool(ref y, x, w, VccConfig.AutoBattles, "Auto battles", true);
            Bool(ref y, x, w, VccConfig.FullBattleScreen, "Battle screen", true);
            Bool(ref y, x, w, VccConfig.BattleCamera, "Battle camera", true);
            Bool(ref y, x, w, VccConfig.BattleHints, "Move hints", true);
            Float(ref y, x, w, VccConfig.BattleSpeed, "Battle speed", 0.5f, 3f, 0.1f, v => $"x{v:0.0}", true);

            Section(ref y, x, w, "Cheats");
            Bool(ref y, x, w, VccConfig.InfiniteOrbs, "Infinite capture orbs", canEdit);
            Bool(ref y, x, w, VccConfig.InfiniteCareItems, "Infinite salves and draughts", canEdit);
            Bool(ref y, x, w, VccConfig.MercyHits, "Mercy hits for everyone", canEdit);

            Section(ref y, x, w, "Display (yours)");
            Bool(ref y, x, w, VccConfig.ShowAllHuds, "Show every nearby creature", true);
            Float(ref y, x, w, VccConfig.HudRange, "Name and level range", 5, 60, 1, v => $"{v:0} m", true);
            Bool(ref y, x, w, VccConfig.ShowCatchChance, "Show catch chances", true);
            Bool(ref y, x, w, VccConfig.ShowCaughtIcon, "Caught marker", true);
            Bool(ref y, x, w, VccConfig.ShinyAlert, "Shiny alert", true);
            Bool(ref y, x, w, VccConfig.ShinyPins, "Shiny map markers", true);
            Bool(ref y, x, w, VccConfig.ShowCompanionHud, "Companion panel", true);
            Bool(ref y, x, w, VccConfig.KeyHints, "Key hints", true);
            Bool(ref y, x, w, VccConfig.HuginTips, "Hugin's tips", true);
            // A button, so it has to show and hide the way a row does: it's hidden while you're
            // searching for something else or in another category.
            if (Shows(ref y, x, w, "Hugin's tips again", "Hugin tells you each tip once. This lets him tell them all again.")
                && Tip.Button(Widgets.Row(ref y, x, w, "Hugin's tips again", "Hugin tells you each tip once. This lets him tell them all again."),
                              "Show them again", "Forget which tips you've read (for this character).", Styles.Small))
            {
                // The count HuginTips.Reset returns picks the message: above zero it confirms,
                // otherwise it says nothing had been told yet.
                int n = HuginTips.Reset();
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, n > 0 ? "Hugin will tell you his tips again." : "Hugin hasn't told you any tips yet.");
            }
            // The readout says "max" whenever Hud.AtLargest holds, whatever percentage is stored.
            Float(ref y, x, w, VccConfig.UiScale, "Window size", 0.75f, 2f, 0.05f, v => Hud.AtLargest ? "max" : $"{v:0%}", true);

            Section(ref y, x, w, "Controls");
            // The two tabs appear only when browsing All or Controls without a search. A search
            // runs both groups, so one query can find a key and a pad button together.
            bool tabbed = _search.Empty && (_category == null || _category == "Controls");
            if (tabbed) ControlsTabs(ref y, x, w);
            if (!tabbed || _controlsTab == KeyboardTab)
            {
                // headingBrowsing is false because the tab already names the group; the heading
                // appears only in search results.
                Sub("Keyboard", "keys hotkeys", false);
                foreach (var b in Keybinds.All) KeyRow(ref y, x, w, b);
            }

            if (!tabbed || _controlsTab == ControllerTab)
            {
            Sub("Controller", "gamepad pad buttons", false);
            // With a controller in use the trigger is drawn as an icon after "Hold".
            float modTop = y;
            Bool(ref y, x, w, VccConfig.PadModifier, PadBinds.Using ? "Hold" : "Hold LT", true);
            if (PadBinds.Using && y > modTop)
            {
                var holdStyle = new GUIStyle(Styles.Body) { fontSize = 15 };
                // Placed just after the measured width of "Hold" in the 15-point style, so the
                // trigger icon reads as part of the label.
                PadIcons.Draw(new Rect(x + 8 + holdStyle.CalcSize(new GUIContent("Hold")).x + 6, _rowTop + 3, 120, 24),
                    new[] { "leftTrigger" }, holdStyle);
            }
            foreach (var b in PadBinds.All) PadRow(ref y, x, w, b);
            }

            // After every row has had its say, so the count is complete.
            if (!_search.Empty && _shownRows == 0)
            {
                var none = new GUIStyle(Styles.Body) { fontSize = 15, wordWrap = true };
                none.normal.textColor = new Color(0.75f, 0.7f, 0.6f);
                GUI.Label(new Rect(x + 8, y + 10, w - 16, 60),
                    _category != null ? $"No {_category} setting matches \"{_search.Text}\". Try All, or fewer words."
                                      : $"No setting matches \"{_search.Text}\". Try fewer words, or part of one.", none);
                y += 70;
            }

            // Fine-tuning settings were hidden: say how many, and offer the one switch.
            if (_hiddenAdvanced > 0)
            {
                var hint = new GUIStyle(Styles.Body) { fontSize = 14, wordWrap = true };
                hint.normal.textColor = new Color(0.75f, 0.7f, 0.6f);
                y += 8;
                // Words follow the count: 1 gives "1 more setting for fine-tuning here is hidden",
                // 3 gives "3 more settings ... are hidden"; "here" appears only when a category is
                // chosen.
                GUI.Label(new Rect(x + 8, y, w - 240, 40), $"{_hiddenAdvanced} more {(_hiddenAdvanced == 1 ? "setting" : "settings")} for fine-tuning {(_category != null ? "here " : "")}{(_hiddenAdvanced == 1 ? "is" : "are")} hidden: exact bonuses, timings and battle numbers.", hint);
                if (Tip.Button(new Rect(x + w - 220, y, 210, 30), "Show advanced settings", "Show every setting. Turn it off again under the list on the left.", Styles.Small))
                    Set(VccConfig.ShowAdvancedOptions, true);
                y += 44;
            }

            // Stored for the next frame's scroll view, since this frame's view was opened before
            // the height was known.
            _contentH = y + 10;
            GUI.EndScrollView();
        }

        /// <summary>
        /// Sets the list's vertical scroll directly; the next Draw shows it.
        /// </summary>
        public static void SetScroll(float y) => _scroll.y = y;

        /// <summary>Value notes in the config descriptions, which the row's readout already shows.</summary>
        private static readonly System.Text.RegularExpressions.Regex FileHint = new System.Text.RegularExpressions.Regex(@"\s*\((?:\d+(?:\.\d+)? = [±+\-]?\d+(?:\.\d+)?%|in (?:seconds|minutes|metres))\)");
        /// <summary>
        /// Strips a sentence that starts with a number and " = ", such as " 0 = off.", up to and
        /// including its full stop.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex FileNote = new System.Text.RegularExpressions.Regex(@"(?:^|\s)\d+(?:\.\d+)?%? = [^.]*\.");

        /// <summary>The description's first sentence: a row's caption has less room than the config file.</summary>
        private static string FirstSentence(string d)
        {
            // Cut at the first ". " only when it falls within 160 characters. "A. B." gives "A.";
            // text without ". ", or whose first stop comes later, is returned whole.
            int i = d.IndexOf(". ", StringComparison.Ordinal);
            return i > 0 && i < 160 ? d.Substring(0, i + 1) : d;
        }

        /// <summary>
        /// Both note patterns run on the first sentence only, and the trimmed result is the row's
        /// caption and search text.
        /// </summary>
        private static string Desc(ConfigEntryBase e) => Clean(FirstSentence(Raw(e)));
        /// <summary>
        /// The server-synced tag is taken out here; whether the player can edit is told instead by
        /// TipFor and the disabled control.
        /// </summary>
        private static string Raw(ConfigEntryBase e) => (e.Description?.Description ?? "").Replace(" (Server-synced.)", "");
        private static string Clean(string d) => FileNote.Replace(FileHint.Replace(d, ""), "").Trim();

        /// <summary>
        /// The row's label and caption are already on screen, so the tooltip adds what doesn't
        /// fit there: the rest of the wording and whether it's out of reach.
        /// </summary>
        private static string TipFor(ConfigEntryBase e, bool canEdit)
        {
            var raw = Raw(e);
            // FirstSentence returns a prefix of raw, so cutting at its length leaves the rest. A
            // one-sentence description leaves an empty note.
            string note = Clean(raw.Substring(FirstSentence(raw).Length));
            // The red line is joined by a newline only when there is already text before it.
            if (!canEdit) note += (note.Length > 0 ? "\n" : "") + "<color=#ff8a7a>Set by the server: only an admin can change it.</color>";
            return note;
        }

        /// <summary>
        /// Each click moves to the next value and wraps at the end. With two values, index 0 goes
        /// to 1 and 1 goes back to 0. A stored value missing from the list gives −1, and (−1 + 1 +
        /// n) % n sends it to the first value.
        /// </summary>
        private static void Choice<T>(ref float y, float x, float w, ConfigEntry<T> e, string label, T[] values, Func<T, string> fmt, bool canEdit)
        {
            if (HiddenAdvanced(e) || !Shows(ref y, x, w, label, Desc(e))) return;
            if (!Tip.Button(Widgets.Row(ref y, x, w, label, Desc(e), 200, TipFor(e, canEdit)), fmt(e.Value), canEdit ? "Click for the next choice." : "Only an admin can change this here.", Styles.Button, canEdit)) return;
            int at = Array.IndexOf(values, e.Value);
            Set(e, values[(at + 1 + values.Length) % values.Length]);
        }

        /// <summary>
        /// Reads the ConfigurationManager tag on the entry. A missing description or tag list makes
        /// the comparison with true false, so such entries count as the player's own.
        /// </summary>
        private static bool Synced(ConfigEntryBase e) => e.Description?.Tags?.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly) == true;

        /// <summary>
        /// A slider row for a decimal setting. While it can't be edited the control is drawn
        /// disabled, but the row still shows its value.
        /// </summary>
        private static void Float(ref float y, float x, float w, ConfigEntry<float> e, string label, float min, float max, float step, Func<float, string> fmt, bool canEdit)
        {
            if (HiddenAdvanced(e) || !Shows(ref y, x, w, label, Desc(e))) return;
            // A stored value outside the range widens it, so the slider shows what's actually set.
            min = Mathf.Min(min, e.Value);
            max = Mathf.Max(max, e.Value);
            // GUI.enabled is saved and put back, so one read-only row doesn't grey out the rows
            // after it.
            bool was = GUI.enabled; GUI.enabled = was && canEdit;
            float v = Widgets.SliderRow(ref y, x, w, label, Desc(e), e.Value, min, max, step, fmt(e.Value), TipFor(e, canEdit));
            GUI.enabled = was;
            // A change is written only when the slider moved by more than a hundredth of a step,
            // so for step 0.1 anything under 0.001 counts as no change.
            if (canEdit && Mathf.Abs(v - e.Value) > step * 0.01f) Set(e, Mathf.Clamp(v, min, max));
        }

        private static void Int(ref float y, float x, float w, ConfigEntry<int> e, string label, int min, int max, int step, Func<int, string> fmt, bool canEdit)
        {
            if (HiddenAdvanced(e) || !Shows(ref y, x, w, label, Desc(e))) return;
            min = Mathf.Min(min, e.Value);
            max = Mathf.Max(max, e.Value);
            bool was = GUI.enabled; GUI.enabled = was && canEdit;
            // The slider works in floats; rounding turns its position back into the whole number
            // that is compared and stored.
            int v = Mathf.RoundToInt(Widgets.SliderRow(ref y, x, w, label, Desc(e), e.Value, min, max, step, fmt(e.Value), TipFor(e, canEdit)));
            GUI.enabled = was;
            if (canEdit && v != e.Value) Set(e, Mathf.Clamp(v, min, max));
        }

        /// <summary>
        /// A whole number over a wide range: the slider moves on a log scale, and the result is
        /// rounded to a tidy number.
        /// </summary>
        private static void LogInt(ref float y, float x, float w, ConfigEntry<int> e, string label, int min, int max, Func<int, string> fmt, bool canEdit)
        {
            if (HiddenAdvanced(e) || !Shows(ref y, x, w, label, Desc(e))) return;
            // The lower end is kept at least 1, because the log of zero or a negative number has
            // no value.
            min = Mathf.Max(1, Mathf.Min(min, e.Value));
            max = Mathf.Max(max, e.Value);
            float lo = Mathf.Log(min), hi = Mathf.Log(max);
            float pos = Mathf.InverseLerp(lo, hi, Mathf.Log(Mathf.Max(min, e.Value)));
            bool was = GUI.enabled; GUI.enabled = was && canEdit;
            float p = Widgets.SliderRow(ref y, x, w, label, Desc(e), pos, 0, 1, 0.001f, fmt(e.Value), TipFor(e, canEdit));
            GUI.enabled = was;
            // Moves under half the slider's 0.001 step are treated as no change. This keeps a
            // value that Tidy would round differently from being rewritten.
            if (!canEdit || Mathf.Abs(p - pos) < 0.0005f) return;
            int v = Tidy(Mathf.RoundToInt(Mathf.Exp(Mathf.Lerp(lo, hi, p))));
            if (v != e.Value) Set(e, Mathf.Clamp(v, min, max));
        }

        /// <summary>Rounds down to a tidy step for its size, so the stored value reads cleanly.</summary>
        private static int Tidy(int v) => v >= 2000 ? v / 500 * 500 : v >= 200 ? v / 50 * 50 : v >= 20 ? v / 5 * 5 : v;

        /// <summary>
        /// A toggle row; like the slider rows, it shows disabled when the player can't edit it.
        /// </summary>
        private static void Bool(ref float y, float x, float w, ConfigEntry<bool> e, string label, bool canEdit)
        {
            if (HiddenAdvanced(e) || !Shows(ref y, x, w, label, Desc(e))) return;
            bool was = GUI.enabled; GUI.enabled = was && canEdit;
            bool v = Widgets.ToggleRow(ref y, x, w, label, Desc(e), e.Value, TipFor(e, canEdit));
            GUI.enabled = was;
            if (canEdit && v != e.Value) Set(e, v);
        }

        /// <summary>A key's label is its action; the key itself is a button: click it, press a key.</summary>
        private static void KeyRow(ref float y, float x, float w, Keybinds.Bind b)
        {
            // Keybinds.Conflict's text, when it returns any, is added to the caption in red. The
            // search sees that text too, once Plain strips the tags.
            var clash = Keybinds.Conflict(b);
            var desc = b.Description + (clash != null ? $"  <color=#ff8a7a>({clash})</color>" : "");
            if (!Shows(ref y, x, w, b.Label, desc)) return;
            var r = Widgets.Row(ref y, x, w, b.Label, desc, 200, "Click, then press the key you want. Escape cancels; Backspace clears it.");
            // Compared by reference with the entry being captured, so only that bind's button
            // reads "Press a key...".
            bool capturing = ReferenceEquals(Keybinds.Capturing, b.Entry);
            var text = capturing ? "<color=#ffd966>Press a key...</color>" : Keybinds.Name(b.Entry.Value);
            // A mouse click or a controller press through PadNav either starts capture for this
            // bind or cancels one already running.
            if (GUI.Button(r, text, Styles.Button) || PadNav.Item(r)) { if (capturing) Keybinds.Cancel(); else Keybinds.Begin(b.Entry); }
        }

        /// <summary>
        /// Must be called regularly: it does nothing until something is dirty and the save time set
        /// by Set, MarkChanged or ResetAll has passed. The flag is cleared before saving, so a
        /// failed save is logged once and not retried until the next change. The server push runs
        /// only after the save has been tried.
        /// </summary>
        public static void Tick()
        {
            if (!_dirty || Time.unscaledTime < _saveAt) return;
            _dirty = false;
            try { Plugin.Instance.Config.Save(); }
            catch (Exception ex) { VccLog.Warn("Couldn't save settings: " + ex.Message); }
            if (_syncDirty) { _syncDirty = false; SyncToServer(); }
        }

        /// <summary>
        /// Local singleplayer (and a dedicated server itself) can always change the settings;
        /// a hosted world only its admins. Once granted, all the server's sliders unlock.
        /// </summary>
        public static bool CanEditServerSettings()
        {
            // With no network or when this side is the server, the settings are this process's
            // own.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return true;
            try
            {
                if (SynchronizationManager.Instance.PlayerIsAdmin) return true;
                // Otherwise asked through Jotunn's own check of whether it manages this plugin's config.
                var m = HarmonyLib.AccessTools.Method(typeof(SynchronizationManager), "ShouldManageConfig", new[] { typeof(BepInEx.BaseUnityPlugin) });
                // Jotunn managing this plugin's config for this client means the server holds it,
                // so the answer is the negation.
                if (m != null) return !(bool)m.Invoke(SynchronizationManager.Instance, new object[] { Plugin.Instance });
            }
            catch (Exception ex) { VccLog.Debug("Admin check: " + ex.Message); }
            // Reached when Jotunn answers that it manages the config or throws, or when the method
            // isn't found. In each case the server settings stay locked.
            return false;
        }

        /// <summary>
        /// Asks Jotunn, by name through reflection, to send changed settings. Without a network it
        /// does nothing, and a missing method makes the ?. skip the call.
        /// </summary>
        private static void SyncToServer()
        {
            if (ZNet.instance == null) return;
            try { AccessTools.Method(typeof(SynchronizationManager), "SynchronizeChangedConfig")?.Invoke(SynchronizationManager.Instance, null); }
            catch (Exception ex) { VccLog.Warn("Couldn't send settings to the server: " + ex.Message); }
        }


        private static bool _dirty;
        private static bool _syncDirty;     // something that belongs to the server changed
        /// <summary>
        /// Unscaled time at which Tick may save, so the delay runs even when game time is slowed or
        /// paused.
        /// </summary>
        private static float _saveAt;

        /// <summary>
        /// The order a pad row steps through, wrapping at both ends. None comes first, so a bind
        /// can be cleared by stepping to it.
        /// </summary>
        private static readonly PadButton[] PadChoices =
        {
            PadButton.None, PadButton.A, PadButton.B, PadButton.X, PadButton.Y, PadButton.LB, PadButton.RB,
            PadButton.RT, PadButton.LeftStick, PadButton.RightStick, PadButton.DPadUp, PadButton.DPadDown,
            PadButton.DPadLeft, PadButton.DPadRight, PadButton.View,
        };

        /// <summary>
        /// A controller button: its label is what the mod does, its choice the pad button. A click
        /// steps to the next button, a right-click (or Shift) back to the previous one.
        /// </summary>
        private static void PadRow(ref float y, float x, float w, PadBinds.Bind b)
        {
            // Another bind on the same button is flagged in red; binds left on None never count as
            // a clash.
            var clash = PadBinds.All.FirstOrDefault(o => o != b && o.Entry.Value != PadButton.None && o.Entry.Value == b.Entry.Value);
            var desc = b.Description + (clash != null ? $"  <color=#ff8a7a>(also {clash.Label})</color>" : "");
            if (!Shows(ref y, x, w, b.Label, desc)) return;
            var r = Widgets.Row(ref y, x, w, b.Label, desc, 200, "Click (or A) for the next button; right-click goes back. " +
                (VccConfig.PadModifier.Value ? "Held with LT." : "Pressed on its own (Hold LT is off)."));

            // A right-click steps back a button.
            var cur = Event.current;
            // A right-click is detected by hand and marked used, so later controls in this frame
            // ignore that event.
            bool backward = cur.type == EventType.MouseDown && cur.button == 1 && r.Contains(cur.mousePosition);
            if (backward) cur.Use();

            // The button's icons when it has them, its name otherwise.
            var icons = PadIcons.Keys(b.Entry);
            // When the button has icons its text stays empty and the icons are drawn centred over
            // it.
            string name = icons.Count > 0 ? "" : PadBinds.Name(b.Entry);
            bool stepped = !backward && GUI.Button(r, name, Styles.Button);
            if (icons.Count > 0)
            {
                float h = r.height - 4;
                float iconsW = PadIcons.Width(icons, h);
                PadIcons.Draw(new Rect(r.x + (r.width - iconsW) / 2, r.y + (r.height - h) / 2, iconsW, h), icons, Styles.Button);
            }
            // +1 for a click or a controller press on the row, −1 for a right-click, 0 when
            // nothing happened.
            int dir = backward ? -1 : (stepped || PadNav.Item(r)) ? 1 : 0;
            if (dir == 0) return;

            // Holding Shift turns a forward click into a step back.
            if (dir > 0 && (Keyboard.current?.shiftKey.isPressed ?? false)) dir = -1;  // keyboard's walk-back
            int at = Array.IndexOf(PadChoices, b.Entry.Value);
            // A stored button missing from PadChoices is stepped from None.
            if (at < 0) at = 0;
            // Wraps around both ends: with 15 choices, stepping back from None gives (0 − 1 + 15)
            // % 15 = 14, which is View.
            Set(b.Entry, PadChoices[(at + dir + PadChoices.Length) % PadChoices.Length]);
        }

        /// <summary>
        /// The one place the row helpers write a value. Each call pushes the save a second later,
        /// so a dragged slider is saved once it has rested a second. Admin-only settings also set
        /// the flag that makes Tick send them to the server.
        /// </summary>
        private static void Set<T>(ConfigEntry<T> e, T value)
        {
            e.Value = value;
            _dirty = true;
            if (Synced(e)) _syncDirty = true;
            _saveAt = Time.unscaledTime + 1f;
        }

        /// <summary>A setting was changed elsewhere: save it soon.</summary>
        public static void MarkChanged()
        {
            // Only a first change sets the 0.2-second save time, so a save already waiting is not
            // put off. This path never marks anything for the server.
            if (!_dirty) _saveAt = Time.unscaledTime + 0.2f;
            _dirty = true;
        }

        private static void ResetAll(bool canEdit)
        {
            // The loop runs over a list copy of the config's entries.
            foreach (var kv in Plugin.Instance.Config.ToList())
            {
                var e = kv.Value;
                if (kv.Key.Section == "Dev") continue; // hidden options aren't reset by surprise
                if (Synced(e) && !canEdit) continue;  // a hosted player can't touch server settings: don't promise a reset that would just fail
                // The default is assigned through BoxedValue, which works for every entry type
                // without knowing its value type.
                e.BoxedValue = e.DefaultValue;
                if (Synced(e)) _syncDirty = true;
            }
            _dirty = true;
            // The save time is now, so the next Tick saves and, when server settings were reset,
            // pushes them at once.
            _saveAt = Time.unscaledTime;
        }
    }
}
