/*
 * Draws the Guide tab of the Collector window. A search box and a column of chapter buttons sit on
 * the left, and either one chapter or a list of search results fills the right. Chapter text is
 * rich text that Build assembles from the mod's config entries and data tables, and Draw rebuilds
 * it once more than two seconds have passed, so changed settings appear without reopening the
 * window. Each frame Draw updates the search field, and Search then recomputes the matching
 * chapter indices and a highlight pattern only when the query or the chapter list has changed.
 * Page, selection and scroll state live in static fields shared by Draw, DrawResults and the
 * public entry points, so a chapter index always means a position in the list Build last produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;
using VCC.Breeding;
using VCC.Catching;
using VCC.Care;
using VCC.Companions;
using VCC.Core;
using VCC.Data;
using VCC.Wild;

namespace VCC.UI
{
    /// <summary>
    /// The Guide tab: how to play, and what every stat actually means. Every
    /// number in it is read from the game's own settings, so the guide stays
    /// true on servers that change the rates.
    /// </summary>
    public static class GuideTab
    {
        /// <summary>Where the guide's support link points.</summary>
        private const string SupportUrl = "https://coffee.example/fernhollow";

        /// <summary>
        /// One page of the guide. Body is rich text that is both drawn and searched. A link is
        /// drawn only when LinkUrl is set, and an Image adds a fixed 170-pixel block below the text
        /// and link.
        /// </summary>
        private class Chapter { public string Title; public string Body; public string LinkText; public string LinkUrl; public Texture2D Image; }

        /// <summary>
        /// Index into _chapters of the page shown. Open can set any non-negative value, and Draw
        /// clamps it to the last chapter before using it.
        /// </summary>
        private static int _chapter;
        /// <summary>
        /// Scroll offset of the right-hand page. The chapter page and the results page share it,
        /// which is why every switch between them resets it to the top.
        /// </summary>
        private static Vector2 _scroll;
        /// <summary>
        /// Scroll offset of the left-hand contents list, used only when its buttons don't all fit.
        /// </summary>
        private static Vector2 _listScroll;
        /// <summary>
        /// Chapters from the latest Build; null until the first Draw.
        /// </summary>
        private static List<Chapter> _chapters;
        /// <summary>
        /// Unscaled time of the latest Build. It also tags the chapter list for Search, which runs
        /// again whenever this differs from _searchedAt.
        /// </summary>
        private static float _builtAt = -100f;

        /// <summary>
        /// Made on the first Draw from the shared Styles and reused afterwards; _title being null
        /// is the sign that none exist yet.
        /// </summary>
        private static GUIStyle _title;
        private static GUIStyle _text;
        private static GUIStyle _link;

        // The support QR, kept as an embedded resource and decoded on first use.
        private static Texture2D _supportQr;
        /// <summary>
        /// Set before the load is attempted, so a missing resource or a failed decode is tried only
        /// once rather than on every rebuild.
        /// </summary>
        private static bool _qrLoaded;

        /// <summary>
        /// Returns the embedded image texture, or null when the resource is absent, the image
        /// module can't be found by reflection, or decoding fails. With null, the Credits chapter
        /// has no image and its page height leaves out the image space.
        /// </summary>
        private static Texture2D SupportQr()
        {
            if (_qrLoaded) return _supportQr;
            _qrLoaded = true;
            try
            {
                // The resource is looked up by its fixed manifest name in this assembly.
                using (var stream = typeof(GuideTab).Assembly.GetManifestResourceStream("VCC.support_qr.png"))
                {
                    if (stream == null) return null; // keep the text-only guide
                    // The buffer is sized from the stream length so the resource goes into a
                    // single array.
                    var data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);
                    // ImageConversion.LoadImage lives in UnityEngine.ImageConversionModule (not referenced here).
                    var load = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                        ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
                    // A small placeholder: LoadImage replaces its size and pixels with the decoded
                    // image.
                    var tex = new Texture2D(2, 2);
                    // The reflected call returns true on success, and only then is the texture
                    // kept, so a false result leaves _supportQr null.
                    if (load != null && (bool)load.Invoke(null, new object[] { tex, data })) _supportQr = tex;
                }
            }
            catch (Exception e)
            {
                // Any exception, including one thrown by the reflected call, is logged as a
                // warning, and the guide carries on without the image.
                VccLog.Warn($"Support QR code failed to load: {e.Message}");
            }
            // The same result is returned on every later call, whether it is a texture or null.
            return _supportQr;
        }

        /// <summary>Opens the guide at a chapter.</summary>
        public static void Open(int chapter, float scroll = 0) { _chapter = Mathf.Max(0, chapter); _scroll = new Vector2(0, scroll); }

        /// <summary>Lets the Collector scroll the page with the D-pad.</summary>
        public static void SetScroll(float y) => _scroll.y = y;
        /// <summary>
        /// Passes through whether the search field has keyboard focus, for callers deciding where
        /// key presses go.
        /// </summary>
        public static bool WantsKeyboard => _search.WantsKeyboard;
        /// <summary>
        /// Handles one back or close press in layers. A focused search field loses focus first, a
        /// filled one is cleared next, and only after both does it return false so the caller can
        /// close something else. Example: after typing "boar", three presses unfocus, clear, then
        /// return false.
        /// </summary>
        public static bool CloseOverlay()
        {
            if (_search.WantsKeyboard) { _search.Unfocus(); return true; }
            if (!_search.Empty) { _search.Clear(); return true; }
            return false;
        }

        /// <summary>Sets the guide's search text.</summary>
        public static void DevSearch(string text) => _search.Text = text ?? "";

        /// <summary>Every piece of a search, broken into its words.</summary>
        private static string[] Words(string q) => (q ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>The rich text with its tags left out, so a search doesn't match on markup.</summary>
        private static string Plain(string rich) => Regex.Replace(rich ?? "", "<[^>]+>", "");

        /// <summary>
        /// Works out which chapters hold every word of the current search,
        /// and the pattern that picks those words out of a chapter.
        /// </summary>
        private static void Search()
        {
            // Trimmed, so added trailing spaces don't count as a new query; null text is treated
            // as empty.
            string q = _search.Text?.Trim() ?? "";
            if (q == _searchedFor && _searchedAt == _builtAt) return; // nothing has changed
            if (q != _searchedFor)
            {
                _resultsOpen = q.Length > 0; // a new search opens straight on the results
                _scroll = Vector2.zero;      // and starts them at the top
            }
            // Recorded before the early return below, so an empty query also counts as searched.
            _searchedFor = q;
            _searchedAt = _builtAt;

            // A fresh list each time, so the results page never shows indices from an older
            // chapter list.
            _matches = new List<int>();
            string[] words = Words(q);
            // A query with no words leaves no matches and no pattern, and Highlight then returns
            // text unchanged.
            if (words.Length == 0) { _highlight = null; return; }

            // Each chapter is tested against its markup-free body, so tag contents such as colour
            // values never produce a hit; the every-word rule itself belongs to
            // PartyRules.Matches.
            for (int i = 0; i < _chapters.Count; i++)
                if (PartyRules.Matches(q, _chapters[i].Title, Plain(_chapters[i].Body))) _matches.Add(i);

            // Each word, picked out wherever it is written.
            _highlight = new Regex("(" + string.Join("|", words.Select(Regex.Escape)) + ")", RegexOptions.IgnoreCase);
        }

        /// <summary>The chapter's text, with every word of the search standing out.</summary>
        private static string Highlight(string rich)
        {
            // There is nothing to mark when no search is active or the text is null or empty.
            if (_highlight == null || string.IsNullOrEmpty(rich)) return rich;
            // Only the words themselves, never anything inside a tag or the
            // colour a highlight adds on an earlier pass.
            var parts = Regex.Split(rich, "(<[^>]+>)");
            // Regex.Split with a capturing group keeps the tags in the array. For "<b>Boar</b>
            // food" the parts are "", "<b>", "Boar", "</b>" and " food", and only the pieces not
            // starting with "<" are searched.
            for (int i = 0; i < parts.Length; i++)
                if (!parts[i].StartsWith("<")) parts[i] = _highlight.Replace(parts[i], "<color=#ffe066><b>$1</b></color>");
            // Joining the parts in order rebuilds the text with every tag where it was.
            return string.Concat(parts);
        }

        /// <summary>
        /// Picks the body lines to show under a result. Blank lines and lines holding only markup
        /// are dropped, and a line is kept when its tag-free text contains any search word. Only
        /// DrawResults uses it, and only while a search has set _highlight.
        /// </summary>
        private static IEnumerable<string> MatchingLines(Chapter ch) =>
            ch.Body.Split('\n').Where(l => Plain(l).Trim().Length > 0 && _highlight.IsMatch(Plain(l)));

        /// <summary>
        /// The guide is a results list and a chapter on its own page, not a
        /// wall of text reached by scrolling: the same model as the shop, so
        /// nothing is hidden by a scroll view that ends half way down the
        /// window.
        /// </summary>
        private static string _searchedFor;
        /// <summary>
        /// Starts at a time no Build can produce, so the first Search always runs.
        /// </summary>
        private static float _searchedAt = -1f;
        /// <summary>
        /// Draw honours this only while the search field holds text, so clearing the search goes
        /// back to the chapter that was selected before.
        /// </summary>
        private static bool _resultsOpen;           // a search's results, rather than a chapter

        /// <summary>
        /// Search across every chapter. It stays with the Guide, since the
        /// page it is looking through is the Guide's.
        /// </summary>
        private static readonly SearchField _search = new SearchField("Search...");
        /// <summary>
        /// Indices into _chapters of the chapters holding every search word, in chapter order,
        /// rebuilt by Search.
        /// </summary>
        private static List<int> _matches = new List<int>();
        /// <summary>
        /// A green up-arrow and a red down-arrow, used to mark a stat that a bloodline grows faster
        /// or slower.
        /// </summary>
        private const string ArrowUp = "<color=#9fe08f>▲</color>";
        private const string ArrowDown = "<color=#ff8a7a>▼</color>";

        /// <summary>
        /// The stat name is taken by the enum's integer value, so Stat's order has to match
        /// BloodlineMath.StatNames.
        /// </summary>
        private static string Up(Stat s) => ArrowUp + BloodlineMath.StatNames[(int)s];
        private static string Down(Stat s) => ArrowDown + BloodlineMath.StatNames[(int)s];

        /// <summary>The pattern that picks out the searched words.</summary>
        private static Regex _highlight;
        /// <summary>
        /// Height of the results page as measured by the previous DrawResults. The scroll view
        /// needs a content size before anything is drawn, so each frame uses the last frame's
        /// figure, starting from 200.
        /// </summary>
        private static float _resultsH = 200;

        /// <summary>
        /// Draws the whole tab inside r on each GUI pass. It rebuilds the chapters when due, draws
        /// the search field and the contents list, then draws either the results page or the
        /// selected chapter with its optional link and image.
        /// </summary>
        public static void Draw(Rect r)
        {
            // Rebuilt at most every two seconds of real time, which Time.unscaledTime keeps
            // counting even when the game's time scale is changed. This picks up changed settings,
            // and station names that can be resolved once the scene has loaded.
            if (_chapters == null || Time.unscaledTime - _builtAt > 2f)
            {
                _chapters = Build();
                _builtAt = Time.unscaledTime;
            }
            // Clamped every frame because the chapter count can change between builds: Riding,
            // Battles and Champions appear only when their settings and data allow.
            _chapter = Mathf.Clamp(_chapter, 0, _chapters.Count - 1);

            // The same shell as the other tabs: contents list on the left,
            // the page on the right.
            if (_title == null)
            {
                _title = new GUIStyle(Styles.Heading) { fontSize = 22 };
                _text = new GUIStyle(Styles.Body) { fontSize = 14, wordWrap = true, richText = true };
                _link = new GUIStyle(_text) { wordWrap = false };
                _link.normal.textColor = _link.hover.textColor = new Color(0.5f, 0.78f, 1f);
            }

            const float listW = 220;
            // The field is drawn before Search, so this frame's typing is already in its text.
            _search.Draw(new Rect(r.x, r.y, listW, 28), "Search every chapter of the Guide.");
            Search();
            bool searching = !_search.Empty;

            // One entry per shown chapter: its title, or a line of results.
            var shown = new List<int>();
            // -1 stands for the Results entry and sits at the top of the list.
            if (searching) shown.Add(-1);
            // While searching, only matching chapters are listed; otherwise every chapter is.
            shown.AddRange(searching ? _matches : Enumerable.Range(0, _chapters.Count));

            float listTop = r.y + 34;
            float listH = r.height - 34;
            // Each button gets an equal share of the list height, held between 28 and 38 pixels.
            // Example: 466 pixels for 10 entries gives 46, held at 38, so 380 pixels fit. For 20
            // entries it gives 23, raised to 28, so 560 pixels need a scroll view.
            float btn = Mathf.Clamp(Mathf.Floor(listH / Mathf.Max(1, shown.Count)), 28f, 38f);
            var listRect = new Rect(r.x, listTop, listW + 4, listH);
            // The one-pixel slack keeps rounding from adding a scroll bar when the buttons fit
            // exactly.
            bool scrolls = btn * shown.Count > listH + 1f;
            // With a scroll bar, 14 pixels of width are given up to it.
            var inner = new Rect(0, 0, scrolls ? listW - 14 : listW, btn * shown.Count);
            if (scrolls)
            {
                // Scroll taken from PadNav for this rect is added before the view is drawn, so a
                // controller can move the list too.
                _listScroll.y += PadNav.TakeScroll(listRect);
                _listScroll = GUI.BeginScrollView(listRect, _listScroll, inner, false, true);
            }
            // Inside a scroll view positions are relative to the view, so buttons start at 0;
            // otherwise they sit at the tab's own coordinates.
            float bx = scrolls ? 0 : r.x, bt = scrolls ? 0 : listTop;
            for (int i = 0; i < shown.Count; i++)
            {
                int chi = shown[i];
                // A chapter button shows as selected only when the results page isn't covering it,
                // so during a search either Results or one chapter is lit, never both.
                bool on = chi < 0 ? _resultsOpen : (!searching || !_resultsOpen) && chi == _chapter;
                string label = chi < 0 ? $"Results ({_matches.Count})" : _chapters[chi].Title;
                // The "&& !on" part means pressing the entry already selected changes nothing,
                // including its scroll position.
                if (Tip.Toggle(new Rect(bx, bt + i * btn, inner.width, btn - 4), on, label, null, Styles.Button) && !on)
                {
                    // Picking a chapter during a search keeps the search text, so the chapter
                    // opens with its words highlighted.
                    if (chi < 0) _resultsOpen = true; else { _chapter = chi; _resultsOpen = false; }
                    _scroll = Vector2.zero;
                }
            }
            if (scrolls) GUI.EndScrollView();

            var page = new Rect(r.x + listW + 14, r.y, r.width - listW - 14, r.height);
            Styles.Card(page);
            // The results page takes the place of the chapter page for this frame.
            if (searching && _resultsOpen) { DrawResults(page); return; }

            var ch = _chapters[_chapter];
            GUI.Label(new Rect(page.x + 16, page.y + 10, page.width - 32, 30), ch.Title, _title);

            var body = new Rect(page.x + 12, page.y + 46, page.width - 24, page.height - 56);
            const float pad = 4f;
            float textW = body.width - 22;
            // Highlighting is applied to a copy for drawing; the stored body stays unmarked, so
            // matching and later highlighting see the original text.
            string shownBody = searching ? Highlight(ch.Body) : ch.Body;
            // The height is measured at the width the text is drawn with, plus 10 pixels of room.
            float textH = _text.CalcHeight(new GUIContent(shownBody), textW) + 10;
            var linkSize = ch.LinkUrl != null ? _link.CalcSize(new GUIContent(ch.LinkText)) : Vector2.zero;
            // Total content height: the text, then the link line with 12 pixels below it, then 170
            // pixels for a 160-pixel image and its margin, then 10 more at the end.
            float total = textH +
                          (ch.LinkUrl != null ? linkSize.y + 12 : 0) +
                          (ch.Image != null ? 170 : 0) + 10;

            // Never shorter than the view. A vertical bar is asked for only when the content is
            // taller than the view.
            Rect content = new Rect(0, 0, textW, Mathf.Max(total, body.height - 4));
            _scroll.y += PadNav.TakeScroll(body);
            _scroll = GUI.BeginScrollView(body, _scroll, content, false, content.height > body.height);

            GUI.Label(new Rect(pad, 0, textW - pad, textH), shownBody, _text);
            float y = textH;
            if (ch.LinkUrl != null)
            {
                var linkRect = new Rect(pad, y, linkSize.x, linkSize.y);
                if (Tip.Button(linkRect, ch.LinkText, $"Open {ch.LinkUrl} in your browser.", _link)) Application.OpenURL(ch.LinkUrl);
                // An underline: a one-pixel strip 3 pixels above the link's bottom edge, drawn in
                // the link's own colour.
                GUI.DrawTexture(new Rect(linkRect.x, linkRect.yMax - 3, linkRect.width, 1f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, _link.normal.textColor, 0, 0);
                y += linkSize.y + 12;
            }
            // The image is fitted into a 160-pixel square without stretching.
            if (ch.Image != null) GUI.DrawTexture(new Rect(pad, y, 160, 160), ch.Image, ScaleMode.ScaleToFit);
            GUI.EndScrollView();
        }

        /// <summary>
        /// Every chapter a search matched, with the places it matched within
        /// them. Each result opens its chapter, with the words still picked
        /// out on it, so there is no hunting for the line again.
        /// </summary>
        private static void DrawResults(Rect page)
        {
            // The results page is titled with the trimmed query as Search last recorded it.
            GUI.Label(new Rect(page.x + 16, page.y + 10, page.width - 32, 30), $"\"{_searchedFor}\"", _title);

            var body = new Rect(page.x + 12, page.y + 46, page.width - 24, page.height - 56);
            float textW = body.width - 22;
            // Uses last frame's measured height (see _resultsH), because the real height is known
            // only after every result below has been drawn.
            Rect inner = new Rect(0, 0, textW, Mathf.Max(_resultsH, body.height - 4));
            _scroll.y += PadNav.TakeScroll(body);
            _scroll = GUI.BeginScrollView(body, _scroll, inner, false, inner.height > body.height);

            // Each chapter lists at most five matching lines; any beyond that are counted in one
            // further line.
            const int perChapter = 5;
            float y = 0;
            // With no matching chapter, an explanation takes the place of the list.
            if (_matches.Count == 0)
            {
                string none = $"Nothing in the Guide has every word of \"{_searchedFor}\". Try fewer words, or part of one.";
                float noneH = _text.CalcHeight(new GUIContent(none), textW);
                GUI.Label(new Rect(4, y, textW - 4, noneH), none, _text);
                y += noneH;
            }
            foreach (int i in _matches)
            {
                var ch = _chapters[i];
                // The title button is just wider than its text and capped at the page width, so
                // only the title itself is clickable.
                float titleW = Mathf.Min(textW - 4, _link.CalcSize(new GUIContent(ch.Title)).x + 8);
                if (Tip.Button(new Rect(4, y, titleW, 26), ch.Title, "Open this chapter (the words stay picked out).", _link))
                {
                    // Opening a chapter from here keeps the search, so Draw shows it highlighted,
                    // and starts it at the top.
                    _chapter = i; _resultsOpen = false; _scroll = Vector2.zero;
                }
                y += 28;

                // Turned into a list once, so its count can decide on the "more" line after the
                // first five are drawn.
                var lines = MatchingLines(ch).ToList();
                foreach (string line in lines.Take(perChapter))
                {
                    // Indented under the chapter: what it has to say about the search.
                    string shown = Highlight(line.Trim());
                    // Measured at the indented width, so wrapped lines get the height they need.
                    float lineH = _text.CalcHeight(new GUIContent(shown), textW - 20);
                    GUI.Label(new Rect(20, y, textW - 20, lineH), shown, _text);
                    y += lineH + 2;
                }
                // Example: 8 matching lines show the first 5 and then "... and 3 more in this
                // chapter".
                if (lines.Count > perChapter)
                {
                    string more = $"<color=#bbbbbb>... and {lines.Count - perChapter} more in this chapter</color>";
                    GUI.Label(new Rect(20, y, textW - 20, 22), more, _text);
                    y += 22;
                }
                y += 12; // space between chapters
            }
            // Stored for the next frame's scroll view size, with 10 pixels to spare at the bottom.
            _resultsH = y + 10;
            GUI.EndScrollView();
        }

        /// <summary>
        /// A keyboard key alone, in bold gold, named by Keybinds.
        /// </summary>
        private static string Key(ConfigEntry<Key> k) => $"<b><color=#ffd966>{Keybinds.Name(k.Value)}</color></b>";

        /// <summary>A key and its controller button together, each only where it works.</summary>
        private static string Key(ConfigEntry<Key> k, ConfigEntry<PadButton> pad) =>
            $"<b><color=#ffd966>{Keybinds.Say(k, pad)}</color></b>";
        /// <summary>
        /// A section heading with a newline on each side. When a chapter starts with a heading, it
        /// is trimmed so the page doesn't open on a blank line.
        /// </summary>
        private static string H(string s) => $"\n<b><color=#ffa03c>{s}</color></b>\n";
        /// <summary>
        /// Item names come from BreedRules.ItemName, given the prefab name.
        /// </summary>
        private static string Item(string prefab) => BreedRules.ItemName(prefab);

        /// <summary>
        /// An item or station's in-game name, which is what the crafting
        /// menu calls it: pieces keep their piece name, not the prefab's.
        /// </summary>
        private static string Station(string prefab)
        {
            // Null when there is no scene instance, the prefab isn't found, or it has no Piece
            // component.
            var piece = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab)?.GetComponent<Piece>() : null;
            // Falls back to the raw prefab name until the scene and localization exist. Because
            // Build runs again every two seconds while the tab is drawn, the proper name replaces
            // it once they do.
            return piece != null && Localization.instance != null ? Localization.instance.Localize(piece.m_name) : prefab;
        }

        /// <summary>"30 Flint, 10 Coins".</summary>
        private static string Recipe(IEnumerable<RequirementDef> reqs) =>
            string.Join(", ", reqs.Select(q => $"{q.amount} {Item(q.item)}"));

        /// <summary>
        /// A creature that hatches (the boar gives two piglets), so the guide
        /// can show the egg rule instead of a claim about one in particular.
        /// </summary>
        private static string HatchExample()
        {
            // Prefers a creature that grows into a Boar, and otherwise takes the first listed one
            // that grows into anything.
            var s = CreatureCatalog.Listed.FirstOrDefault(x => x.GrowsInto == "Boar") ??
                    CreatureCatalog.Listed.FirstOrDefault(x => x.GrowsInto != null);
            // Null when nothing in the catalog grows up, which leaves the hatching line out of the
            // breeding chapter.
            return s == null ? null : $"two {CreatureNames.Plural(CreatureNames.Name(s.GrowsInto))} hatch {CreatureNames.A(s.DisplayName)}";
        }

        /// <summary>
        /// The biome names of one tier, lowest level range first, joined with slashes; empty when
        /// no biome has that tier.
        /// </summary>
        private static string BiomesOf(int tier) => string.Join(" / ",
            Tables.Bands.biomes.Where(b => b.tier == tier).OrderBy(b => b.min).Select(b => b.name));

        /// <summary>True once a multiplier isn't the unchanged 1x, so its sentence can say what it changed.</summary>
        private static bool Changed(float mult) => !Mathf.Approximately(mult, 1f);

        /// <summary>
        /// Writes every chapter from current settings and data into one reused StringBuilder,
        /// cleared before each chapter. The order of the list.Add calls is the contents order. A
        /// chapter whose condition fails is left out entirely, so the chapters after it move up one
        /// index.
        /// </summary>
        private static List<Chapter> Build()
        {
            var items = Tables.Items;
            var list = new List<Chapter>();
            var c = new StringBuilder();

            c.Clear();
            c.Append("<b>Valheim Creature Collector</b> 1.0.0: catch Valheim's creatures, raise them, and fight beside them.\n");
            c.Append(H("How it plays"));
            // The lowest-tier orb. With no orbs at all, the first step is printed without a
            // station or recipe.
            var firstOrb = items.orbs.OrderBy(o => o.tier).FirstOrDefault();
            c.Append(firstOrb != null
                ? $"1. <b>Craft capture orbs.</b> The first is the {firstOrb.name}: {Station(firstOrb.station)}, {Recipe(firstOrb.requirements)}.\n"
                : "1. <b>Craft capture orbs.</b>\n");
            c.Append($"2. <b>Catch a creature.</b> Wear it down, then throw an orb at it.\n");
            c.Append($"3. <b>Bring it out.</b> Press {Key(VccConfig.SummonKey, VccConfig.PadSummon)}: it follows you, fights for you and levels up.\n");
            c.Append($"4. <b>Look after it.</b> A beaten companion faints instead of dying. Heal it with Mending Salves.\n");
            c.Append($"5. <b>Fill the Compendium</b>: all {CreatureCatalog.Listed.Count} species, at every rarity, and the shinies.\n");
            c.Append("Later on you can ride the big ones, battle turn by turn, take on each biome's champion, and breed your own: each has a chapter here.\n");
            c.Append(H("The Collector window"));
            c.Append($"Press {Key(VccConfig.MenuKey, VccConfig.PadMenu)} to open it.\n");
            c.Append("• <b>Party</b>: your creatures. Pick one to summon, heal, train, rename or release it. Search finds them by name, kind or words like shiny; the lock keeps one from being released.\n");
            // When Keybinds.Shown gives null for this key and button, the shortcut hint is left
            // out.
            string compKeys = Keybinds.Shown(VccConfig.CompendiumKey, VccConfig.PadCompendium) != null
                ? $" ({Key(VccConfig.CompendiumKey, VccConfig.PadCompendium)} opens it directly)" : "";
            c.Append($"• <b>Compendium</b>: every species, seen and caught{compKeys}.\n");
            c.Append("• <b>Champions</b>: each biome's champion, your record with them and the Runes you've earned.\n");
            c.Append("• <b>Stats</b>: your record as a collector.\n");
            c.Append("• <b>Guide</b>: this.\n");
            c.Append("• <b>Options</b>: the mod's settings, keys and controller buttons.\n");
            c.Append("\nYour Party, Compendium, Runes and Stats are saved with your character and go with you to every world.");
            list.Add(new Chapter { Title = "Overview", Body = c.ToString() });

            c.Clear();
            c.Append("Throw a capture orb at a creature to catch it. Caught creatures go into your Party.\n");
            c.Append(H("How to"));
            c.Append("1. Put an orb on your hotbar and equip it. It's thrown like a bomb.\n");
            c.Append("2. Weaken the creature first: the lower its health, the better your chance.\n");
            c.Append("3. Throw. The orb shakes up to three times: a <b>click</b> means caught; if it bursts open, the creature <b>broke free</b> (and is angry).\n");
            c.Append("While you hold an orb, each creature's chance shows next to its name, in [brackets].\n");

            c.Append(H("Better chances"));
            c.Append("• <b>Low health.</b> At full health a creature is three times harder to catch than nearly beaten.\n");
            var unawareMult = VccConfig.UnawareCatchBonus.Value;
            // The unaware bonus is mentioned only when it is above 1, with a small tolerance. The
            // 0.## format prints 1.5 as 1.5 and 2 as 2.
            string unawareText = unawareMult > 1.001f ? $", or <b>hasn't seen you</b> (x{unawareMult:0.##}: no red eye over it)" : "";
            c.Append("• <b>Caught off guard.</b> Asleep (x1.5), staggered (x1.25)" + unawareText + ". Only the best of these counts.\n");
            c.Append("• <b>The right orb.</b> Use the orb for the creature's biome, or a better one. Each tier too low leaves about a third of the chance.\n");
            c.Append("• <b>Fewer stars.</b> 1 star x0.75, 2 stars x0.5.\n");
            // The 0% format multiplies by 100, so a setting of 0.25 reads +25%; values at or near
            // zero leave the line out.
            if (VccConfig.StunCatchBonus.Value > 0.001f) c.Append($"• <b>Stunned</b> by a Stun Arrow: +{VccConfig.StunCatchBonus.Value:0%}.\n");
            if (VccConfig.CatchSkillCatchBonus.Value > 0.001f)
                c.Append($"• <b>Your Catching skill</b>: up to +{VccConfig.CatchSkillCatchBonus.Value:0%} at level 100.\n");
            c.Append("No chance goes above 95%.");
            // Said only when the world's multiplier differs from 1.
            if (Changed(VccConfig.CatchChanceMultiplier.Value)) c.Append($" Catch chances are x{VccConfig.CatchChanceMultiplier.Value:0.#} on this world.");
            c.Append("\n");

            c.Append(H("The orbs"));
            foreach (var orb in items.orbs.OrderBy(o => o.tier))
                c.Append($"• <b>{orb.name}</b> for {BiomesOf(orb.tier)}\n");
            c.Append("Their recipes are in Crafting.\n");
            // Shown only while the infinite orbs setting is on, so players know orbs aren't
            // consumed.
            if (VccConfig.InfiniteOrbs.Value) c.Append("<color=#9fe08f>Infinite orbs is on: throwing one doesn't use it up.</color>\n");

            var stun = StunArrow.Def;
            c.Append(H("Creatures that run"));
            // The stun length is shown with at most one decimal, for example 3.5s.
            c.Append($"A <b>{stun.name}</b> stops a creature for {stun.stunSeconds:0.#}s and slows it for a few seconds after, time to catch up. ");
            c.Append("It never kills anything an orb could catch.\n");

            c.Append(H("The Catching skill"));
            c.Append("Every orb that reaches a creature trains it, a catch most of all. As it grows, your throws get steadier");
            if (VccConfig.CatchSkillThrowBonus.Value > 0.001f)
                c.Append($", faster and farther (up to +{VccConfig.CatchSkillThrowBonus.Value:0%})");
            c.Append(". Find it in your Skills.\n");

            var mercy = MercyCharm.Def;
            c.Append(H("Not killing it by mistake"));
            c.Append($"Wear a <b>{mercy.name}</b> (a trinket). Your hits then leave a catchable creature at 1 health instead of killing it, and \"Mercy\" shows over it. ");
            c.Append("Take the charm off to finish one.\n");
            if (VccConfig.MercyHits.Value) c.Append("<color=#9fe08f>Mercy hits are on for everyone (Options > Cheats).</color>\n");

            c.Append(H("Bosses"));
            c.Append("Bosses are <b>legendary</b> catches: even nearly beaten and with a good orb, the chance is only a few percent.\n");
            // This warning and the boss companion line below follow the world's settings, so each
            // world's guide states its own rules.
            if (!VccConfig.AllowBossCatch.Value) c.Append("<color=#ff8a7a>On this world, bosses can't be caught.</color>\n");
            c.Append("• A caught boss counts as defeated: its trophy and loot drop and the world moves on, as if you'd killed it.\n");
            c.Append("• Kall Fimbulbringer can only be caught in his last form.\n");
            // The Rune requirement is described only when champions are on and the setting asks
            // for a Rune.
            if (VccConfig.ChampionsOn.Value && VccConfig.BossCatchNeedsRune.Value)
                c.Append("• You need a boss's biome Rune to catch it: beat that biome's champion first (see Champions). Until then, holding an orb shows the Rune it needs, and a thrown orb comes back to you.\n");
            c.Append(VccConfig.AllowBossCompanions.Value ? "• A caught boss can fight beside you like any companion (without its boss bar or music)." : "• On this world, caught bosses can't be summoned.");
            list.Add(new Chapter { Title = "Catching", Body = c.ToString() });

            c.Clear();
            c.Append("Every creature has a level, shown after its name, and a rarity: its stars. A few are shiny.\n");
            c.Append(H("Levels"));
            // The per-level fraction is shown as a percentage, so 0.05 prints as 5%.
            c.Append($"Wild creatures get a level in their biome's range. Each level above the bottom makes them {VccConfig.WildStatsPerLevel.Value * 100:0.#}% stronger.\n");
            foreach (var band in Tables.Bands.biomes.OrderBy(b => b.tier).ThenBy(b => b.min))
            {
                // A boss level is listed only for bands that some boss belongs to, compared by the
                // band object itself.
                bool hasBoss = CreatureCatalog.Listed.Any(s => s.Boss && s.Band == band);
                c.Append($"• <b>{band.name}</b>: Lv {band.min}-{band.max}{(hasBoss ? $", its boss Lv {band.bossLevel}" : "")}\n");
            }

            c.Append(H("Rarity"));
            // Each rarity name is coloured with Text.RarityColor for its star count: 0, 1 or 2.
            c.Append($"As in vanilla: <color={Text.RarityColor(0)}>Common</color> (no star), <color={Text.RarityColor(1)}>Uncommon</color> (1 star), <color={Text.RarityColor(2)}>Rare</color> (2 stars). ");
            c.Append($"Starred creatures are stronger and harder to catch.");
            if (Changed(VccConfig.StarChanceMultiplier.Value)) c.Append($" On this world they spawn x{VccConfig.StarChanceMultiplier.Value:0.#} as often as in vanilla.");
            c.Append("\n");
            c.Append(H("Shinies"));
            // The shiny odds are printed as a plain number, read as 1 in N; the map sentence is
            // added only when pins are on.
            c.Append($"1 wild creature in <b>{VccConfig.ShinyOdds.Value}</b> is <color=#ff9ef5>shiny</color>: other colours, a glow and sparkles. A message tells you when one is near"
                     + (VccConfig.ShinyPins.Value ? ", and your map marks it with a pink sparkle" : "") + ". ");
            c.Append(VccConfig.ShinyStatBonus.Value > 0
                ? $"Shinies are {VccConfig.ShinyStatBonus.Value:0%} stronger.\n"
                : "They're no stronger, just rare.\n");

            // A combo bonus needs both a length and a bonus above zero. The sentence introducing
            // the bonuses appears only when at least one of them is active.
            bool hasCombo = VccConfig.ShinyComboLength.Value > 0 && VccConfig.ShinyComboBonus.Value > 0;
            bool hasBiome = VccConfig.BiomeCompleteShinyBonus.Value > 0;
            if (hasCombo || hasBiome) c.Append("Two things make them likelier, and they add up:\n");
            if (hasCombo)
                c.Append($"• <b>A catch combo</b>: catch the same kind {VccConfig.ShinyComboLength.Value} times in a row, and its shinies are +{VccConfig.ShinyComboBonus.Value:0%} likelier until you catch a different kind.\n");
            if (hasBiome)
                c.Append($"• <b>A complete biome</b>: once you've caught every creature of a biome (bosses aside), shinies there are +{VccConfig.BiomeCompleteShinyBonus.Value:0%} likelier, for good.\n");
            // The spawn rate sentence is added only when the multiplier isn't 1.
            if (!Mathf.Approximately(VccConfig.SpawnRateMultiplier.Value, 1))
                c.Append($"\nWild creatures spawn x{VccConfig.SpawnRateMultiplier.Value:0.#} as often as in vanilla on this world.");
            list.Add(new Chapter { Title = "Levels and rarity", Body = c.ToString() });

            c.Clear();
            c.Append("Every creature has four stats, and no two are quite alike. The Party tab shows them for each of yours.\n");
            c.Append(H("The four stats"));
            c.Append("• <b>Health</b>.\n");
            c.Append("• <b>Attack</b>: its hardest hit.\n");
            c.Append("• <b>Armor</b>: taken off every hit it takes, like your armor.\n");
            c.Append("• <b>Speed</b>: how fast it runs, and carries you if you ride it.\n");
            c.Append(H("How they grow"));
            c.Append("Each starts from the creature's kind and grows with every level:\n");
            // Both per-level fractions are shown as percentages with at most one decimal, so 0.1
            // reads +10%.
            c.Append($"• Health and Attack: +{VccConfig.CompanionStatsPerLevel.Value * 100:0.#}% a level for your companions (+{VccConfig.WildStatsPerLevel.Value * 100:0.#}% in the wild).\n");
            c.Append($"• Armor: +{VccConfig.ArmorPerLevel.Value:0.##} a level.\n");
            c.Append($"• Speed: +{VccConfig.SpeedPerLevel.Value * 100:0.#}% a level, up to +{VccConfig.SpeedMaxBonus.Value:0%}.\n");
            c.Append(H("Born different"));
            // Bloodlines.MaxVar is printed as it stands, followed by a percent sign.
            c.Append($"Each creature is born up to {Bloodlines.MaxVar}% better or worse at each stat, and stays that way. The Party tab rates each: <b>poor</b>, <b>fair</b>, <b>good</b> or <b>great</b>.\n");

            c.Append(H("Bloodlines"));
            c.Append($"Every creature also has a <b>bloodline</b>, which changes how fast its stats grow: a {ArrowUp} stat grows {VccConfig.BloodlineGrowth.Value:0%} faster each level, a {ArrowDown} stat {VccConfig.BloodlineGrowth.Value:0%} slower. ");
            c.Append("So a bloodline matters more the higher you raise the creature. There are four kinds:\n");
            // Bloodlines are sorted into four groups by whether they have an up stat, a down stat,
            // both or neither; an empty group prints nothing.
            var bloodlines = Bloodlines.All;
            var neutral = bloodlines.Where(b => !Bloodlines.Up(b).HasValue && !Bloodlines.Down(b).HasValue).Select(b => $"<b>{b.name}</b>").ToList();
            var oneUp = bloodlines.Where(b => Bloodlines.Up(b).HasValue && !Bloodlines.Down(b).HasValue).Select(b => $"<b>{b.name}</b> {Up(Bloodlines.Up(b).Value)}").ToList();
            var oneDown = bloodlines.Where(b => !Bloodlines.Up(b).HasValue && Bloodlines.Down(b).HasValue).Select(b => $"<b>{b.name}</b> {Down(Bloodlines.Down(b).Value)}").ToList();
            if (neutral.Count > 0) c.Append("• <b>No change</b>: " + string.Join(", ", neutral) + ".\n");
            if (oneUp.Count > 0) c.Append("• <b>One stat faster</b>: " + string.Join(", ", oneUp) + ".\n");
            if (oneDown.Count > 0) c.Append("• <b>One stat slower</b>: " + string.Join(", ", oneDown) + ".\n");
            var both = bloodlines.Where(b => Bloodlines.Up(b).HasValue && Bloodlines.Down(b).HasValue).ToList();
            if (both.Count > 0)
            {
                c.Append("• <b>One faster, one slower</b>:\n");
                // Bloodlines with both an up and a down stat are grouped under their up stat, in
                // the Stat enum's order, each name followed by its down stat.
                foreach (Stat s in Enum.GetValues(typeof(Stat)))
                {
                    var named = both.Where(b => Bloodlines.Up(b) == s).Select(b => $"<b>{b.name}</b> {Down(Bloodlines.Down(b).Value)}").ToList();
                    if (named.Count > 0) c.Append($"      {Up(s)}: " + string.Join(", ", named) + "\n");
                }
            }
            c.Append($"A bred young takes one of its parents' bloodlines {VccConfig.BloodlineInheritChance.Value:0%} of the time.\n");

            var lens = SeersLens.Def;
            c.Append(H("Seeing it before you catch it"));
            c.Append($"Wear a <b>{lens.name}</b> (belt slot): a wild creature's bloodline shows beside its name.");
            list.Add(new Chapter { Title = "Stats and bloodlines", Body = c.ToString() });

            c.Clear();
            c.Append("A creature you've caught can come out and fight beside you: a companion.\n");
            c.Append(H("Bringing one out"));
            string summonKeys = Key(VccConfig.SummonKey, VccConfig.PadSummon);
            c.Append($"Pick it in the Party tab and press Summon, or press {summonKeys} for the one picked; {summonKeys} again sends it back. ");
            // A limit of one gets singular wording; any other value is printed as a count.
            c.Append(VccConfig.MaxActiveCompanions.Value == 1 ? "One can be out at a time.\n" : $"Up to {VccConfig.MaxActiveCompanions.Value} can be out at once.\n");
            // The swap line appears only when Keybinds.Shown gives a value for the next-member
            // control. The previous-member key is added when PadBinds.Using is false.
            if (Keybinds.Shown(VccConfig.NextMemberKey, VccConfig.PadNextMember) != null)
                c.Append($"{Key(VccConfig.NextMemberKey, VccConfig.PadNextMember)}{(PadBinds.Using ? "" : " / " + Key(VccConfig.PrevMemberKey))} swaps it for the next one on your battle team (or in your Party) without opening the Collector.\n");

            // The commands, in the order the command key takes them, so the
            // guide and the button never disagree about which is next.
            c.Append(H("Commands"));
            c.Append($"{Key(VccConfig.CommandKey, VccConfig.PadCommand)} switches to the next command (or pick one in the Party tab):\n");
            foreach (CompanionMode m in CompanionModes.Cycle)
                c.Append($"• <b>{CompanionModes.Label(m)}</b>: it {CompanionModes.Explain(m)}.\n");
            c.Append("On any command but Do nothing, it also joins in on whatever you hit. ");
            // Which sentence is shown follows the world's animal hunting setting.
            c.Append(VccConfig.CompanionsHuntAnimals.Value ? "On Attack it hunts animals too.\n" : "It leaves peaceful animals alone unless they or you start a fight.\n");

            c.Append(H("Levels"));
            // The share is a fraction printed as a percentage.
            c.Append($"It earns XP from its own kills and {VccConfig.ShareXp.Value:0%} of the XP from yours");
            c.Append(Changed(VccConfig.XpMultiplier.Value) ? $" (XP is x{VccConfig.XpMultiplier.Value:0.#} on this world). " : ". ");
            c.Append($"Each level makes it stronger and heals it fully, up to Lv {VccConfig.MaxCompanionLevel.Value}.\n");

            // The section appears only when at least one of the two features is on, and its
            // heading and first sentence name only the features that are.
            if (VccConfig.PassivesOn.Value || VccConfig.AbilitiesOn.Value)
            {
                bool bothOn = VccConfig.PassivesOn.Value && VccConfig.AbilitiesOn.Value;
                c.Append(H(bothOn ? "Passives and abilities" : VccConfig.PassivesOn.Value ? "Passives" : "Abilities"));
                c.Append(bothOn ? "Each kind has a <b>passive</b>, which helps you while it's out, and an <b>ability</b> you set off with a key. "
                         : VccConfig.PassivesOn.Value ? "Each kind has a <b>passive</b>, which helps you while it's out. "
                         : "Each kind has an <b>ability</b> you set off with a key. ");
                c.Append("The Party tab and the Compendium say what each kind's does. They're a quarter stronger for each star, and a quarter more for a shiny.\n");
                if (VccConfig.PassivesOn.Value)
                {
                    c.Append("• <b>Passive</b>: while your companion is out, it's yours, shown with your status effects. ");
                    c.Append("A wolf: less stamina used running. A troll: more carry weight. A skeleton: poison resistance. ");
                    c.Append("Two of the same kind don't add up; different kinds do.\n");
                }
                if (VccConfig.AbilitiesOn.Value)
                {
                    c.Append($"• <b>Ability</b>: press {Key(VccConfig.AbilityKey, VccConfig.PadAbility)} and your companion uses it, then rests a while; its panel shows when it's ready. ");
                    c.Append("With several out, each press goes to the next one that's ready. ");
                    c.Append("Some hit (a lunge, a blow to everything around it, a volley of shots), some stagger and slow enemies, ");
                    c.Append("some heal, shield or cleanse you, and some draw enemies onto it or hide it from them. ");
                    c.Append("They're for real-time fights: in a turn-based battle it fights with its moves.\n");
                }
            }

            c.Append(H("Good to know"));
            // The distance is rounded to whole metres.
            c.Append($"• If it gets more than {VccConfig.LeashDistance.Value:0} m away, it's brought back to you.\n");
            c.Append("• It follows you through portals.\n");
            c.Append("• If you die or log out, it goes back to your Party, keeping its health.\n");
            c.Append("• Animals fight too: deer and hares headbutt, hens peck.\n");
            c.Append("• Sea creatures (serpents, leeches) can be caught for the Compendium, but can't come out.\n");
            c.Append("• To rename it, point at it and press Shift + E (LT + A on a controller), or use Rename in the Party tab.");
            list.Add(new Chapter { Title = "Companions", Body = c.ToString() });

            // A missing mounts table counts as empty. Only creatures that Mounts.For recognises
            // are listed, and the Riding chapter is left out when there are none.
            var mounts = (Tables.Mounts.mounts ?? new Dictionary<string, MountDef>()).Keys
                .Where(k => Mounts.For(k) != null).ToList();
            if (mounts.Count > 0)
            {
                c.Clear();
                c.Append("The bigger companions can carry you: " + string.Join(", ", mounts.Select(CreatureNames.Name)) + ".\n");
                c.Append(H("How to"));
                c.Append("1. Craft the saddle for the creature's biome (listed below; recipes in Crafting). A saddle for a later biome fits too.\n");
                c.Append("2. Fit it: with your companion out, use the saddle on it. Or press Fit saddle on its page in the Party tab.\n");
                c.Append("3. Use your companion to climb on.\n");
                c.Append(H("Riding"));
                c.Append("• It goes where you push and stops when you let go.\n");
                c.Append("• Run to go faster. That tires it: its stamina shows beside your health.\n");
                c.Append("• Block turns it on the spot.\n");
                c.Append("• Your weapons, bows, staffs and orbs all work from the saddle.\n");
                c.Append("• Use or jump to get off.\n");
                c.Append("A Swift bloodline makes a faster mount, and so does your Ride skill. The saddle stays on until you take it off in the Party tab.\n");
                c.Append(H("Saddles"));
                // A missing saddle list counts as empty, giving an empty Saddles section.
                foreach (var s in Tables.Mounts.saddles ?? new List<SaddleDef>())
                    c.Append($"• <b>{s.name}</b> for {BiomesOf(s.tier)}\n");
                list.Add(new Chapter { Title = "Riding", Body = c.ToString() });
            }

            c.Clear();
            c.Append("A beaten companion doesn't die: it <b>faints</b> and goes back to your Party.\n");
            // Text.Words turns the seconds into words.
            c.Append($"• A fainted creature can't come out again for {Text.Words(VccConfig.FaintCooldownSeconds.Value)}.\n");
            c.Append($"• Creatures in your Party heal on their own: from nothing to full in {Text.Words(VccConfig.RosterHealSeconds.Value)}.\n");
            if (VccConfig.BedHealsCompanions.Value) c.Append("• A night's sleep in a bed heals your whole Party and wakes the fainted.\n");

            c.Append(H("Mending Salves heal"));
            c.Append($"Use one from your hotbar on the companion that's out, or on any creature from the Party tab. Wait {VccConfig.CareCooldownSeconds.Value:0}s between salves on the same one.\n");
            // Each salve's power is a fraction printed as a percentage, and the cleansing ones say
            // what they clear.
            foreach (var s in CareItems.Salves)
                c.Append($"• <b>{s.name}</b>: heals {s.power:0%}{(s.cleanse ? ", and clears burning, poison and frost" : "")}\n");

            c.Append(H("Revival Draughts wake"));
            c.Append("They wake a fainted creature at once, with some of its health. From the hotbar, one wakes the companion that fainted last.\n");
            foreach (var d in CareItems.Revives)
                c.Append($"• <b>{d.name}</b>: wakes it with {d.power:0%}\n");
            c.Append("Their recipes are in Crafting.\n");
            if (VccConfig.InfiniteCareItems.Value) c.Append("<color=#9fe08f>Infinite salves and draughts is on: using one doesn't use it up.</color>\n");
            // The spirit essence sections appear only when essence tiers are defined.
            if (Essence.Def.tiers.Count > 0)
            {
                c.Append(H("Spirit essence"));
                c.Append("Release a creature you don't need and it leaves <b>spirit essence</b> of its biome. It trains your companions, and crafts orbs and salves (see Crafting).\n");
                c.Append($"• <b>How much</b>: {Essence.Def.releaseBase} for any creature, +{Essence.Def.perStar} for each star, +1 for every {Essence.Def.perLevels} levels you raised it, and {Essence.Def.shinyMultiplier} times as much for a shiny. A boss leaves {Essence.Def.boss}.\n");
                c.Append("• <b>Training</b>: use essence from your hotbar on the companion that's out, or press a Train button on any creature's page in the Party tab:\n");
                foreach (var tier in Essence.Tiers)
                    c.Append($"      {tier.name}: {Mathf.RoundToInt(Essence.XpOf(tier) * VccConfig.XpMultiplier.Value)} XP\n");
                c.Append(H("Releasing several"));
                c.Append("1. In the Party tab, turn on <b>Pick</b> (beside the search).\n");
                c.Append("2. Pick the creatures to let go. <b>All shown</b> picks everything the list shows, so search first to narrow it (for example \"common boar\").\n");
                c.Append("3. Press <b>Release</b> and confirm. Locked creatures, and any that are out or at a den, are skipped.\n");
            }
            list.Add(new Chapter { Title = "Care and spirit essence", Body = c.ToString() });

            // The Battles chapter exists only when battles are allowed.
            if (VccConfig.AllowBattles.Value)
            {
                c.Clear();
                c.Append("An optional way to fight: turn by turn, your team against one wild creature.\n");
                c.Append(H("Starting one"));
                // With no battle control shown, the text points to Options instead of naming a
                // key.
                c.Append(Keybinds.Shown(VccConfig.BattleKey, VccConfig.PadBattle) != null
                    ? $"With a companion out, point at a wild creature and press {Key(VccConfig.BattleKey, VccConfig.PadBattle)}. " : "Set a battle key in Options to start one. ");
                c.Append(VccConfig.AutoBattles.Value
                    ? "<b>Auto battles</b> are on, so every fight your companion gets into becomes a battle.\n"
                    : "Or turn on <b>Auto battles</b> in Options, and every fight your companion gets into becomes one.\n");
                c.Append(H("Your turn"));
                c.Append($"• <b>Fight</b>: use one of its moves, made from its own attacks. It starts with two and learns another every {VccConfig.BattleMoveEvery.Value} levels, using its four newest. ");
                c.Append("Big moves rest a turn or more after use (shown in blue), but it always has one that needs no rest.\n");
                c.Append("• <b>Bag</b>: throw a capture orb (its chance is shown) or use a salve or draught.\n");
                c.Append("• <b>Team</b>: send out another of your battle team. This uses your turn.\n");
                c.Append("• <b>Run</b>: try to get away. It's easier the faster you are, and with each try.\n");
                c.Append("Switching and running go first, then items, then moves (the faster creature's first).\n");
                c.Append(H("Damage"));
                c.Append("Moves do Valheim's damage types, and every creature takes them as it does in the game: blunt is strong against skeletons, fire does nothing to a Surtling. ");
                c.Append("Each move's hint says how it will land, and the enemy's card shows its weaknesses. Fire, poison and spirit keep hurting for a few turns; frost slows.\n");
                c.Append(H("Your team"));
                c.Append("Pick up to 6 in the Party tab (Add to battle team). When one faints, you send out the next; when none are left, you lose.\n");
                c.Append(H("Winning"));
                c.Append($"Beat it for its loot and XP (the others who fought get {VccConfig.BattleTeamXpShare.Value:0%}), or catch it. With a Mercy Charm on, your creature's hits leave it at 1 health, ready for an orb. ");
                c.Append(VccConfig.BossBattles.Value ? "Bosses can be battled too. " : "Bosses are always fought in real time. ");
                c.Append("No one else can join in.\n");
                c.Append(H("The camera"));
                c.Append("Turn it with right-drag, A/D and W/S, or the right stick. Middle-click or a right-stick click puts it back. ");
                c.Append("Options > Battle screen gives battles the whole screen: the same view, framed, with the game's HUD out of the way.");
                list.Add(new Chapter { Title = "Battles", Body = c.ToString() });
            }

            // Listed once there is someone to meet, whether or not they are
            // yet in one: knowing they are there, and what fighting one of
            // them will be worth, comes before the meeting.
            var champions = Data.Champions.All;
            // Champions need both the champion and the battle settings, since their fights are
            // battles, and at least one champion defined.
            if (VccConfig.ChampionsOn.Value && VccConfig.AllowBattles.Value && champions.Count > 0)
            {
                c.Clear();
                c.Append("Each biome has a champion who battles you turn by turn with a team of creatures. Beat one for their biome's Rune.\n");
                c.Append(H("How to"));
                // ChampionPlaces.AtStart decides which of the two places the first step describes.
                c.Append(ChampionPlaces.AtStart ? "1. <b>Find them</b> by the starting stones, all together.\n"
                    : "1. <b>Find them</b> at their camp near each biome's boss altar (the Vegvisirs show you where; at night, look for their light).\n");
                c.Append("2. <b>Pick your battle team</b> in the Party tab (up to six). The companion you have out leads.\n");
                c.Append("3. <b>Talk to the champion</b> (Use) to battle. You win once every creature they send out has fainted.\n");
                // The rematch hint is added only when rematches are on.
                c.Append("4. <b>With their Rune</b>, talk to them again for their wares, bought with spirit essence" + (VccConfig.ChampionRematches.Value ? ", or hold Shift as you talk for a rematch" : "") + ".\n");
                c.Append(H("Rules"));
                c.Append("• Their creatures can't be caught, and you can't run: Give up counts as a loss. Nothing else is lost.\n");
                if (VccConfig.BossCatchNeedsRune.Value) c.Append("• A biome's boss can only be caught once you hold its Rune.\n");
                c.Append($"• Beating their creatures teaches yours {VccConfig.ChampionXp.Value:0.#}x the XP of a wild one.\n");
                if (VccConfig.ChampionRematches.Value)
                    c.Append($"• Rematches: every {Text.Words(VccConfig.ChampionRematchMinutes.Value * 60f)}. Their team grows stronger each time you win, and a win pays {Tables.Champions.rematch.reward} spirit essence.\n");
                c.Append(H("The champions"));
                // Each champion whose Rune the player holds gets a green note naming that Rune.
                foreach (var champ in champions)
                    c.Append($"• <b>{champ.name}</b>, {champ.title}" + (Data.Champions.HasRune(champ) ? $" <color=#9fe08f>({Data.Champions.RuneName(champ)} earned)</color>" : "") + "\n");
                list.Add(new Chapter { Title = "Champions", Body = c.ToString() });
            }

            c.Clear();
            // The den definition is used here and again in Crafting.
            var den = items.breeding.den;
            c.Append("Two of your creatures of the same kind can have a young one. It can inherit their stars, and is far likelier to be shiny if a parent is.\n");
            c.Append(H("How to"));
            c.Append($"1. <b>Build a {den.name}</b> with the hammer, near a {Station(den.station)} (its materials are in Crafting).\n");
            c.Append("2. <b>Have a pair</b>: two grown creatures of the same kind in your Party, both resting (not out and not fainted).\n");
            c.Append($"3. <b>Bring their food</b> in your inventory (see below).\n");
            c.Append("4. <b>Use the den</b>, pick the two parents and press Breed. The food is eaten and the pair settle on the straw.\n");
            // The breeding time is set in minutes and turned into seconds for Text.Words.
            c.Append($"5. <b>Wait {Text.Words(VccConfig.BreedingMinutes.Value * 60f)}</b> of game time. You don't have to stay; a night's sleep skips ahead.\n");
            c.Append("6. <b>Use the den again</b> and press Collect. The young joins your Party and the parents come home.\n");
            c.Append("Changed your mind? Use the den and press Take them home: no egg, and the food is lost.\n");
            c.Append(H("The young"));
            c.Append("• It starts at the lowest level for its kind, ready to raise.\n");
            string hatch = HatchExample();
            // Needs both the hatching setting and a catalog creature that grows into something.
            if (VccConfig.HatchYoung.Value && hatch != null)
                c.Append($"• Kinds that have a young hatch it ({hatch}), and it grows up with levels (see Growing up, below).\n");
            c.Append($"• <b>Stars</b>: each parent passes on its stars {VccConfig.BreedStarInheritChance.Value:0%} of the time. The young gets the most it was given, and now and then one more. Rare parents make Rare young.\n");
            c.Append($"• <b>Shiny</b>: 1 in {VccConfig.ShinyOdds.Value}, as in the wild, but x{VccConfig.BreedShinyMultiplier.Value:0} likelier for each shiny parent.\n");
            c.Append($"• <b>Bloodline and stats</b>: one of its parents' bloodlines {VccConfig.BloodlineInheritChance.Value:0%} of the time, and stats close to theirs.\n");
            c.Append(VccConfig.AllowBossBreeding.Value ? "• Bosses can breed too (they eat a lot more).\n" : "• Bosses can't breed.\n");
            c.Append("The den shows the young's chances once you've picked the parents.\n");
            c.Append(H("Food"));
            // Biomes are grouped by tier, so biomes sharing a tier share one food line; tiers with
            // no food defined are skipped.
            foreach (var group in Tables.Bands.biomes.GroupBy(b => b.tier).OrderBy(g => g.Key))
            {
                var food = items.breeding.FoodFor(group.Key);
                if (food != null)
                    c.Append($"• {string.Join(" / ", group.Select(b => b.name))}: {food.amount} {Item(food.item)}\n");
            }

            // Every listed creature with an adult form. The growing-up sections appear only when
            // there is at least one.
            var grows = CreatureCatalog.Listed.Where(s => s.GrowsInto != null).ToList();
            // The bench a young creature is raised on, in its own words.
            string At(string station, int level) =>
                Station(station) + (level > 1 ? $" level {level}" : "");
            if (grows.Count > 0)
            {
                // Zero or less means young creatures never grow up, and the steps are replaced by
                // a single notice.
                int levels = VccConfig.GrowUpLevels.Value;
                c.Append(H("Growing up"));
                c.Append("Young creatures (a piglet, a wolf cub, a lox calf) grow up into their adult as they level, and stay yours.\n");
                if (levels <= 0)
                {
                    c.Append("<color=#ff8a7a>On this world, young creatures stay young.</color>\n");
                }
                else
                {
                    c.Append("1. <b>Get a young one</b>: catch one" + (VccConfig.HatchYoung.Value ? ", or hatch one at a Breeding Den" : "") + ".\n");
                    c.Append($"2. <b>Raise it</b>: it grows up {levels} levels after the level it started at (its page in the Party tab says which).\n");
                    c.Append("3. <b>That's it</b>: it grows where it stands, keeping its name, level, rarity, shiny and bloodline. The adult counts as caught in your Compendium.\n");
                    c.Append("• To keep one small, press <b>Stay young</b> on its page in the Party tab. <b>Grow up</b> lets it grow later.\n");
                    c.Append("• Young ones can't breed.\n");
                }
                c.Append(H("Who grows into what"));
                foreach (var s in grows) c.Append($"• {s.DisplayName}: {CreatureNames.Name(s.GrowsInto)}\n");
            }
            list.Add(new Chapter { Title = "Breeding and growing up", Body = c.ToString() });

            c.Clear();
            c.Append("The Compendium lists every species by biome, with the bosses together under Legendary.\n");
            c.Append("• <b>Dark silhouette</b>: not seen yet. A creature counts as seen once its name shows above it.\n");
            c.Append("• <b>Grey</b>: seen, not caught.\n");
            c.Append("• <b>Full colour</b>: caught. The three stars under it light up for each rarity caught; a pink sparkle means a shiny.\n");
            c.Append("Pick one to see where it lives, its levels, how hard it is to catch, its stats, its food for breeding, its passive and ability, and your catches of it.\n");
            c.Append("Out in the world, a lit orb beside a creature's name means you've caught its kind (with how many); a dark orb means you never have.\n");
            c.Append("Counts are for life: releasing a creature doesn't lower them.\n");

            c.Append(H("The Shiny Charm"));
            // The number of species still needed for the charm; zero or less prints the earned
            // line instead.
            int missing = ShinyCharm.Missing();
            c.Append($"Catch every species (bosses aside) and you can craft the <b>Shiny Charm</b> (see Crafting). ");
            c.Append($"Carry it anywhere in your bags and shinies spawning near you are x{VccConfig.ShinyCharmMultiplier.Value:0.#} likelier. ");
            c.Append(missing > 0 ? $"{missing} species to go." : "<color=#ff9ef5>You've earned it.</color>");
            list.Add(new Chapter { Title = "The Compendium", Body = c.ToString() });

            c.Clear();
            c.Append("Everything the mod adds that you craft or build: where, and from what. Each one is in its station's crafting menu too.\n");
            c.Append(H("Capture orbs"));
            foreach (var orb in items.orbs.OrderBy(o => o.tier))
                c.Append($"• <b>{orb.name}</b> ({BiomesOf(orb.tier)}): {Station(orb.station)}, {Recipe(orb.requirements)} (makes {orb.amount})\n");
            if (Essence.Def.tiers.Count > 0)
            {
                // The extra ingredients are added only when any are defined.
                string extra = Essence.Def.orbExtra.Count > 0 ? $" and {Recipe(Essence.Def.orbExtra)}" : "";
                c.Append($"Or from spirit essence: {Essence.Def.orbEssence} essence of the orb's biome{extra}.\n");
            }

            c.Append(H("Mending Salves and Revival Draughts"));
            // At gives the station's name, adding its level only above 1: a station at level 3
            // reads as its name followed by " level 3", and one at level 1 as the name alone.
            foreach (var s in CareItems.Salves)
                c.Append($"• <b>{s.name}</b>: {At(s.station, s.stationLevel)}, {Recipe(s.requirements)}\n");
            if (Essence.Def.tiers.Count > 0)
                c.Append($"Or a salve from {Essence.Def.salveEssence} essence of its tier.\n");
            foreach (var d in CareItems.Revives)
                c.Append($"• <b>{d.name}</b>: {At(d.station, d.stationLevel)}, {Recipe(d.requirements)}\n");

            // A missing saddle list counts as empty, and then the Saddles heading is skipped.
            var saddles = Tables.Mounts.saddles ?? new List<SaddleDef>();
            if (saddles.Count > 0)
            {
                c.Append(H("Saddles"));
                foreach (var s in saddles)
                    c.Append($"• <b>{s.name}</b> ({BiomesOf(s.tier)}): {Station(s.station)}, {Recipe(s.requirements)}\n");
            }

            c.Append(H("Gear"));
            var stunDef = StunArrow.Def;
            c.Append($"• <b>{stunDef.name}</b> (stop a runner): {Station(stunDef.station)}, {Recipe(stunDef.requirements)} (makes {stunDef.amount})\n");
            var mercyDef = MercyCharm.Def;
            c.Append($"• <b>{mercyDef.name}</b> (trinket: hits leave catchable creatures at 1 health): {At(mercyDef.station, mercyDef.stationLevel)}, {Recipe(MercyCharm.Recipe)}\n");
            var lensDef = SeersLens.Def;
            c.Append($"• <b>{lensDef.name}</b> (belt: see a wild creature's bloodline): {At(lensDef.station, lensDef.stationLevel)}, {Recipe(lensDef.requirements)}\n");
            var charmDef = ShinyCharm.Def;
            c.Append($"• <b>{charmDef.name}</b> (once every species is caught): {At(charmDef.station, charmDef.stationLevel)}, {Recipe(ShinyCharm.Recipe)}\n");

            c.Append(H("Building"));
            c.Append($"• <b>{den.name}</b> (hammer, near a {Station(den.station)}): {Recipe(den.requirements)}");
            list.Add(new Chapter { Title = "Crafting", Body = c.ToString() });

            c.Clear();
            // The first heading is trimmed so the chapter opens on the heading itself.
            c.Append(H("Keyboard").TrimStart('\n'));
            // Keybinds.All is listed in its own order, and an unbound key still lists its action,
            // marked as unset. The enum is written in full because inside this class the bare name
            // Key refers to the Key methods.
            foreach (var b in Keybinds.All)
                c.Append(b.Entry.Value == UnityEngine.InputSystem.Key.None
                    ? $"• <b>{b.Label}</b>: {b.Description} <color=#bbbbbb>(no key set)</color>\n"
                    : $"• {Key(b.Entry)}  <b>{b.Label}</b>: {b.Description}\n");
            c.Append("Escape closes the Collector. In a battle, 1-4 pick from the menu and Escape or Backspace goes back.\n");
            c.Append(H("Controller"));
            // The opening line follows whether buttons need LT held, as set in Options.
            c.Append(VccConfig.PadModifier.Value ? "Hold <b>LT</b> and press:\n" : "Press (Hold LT is off in Options):\n");
            // Only controller actions with a button bound are listed.
            foreach (var b in PadBinds.All)
                if (b.Entry.Value != PadButton.None)
                    c.Append($"• <b><color=#ffd966>{PadBinds.Label(b.Entry.Value)}</color></b>  <b>{b.Label}</b>: {b.Description}\n");
            c.Append("In the Collector and in battles: the <b>D-pad</b> or left stick moves the highlight, <b>A</b> presses, <b>B</b> goes back, ");
            c.Append("<b>LB / RB</b> switch tabs, the <b>right stick</b> scrolls, and left/right moves a slider.\n");
            c.Append(H("Key hints"));
            c.Append("Under your companion's panel: the keys you can use right now, and how things stand (who's resting, the current command, when the ability is ready). ");
            c.Append("Turn them off in Options > Display.\n");
            c.Append("\nChange any key or button in Options > Controls.");
            list.Add(new Chapter { Title = "Controls", Body = c.ToString() });

            // The guide speaks only to what the player can see and do.
            c.Clear();
            c.Append("• Everyone playing needs the mod. A dedicated server doesn't have to run it; if it does, its world and gameplay settings apply to everyone, and only an admin can change them.\n");
            c.Append("• Anyone can catch any wild creature. The catch goes to whoever threw the orb.\n");
            c.Append("• Companions belong to their player: friends can't catch or hurt them.\n");
            c.Append("• Only the player who brought the parents can collect a den's egg.\n");
            c.Append("• Each player battles the champions and earns Runes for themselves.\n");

            c.Append(H("Trading"));
            c.Append("Give a creature to another player, or get one from them.\n");
            // With trading off, the steps are replaced by one notice.
            if (!VccConfig.AllowTrading.Value)
            {
                c.Append("<color=#ff8a7a>On this world, trading is off.</color>");
            }
            else
            {
                // The range is rounded to whole metres.
                c.Append($"1. <b>Stand near the other player</b> (within {VccConfig.TradeRange.Value:0} m).\n");
                c.Append("2. In the Party tab, pick the creature and press <b>Trade</b>, then the player's name.\n");
                c.Append("3. They see your offer at the top of their Collector and have 45 seconds to <b>Accept</b> or <b>Decline</b>.\n");
                c.Append("4. Once they accept, it leaves your Party and joins theirs.\n");
                c.Append("• It must be resting: not out, fainted, at a den or locked.\n");
                c.Append("• It keeps its name, level, rarity, shiny, bloodline and saddle. Its page says who caught it first.\n");
                c.Append("• A traded creature counts as caught in the new owner's Compendium.\n");
                c.Append("• If the other player leaves while it's on its way, it reaches them when you're both in the game again.");
            }
            list.Add(new Chapter { Title = "Multiplayer and trading", Body = c.ToString() });

            c.Clear();
            // The first heading is trimmed so the page opens on it.
            c.Append(H("Valheim Creature Collector").TrimStart('\n'));
            c.Append("Created by <b>Fernhollow</b>.\n");
            c.Append(H("Valheim"));
            c.Append("By Iron Gate Studio. Every creature, item, sound and effect here is Valheim's own.\n");
            c.Append(H("Built with"));
            c.Append("BepInEx, HarmonyX and Jotunn, from the Valheim modding community.\n");
            c.Append(H("Support"));
            c.Append("Valheim Creature Collector is free. If you enjoy it, you can buy me a coffee:");
            // The Credits chapter is the only one with a link and an image; SupportQr loads the
            // image on its first call and gives the same result afterwards.
            list.Add(new Chapter { Title = "Credits", Body = c.ToString(), LinkText = "coffee.example/fernhollow", LinkUrl = SupportUrl, Image = SupportQr() });

            return list;
        }
    }
}
