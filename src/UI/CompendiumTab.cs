/*
 * Draws the compendium tab with Unity's immediate-mode GUI: a counts line with a progress bar and
 * filter toggles, a scrollable grid of species cards grouped by biome band, and a detail pane for
 * one selected species. On each call, Draw rebuilds the groups through Groups and Pass under the
 * current filter, repairs the selection if needed, then hands the groups to DrawGrid and the
 * chosen species to DrawDetail. The scroll offset, selected key, filter and a cache of prefab
 * facts are static, so they persist between calls. Clicking a card or choosing it through PadNav
 * changes the selection, and Select and SetScroll let other code set it from outside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VCC.Breeding;
using VCC.Catching;
using VCC.Core;
using VCC.Data;
using VCC.Wild;

namespace VCC.UI
{
    /// <summary>Who you've met, by biome, with what it takes to catch them.</summary>
    public static class CompendiumTab
    {
        /// <summary>
        /// Scroll offset kept between calls so the grid stays where it was; PadNav input and
        /// SetScroll change only its y.
        /// </summary>
        static Vector2 _scroll;
        /// <summary>
        /// Key of the species in the detail pane; Draw replaces it whenever it is null, empty or
        /// unknown to CreatureCatalog.
        /// </summary>
        static string _selected;

        /// <summary>Open on one species: for the ?dex command.</summary>
        public static void Select(string key)
        {
            // No check here: an unknown key is swapped for the first grid member on the next Draw.
            _selected = key;
        }

        // Caught / missing for the filter.
        enum Filter { All, Caught, Missing }
        /// <summary>
        /// Read by Pass while Groups builds the lists, so changing it reshapes the grid on the next
        /// draw.
        /// </summary>
        static Filter _filter = Filter.All;

        /// <summary>
        /// Pixel sizes; GroupHead is also the toggle height and the gap below the name in the
        /// detail pane.
        /// </summary>
        const float CardW = 128f, CardH = 116f, Gap = 8f, GroupHead = 30f;

        /// <summary>
        /// Biome stays null for the Elsewhere and Legendary groups, which keeps them out of the
        /// completion-bonus check in DrawGrid.
        /// </summary>
        class Group { public string Title, Sub, Biome; public List<Species> Members; }

        public static void Draw(Rect r, Player p)
        {
            var t = Compendium.Count();

            var head = new GUIStyle(Styles.Body) { fontSize = 15 };
            // Above zero shows a countdown and the catch-them-all tip; otherwise the earned text
            // and crafting tip.
            int missing = ShinyCharm.Missing();
            string charm = missing > 0
                ? $"   ·   <color=#bbbbbb>{missing} more for the Shiny Charm</color>"
                : "   ·   <color=#ff9ef5>Shiny Charm earned</color>";
            // The 320 px left free on the right holds the three filter toggles, which start 312 px
            // from the edge.
            var countsR = new Rect(r.x + 4, r.y, r.width - 320, 24);
            Tip.Area(countsR, missing > 0
                ? $"Catch every species (bosses aside) to earn the Shiny Charm: carry it and shinies near you are x{VccConfig.ShinyCharmMultiplier.Value:0.#} likelier. {missing} to go."
                : "You can craft the Shiny Charm at a workbench: carry it and shinies near you are far likelier.");
            // The tooltip and the fitted text share the same rect; the bar below fills to
            // Caught/Listed, or 0 when nothing is listed, so 30 of 120 fills a quarter.
            Styles.Fit(countsR,
                $"Seen <b>{t.Seen}</b>/{t.Listed}   ·   Caught <b>{t.Caught}</b>/{t.Listed}   ·   " +
                $"<color=#ff9ef5>Shiny {t.Shiny}</color>{charm}", head, 11);
            // A progress bar along the bottom edge of the counts line.
            Glyphs.Bar(new Rect(r.x + 4, r.y + 26, r.width - 330, 6),
                t.Listed > 0 ? (float)t.Caught / t.Listed : 0f, Theme.Orange);

            // Caught / missing filter, on the counts line.
            float fx = r.xMax - 312f;
            // Toggles follow enum order All, Caught, Missing, each 100 px wide on a 104 px step,
            // so the last ends 4 px before the right edge.
            foreach (Filter f in Enum.GetValues(typeof(Filter)))
            {
                // A true result makes this the active filter, and the toggle for the active filter
                // is drawn on.
                if (Tip.Toggle(new Rect(fx, r.y, 100, GroupHead), _filter == f,
                        f.ToString(), f == Filter.Missing ? "Species you haven't caught yet."
                        : f == Filter.Caught ? "Species you've caught." : "Every species.", Styles.Small))
                    _filter = f;
                fx += 104f;
            }

            // The grid gets two thirds of the width, floored; e.g. 900 px gives a 594 px grid and,
            // after the 14 px gap, a 292 px detail pane.
            float gridW = Mathf.Floor(r.width * 0.66f);
            var gridRect = new Rect(r.x, r.y + 40, gridW, r.height - 40);
            // Rebuilt on every call, so new catches and filter changes show without any refresh
            // step.
            var groups = Groups();
            // A selection hidden by the filter is kept while the catalog still knows it; if the
            // filter leaves no members at all, the selection becomes null.
            if (string.IsNullOrEmpty(_selected) || CreatureCatalog.Get(_selected) == null)
                _selected = groups.SelectMany(g => g.Members).FirstOrDefault()?.Key;

            DrawGrid(gridRect, groups);
            DrawDetail(new Rect(gridRect.xMax + 14, r.y + 40, r.width - gridW - 14, r.height - 40),
                CreatureCatalog.Get(_selected), p);
        }

        /// <summary>Group the listed species by biome (tier then level), bosses separate.</summary>
        static List<Group> Groups()
        {
            // The filter is applied before grouping, so under Missing every group's tally in
            // DrawGrid reads 0 caught out of its filtered members.
            var listed = CreatureCatalog.Listed.Where(Pass).ToList();
            var groups = new List<Group>();

            // Bands are shown by tier, then by minimum level; a band with no matching non-boss
            // species gets no group.
            foreach (var band in Tables.Bands.biomes.OrderBy(b => b.tier).ThenBy(b => b.min))
            {
                var members = listed.Where(s => !s.Boss && s.Band == band).ToList();
                if (members.Count == 0) continue;
                groups.Add(new Group
                {
                    Title = band.name ?? band.biome,
                    Sub = $"Lv {band.min}-{band.max}",
                    Members = members,
                    Biome = band.biome,
                });
            }
            // Anything not tied to a biome band.
            var other = listed.Where(s => !s.Boss && !Tables.Bands.biomes.Contains(s.Band)).ToList();
            // Non-boss species whose band is not in the table end up here, with no biome set.
            if (other.Count > 0) groups.Add(new Group { Title = "Elsewhere", Sub = "", Members = other });
            // Bosses are pulled out of every band into one group, sorted by their minimum level.
            var bosses = listed.Where(s => s.Boss).OrderBy(s => s.BandMin).ToList();
            if (bosses.Count > 0) groups.Add(new Group { Title = "Legendary", Sub = "bosses", Members = bosses });
            return groups;
        }

        static bool Pass(Species s)
        {
            if (_filter == Filter.All) return true;
            // A species with no dex entry compares as not caught, so it passes the Missing filter.
            bool caught = Compendium.Get(s.Key)?.caught > 0;
            return _filter == Filter.Caught ? caught : !caught;
        }

        static void DrawGrid(Rect view, List<Group> groups)
        {
            // 18 px is held back for the vertical scrollbar.
            float innerW = view.width - 18;
            // e.g. innerW 576: (576 + 8) / 136 = 4.29, so 4 columns; never fewer than 1.
            int cols = Mathf.Max(1, Mathf.FloorToInt((innerW + Gap) / (CardW + Gap)));
            // Each group takes its header, one card row per started row of members and 6 px; 9
            // members in 4 columns give 30 + 3 × 124 + 6 = 408.
            float contentH = 0;
            foreach (var g in groups)
                contentH += GroupHead + Mathf.CeilToInt((float)g.Members.Count / cols) * (CardH + Gap) + 6;

            // Content is at least the view height less 4, so a short list still fills the scroll
            // area.
            var content = new Rect(0, 0, innerW, Mathf.Max(contentH, view.height - 4));
            // Gamepad scroll is added before BeginScrollView so it takes effect in this same
            // frame.
            _scroll.y += PadNav.TakeScroll(view);
            // The vertical scrollbar is forced on only when the content is taller than the view.
            _scroll = GUI.BeginScrollView(view, _scroll, content, false, content.height > view.height);
            float y = 0;

            var heading = new GUIStyle(Styles.Heading) { fontSize = 17 };
            var sub = new GUIStyle(Styles.Body) { fontSize = 12 }; sub.normal.textColor = Theme.Beige;

            foreach (var g in groups)
            {
                // Tallies only the members that passed the filter.
                int caught = g.Members.Count(s => Compendium.Get(s.Key)?.caught > 0);
                GUI.Label(new Rect(2, y + 4, 260, GroupHead - 6), g.Title, heading);
                // The bonus note needs a biome group, a bonus above zero and a completed biome;
                // 0.25 prints as +25%.
                GUI.Label(new Rect(170, y + 8, innerW - 170, 20),
                    $"{g.Sub}   ·   {caught}/{g.Members.Count} caught" +
                    (g.Biome != null && VccConfig.BiomeCompleteShinyBonus.Value > 0f && ShinyBoost.IsComplete(g.Biome)
                        ? $"   ·   <color=#ff9ef5>Complete: shinies +{VccConfig.BiomeCompleteShinyBonus.Value:0%} here</color>" : ""), sub);
                y += GroupHead;

                for (int i = 0; i < g.Members.Count; i++)
                {
                    // Cards fill row by row: in 4 columns, i = 5 lands in column 1, row 1, at x
                    // 136 and y + 124.
                    var card = new Rect((i % cols) * (CardW + Gap), y + (i / cols) * (CardH + Gap), CardW, CardH);
                    // Cards wholly outside the visible band, with a 10 px margin, are skipped; y
                    // and _scroll.y are both in content coordinates.
                    if (card.yMax < _scroll.y - 10 || card.y > _scroll.y + view.height + 10) continue;
                    DrawCard(card, g.Members[i]);
                }
                // Must match the height sum above, or the scroll range and card positions drift
                // apart.
                y += Mathf.CeilToInt((float)g.Members.Count / cols) * (CardH + Gap) + 6;
            }
            GUI.EndScrollView();
        }

        static void DrawCard(Rect r, Species s)
        {
            var entry = Compendium.Get(s.Key);
            bool caught = entry != null && entry.caught > 0;
            // A boss that was defeated but never seen or caught still counts as seen.
            bool seen = caught || (entry != null && (entry.seen > 0 || entry.defeated));
            bool current = s.Key == _selected;

            Styles.Card(r);
            // The selected card gets a 0.2 alpha orange wash, a hovered one a fainter 0.08.
            if (current || r.Contains(Event.current.mousePosition))
            {
                // GUI.color is restored so later drawing on this card is not tinted.
                var c = GUI.color;
                GUI.color = new Color(1, 0.7f, 0.3f, current ? 0.2f : 0.08f);
                GUI.DrawTexture(r, Texture2D.whiteTexture);
                GUI.color = c;
            }

            // Creature art: full once caught, dimmed if only seen, blacked out until met.
            var icon = new Rect(r.x + (r.width - 58) / 2, r.y + 8, 58, 58);
            var sprite = Icons.Creature(s.Prefab);
            if (caught)
                Icons.Draw(icon, sprite);
            else if (seen)
                Icons.Draw(icon, sprite, 0.55f, new Color(0.55f, 0.55f, 0.55f));
            else
                Icons.Draw(icon, sprite, 0.9f, Color.black);

            // A tiny sparkle if you've ever held one.
            if (entry != null && entry.ShinyTotal > 0)
            {
                var pin = new Rect(icon.xMax - 6, icon.y - 4, 18, 18);
                Glyphs.DrawSparkle(pin, Glyphs.ShinyPink);
            }

            // The defeated tag marks only bosses beaten but not caught.
            if (s.Boss && entry != null && entry.defeated && !caught)
            {
                var db = new GUIStyle(Styles.Body) { fontSize = 10, alignment = TextAnchor.UpperRight };
                db.normal.textColor = new Color(1f, 0.55f, 0.3f);
                GUI.Label(new Rect(r.x, r.y + 2, r.width - 4, 14), "defeated", db);
            }

            // Name and catch line below.
            var name = new GUIStyle(Styles.Center) { fontSize = 13 };
            if (Theme.Bold) name.font = Theme.Bold;
            name.normal.textColor = caught ? Theme.Orange : (seen ? Theme.Text : new Color(0.6f, 0.55f, 0.5f));
            // Unseen species show ??? instead of a name.
            Styles.Fit(new Rect(r.x + 4, r.y + 70, r.width - 8, 18), seen ? s.DisplayName : "???", name);

            var line = new GUIStyle(Styles.Center) { fontSize = 11, richText = true };
            line.normal.textColor = Theme.Beige;
            // e.g. 3 caught with 1 shiny reads "Caught 3  1 shiny"; seen only reads "Seen"; unmet
            // leaves it blank.
            string caughtLine = caught
                ? $"Caught {entry.caught}" + (entry.ShinyTotal > 0 ? $"  <color=#ff9ef5>{entry.ShinyTotal} shiny</color>" : "")
                : seen ? "Seen" : "";
            Styles.Fit(new Rect(r.x + 4, r.y + 88, r.width - 8, 16), caughtLine, line);

            // Rarity pips along the bottom, caught ones bright, the rest faint.
            if (caught) RarityPips(new Rect(r.x + 4, r.y + 103, r.width - 8, 10), entry);

            // An invisible button over the whole card, drawn last, selects it on click or gamepad
            // choice.
            if (GUI.Button(r, GUIContent.none, GUIStyle.none) || PadNav.Item(r)) _selected = s.Key;
        }

        /// <summary>Three star pips, earned rarities lit.</summary>
        static void RarityPips(Rect r, DexEntry d)
        {
            // Three 10 px stars on an 18 px step span 46 px, centred within 48.
            float pw = 48;
            float x = r.x + (r.width - pw) / 2;
            for (int i = 0; i < 3; i++)
            {
                // Reads byStars[0..2], so the entry must carry three rarity slots.
                bool got = d.byStars[i] > 0;
                var star = i == 0 ? new Color(0.85f, 0.85f, 0.85f) : i == 1 ? new Color(0.5f, 0.83f, 1f) : Glyphs.StarGold;
                // Unearned rarities keep the star's hue at 0.18 alpha.
                var col = got ? star : new Color(star.r, star.g, star.b, 0.18f);
                Glyphs.DrawStar(new Rect(x, r.y, 10, 10), col);
                x += 18;
            }
        }

        // Details for facts we can only read off the prefab. Cached, since the
        // detail pane redraws every frame and these don't change.
        static readonly Dictionary<string, string> _facts
            = new Dictionary<string, string>();

        /// <summary>
        /// Lays content out top to bottom, moving y down past each block; the pane stops early for
        /// unseen and uncaught species.
        /// </summary>
        static void DrawDetail(Rect r, Species s, Player p)
        {
            Styles.Card(r);
            // The empty card is still drawn when there is no selection.
            if (s == null) return;
            var entry = Compendium.Get(s.Key);
            bool caught = entry != null && entry.caught > 0;
            // Same rule as seen on the cards: caught, seen, or a defeated boss.
            bool heard = caught || (entry != null && (entry.seen > 0 || entry.defeated));
            float x = r.x + 14, w = r.width - 28, y = r.y + 12;

            var icon = new Rect(x + (w - 96) / 2, y, 96, 96);
            var art = Icons.Creature(s.Prefab);
            // Caught shows full color; seen-but-not-caught is dimmed (you've heard of it); unseen is blacked out.
            if (caught)
                Icons.Draw(icon, art);
            else if (heard)
                Icons.Draw(icon, art, 0.55f, new Color(0.55f, 0.55f, 0.55f));
            else
                Icons.Draw(icon, art, 0.9f, Color.black);
            // Moves past the 96 px art plus a 6 px gap.
            y += 102;

            var name = new GUIStyle(Styles.Heading) { fontSize = 21, alignment = TextAnchor.UpperCenter };
            name.normal.textColor = s.Boss ? new Color(1f, 0.55f, 0.3f) : Theme.Orange;
            Styles.Fit(new Rect(x, y, w, 28), heard ? s.DisplayName : "???", name);
            y += GroupHead;

            var line = new GUIStyle(Styles.Body) { fontSize = 13, wordWrap = true };
            var centered = new GUIStyle(line) { alignment = TextAnchor.UpperCenter };

            GUI.Label(new Rect(x, y, w, 20), s.BiomeName + "   ·   " +
                (s.Boss ? $"Legendary, Lv {s.BandMin}" : $"Lv {s.BandMin}-{s.BandMax}"), centered);
            y += 22;

            // Tiers with no orb leave out the orb suffix.
            var orb = Orbs.ForTier(s.Tier);
            GUI.Label(new Rect(x, y, w, 20), "Catch: <b>" + Difficulty(s) + "</b>" +
                (orb != null ? "  ·  " + orb.name + " or better" : ""), centered);
            y += 22;

            if (!s.Summonable)
            {
                GUI.Label(new Rect(x, y, w, 20), "<color=#bbbbbb>Collectible only: it won't fight for you.</color>", centered);
                y += 22;
            }

            // A boss with a Rune owes it to the champion: say so before they've caught one.
            var owed = s.Boss && VccConfig.BossCatchNeedsRune.Value && Champions.TierHasChampion(s.Tier)
                ? Champions.ForTier(s.Tier) : null;
            // Set only for a boss when the rune rule is on and its tier has a champion; the
            // champion is named once met, else described by biome.
            if (owed != null)
            {
                string who = (Champions.Record(owed)?.met == true) ? owed.name
                    : "the " + Champions.BiomeName(owed) + " champion";
                Para(ref y, x, w, Champions.HasRune(owed)
                    ? $"<size=12><color=#8fd18f>You hold the {Champions.RuneName(owed)}: it can be caught.</color></size>"
                    : $"<size=12><color=#ff8c40>Needs the {Champions.RuneName(owed)}: beat {who} first.</color></size>", centered);
            }

            // Stats and breeding facts stay hidden until the species has been seen.
            if (heard)
            {
                var facts = Facts(s);
                if (facts.Length > 0)
                {
                    Para(ref y, x, w, $"<size=12>{facts}</size>", centered);
                }

                // Breeding: what it takes to breed one.
                var food = BreedRules.Food(s.Key);
                // The breeding line needs CanSpecies to return null and Food to give a non-null
                // first item; the second and third items fill the text.
                if (BreedRules.CanSpecies(s.Key) == null && food.Item1 != null)
                    Para(ref y, x, w, $"<size=12><color=#bbbbbb>Breeds on {food.Item2} {food.Item3}</color></size>", centered);
                // Growing up takes precedence, so a species shows at most one of the two lines.
                if (s.GrowsInto != null && VccConfig.GrowUpLevels.Value > 0)
                    Para(ref y, x, w, "<size=12><color=#bbbbbb>Grows up into " +
                        CreatureNames.A(CreatureNames.Name(s.GrowsInto)) + " after " +
                        VccConfig.GrowUpLevels.Value + " levels</color></size>", centered);
                else if (s.YoungKind != null && VccConfig.HatchYoung.Value)
                    Para(ref y, x, w, "<size=12><color=#bbbbbb>Its eggs hatch " +
                        CreatureNames.Plural(CreatureNames.Name(s.YoungKind)) + "</color></size>", centered);
            }

            y += 8;

            if (!heard)
            {
                // Unseen species stop here with a hint.
                GUI.Label(new Rect(x, y, w, 60), "<color=#bbbbbb>Not seen yet. Explore its biome to find it.</color>", centered);
                return;
            }
            if (!caught)
            {
                // seen holds Unix seconds; with no time stored, the date part is dropped.
                string seenBy = entry.seen > 0 ? "Seen " + Date(entry.seen) + ". " : "";
                GUI.Label(new Rect(x, y, w, 60), $"<color=#bbbbbb>{seenBy}Not caught yet.</color>" + (s.Boss && entry.defeated ? "\n<color=#ff8c40>Defeated.</color>" : ""), centered);
                return;
            }

            // The breakdown: how many came normal, how many shiny, per rarity.
            // Shinies are the thing people brag about, so they lead.
            float rowH = 24, col1 = x + 8, col2 = x + w - 120, col3 = x + w - 52;
            // Headers sit above the count columns; 20 px then leads into the rarity rows.
            var table = new GUIStyle(line) { fontSize = 12 };
            table.normal.textColor = Theme.Beige;
            GUI.Label(new Rect(col2, y, 60, 20), "caught", table);
            GUI.Label(new Rect(col3, y, 60, 20), "<color=#ff9ef5>shiny</color>", table);
            y += 20;
            // One row per rarity, so byStars and shinyByStars each need three slots.
            for (int st = 0; st < 3; st++)
            {
                float rx = col1;
                // The rarity name, coloured like the world and the HUD.
                GUI.Label(new Rect(rx, y, 100, rowH), "<color=" + Text.RarityColor(st) + ">" + Text.Rarity(st) + "</color>", line);
                // Stars are placed 82 px right of the rarity name.
                rx += 82;
                Glyphs.Stars(rx, y + 4, 13, st);
                GUI.Label(new Rect(col2, y, 60, rowH), entry.byStars[st].ToString(), line);
                GUI.Label(new Rect(col3, y, 60, rowH), entry.shinyByStars[st].ToString(), line);
                y += rowH;
            }
            y += 6;

            // Roster entries are matched by catalog key, falling back to the raw prefab when the
            // catalog has no species for it.
            int inParty = Roster.Entries.Count(e => (CreatureCatalog.Get(e.prefab)?.Key ?? e.prefab) == s.Key);
            GUI.Label(new Rect(x, y, w, 20),
                $"Caught <b>{entry.caught}</b> in all{(entry.raised > 0 ? $" ({entry.raised} raised)" : "")}  ·  " +
                $"{inParty} in your party", line);
            y += 20;
            // Date shows ? when no first-catch time was stored.
            GUI.Label(new Rect(x, y, w, 20), $"Best level <b>{entry.bestLevel}</b>  ·  first caught {Date(entry.firstCaught)}", line);
            y += 20;

            if (s.Summonable)
            {
                // Either lookup may be null, and only the present ones get a line.
                var pd = Companions.Passives.For(s.Key);
                var ad = Companions.Abilities.For(s.Key);
                if (pd != null)
                    Para(ref y, x, w, $"<size=12>Passive: <b>{pd.name}</b> ({Companions.Passives.Describe(pd)})</size>", line);
                if (ad != null)
                    Para(ref y, x, w, $"<size=12>Ability: <b>{ad.name}</b> ({Companions.Abilities.Describe(ad, 1f)})</size>", line);
            }

            // Reaching here means caught, so a boss always shows as defeated.
            if (s.Boss)
                GUI.Label(new Rect(x, y, w, 20), "<color=#ff8c40>Defeated.</color>", line);
        }

        // Draw text and move y past it by its actual height: long facts wrap.
        static void Para(ref float y, float x, float w, string text, GUIStyle style)
        {
            // Height is never under 20 px, so short lines keep the same spacing as the fixed
            // labels.
            float h = Mathf.Max(20f, style.CalcHeight(new GUIContent(text), w));
            GUI.Label(new Rect(x, y, w, h), text, style);
            y += h;
        }

        public static void SetScroll(float y)
        {
            // Only the vertical offset is set; DrawGrid applies it on the next draw.
            _scroll.y = y;
        }

        static string Facts(Species s)
        {
            string cached;
            // Cached by prefab; a prefab whose base is not found is not cached and is looked up
            // again on every draw.
            if (_facts.TryGetValue(s.Prefab, out cached)) return cached;
            var b = SpeciesBase.Of(s.Prefab);
            if (!b.Found) return "";
            // e.g. "Health 500 · hits up to 40 · armor 2.5 · 6 m/s · animal", with hit and speed
            // dropped when zero.
            var parts = new List<string> { $"Health {b.Health:0}" };
            if (b.Hit > 0) parts.Add($"hits up to {b.Hit:0}");
            parts.Add($"armor {Stats.BaseArmor(s.Key):0.#}");
            if (b.RunSpeed > 0) parts.Add($"{b.RunSpeed:0.#} m/s");
            if (b.Flying) parts.Add("flies");
            parts.Add(Faction(b.Faction));
            // The assignment stores the joined string and returns it in one step.
            return _facts[s.Prefab] = string.Join(" · ", parts);
        }

        static string Faction(Character.Faction f)
        {
            switch (f)
            {
                case Character.Faction.AnimalsVeg:     return "animal";
                case Character.Faction.ForestMonsters: return "forest creature";
                case Character.Faction.Undead:         return "undead";
                case Character.Faction.Demon:          return "demon";
                case Character.Faction.MountainMonsters: return "mountain creature";
                case Character.Faction.SeaMonsters:    return "sea creature";
                case Character.Faction.PlainsMonsters: return "plains creature";
                case Character.Faction.MistlandsMonsters: return "mistlands creature";
                case Character.Faction.Dverger:        return "dvergr";
                case Character.Faction.Boss:           return "boss";
                case Character.Faction.Ocean:          return "deep north creature";
                // Factions not listed above fall back to their enum name.
                default:                               return f.ToString();
            }
        }

        // A plain-English read on the catch chance, so you know what you're walking into.
        static string Difficulty(Species s)
        {
            // Bosses read Legendary whatever their rate; otherwise the bands run downward, so 0.5
            // gives Tricky and 0.2 gives Very hard.
            if (s.Boss) return "Legendary";
            float r = s.CatchRate;
            if (r >= 0.8f) return "Easy";
            if (r >= 0.6f) return "Fair";
            if (r >= 0.4f) return "Tricky";
            if (r >= 0.25f) return "Hard";
            return "Very hard";
        }

        static string Date(long unix)
        {
            // Zero or negative means no time was stored; otherwise local time as day, short month
            // and four-digit year.
            if (unix <= 0) return "?";
            return DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime.ToString("d MMM yyyy");
        }
    }
}
