/*
 * Draws the party tab of an IMGUI window: a sortable, searchable list of caught creatures on the
 * left, and on the right either a detail card for the selected one or the pick-several release
 * panel. All state is static and lasts across frames: the selection, both scroll positions, the
 * open overlay (rename box, release confirmation or trade view), the picked set and a short flash
 * message. Each GUI pass goes through Draw, which resolves the selection, builds the filtered list
 * once per frame through Shown, and then hands off to DrawList and to DrawDetail or DrawPick.
 * Actions call into Roster, CompanionManager, Essence, Trading and BattleTeam, and their returned
 * messages are shown through Flash. Select, Reset and CloseOverlay are the only ways the overlays
 * get cleared from outside this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VCC.Care;
using VCC.Companions;
using VCC.Core;
using VCC.Data;
using VCC.Wild;

namespace VCC.UI
{
    /// <summary>
    /// Every caught creature, looked after: stats, XP and levels, bloodline and passive, summoning, renaming
    /// and releasing, and the care in your inventory (draughts and salves, feedable essence) used right here.
    /// </summary>
    public static class PartyTab
    {
        /// <summary>You're typing a name into the rename box: the window mustn't also read your keys and buttons.</summary>
        public static bool Renaming => _renaming;
        /// <summary>
        /// True while the rename box or the search box holds focus, so the caller can keep key
        /// presses from reaching anything else.
        /// </summary>
        public static bool WantsKeyboard => _renaming || _search.WantsKeyboard;

        /// <summary>
        /// Closes every overlay at once: the rename box, the release and bulk confirmations, the
        /// trade view and the search focus. Pick mode and the picked set are left as they are.
        /// </summary>
        public static void Reset()
        {
            // Goes through CloseRename so the rename box also loses focus and forgets its entry,
            // rather than only clearing the flag.
            CloseRename();
            _confirmRelease = null;
            _trading = null;
            _confirmBulk = false;
            _search.Unfocus();
        }
        /// <summary>
        /// Indexed by the Sort enum's integer value, so the order here must match the enum's
        /// declaration order at the bottom of the class.
        /// </summary>
        private static readonly string[] SortLabels = { "Newest", "Level", "Species", "Rarity", "Battle team" };
        private static Sort _sort = Sort.Recent;
        private static Vector2 _scroll, _detailScroll;
        /// <summary>
        /// Id of the creature shown in the detail card; Draw rewrites it every frame to whatever
        /// selection it resolves.
        /// </summary>
        private static string _selected;
        private static bool _renaming;
        /// <summary>
        /// Id of the creature whose single-release confirmation is open, or null when none is open.
        /// </summary>
        private static string _confirmRelease;
        private static string _trading;                // id of the creature being offered
        /// <summary>
        /// Message shown in the detail card in place of the status line until _flashUntil has
        /// passed.
        /// </summary>
        private static string _flash;
        private static float _flashUntil;

        /// <summary>
        /// Height the detail body took on the previous frame. It sizes the scroll content before
        /// this frame's body is drawn, and 400 is only the value used before the first draw.
        /// </summary>
        private static float _detailH = 400f;
        private static readonly SearchField _search = new SearchField("Search...", 30, true);
        /// <summary>Pick mode: click creatures to pick them, then release the lot at once (their essence added up).</summary>
        private static bool _pick;
        private static readonly HashSet<string> _picked = new HashSet<string>();
        /// <summary>
        /// True once the bulk Release button has been pressed, so the panel asks for confirmation
        /// before anything goes.
        /// </summary>
        private static bool _confirmBulk;
        /// <summary>
        /// The sorted and filtered list cached for the frame number in _shownFrame; -1 forces a
        /// rebuild on the next call.
        /// </summary>
        private static List<RosterEntry> _shown;
        private static int _shownFrame = -1;
        /// <summary>
        /// The entry the rename box is editing. DrawRename reopens the box whenever this differs
        /// from the creature being drawn.
        /// </summary>
        private static RosterEntry _renamingEntry;

        /// <summary>
        /// Sets the vertical scroll of either the detail card (detail true) or the list (detail
        /// false).
        /// </summary>
        public static void SetScroll(float y, bool detail)
        {
            if (detail) _detailScroll.y = y;
            else _scroll.y = y;
        }

        /// <summary>Pad D-pad: select the i-th creature in list order (clamped), scroll it into view and reset
        /// the detail view. Returns it, or null when the party is empty.</summary>
        public static RosterEntry SelectIndex(int i)
        {
            // Uses the sorted list without the search filter, so the index counts over the whole
            // party.
            var rows = Sorted(Roster.Entries);
            if (rows.Count == 0) return null;
            // The index is clamped into range; for example, with 10 creatures, i = 15 selects the
            // last one and i = -2 selects the first.
            var e = rows[Mathf.Clamp(i, 0, rows.Count - 1)];
            Select(e.id);
            Roster.Selected = e;
            // Places the row about 120 px below the top of the list: index 5 gives 5 * 64 - 120 =
            // 200, and the first rows clamp to 0.
            _scroll.y = Mathf.Max(0f, rows.IndexOf(e) * RowH - 120f);
            return e;
        }
        /// <summary>First open layer a back press should close: the search box, the rename box, the trade view,
        /// a confirmation, then pick mode. False when nothing's open.</summary>
        public static bool CloseOverlay()
        {
            // Checked from the innermost layer outward, so a single back press closes only one
            // layer, and the pick set is cleared only when nothing else was open.
            if (_search.WantsKeyboard) { _search.Unfocus(); return true; }
            if (_renaming) { CloseRename(); return true; }
            if (_trading != null) { _trading = null; return true; }
            if (_confirmRelease != null) { _confirmRelease = null; return true; }
            if (_confirmBulk) { _confirmBulk = false; return true; }
            if (_pick) { _pick = false; _picked.Clear(); return true; }
            return false;
        }
        public static void Select(string id)
        {
            // The detail scroll goes back to the top only when a different creature is picked;
            // selecting the same one again keeps its position.
            if (id != _selected) _detailScroll = Vector2.zero;
            _selected = id;
            // Any open overlay belongs to the previous creature, so rename, release confirmation
            // and trade are all closed here.
            if (_renaming) CloseRename();
            _confirmRelease = null;
            _trading = null;
        }

        /// <summary>Opens an overlay on the selected (or focused) creature, for completeness checks.</summary>
        public static void DevOverlay(string which)
        {
            // Falls back to the roster's own selection when the id stored here no longer matches
            // an entry.
            var e = Roster.Get(_selected) ?? Roster.Selected;
            if (e == null) return;
            // Any value other than "rename" opens the release confirmation.
            if (which == "rename") OpenRename(e);
            else _confirmRelease = e.id;
        }

        /// <summary>Completeness check: the search box's text.</summary>
        public static void DevSearch(string text) { _search.Text = text ?? ""; _shownFrame = -1; }

        /// <summary>Completeness check: pick mode, with these rows of the shown list ticked.</summary>
        public static void DevPick(List<int> places)
        {
            // The picked set and bulk confirmation start fresh on every call, and pick mode turns
            // on only when at least one place is given.
            _picked.Clear();
            _confirmBulk = false;
            _pick = places.Count > 0;
            var shown = Shown(Roster.Entries);
            // Places are indexes into the currently shown list, and any at or past its end are
            // ignored.
            foreach (var i in places) if (i < shown.Count) _picked.Add(shown[i].id);
        }

        public static void Flash(string msg)
        {
            // Null or empty messages are dropped, so calls that return null on success flash
            // nothing and leave the current flash alone.
            if (string.IsNullOrEmpty(msg)) return;
            _flash = msg;
            // Unscaled time, so the 4 seconds keep running even when the game's time scale is
            // slowed or paused.
            _flashUntil = Time.unscaledTime + 4f;
        }

        public static void Draw(Rect r, Player p)
        {
            var all = Roster.Entries;
            // With no creatures at all, only the how-to-catch card is drawn and the rest of the
            // frame is skipped.
            if (all.Count == 0) { Empty(r); return; }

            var shown = Shown(all);
            // Falls back from the stored id, to the roster's selection, to the first shown row,
            // and then to the first entry when the search hides everything.
            var selected = Roster.Get(_selected) ?? Roster.Selected ?? (shown.Count > 0 ? shown[0] : all[0]);
            // Writes the resolved id back, so later frames and actions use the same creature even
            // if it came from a fallback.
            _selected = selected.id;

            // The list takes 42% of the width, rounded down, and the detail panel gets the rest
            // after a 14 px gap; at 1000 px that is 420 and 566.
            float listW = Mathf.Floor(r.width * 0.42f);
            var list = new Rect(r.x, r.y, listW, r.height);
            var detail = new Rect(r.x + listW + 14f, r.y, r.width - listW - 14f, r.height);

            DrawList(list, shown, selected, all.Count);
            // In pick mode the right side is the bulk-release panel, and the detail card is not
            // drawn at all.
            if (_pick) DrawPick(detail, shown, p);
            else DrawDetail(detail, selected, p);
        }

        private static List<RosterEntry> Shown(List<RosterEntry> all)
        {
            // Built once per Unity frame. Several IMGUI passes (layout, repaint, input) share the
            // cached list, so any change to sort or search shows up on the next frame.
            if (_shown != null && _shownFrame == Time.frameCount) return _shown;
            _shownFrame = Time.frameCount;
            var sorted = Sorted(all);
            // With no search text the sorted list is cached and returned without filtering.
            if (_search.Empty) return _shown = sorted;
            var team = BattleTeam.Ids;
            // A single timestamp for the whole filter, so every entry's fainted check is made
            // against the same moment.
            long now = Codec.Now();
            // Each entry passes when PartyRules.Matches accepts the search text against its set of
            // words.
            return _shown = sorted.Where(x => PartyRules.Matches(_search.Text, Words(x, team, now))).ToList();
        }

        /// <summary>Everything a search word can hit: name, kind, rarity, biome, bloodline, and states in words
        /// (shiny, locked, team, out, fainted, hatched...).</summary>
        private static IEnumerable<string> Words(RosterEntry e, IReadOnlyList<string> team, long now)
        {
            // The nickname and bloodline name can be null or empty; they are passed to the matcher
            // as they are.
            yield return e.nick;
            yield return CreatureNames.Name(e.prefab);
            yield return Text.Rarity(e.stars);
            yield return e.biome;
            yield return Bloodlines.Get(e.bloodline)?.name;
            if (e.shiny) yield return "shiny";
            if (e.locked) yield return "locked";
            if (e.bred) yield return "hatched";
            // The team list is read once in Shown and passed in, rather than fetched again for
            // every entry.
            if (team.Contains(e.id)) yield return "team";
            if (CompanionManager.IsOut(e.id)) yield return "out";
            if (e.IsFainted(now)) yield return "fainted";
            if (e.AtDen) yield return "den";
            // Any creature that still has an adult form to grow into counts as young.
            if (Growth.AdultOf(e) != null) yield return "young";
        }

        private static void Empty(Rect r)
        {
            // Shown only when the roster is completely empty, not when the search filters
            // everything out.
            Styles.Card(r);
            var msg = new GUIStyle(Styles.Body) { fontSize = 16, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            GUI.Label(new Rect(r.x + 60f, r.y + 40f, r.width - 120f, r.height - 80f),
                "<size=22><color=#ffa03c>Your party is empty</color></size>\n\n"
                + "Craft <b>Snare Orbs</b> at a workbench (wood, resin and leather scraps).\n"
                + "Equip one, weaken a creature, and throw it. Weaker, sleeping or staggered creatures are easier to catch.\n\n"
                + "Better orbs come with each biome: Bronze, Iron, Silver, Black Metal, Eitr, Flametal and Rime.\n"
                + "Even bosses can be caught, if you're very lucky.", msg);
        }

        private static List<RosterEntry> Sorted(List<RosterEntry> all)
        {
            // Each ordering returns a new list, so sorting never reorders Roster.Entries itself.
            switch (_sort)
            {
                // Highest level first, and within a level the most XP first.
                case Sort.Level: return all.OrderByDescending(x => x.lvl).ThenByDescending(x => x.xp).ToList();
                case Sort.Species: return all.OrderBy(x => CreatureNames.Name(x.prefab)).ThenByDescending(x => x.lvl).ToList();
                // Booleans sort false before true, so descending order puts shiny creatures first,
                // then more stars, then higher level.
                case Sort.Rarity: return all.OrderByDescending(x => x.shiny).ThenByDescending(x => x.stars).ThenByDescending(x => x.lvl).ToList();
                case Sort.Team:
                {
                    // Battle team first, in the order they're sent out; the rest by level
                    var team = BattleTeam.Ids;
                    // Returns the creature's slot on the battle team, or int.MaxValue for one that
                    // isn't on it. For a team of [b, a], a sorts at 1, b at 0, and everyone else
                    // after both.
                    int OnTeam(RosterEntry x) { for (int i = 0; i < team.Count; i++) if (team[i] == x.id) return i; return int.MaxValue; }
                    return all.OrderBy(OnTeam).ThenByDescending(x => x.lvl).ThenByDescending(x => x.xp).ToList();
                }
                // Sort.Recent, the default, orders by catch time, newest first.
                default: return all.OrderByDescending(x => x.caught).ToList();
            }
        }

        // ----- List -----

        private const float RowH = 64f;

        private static void DrawList(Rect r, List<RosterEntry> entries, RosterEntry selected, int total)
        {
            var small = new GUIStyle(Styles.Body) { fontSize = 14 };
            small.normal.textColor = Theme.Beige;

            // Roster capacity from the config, used in the count line and for the over-the-limit
            // warning.
            int cap = VccConfig.RosterCapacity.Value;
            // With a search that hides some rows this reads, say, "5 of 40 shown"; otherwise it
            // reads "40 / 50 caught".
            string counts = entries.Count < total ? $"{entries.Count} of {total} shown" : $"{total} / {cap} caught";
            // Creatures that have been offered in a trade and are on their way out; the
            // recipients' names appear once each.
            var gone = Trading.OnTheirWay.ToList();
            if (gone.Count > 0)
                counts += $"  <color=#ffcf7a>· {gone.Count} on the way to {string.Join(", ", gone.Select(o => o.toName).Distinct())}</color>";
            // The count leaves 172 px on the right for the sort button.
            Styles.Fit(new Rect(r.x + 4f, r.y, r.width - 172f, 28f), counts + (total > cap ? "  <color=#ff8a7a>(over the limit)</color>" : ""), small);
            if (Tip.Button(new Rect(r.xMax - 164f, r.y, 164f, 28f), "Sort: " + SortLabels[(int)_sort],
                "Newest first, highest level, by species, rarest first, or your battle team first (in the order they're sent out).", Styles.Small))
                _sort = (Sort)(((int)_sort + 1) % SortLabels.Length);

            DrawSearch(new Rect(r.x, r.y + 34f, r.width, 28f));

            var scrollArea = new Rect(r.x, r.y + 68f, r.width, r.height - 68f);
            // When the search matches nothing, a message replaces the list and no scroll view is
            // opened.
            if (entries.Count == 0)
            {
                var none = new GUIStyle(Styles.Body) { fontSize = 14, alignment = TextAnchor.UpperCenter, wordWrap = true };
                none.normal.textColor = new Color(0.75f, 0.7f, 0.6f);
                GUI.Label(new Rect(scrollArea.x + 10f, scrollArea.y + 20f, scrollArea.width - 20f, 60f),
                    $"Nothing in your party matches \"{_search.Text}\".", none);
                return;
            }
            // The scroll content is one row height per entry; 18 px is left for the vertical
            // scrollbar.
            var viewport = new Rect(0f, 0f, scrollArea.width - 18f, entries.Count * RowH);
            // Pad scrolling is added before BeginScrollView, which then clamps it along with any
            // mouse scrolling.
            _scroll.y += PadNav.TakeScroll(scrollArea);
            // The vertical scrollbar is forced on only when the rows are taller than the visible
            // area.
            _scroll = GUI.BeginScrollView(scrollArea, _scroll, viewport, false, viewport.height > scrollArea.height);

            // Only the visible rows, plus one extra on each side, are drawn. At scroll 300 with a
            // 400 px area: first = floor(300/64) - 1 = 3, last = ceil(700/64) + 1 = 12, clamped to
            // the last index.
            int first = Mathf.Max(0, Mathf.FloorToInt(_scroll.y / RowH) - 1);
            int last = Mathf.Min(entries.Count - 1, Mathf.CeilToInt((_scroll.y + scrollArea.height) / RowH) + 1);
            // One timestamp for the whole list, so all rows compute fainted and resting state
            // against the same moment.
            long now = Codec.Now();
            for (int i = first; i <= last; i++)
            {
                var e = entries[i];
                // Each row is 6 px shorter than RowH, which leaves a gap between cards.
                var row = new Rect(0f, i * RowH, viewport.width, RowH - 6f);
                // In pick mode the highlight means ticked; otherwise it marks the selected
                // creature.
                DrawRow(row, e, _pick ? _picked.Contains(e.id) : e.id == selected.id, now);
                // An invisible button over the whole row catches mouse clicks, and PadNav.Item
                // catches the pad's confirm.
                if (GUI.Button(row, GUIContent.none, GUIStyle.none) || PadNav.Item(row))
                {
                    // Clicking a row moves focus off the search box, so typing stops going into
                    // it.
                    _search.Unfocus();
                    if (_pick)
                    {
                        // Toggles the tick: Remove returns false when the id wasn't picked, and
                        // then the id is added.
                        if (!_picked.Remove(e.id)) _picked.Add(e.id);
                        // Any change to the picks cancels a pending bulk confirmation, so the
                        // count being confirmed always matches what is picked.
                        _confirmBulk = false;
                    }
                    else { Select(e.id); Roster.Selected = e; }
                }
            }
            GUI.EndScrollView();
        }

        /// <summary>The party's search box with the pick-several toggle beside it.</summary>
        private static void DrawSearch(Rect r)
        {
            // The search box takes the width left after a 96 px Pick toggle and an 8 px gap.
            float pickW = 96f, gap = 8f;
            _search.Draw(new Rect(r.x, r.y, r.width - pickW - gap, r.height),
                "Find creatures by name, kind, rarity, biome or bloodline, or words like shiny, locked, team, out or hatched.");
            string pick = _pick ? "Pick is on: click creatures to pick them, then release them together on the right. Click again (or Escape) to stop."
                                : "Pick several creatures to release at once, for their spirit essence.";
            bool was = _pick;
            _pick = Tip.Toggle(new Rect(r.xMax - pickW, r.y, pickW, r.height), _pick, "Pick", pick, Styles.Small);
            // Turning pick mode on or off clears the picks and calls Reset, which also closes
            // rename, confirmations, trade and search focus.
            if (_pick != was) { _picked.Clear(); _confirmBulk = false; Reset(); }
        }

        private static void DrawRow(Rect row, RosterEntry e, bool selected, long now)
        {
            Styles.Card(row);
            // Selected rows get a stronger orange wash (alpha 0.18) than rows the mouse is only
            // over (0.07).
            if (selected || row.Contains(Event.current.mousePosition))
            {
                var saved = GUI.color;
                GUI.color = new Color(1f, 0.7f, 0.3f, selected ? 0.18f : 0.07f);
                GUI.DrawTexture(row, Texture2D.whiteTexture);
                GUI.color = saved;
            }
            var iconRect = new Rect(row.x + 6f, row.y + 6f, 46f, 46f);
            Icons.Draw(iconRect, Icons.Creature(e.prefab));
            if (e.shiny) Glyphs.DrawSparkle(new Rect(iconRect.xMax - 14f, iconRect.y - 2f, 16f, 16f), Glyphs.ShinyPink);
            if (e.locked) Glyphs.DrawLock(new Rect(iconRect.xMax - 12f, iconRect.yMax - 14f, 12f, 15f), new Color(1f, 0.85f, 0.4f));
            // In pick mode the check box shows whether the creature is ticked, since `selected`
            // carries the picked state there.
            if (_pick) Glyphs.Check(new Rect(iconRect.x - 2f, iconRect.y - 2f, 16f, 16f), selected);
            var team = BattleTeam.Ids;
            // Shows the creature's battle-team slot, counted from 1, over its icon; the loop stops
            // at the first match.
            for (int i = 0; i < team.Count; i++)
                if (team[i] == e.id)
                {
                    var tag = new GUIStyle(Styles.Body) { fontSize = 11, alignment = TextAnchor.LowerLeft };
                    tag.normal.textColor = new Color(1f, 0.85f, 0.4f);
                    GUI.Label(new Rect(iconRect.x - 2f, iconRect.y, iconRect.width, iconRect.height + 4f), $"#{i + 1}", tag);
                    break;
                }

            float tx = row.x + 60f, tw = row.width - 66f;
            var name = new GUIStyle(Styles.Heading) { fontSize = 15 };
            name.normal.textColor = e.shiny ? Glyphs.ShinyPink : Theme.Orange;
            string nameTxt = CompanionManager.DisplayName(e);
            // Stars take 13 px each, so the name's width shrinks by that much; three stars leave
            // tw - 70 - 39 for the name.
            float starsW = e.stars * 13f;
            Styles.Fit(new Rect(tx, row.y + 4f, tw - 70f - starsW, 22f), nameTxt, name);
            Glyphs.Stars(tx + tw - 70f - starsW, row.y + 9f, 12f, e.stars);
            var lvl = new GUIStyle(Styles.Body) { fontSize = 14, alignment = TextAnchor.MiddleRight };
            lvl.normal.textColor = new Color(1f, 0.85f, 0.4f);
            GUI.Label(new Rect(tx + tw - 66f, row.y + 4f, 62f, 22f), $"Lv {e.lvl}", lvl);

            var bottom = new GUIStyle(Styles.Body) { fontSize = 12 };
            bottom.normal.textColor = Theme.Text;
            // A nicknamed creature shows its species under the name; an unnamed one already shows
            // its species as its name, so the rarity word goes here instead.
            string sub = string.IsNullOrEmpty(e.nick) ? Text.Rarity(e.stars) : CreatureNames.Name(e.prefab);
            Styles.Fit(new Rect(tx, row.y + 26f, tw - 110f, 18f), sub, bottom);

            var status = new GUIStyle(bottom) { alignment = TextAnchor.MiddleRight, richText = true };
            GUI.Label(new Rect(tx + tw - 150f, row.y + 26f, 146f, 18f), Status(e, now), status);

            // Xp bar
            long need = Leveling.XpToNext(e.lvl);
            // At the configured max level the bar is full; otherwise it shows xp divided by the XP
            // needed for the next level.
            Glyphs.Bar(new Rect(tx, row.y + 47f, tw - 4f, 5f), e.lvl >= VccConfig.MaxCompanionLevel.Value ? 1f : (float)e.xp / need, Glyphs.XpBlue);
        }

        private static string Status(RosterEntry e, long now)
        {
            // The first matching state wins: out, then at a den, then fainted, then collectible,
            // and only after these the health.
            if (CompanionManager.IsOut(e.id)) return "<color=#9fe08f>Out</color>";
            if (e.AtDen) return "<color=#ffcf7a>At a den</color>";
            // Shows the time left until it wakes, taken from faintUntil minus now.
            if (e.IsFainted(now)) return "<color=#ff8a7a>Fainted " + Text.Duration(e.faintUntil - now) + "</color>";
            var info = CreatureCatalog.Get(e.prefab);
            // Creatures the catalog marks as not summonable are labelled collectible, and no
            // health is shown for them.
            if (info != null && !info.Summonable) return "<color=#bbbbbb>Collectible</color>";
            float hp = e.HealthNow(now, VccConfig.RosterHealSeconds.Value);
            // Anything at or above 0.999 counts as full, so a value a hair under 1 still reads
            // Ready; otherwise, for example, "Resting 63%".
            return hp >= 0.999f ? "Ready" : $"<color=#ffd34a>Resting {hp:0%}</color>";
        }

        // ----- Detail -----

        private static void DrawDetail(Rect r, RosterEntry e, Player p)
        {
            Styles.Card(r);
            long now = Codec.Now();
            var info = CreatureCatalog.Get(e.prefab);
            float x = r.x + 16f, y = r.y + 14f, w = r.width - 32f;

            var iconRect = new Rect(x, y, 110f, 110f);
            Icons.Draw(iconRect, Icons.Creature(e.prefab));
            if (e.shiny) Glyphs.DrawSparkle(new Rect(iconRect.xMax - 26f, iconRect.y - 4f, 28f, 28f), Glyphs.ShinyPink);

            // The text column starts 124 px in, past the 110 px portrait, and keeps 38 px clear on
            // the right for the lock.
            float tx = x + 124f, tw = w - 124f - 38f;
            // Lock: 32 px, top right, clear of the name
            var lockRect = new Rect(x + w - 32f, y, 32f, 32f);
            // The tooltip describes what a click will do for the current lock state.
            string lockTip = e.locked ? "Locked: it can't be released. Click to unlock it." : "Lock it, so it can't be released by mistake (one at a time or picked with others).";
            if (Tip.Button(lockRect, "", lockTip, Styles.Small))
            {
                // Locking is flipped and saved at once, and the flash confirms the new state.
                e.locked = !e.locked;
                Roster.Save();
                Flash(e.locked ? CompanionManager.DisplayName(e) + " is locked: it can't be released." : CompanionManager.DisplayName(e) + " is unlocked.");
            }
            Glyphs.DrawLock(new Rect(lockRect.x + 9f, lockRect.y + 6f, 14f, 19f), e.locked ? new Color(1f, 0.85f, 0.4f) : new Color(0.55f, 0.5f, 0.45f));
            var name = new GUIStyle(Styles.Heading) { fontSize = 24 };
            name.normal.textColor = e.shiny ? Glyphs.ShinyPink : Theme.Orange;
            // Hatched creatures get a small "(hatched)" tag after the name.
            Styles.Fit(new Rect(tx, y, tw, 30f), CompanionManager.DisplayName(e) + (e.bred ? "  <size=13><color=#ffcf7a>(hatched)</color></size>" : ""), name);
            var sub = new GUIStyle(Styles.Body) { fontSize = 14, wordWrap = false };
            string kind = CreatureNames.Name(e.prefab) + (info != null ? " · " + info.BiomeName : "")
                + (info != null && info.Boss ? " · <color=#ff8c40>Legendary</color>" : "");
            GUI.Label(new Rect(tx, y + 32f, tw, 20f), kind, sub);

            // Rarity line with its stars, then shiny
            float rowX = tx;
            string rarity = "<color=" + Text.RarityColor(e.stars) + ">" + Text.Rarity(e.stars) + "</color>";
            GUI.Label(new Rect(rowX, y + 54f, 100f, 20f), rarity, sub);
            // The next item starts after the rarity word's width, measured without its color tags,
            // plus an 8 px gap.
            rowX += new GUIStyle(sub).CalcSize(new GUIContent(Text.Rarity(e.stars))).x + 8f;
            // Glyphs.Stars returns the width it used, which moves the position on to where "Shiny"
            // goes.
            rowX += Glyphs.Stars(rowX, y + 57f, 14f, e.stars) + 6f;
            if (e.shiny) GUI.Label(new Rect(rowX, y + 54f, 120f, 20f), "<color=#ff9ef5>Shiny</color>", sub);

            // While a flash is active (for 4 seconds after Flash) it takes the status line's
            // place.
            if (!string.IsNullOrEmpty(_flash) && Time.unscaledTime < _flashUntil)
            {
                var flash = new GUIStyle(Styles.Body) { fontSize = 13, wordWrap = true };
                flash.normal.textColor = new Color(1f, 0.75f, 0.6f);
                GUI.Label(new Rect(tx, y + 74f, tw, 40f), _flash, flash);
            }
            else GUI.Label(new Rect(tx, y + 76f, tw, 20f), "<color=#bbbbbb>" + Status(e, now) + "</color>", sub);

            // Everything below scrolls inside the card; the top (portrait, name) stays put
            var viewport = new Rect(r.x + 2f, y + 122f, r.width - 4f, r.yMax - (y + 122f) - 4f);
            // The scrollbar is decided from the previous frame's body height, with 1 px of slack,
            // because this frame's body hasn't been measured yet.
            bool scroll = _detailH > viewport.height + 1f;
            // The content is at least as tall as the viewport, so a short body doesn't collapse
            // the scroll view.
            var content = new Rect(0f, 0f, viewport.width - (scroll ? 18f : 0f), Mathf.Max(_detailH, viewport.height - 2f));
            // Pad scrolling is applied before the view clamps the position.
            _detailScroll.y += PadNav.TakeScroll(viewport);
            _detailScroll = GUI.BeginScrollView(viewport, _detailScroll, content, false, scroll);
            // Draws the body and stores its height for the next frame. The body's width is the
            // content width minus 18 px when scrolling and minus 28 px when not, and 6 px of
            // padding is added to the height.
            _detailH = DrawBody(14f, 0f, content.width - (scroll ? 18f : 28f), e, p, now) + 6f;
            GUI.EndScrollView();
        }

        /// <summary>Level bar, stats, actions and care for the selected creature.
        /// Drawn at content coordinates inside the scroll view. Returns the bottom edge it used.</summary>
        private static float DrawBody(float x, float y, float w, RosterEntry e, Player p, long now)
        {
            // Body rows stack downward from y: each section draws at the current y and moves it on
            // by its own height.
            var info = CreatureCatalog.Get(e.prefab);
            var body = new GUIStyle(Styles.Body) { fontSize = 14, wordWrap = false };   // single-line rows
            var wrap = new GUIStyle(body) { wordWrap = true };                          // bloodline, passive, saddle, origin

            long need = Leveling.XpToNext(e.lvl);
            // At the configured max level the XP text says "max level" and the bar is full.
            bool maxed = e.lvl >= VccConfig.MaxCompanionLevel.Value;
            GUI.Label(new Rect(x, y, w, 22f),
                $"<b><color=#ffd966>Level {e.lvl}</color></b>   " +
                (maxed ? "max level" : $"{e.xp:N0} / {need:N0} XP to level {e.lvl + 1}"), body);
            Glyphs.Bar(new Rect(x, y + 24f, w, 10f), maxed ? 1f : (float)e.xp / need, Glyphs.XpBlue);
            y += 42f;

            // Growing up (only for young kinds, when growing up is on)
            string adult = Growth.AdultOf(e);
            // Shown only for young kinds, and only when the grow-up level setting is above zero.
            if (adult != null && VccConfig.GrowUpLevels.Value > 0)
            {
                string adultName = CreatureNames.A(CreatureNames.Name(adult));
                bool ready = Growth.Ready(e);
                // Three cases: still growing (it names the level), kept young but old enough, or
                // kept young and not yet old enough.
                string why = !e.stayYoung ? $"Grows up into {adultName} at level {Growth.GrowLevel(e)}."
                    : ready ? $"Kept young. It's old enough to grow into {adultName}."
                    : $"Kept young: it won't grow into {adultName} at level {Growth.GrowLevel(e)}.";
                var growStyle = new GUIStyle(body) { alignment = TextAnchor.MiddleLeft };
                Styles.Fit(new Rect(x, y, w - 132f, 26f), "<color=#bbbbbb>" + why + "</color>", growStyle, 11);
                var growRect = new Rect(x + w - 124f, y, 124f, 26f);
                // A creature kept young that is already old enough gets a button to grow now.
                // Every other case gets a toggle that flips stayYoung and saves.
                if (e.stayYoung && ready)
                {
                    if (Tip.Button(growRect, "Grow up", $"It grows into {adultName} now, keeping its name, level, rarity and bloodline.", Styles.Small))
                        Flash(Growth.GrowNow(e));
                }
                else if (Tip.Button(growRect, e.stayYoung ? "Let it grow" : "Stay young",
                    e.stayYoung ? $"It grows into {adultName} at level {Growth.GrowLevel(e)}." : "Keep it young: it won't grow up with its levels until you let it.", Styles.Small))
                { e.stayYoung = !e.stayYoung; Roster.Save(); }
                y += 32f;
            }

            // Health: now / max (max estimated from the prefab; exact while it's loaded)
            var ch = CompanionManager.Instance(e.id);
            // Zero when the prefab can't be found, which falls back to showing a percentage.
            float maxHp = EstimatedMaxHealth(e);
            float pct; string hpText;
            // While it's out, the live character's exact health and max health are shown.
            if (ch != null) { pct = ch.GetHealthPercentage(); hpText = $"{ch.GetHealth():0} / {ch.GetMaxHealth():0} HP"; }
            else
            {
                // Otherwise health is worked out from the entry's stored state at `now` with the
                // configured heal time. With 0.5 and an estimated max of 200, this reads "100 /
                // 200 HP".
                pct = e.HealthNow(now, VccConfig.RosterHealSeconds.Value);
                hpText = maxHp > 0 ? $"{pct * maxHp:0} / {maxHp:0} HP" : $"{pct:0%}";
            }
            var s = Stats.Of(e);
            GUI.Label(new Rect(x, y, w, 22f), "<b>Health</b>" + Mark(s, Stat.Health) + "   " + hpText + "   " + Quality(s, Stat.Health), body);
            Glyphs.Bar(new Rect(x, y + 24f, w, 10f), pct, Glyphs.HealthColor(pct));
            y += 42f;

            // Combat at its level: the best hit it can land, the armor it removes from hits taken, and its speed.
            var sp = SpeciesBase.Of(e.prefab);
            // Species hit scaled by stars and the attack stat: a base hit of 20 with 2 stars gives
            // 20 * (1 + 0.5 * 2) = 40, times the attack multiplier.
            float hit = sp.Hit * (1f + 0.5f * e.stars) * Stats.Mult(s, Stat.Attack);
            float pace = sp.RunSpeed * Stats.SpeedMult(s);
            // Attack, armor and speed share the row in three equal columns.
            float col = w / 3f;
            string desc = "\n<color=#9fe08f>▲</color> / <color=#ff8a7a>▼</color>: its bloodline makes this grow faster / slower. The word after it is how it was born: poor, fair, good or great.";
            Tip.Label(new Rect(x, y, col, 22f), "<b>Attack</b>" + Mark(s, Stat.Attack) + " " + (hit > 0 ? hit.ToString("0") : "-") + " " + Quality(s, Stat.Attack),
                "Its hardest hit at this level, before the target's armor and resistances." + desc, body);
            Tip.Label(new Rect(x + col, y, col, 22f), $"<b>Armor</b>{Mark(s, Stat.Armor)} {Stats.Armor(s):0.#} {Quality(s, Stat.Armor)}", "Taken off every hit it takes, like your armor." + desc, body);
            Tip.Label(new Rect(x + 2f * col, y, col, 22f), "<b>Speed</b>" + Mark(s, Stat.Speed) + " " + (pace > 0 ? pace.ToString("0.0") + " m/s" : "-") + " " + Quality(s, Stat.Speed), "How fast it runs." + desc, body);
            y += 22f;

            // Bloodline, passive and ability
            var bloodline = s.Bloodline;
            // Line draws wrapped text with a tip and returns the next y, so each following line
            // sits under this one however many lines it wraps to.
            y = Line(x, y, w, "<b>Bloodline</b> " + (bloodline != null ? "<color=#ffcf7a>" + bloodline.name + "</color> <size=12><color=#bbbbbb>(" + Bloodlines.Describe(bloodline) + ")</color></size>" : "-"),
                $"Its bloodline makes a <color=#9fe08f>▲</color> stat grow {VccConfig.BloodlineGrowth.Value:0%} faster each level, and a <color=#ff8a7a>▼</color> stat {VccConfig.BloodlineGrowth.Value:0%} slower. "
                + "Guide > Stats and bloodlines lists them all. Bred young usually take a parent's.", wrap);
            // Passive and ability: both are yours while it's out.
            string speciesKey = info?.Key ?? e.prefab;
            // Passives and abilities can each be turned off in the config; when off they are
            // treated as absent and their lines are not shown.
            var passive = VccConfig.PassivesOn.Value ? Passives.For(speciesKey) : null;
            var ability = VccConfig.AbilitiesOn.Value ? Abilities.ForEntry(e) : null;
            if (passive != null || ability != null)
            {
                // One power factor covers both the passive and the ability, and is shown in both
                // the tooltip and the ability description.
                float power = Passives.Power(e);
                string note = "<b>Passive</b>: yours while it's out. <b>Ability</b>: " + Keybinds.Say(VccConfig.AbilityKey, VccConfig.PadAbility) + " while it's out. "
                              + $"Both are stronger the rarer it is (x{power:0.##} for this one).";
                if (passive != null) y = Line(x, y, w, "<b>Passive</b> <color=#ffcf7a>" + passive.name + "</color> <size=12><color=#bbbbbb>(" + Passives.Describe(passive) + ")</color></size>", note, wrap);
                if (ability != null) y = Line(x, y, w, $"<b>Ability</b> <color=#ffcf7a>{ability.name}</color> <size=12><color=#bbbbbb>({Abilities.Describe(ability, power)}, every {Abilities.CooldownOf(ability):0}s)</color></size>", note, wrap);
            }
            // Mounting: a creature that can be ridden carries a saddle, or shows the tier it would take
            if (Mounts.ForEntry(e) != null)
            {
                // The saddle tier this species takes; it is shown in words when no saddle def
                // exists for that tier.
                int tier = Mounts.TierFor(speciesKey);
                // A saddle value of 0 means none is fitted.
                var worn = e.saddle > 0 ? Mounts.SaddleForTier(e.saddle) : null;
                string fits = Mounts.SaddleForTier(tier)?.name ?? $"a tier {tier} saddle";
                string saddleLine = worn != null
                    ? "<b>Saddle</b> <color=#ffcf7a>" + worn.name + "</color>   <size=12><color=#bbbbbb>(Use it where it stands to ride)</color></size>"
                    : "<b>Saddle</b> none   <size=12><color=#bbbbbb>(" + fits + " or better fits it)</color></size>";
                var saddleStyle = new GUIStyle(wrap) { alignment = TextAnchor.MiddleLeft };
                // The saddle line wraps beside a 124 px button and is never shorter than the
                // button's 26 px.
                float sh = Mathf.Max(26f, saddleStyle.CalcHeight(new GUIContent(saddleLine), w - 132f));
                GUI.Label(new Rect(x, y, w - 132f, sh), saddleLine, saddleStyle);
                var btn = new Rect(x + w - 124f, y, 124f, 26f);
                if (worn != null)
                {
                    // With a saddle fitted the button takes it off; otherwise it fits the best one
                    // the player owns.
                    if (Tip.Button(btn, "Take it off", "The saddle goes back into your inventory.", Styles.Small)) Mounts.Remove(p, e);
                }
                else
                {
                    // The best fitting saddle in the player's inventory, or null, which disables
                    // the button and changes its tip.
                    var best = Mounts.BestOwned(p, e);
                    if (Tip.Button(btn, "Fit saddle",
                        best != null ? $"Fit your {Mounts.SaddleOf(best).name}." : $"You need {fits} or better in your inventory.", Styles.Small, best != null))
                    { var why = Mounts.Fit(p, e, best); if (!string.IsNullOrEmpty(why)) Flash(why); }
                }
                y += sh + 2f;
            }
            // A catch time of 0 is shown as "?" rather than as the Unix epoch.
            string when = e.caught > 0 ? DateTimeOffset.FromUnixTimeSeconds(e.caught).LocalDateTime.ToString("d MMM yyyy") : "?";
            string origin = e.bred ? "Hatched " + when + " at a Breeding Den" : "Caught " + when + (string.IsNullOrEmpty(e.biome) ? "" : " in the " + e.biome);
            if (!string.IsNullOrEmpty(e.young)) origin += ", grew up from " + CreatureNames.A(CreatureNames.Name(e.young));
            if (!string.IsNullOrEmpty(e.ot)) origin += " by " + e.ot;   // who it was caught by
            // Traded creatures add the date they arrived, in the same day-month-year form as the
            // catch date.
            if (e.tradedAt > 0) origin += $", traded to you {DateTimeOffset.FromUnixTimeSeconds(e.tradedAt).LocalDateTime:d MMM yyyy}";
            // Plural endings are chosen from the counts: 1 kill, 2 kills.
            string battles = $"{e.kills} kill{(e.kills == 1 ? "" : "s")}   ·   fainted {e.faints} time{(e.faints == 1 ? "" : "s")}";
            y = Line(x, y, w, "<color=#bbbbbb>" + origin + "   ·   " + battles + "</color>", null, wrap) + 10f;

            // At most one overlay replaces the action buttons, checked in this order: rename, then
            // release confirmation, then trade. Each returns the bottom edge it reached.
            if (_renaming) { DrawRename(new Rect(x, y, w, 70f), e); return y + 70f; }
            if (_confirmRelease == e.id) { DrawRelease(new Rect(x, y, w, 70f), e); return y + 70f; }
            // The trade view also shows while an offer for this creature is pending, even if it
            // was opened some other way.
            if (_trading == e.id || Trading.IsPending(e.id)) return DrawTrade(x, y, w, e);

            // Four buttons with three 8 px gaps between them.
            float bw = (w - 24f) / 4f;
            bool isOut = CompanionManager.IsOut(e.id);
            // A null reason means it can be summoned; the reason is also used as the disabled
            // button's tip.
            string cantSummon = isOut ? null : CompanionManager.CantSummon(e);
            if (isOut)
            {
                // A creature that is out shows Recall in the first slot instead of Summon.
                if (Tip.Button(new Rect(x, y, bw, 36f), "Recall", "Bring it back into your party (it keeps its health).", Styles.Button))
                    CompanionManager.Recall(e.id);
            }
            else if (Tip.Button(new Rect(x, y, bw, 36f), "Summon", cantSummon ?? $"Bring it out to fight beside you ({Keybinds.Say(VccConfig.SummonKey, VccConfig.PadSummon)} does too).", Styles.Button, cantSummon == null))
                Flash(CompanionManager.Summon(e));
            // Rename uses the game's own text input on a pad and the inline box otherwise.
            if (Tip.Button(new Rect(x + bw + 8f, y, bw, 36f), "Rename", "Give it a name of its own.", Styles.Button))
            {
                // On a pad the game's own full-screen text box is better than a box cut out here
                if (PadBinds.Using && TextInput.instance != null)
                    TextInput.instance.RequestText(new RenameBox(e.id), "$hud_rename", 24);
                else OpenRename(e);
            }
            // A null reason enables Trade; otherwise it becomes the tooltip.
            string cantTrade = Trading.CantOffer(e);
            // Opening the trade view closes a release confirmation, so the two never show
            // together.
            if (Tip.Button(new Rect(x + 2f * (bw + 8f), y, bw, 36f), "Trade", cantTrade
                ?? $"Give it to a player near you (within {VccConfig.TradeRange.Value:0} m). They accept or decline.", Styles.Button, cantTrade == null))
            { _trading = e.id; _confirmRelease = null; }
            // A creature at a den shows Bring home in the last slot instead of Release.
            if (e.AtDen)
            {
                if (Tip.Button(new Rect(x + 3f * (bw + 8f), y, bw, 36f), "Bring home", "Take it and its partner back from the Breeding Den (no egg; the food is gone).", Styles.Button))
                    Breeding.BreedRules.BringHome(e);
            }
            else if (Tip.Button(new Rect(x + 3f * (bw + 8f), y, bw, 36f), "Release",
                e.locked ? "Locked: unlock it first (the lock at the top)." : isOut ? "Recall it first." : "Let it go for good (your Compendium keeps the record).",
                Styles.Button, !isOut && !e.locked)) _confirmRelease = e.id;
            // Release stays disabled while the creature is locked or out, matching its tooltip.
            y += 46f;

            // Behaviour while out (the same cycle as the command key)
            if (isOut)
            {
                // The current mode is read from the live character's stored int. It falls back to
                // 0 when there is no instance or stored data.
                var mode = CompanionModes.Of(Stats.ZdoOf(CompanionManager.Instance(e.id))?.GetInt(ZdoKeys.Mode, 0) ?? 0);
                // The mode toggles share the width with 6 px gaps.
                float mw = (w - 18f) / 4f;
                for (int i = 0; i < CompanionModes.Cycle.Length; i++)
                {
                    var m = CompanionModes.Cycle[i];
                    string tip = $"<b>{CompanionModes.Label(m)}</b>: it {CompanionModes.Explain(m)}. ({Keybinds.Say(VccConfig.CommandKey, VccConfig.PadCommand)} goes through these.)";
                    // A toggle already on reports true too, so the mode is changed only when a
                    // different one is clicked.
                    if (Tip.Toggle(new Rect(x + i * (mw + 6f), y, mw, 32f), m == mode, CompanionModes.Label(m), tip, Styles.Small) && m != mode)
                        CompanionManager.SetMode(m);
                }
                y += 42f;
            }

            // Battle team (in a turn-based battle: the team follows whoever is out, the rest go out when it faints)
            var speciesInfo = CreatureCatalog.Get(e.prefab);
            // Creatures the catalog doesn't know are treated as summonable here and can join the
            // team.
            if (speciesInfo == null || speciesInfo.Summonable)
            {
                var team = BattleTeam.Ids;
                int slot = -1;
                // The creature's slot on the team, or -1 when it isn't on it.
                for (int i = 0; i < team.Count; i++) if (team[i] == e.id) { slot = i; break; }
                var teamStyle = new GUIStyle(Styles.Body) { fontSize = 13, alignment = TextAnchor.MiddleLeft, richText = true };
                float left = w * 0.42f;
                GUI.Label(new Rect(x, y, left, 30f),
                    slot >= 0 ? $"Battle team <color=#ffd966>#{slot + 1}</color>" : $"Battle team: {team.Count}/{TeamFile.Max}", teamStyle);
                float teamBw = (w - left - 12f) / 3f, bx = x + left;
                if (slot >= 0)
                {
                    if (Tip.Button(new Rect(bx, y, teamBw, 30f), "Remove", "Take it off your battle team.", Styles.Small))
                        BattleTeam.Remove(e.id);
                    // Earlier is disabled in the first slot and Later in the last one, so a move
                    // never goes past either end.
                    if (Tip.Button(new Rect(bx + teamBw + 6f, y, teamBw, 30f), "Earlier", "Sent out sooner.", Styles.Small, slot > 0))
                        BattleTeam.Move(e.id, -1);
                    if (Tip.Button(new Rect(bx + 2f * (teamBw + 6f), y, teamBw, 30f), "Later", "Sent out later.", Styles.Small, slot < team.Count - 1))
                        BattleTeam.Move(e.id, 1);
                }
                else if (Tip.Button(new Rect(bx, y, teamBw * 2f + 6f, 30f), "Add to battle team",
                    team.Count < TeamFile.Max ? "In a turn-based battle, the team follows whoever is out: switch to them, and send the next out when one faints."
                    : $"Your battle team is full ({TeamFile.Max}).", Styles.Small, team.Count < TeamFile.Max))
                    BattleTeam.Add(e.id);
                y += 40f;
            }

            // Care in your inventory: the draughts and salves, then feedable essence
            var head = new GUIStyle(Styles.Heading) { fontSize = 15, alignment = TextAnchor.MiddleLeft };
            // A fainted creature is offered revive items; any other gets healing salves.
            if (e.IsFainted(now))
            {
                GUI.Label(new Rect(x, y, 74f, 32f), "Revive", head);
                CareButtons(new Rect(x + 74f, y, w - 74f, 32f), e, CareItems.Revives, p, "Craft Revival Draughts at a workbench or cauldron.");
            }
            else
            {
                GUI.Label(new Rect(x, y, 74f, 32f), "Heal", head);
                CareButtons(new Rect(x + 74f, y, w - 74f, 32f), e, CareItems.Salves, p, "Craft Mending Salves at a workbench or cauldron.");
            }
            y += 40f;
            GUI.Label(new Rect(x, y, 74f, 32f), "Train", head);
            // Essence feeding is offered in every state, fainted or not.
            EssenceButtons(new Rect(x + 74f, y, w - 74f, 32f), e, p);
            return y + 32f;
        }

        /// <summary>One word-wrapped line at the column's width, with a glossary tip across it (no tip: a plain label). The next y.</summary>
        private static float Line(float x, float y, float w, string text, string tip, GUIStyle wrap)
        {
            // At least 22 px tall, and taller when the text wraps at width w.
            float h = Mathf.Max(22f, wrap.CalcHeight(new GUIContent(text), w));
            Tip.Label(new Rect(x, y, w, h), text, tip, wrap);
            return y + h;
        }

        /// <summary>Spirit essence: one button for each tier your inventory holds, feeding one of it.</summary>
        private static void EssenceButtons(Rect r, RosterEntry e, Player p)
        {
            // Only the essence tiers the player holds at least one of get a button.
            var held = Essence.Tiers
                .Select(t => (tier: t, count: Essence.Count(p, t)))
                .Where(h => h.count > 0).ToList();
            if (held.Count == 0)
            {
                var none = new GUIStyle(Styles.Body) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
                none.normal.textColor = new Color(0.75f, 0.7f, 0.6f);
                GUI.Label(r, "Release spare catches for spirit essence, then feed it here for XP.", none);
                return;
            }
            // Buttons are at most 150 px wide and otherwise split the width with 6 px gaps: 300 px
            // across 3 tiers gives (300 - 12) / 3 = 96.
            float w = Mathf.Min(150f, (r.width - (held.Count - 1) * 6f) / held.Count);
            float x = r.x;
            foreach (var h in held)
            {
                // The XP in the tip is scaled by the XP multiplier and rounded.
                long xp = (long)Mathf.Round(Essence.XpOf(h.tier) * VccConfig.XpMultiplier.Value);
                // The tier name is shortened for the button by dropping " Essence".
                string name = h.tier.name.Replace(" Essence", "");
                if (Styles.FitButton(new Rect(x, r.y, w, r.height),
                    $"{name} ({h.count})",
                    $"<b>{h.tier.name}</b>\nTeaches {xp} XP. You have {h.count}.", Styles.Small))
                    Flash(Essence.Feed(p, e, h.tier));
                x += w + 6f;
            }
        }

        private static void CareButtons(Rect r, RosterEntry e, IEnumerable<CareDef> defs, Player p, string none)
        {
            // Every def in the group gets a button, whether or not the player holds any.
            var owned = defs.ToList();
            bool infinite = VccConfig.InfiniteCareItems.Value;
            // When none of the defs can be used, a crafting hint replaces all the buttons.
            var usable = owned.Where(d => CareItems.CanUse(p, d)).ToList();
            if (usable.Count == 0)
            {
                var noneStyle = new GUIStyle(Styles.Body) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
                noneStyle.normal.textColor = new Color(0.75f, 0.7f, 0.6f);
                GUI.Label(r, none, noneStyle);
                return;
            }
            // Widths are split across every def, not only the usable ones, so the layout doesn't
            // shift as the counts change.
            float w = Mathf.Min(150f, (r.width - (owned.Count - 1) * 6f) / owned.Count);
            float x = r.x;
            foreach (var d in owned)
            {
                int n = CareItems.Count(p, d);
                // Revives state the health they wake it with; salves state what share they heal
                // and whether they clear burning, poison and frost.
                string tip = $"<b>{d.name}</b>\n" + (d.IsRevive ? $"Wakes it now with {d.power:0%} health." : $"Heals {d.power:0%} of its health{(d.cleanse ? " and clears burning, poison and frost" : "")}.")
                    + $"\nYou have {n}." + ((infinite && n > 0) ? " Infinite salves and draughts is on: it isn't used up." : "");
                // Long tier names shrink to stay inside the button
                if (Styles.FitButton(new Rect(x, r.y, w, r.height), $"{d.tier} ({n})", tip, Styles.Small, n > 0))
                    Flash(CareUse.OnEntry(e, d));
                x += w + 6f;
            }
        }

        /// <summary>▲/▼ next to a stat its bloodline rewards or cuts; nothing when it isn't one of the two.</summary>
        private static string Mark(Stats.Source s, Stat stat)
        {
            // The up stat is checked first, so if a bloodline named the same stat for both, only ▲
            // would show.
            if (Bloodlines.Up(s.Bloodline) == stat) return " <size=11><color=#9fe08f>▲</color></size>";
            if (Bloodlines.Down(s.Bloodline) == stat) return " <size=11><color=#ff8a7a>▼</color></size>";
            return "";
        }

        /// <summary>A stat's own number out of 0..MaxVar read as poor, fair, good or great, in a dimmer shade than
        /// the number beside it.</summary>
        private static string Quality(Stats.Source s, Stat stat)
        {
            // The stat's own variation, indexed by the Stat enum, is rated against
            // Bloodlines.MaxVar.
            string q = BloodlineMath.Quality(s.Var[(int)stat], Bloodlines.MaxVar);
            // great is green, good pale green, poor red, and anything else (fair) grey.
            string c = q == "great" ? "#9fe08f" : q == "good" ? "#cfe8a0" : q == "poor" ? "#ff8a7a" : "#bbbbbb";
            return "<size=12><color=" + c + ">(" + q + ")</color></size>";
        }

        private static void OpenRename(RosterEntry e)
        {
            // The box starts with the current nickname, or empty when there is none. Submitting
            // it, through Submitted, saves the same way the Save button does.
            _renaming = true;
            _renamingEntry = e;
            _renameBox.Text = e.nick ?? "";
            _renameBox.Submitted = SaveRename;
            _renameBox.Focus();
        }
        private static void SaveRename()
        {
            // Saves only while a rename is still open for a known entry; closing happens either
            // way.
            if (_renaming && _renamingEntry != null) CompanionManager.Rename(_renamingEntry, _renameBox.Text);
            CloseRename();
        }
        private static void CloseRename()
        {
            // The entry and focus are cleared together with the flag, so the box doesn't keep an
            // old creature.
            _renaming = false;
            _renamingEntry = null;
            _renameBox.Unfocus();
        }
        /// <summary>
        /// A separate SearchField from the list's search box, with a 24 character limit.
        /// </summary>
        private static readonly SearchField _renameBox = new SearchField("Its name", 24, false);

        /// <summary>The game's own text box for renaming on a pad: it reads and sets the creature's name.</summary>
        private class RenameBox : TextReceiver
        {
            /// <summary>
            /// Only the id is kept, and the entry is looked up again on each call. If the creature
            /// has left the roster, GetText returns empty and SetText does nothing.
            /// </summary>
            private readonly string _id;
            public RenameBox(string id) { _id = id; }
            public string GetText() => Roster.Get(_id)?.nick ?? "";
            public void SetText(string text)
            {
                var e = Roster.Get(_id);
                if (e != null) CompanionManager.Rename(e, text);
            }
        }

        private static void DrawRename(Rect r, RosterEntry e)
        {
            // When the detail card moves to another creature while the box is open, it is reopened
            // on that one, reseeding the text.
            if (_renamingEntry != e) OpenRename(e);
            GUI.Label(new Rect(r.x, r.y, r.width, 22f), "Name (leave empty for its species name):", Styles.Body);
            _renameBox.Draw(new Rect(r.x, r.y + 24f, r.width - 220f, 32f), "Type its name, then Enter or Save.");
            var save = new Rect(r.xMax - 210f, r.y + 24f, 100f, 32f);
            // Both the mouse and the pad's confirm save.
            if (GUI.Button(save, "Save", Styles.Button) || PadNav.Item(save)) SaveRename();
            var cancel = new Rect(r.xMax - 100f, r.y + 24f, 100f, 32f);
            if (GUI.Button(cancel, "Cancel", Styles.Button) || PadNav.Item(cancel)) CloseRename();
        }

        private static void DrawRelease(Rect r, RosterEntry e)
        {
            var msg = new GUIStyle(Styles.Body) { fontSize = 15 };
            msg.normal.textColor = new Color(1f, 0.75f, 0.6f);
            // What it leaves: released creatures give their spirit essence instead of vanishing
            string leaves = "";
            {
                // ReleaseAmount gives the essence count and tier this creature would leave;
                // nothing is mentioned when either is missing.
                int n = Essence.ReleaseAmount(e, out var tier);
                if (n > 0 && tier != null) leaves = $" It leaves {n} {tier.name}.";
            }
            GUI.Label(new Rect(r.x, r.y, r.width, 22f), $"Release {CompanionManager.DisplayName(e)} (Lv {e.lvl})? It's gone for good.{leaves}", msg);
            var yes = new Rect(r.x, r.y + 28f, 140f, 34f);
            if (GUI.Button(yes, "Release", Styles.Button) || PadNav.Item(yes))
            {
                // The same order as the bulk release: essence first, then removal
                string left = Essence.GiveForRelease(Player.m_localPlayer, e);
                Roster.Remove(e.id);
                // Adds one to the player's released counter.
                PlayerStats.Add(s => s.released++);
                _confirmRelease = null;
                // With the selection cleared, the next Draw falls back to the roster's selection
                // or the first shown row.
                _selected = null;
                // Only shown when the essence gift returned a description.
                if (left != null) Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Released. It left " + left + ".");
            }
            var no = new Rect(r.x + 150f, r.y + 28f, 140f, 34f);
            if (GUI.Button(no, "Keep it", Styles.Button) || PadNav.Item(no)) _confirmRelease = null;
        }

        /// <summary>Give it to a nearby player: the list of players in range, then they accept or decline.</summary>
        private static float DrawTrade(float x, float y, float w, RosterEntry e)
        {
            var para = new GUIStyle(Styles.Body) { fontSize = 15, wordWrap = true };
            para.normal.textColor = new Color(1f, 0.85f, 0.6f);

            // The display name goes into every line of the trade text.
            string name = CompanionManager.DisplayName(e);
            var pending = Trading.Outgoing;

            // An offer is out: wait for the answer (or call it off)
            if (pending != null && pending.Rid == e.id)
            {
                // Whole seconds left before the answer is due, rounded up and never below zero.
                // The countdown is dropped from the text when it reaches zero.
                int left = Mathf.Max(0, Mathf.CeilToInt(pending.Until - 15f - Time.time));
                y = Para(x, y, w, $"Offering {name} to <b>{pending.ToName}</b>. Waiting for an answer" + (left > 0 ? $" ({left} s)" : "") + "...", para) + 4f;
                if (Tip.Button(new Rect(x, y, 180f, 34f), "Call it off", "Take the offer back: it stays with you.", Styles.Button))
                { Trading.CancelOffer(); _trading = null; }
                return y + 44f;
            }

            var nearby = Trading.Nearby();
            if (nearby.Count == 0)
            {
                // With nobody in range, only a note and a Back button are shown.
                y = Para(x, y, w, $"Trade {name} to... nobody's near enough. Stand within {VccConfig.TradeRange.Value:0} m of the other player (they need this mod too).", para) + 4f;
                if (Tip.Button(new Rect(x, y, 140f, 34f), "Back", "Close this.", Styles.Button)) _trading = null;
                return y + 44f;
            }

            // Up to eight players, four to a row; the distance in the tip
            y = Para(x, y, w, $"Trade {name} to:", para) + 4f;
            // Four columns with 8 px gaps between them.
            float cw = (w - 24f) / 4f;
            // Lists at most eight players: column i % 4 and row i / 4, so the sixth player (i = 5)
            // goes in column 1 of row 1.
            for (int i = 0; i < nearby.Count && i < 8; i++)
            {
                var p = nearby[i];
                var cell = new Rect(x + (i % 4) * (cw + 8f), y + (i / 4) * 42f, cw, 34f);
                // The distance reads 0 when there is no local player to measure from.
                float dist = Player.m_localPlayer != null ? Vector3.Distance(p.transform.position, Player.m_localPlayer.transform.position) : 0f;
                if (Styles.FitButton(cell, p.GetPlayerName(),
                    $"Offer {name} to {p.GetPlayerName()} ({dist:0} m away). They have {Trading.OfferSeconds:0} seconds to accept.", Styles.Button))
                {
                    // OfferTo returns null when the offer went out; a reason flashes and closes
                    // the trade view.
                    string why = Trading.OfferTo(e, p);
                    if (why != null) { Flash(why); _trading = null; }
                }
            }
            // Moves down by the rows the grid used: 5 players need ceil(5 / 4) = 2 rows, or 84 px.
            y += Mathf.CeilToInt(Mathf.Min(nearby.Count, 8) / 4f) * 42f;
            if (Tip.Button(new Rect(x, y, 140f, 34f), "Back", "Don't trade it.", Styles.Button)) _trading = null;
            return y + 44f;
        }

        // ----- Pick several, then release them at once -----

        /// <summary>Why it can't go, by the same gate as the Release button: never what's locked, out, at a den, or being traded.</summary>
        private static string CantRelease(RosterEntry e) => PartyRules.CantRelease(
            e.locked, CompanionManager.IsOut(e.id), e.AtDen, Trading.IsPending(e.id));

        /// <summary>The select-several panel: click creatures in the list to pick them, then release the lot (essence added up).</summary>
        private static void DrawPick(Rect r, List<RosterEntry> shown, Player p)
        {
            Styles.Card(r);
            float x = r.x + 16f, y = r.y + 14f, w = r.width - 32f;
            var title = new GUIStyle(Styles.Heading) { fontSize = 22 };
            title.normal.textColor = Theme.Orange;
            GUI.Label(new Rect(x, y, w, 30f), "Release several", title);
            y += 36f;

            var para = new GUIStyle(Styles.Body) { fontSize = 14, wordWrap = true };
            // Forget ids that no longer exist (released, or e.g. let go by another player's trade)
            var picked = Roster.Entries.Where(e => _picked.Contains(e.id)).ToList();
            _picked.IntersectWith(picked.Select(e => e.id));
            // Only picks with no reason against them are released; the rest are summed up in the
            // skipped text.
            var go = picked.Where(e => CantRelease(e) == null).ToList();
            // An empty string means nothing was skipped, and then the note is left off.
            string skipped = PartyRules.Skipped(picked.Select(CantRelease));
            string pickHint = PadBinds.Using ? "Press A on creatures in the list to pick them." : "Click creatures in the list to pick them.";
            string hint = pickHint + " Locked ones, and any that are out, at a den or being traded, are skipped.";
            y = Para(x, y, w, hint, para) + 8f;
            string count = $"<b>{picked.Count}</b> picked" + (skipped.Length > 0 ? $"   <color=#bbbbbb>(skipped: {skipped})</color>" : "");
            y = Para(x, y, w, count, para);
            // What they leave, added up by tier
            var essence = new Dictionary<EssenceTierDef, int>();
            foreach (var e in go)
            {
                int n = Essence.ReleaseAmount(e, out var tier);
                // Essence is added up per tier: two creatures leaving 3 and 5 of the same tier
                // show as 8 of it.
                if (tier != null && n > 0) essence[tier] = essence.TryGetValue(tier, out int c) ? c + n : n;
            }
            if (essence.Count > 0)
                y = Para(x, y, w, "They leave " + string.Join(", ", essence.OrderBy(kv => kv.Key.tier).Select(kv => $"{kv.Value} {kv.Key.name}")) + ".", para);
            y += 12f;

            float bw = (w - 16f) / 3f;
            // The confirmation stays hidden when nothing releasable is picked, even if
            // _confirmBulk is set.
            if (_confirmBulk && go.Count > 0)
            {
                var msg = new GUIStyle(para) { fontSize = 15 };
                msg.normal.textColor = new Color(1f, 0.75f, 0.6f);
                y = Para(x, y, w, $"Release {go.Count} creature{(go.Count == 1 ? "" : "s")}? They're gone for good (your Compendium keeps the record).", msg) + 6f;
                // The same essence totals shown above are handed to ReleasePicked, so the player
                // receives what was listed.
                if (Tip.Button(new Rect(x, y, bw, 36f), "Release", "Let them all go now.", Styles.Button)) ReleasePicked(go, essence, p);
                if (Tip.Button(new Rect(x + bw + 8f, y, bw, 36f), "Keep them", "Back to picking.", Styles.Button)) _confirmBulk = false;
                return;
            }
            if (Tip.Button(new Rect(x, y, bw, 36f), "All shown", $"Pick all {shown.Count} creatures the list shows now (search first to narrow it down).", Styles.Button, shown.Count > 0))
                foreach (var e in shown) _picked.Add(e.id);
            if (Tip.Button(new Rect(x + bw + 8f, y, bw, 36f), "None", "Unpick them all.", Styles.Button, _picked.Count > 0))
                _picked.Clear();
            // Disabled with nothing releasable. Pressing it only asks for confirmation; nothing is
            // released yet.
            if (Tip.Button(new Rect(x + 2f * (bw + 8f), y, bw, 36f), go.Count > 0 ? $"Release {go.Count}" : "Release",
                go.Count > 0 ? "Release the picked creatures (you're asked first)." : "Pick creatures that can be released first.", Styles.Button, go.Count > 0))
                _confirmBulk = true;
            y += 46f;
            if (Tip.Button(new Rect(x, y, bw, 32f), "Done", "Stop picking (Escape does too).", Styles.Small))
            { _pick = false; _picked.Clear(); }
        }

        private static void ReleasePicked(List<RosterEntry> go, Dictionary<EssenceTierDef, int> essence, Player p)
        {
            var left = new List<string>();
            // Each tier's essence is given before anything is removed, lowest tier first; Give's
            // description is collected when it returns one.
            foreach (var kv in essence.OrderBy(kv => kv.Key.tier))
            {
                string got = Essence.Give(p, kv.Key, kv.Value);
                if (got != null) left.Add(got);
            }
            var ids = go.Select(e => e.id).ToList();
            // The released creatures come off the battle team before they leave the roster.
            foreach (var id in ids) BattleTeam.Remove(id);
            // The count actually removed drives both the stat and the message.
            int n = Roster.RemoveMany(ids);
            PlayerStats.Add(s => s.released += n);
            _picked.Clear();
            _confirmBulk = false;
            // Clears the selection, so the next Draw picks a creature that still exists.
            _selected = null;
            // The summary message needs a player and is skipped without one.
            if (p != null) p.Message(MessageHud.MessageType.TopLeft,
                $"Released {n} creature{(n == 1 ? "" : "s")}." + (left.Count > 0 ? " They left " + string.Join(", ", left) + "." : ""));
        }

        /// <summary>A paragraph sized to the wrapped text at this width, drawn there: returns the next y.</summary>
        private static float Para(float x, float y, float w, string text, GUIStyle style)
        {
            // The label is exactly as tall as the wrapped text at this width, and 2 px of spacing
            // follows it.
            float h = style.CalcHeight(new GUIContent(text), w);
            GUI.Label(new Rect(x, y, w, h), text, style);
            return y + h + 2f;
        }

        private static float EstimatedMaxHealth(RosterEntry e)
        {
            // The prefab's base health, scaled by world level, stars and its health stat
            var obj = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(e.prefab) : null;
            // Zero is returned when the scene or prefab isn't available, and the caller then shows
            // a percentage.
            var prefab = obj != null ? obj.GetComponent<Character>() : null;
            if (prefab == null) return 0f;
            float hp = prefab.m_health;
            // Above world level 0 the base health is multiplied by the world level times the
            // game's enemy HP multiplier.
            if (Game.m_worldLevel > 0 && Game.instance != null) hp *= Game.m_worldLevel * Game.instance.m_worldLevelEnemyHPMultiplier;
            // Each star adds one more base health: 100 base with 2 stars and a health multiplier
            // of 1 gives 300.
            return hp * (e.stars + 1) * Stats.Mult(Stats.Of(e), Stat.Health);
        }

        /// <summary>
        /// The declaration order gives each value the index of its label in SortLabels, from Newest
        /// through Battle team.
        /// </summary>
        private enum Sort { Recent, Level, Species, Rarity, Team }
    }
}
