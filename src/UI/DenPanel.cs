/*
 * Runs the breeding den window as an immediate-mode GUI drawn every frame by Draw, which picks one
 * of three layouts from the den's state. An empty den shows the parent picker, a breeding den
 * shows progress, and any other state shows the egg to collect. Show must be called first: it
 * stores the den in shared static state, clears the picks and calls BreedRules.Reconcile on the
 * den. The two picks persist between frames in _a and _b, change only through Toggle, and are
 * cleared after each breed attempt. Flash holds the text returned by Start or Collect for a few
 * seconds.
 */
using System;
using System.Linq;
using UnityEngine;
using VCC.Breeding;
using VCC.Companions;
using VCC.Core;
using VCC.Data;

namespace VCC.UI;

/// <summary>
/// The breeding den. One panel, three layouts, chosen by what the den is doing.
/// </summary>
public static class DenPanel
{
    /// <summary>
    /// Checked first by Draw; while false the panel draws nothing at all.
    /// </summary>
    public static bool Open;

    private static BreedingDen _den;
    /// <summary>
    /// Neither Show nor Close clears this, so the kind last viewed comes back on reopening as long
    /// as it is still eligible.
    /// </summary>
    private static string _species;     // the creature in view
    /// <summary>
    /// Roster ids. _a fills before _b, and either may be null.
    /// </summary>
    private static string _a, _b;       // guids of the two picked parents
    private static Vector2 _scrollSpecies, _scrollPick;
    /// <summary>
    /// The last message from a breed or collect attempt. It is drawn until _flashUntil on the
    /// unscaled clock.
    /// </summary>
    private static string _flash;
    private static float _flashUntil;

    public static void Show(BreedingDen den)
    {
        if (den == null) { return; }
        CollectorPanel.Close();            // only one panel at a time
        _den = den;
        // Every opening starts with no parents picked.
        _a = _b = null;
        Open = true;
        BreedRules.Reconcile(den);
        HuginTips.Show("den");
    }

    public static void Close()
    {
        Open = false;
        // The picks and the chosen kind are left as they are here; the next Show clears the picks.
        _den = null;
    }

    // The reasons a pairing won't go ahead show for a few seconds rather than blinking past.
    private static void Flash(string msg)
    {
        if (string.IsNullOrEmpty(msg)) { return; }
        _flash = msg;
        // Unscaled time keeps the message up for five real seconds even when game time is slowed
        // or paused.
        _flashUntil = Time.unscaledTime + 5f;
    }

    // ------------------------------------------------------------------ draw

    public static void Draw(Player p)
    {
        // The panel shuts itself if the den is gone or no longer valid, or if the player is more
        // than 10 units away, so it never acts on a den out of reach.
        if (!Open) { return; }
        if (_den == null || !_den.Valid
            || Vector3.Distance(p.transform.position, _den.transform.position) > 10f)
        {
            Close();
            return;
        }

        // The size is capped at 820 by 600 and keeps a 20 pixel margin on each side of smaller
        // screens. For example, a 700 wide screen gives a 660 wide panel with its left edge at 20.
        float w = Mathf.Min(820f, Hud.W - 40f);
        float h = Mathf.Min(600f, Hud.H - 40f);
        Rect r = new Rect(Mathf.Round((Hud.W - w) / 2f), Mathf.Round((Hud.H - h) / 2f), w, h);
        Color col = GUI.color;
        // A 30 percent black wash over the whole screen sets the panel apart. The colour is
        // restored afterwards so later drawing is not tinted.
        GUI.color = new Color(0f, 0f, 0f, 0.3f);
        GUI.DrawTexture(new Rect(0f, 0f, Hud.W, Hud.H), Texture2D.whiteTexture);
        GUI.color = col;
        Styles.Box(r);

        GUI.Label(new Rect(r.x, r.y + 8f, r.width, 44f), Tables.Items.breeding.den.name, Styles.Title);
        if (Tip.Button(new Rect(r.xMax - 112f, r.y + 14f, 92f, 32f), "Close", "Close (Escape)", Styles.Button))
        {
            Close();
            return;
        }
        // The body starts below the 62 pixel title band and keeps 20 pixel margins; each layout
        // draws only inside it.
        Rect body = new Rect(r.x + 20f, r.y + 62f, r.width - 40f, r.height - 62f - 20f);

        // Any state other than Empty or Breeding falls through to the ready layout.
        switch (_den.Current)
        {
            case BreedingDen.State.Empty: DrawPick(body, p); break;
            case BreedingDen.State.Breeding: DrawBreeding(body); break;
            default: DrawReady(body); break;
        }

        // Why the last attempt went wrong. Brief and coloured rather than a notice.
        if (!string.IsNullOrEmpty(_flash) && Time.unscaledTime < _flashUntil)
        {
            // A new style is built here so the shared body style is left unchanged.
            GUIStyle warn = new GUIStyle(Styles.Body) { fontSize = 13, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            warn.normal.textColor = new Color(1f, 0.75f, 0.6f);
            GUI.Label(new Rect(r.x + 20f, r.yMax - 46f, r.width - 40f, 36f), _flash, warn);
        }
    }

    // -------------------------------------------------- state one: nothing here

    private static void DrawPick(Rect r, Player tamer)
    {
        // Each group's Key is a kind and its members are roster entries. They are counted for the
        // row label and sorted for the parent list.
        var eligible = BreedRules.Candidates();
        if (eligible.Count == 0)
        {
            GUIStyle none = new GUIStyle(Styles.Body) { fontSize = 15, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            GUI.Label(new Rect(r.x + 40f, r.y + 40f, r.width - 80f, r.height - 120f),
                "<size=19><color=#ffa03c>No pair to breed</color></size>\n\n" +
                "You need two creatures of the same kind in your party, resting: not out, " +
                "not fainted and not at another den.\n\n" +
                "Catch another of a kind you already have, then come back with its food.", none);
            return;
        }

        // A kind with one member can't breed, so the panel opens on one that can.
        if (_species == null || eligible.All(g => g.Key != _species))
        {
            // Switching to another kind also drops both picks, because they belong to the old
            // kind.
            _species = eligible[0].Key;
            _b = _a = null;
        }

        // ----- which kind --------------------------------------------------
        const float lw = 230f;
        Rect kinds = new Rect(r.x, r.y, lw, r.height - 120f);
        Styles.Card(kinds);
        // Rows are 50 pixels apart, so the content is 50 pixels tall per kind, and 18 pixels of
        // width are left for the scrollbar.
        Rect ilist = new Rect(0f, 0f, lw - 18f, eligible.Count * 50f);
        Rect outer = new Rect(kinds.x + 4f, kinds.y + 4f, kinds.width - 8f, kinds.height - 8f);
        // Scroll input from PadNav is added before BeginScrollView so the view moves in the same
        // frame.
        _scrollSpecies.y += PadNav.TakeScroll(outer);
        _scrollSpecies = GUI.BeginScrollView(outer, _scrollSpecies, ilist, false, ilist.height > kinds.height);
        for (int i = 0; i < eligible.Count; i++)
        {
            var g = eligible[i];
            Rect row = new Rect(0f, i * 50f, ilist.width, 46f);
            if (g.Key == _species) { Tint(row, 0.20f); }
            Icons.Draw(new Rect(row.x + 4f, row.y + 4f, 38f, 38f), Icons.Creature(g.Key));
            GUIStyle gn = new GUIStyle(Styles.Heading) { fontSize = 14 };
            Styles.Fit(new Rect(row.x + 48f, row.y + 4f, row.width - 52f, 20f), CreatureNames.Name(g.Key), gn);
            GUI.Label(new Rect(row.x + 48f, row.y + 24f, row.width - 52f, 18f),
                "<size=12>" + g.Count() + " resting</size>", Styles.Body);
            // An invisible button over the whole row makes it clickable with the mouse or through
            // PadNav.
            if (GUI.Button(row, GUIContent.none, GUIStyle.none) || PadNav.Item(row))
            {
                if (g.Key != _species) { _species = g.Key; _b = _a = null; }
            }
        }
        GUI.EndScrollView();

        // ----- the ones you could breed ------------------------------------
        var ofKind = eligible.First(g => g.Key == _species)
            .OrderByDescending(e => e.shiny).ThenByDescending(e => e.stars).ThenByDescending(e => e.lvl).ToList();

        // ofKind puts shiny entries first, then more stars, then higher level. This card takes the
        // width left over after the 230 pixel kind column and a 12 pixel gap.
        Rect right = new Rect(r.x + lw + 12f, r.y, r.width - lw - 12f, r.height - 120f);
        Styles.Card(right);
        GUIStyle hint = new GUIStyle(Styles.Body) { fontSize = 13 };
        hint.normal.textColor = Theme.Beige;
        GUI.Label(new Rect(right.x + 10f, right.y + 6f, right.width - 20f, 20f), "Pick two parents:", hint);

        Rect pickOuter = new Rect(right.x + 4f, right.y + 30f, right.width - 8f, right.height - 34f);
        Rect view = new Rect(0f, 0f, pickOuter.width - 18f, ofKind.Count * 48f);
        _scrollPick.y += PadNav.TakeScroll(pickOuter);
        _scrollPick = GUI.BeginScrollView(pickOuter, _scrollPick, view, false, view.height > pickOuter.height);
        foreach (var (ent, i) in ofKind.Select((e, n) => (e, n)))
        {
            Rect row = new Rect(0f, i * 48f, view.width, 44f);
            // A row counts as chosen if its id is in either slot, so both parents are highlighted.
            // Unchosen rows get only a faint tint on hover.
            bool chosen = ent.id == _a || ent.id == _b;
            if (chosen) { Tint(row, 0.22f); }
            else if (row.Contains(Event.current.mousePosition)) { Tint(row, 0.07f); }

            Icons.Draw(new Rect(row.x + 4f, row.y + 3f, 38f, 38f), Icons.Creature(ent.prefab));
            if (ent.shiny) { Glyphs.DrawSparkle(new Rect(row.x + 30f, row.y, 14f, 14f), Glyphs.ShinyPink); }
            GUIStyle hi = new GUIStyle(Styles.Heading) { fontSize = 14 };
            hi.normal.textColor = ent.shiny ? Glyphs.ShinyPink : Theme.Orange;
            Styles.Fit(new Rect(row.x + 50f, row.y + 3f, row.width - 170f, 20f), CompanionManager.DisplayName(ent), hi);
            GUI.Label(new Rect(row.x + 50f, row.y + 22f, 140f, 18f),
                $"<size=12><color={Text.RarityColor(ent.stars)}>{Text.Rarity(ent.stars)}</color>  Lv {ent.lvl}</size>", Styles.Body);
            Glyphs.Stars(row.xMax - 110f, row.y + 15f, 13f, ent.stars);

            if (chosen) { GUI.Label(new Rect(row.xMax - 60f, row.y + 12f, 56f, 20f), "<b>parent</b>", Styles.Body); }
            if (GUI.Button(row, GUIContent.none, GUIStyle.none) || PadNav.Item(row)) { Toggle(ent.id); }
        }
        GUI.EndScrollView();

        // ----- the preview and the offer -----------------------------------
        Rect foot = new Rect(r.x, r.yMax - 110f, r.width, 110f);
        // a and b are null-checked below before the odds are shown.
        RosterEntry a = Roster.Get(_a), b = Roster.Get(_b);
        var (food, amount, foodWhat) = BreedRules.Food(_species);
        // Food in hand is counted only when the kind needs food. The count turns green when it
        // covers the amount and red otherwise.
        int have = food != null ? BreedRules.Have(tamer, food) : 0;

        GUIStyle preview = new GUIStyle(Styles.Body) { fontSize = 14 };
        string cost = food == null
            ? "no food needed"
            : $"{amount} {foodWhat}  <color={(have >= amount ? "#9fe08f" : "#ff8a7a")}>(you have {have})</color>";
        Icons.Draw(new Rect(foot.x, foot.y + 2f, 26f, 26f), food);
        GUI.Label(new Rect(foot.x + 32f, foot.y + 4f, foot.width * 0.6f, 22f), "Food: " + cost, preview);
        // BreedingMinutes is in minutes and Duration takes seconds, so a setting of 30 becomes
        // 1800.
        GUI.Label(new Rect(foot.x + foot.width * 0.62f, foot.y + 4f, foot.width * 0.38f, 22f),
            "Time: " + Text.Duration((long)(VccConfig.BreedingMinutes.Value * 60f)) + " (world time)", preview);

        if (a != null && b != null)
        {
            // Odds returns three rarity weights, printed as whole percentages, and a shiny chance
            // shown as 1 in that number.
            var (weights, shiny) = BreedRules.Odds(a, b);
            var cat = CreatureCatalog.Get(_species);
            // The young start at the lowest level in the catalog's band for the kind, or at level
            // 1 when the kind has no catalog entry.
            int young = cat?.BandMin ?? 1;
            GUI.Label(new Rect(foot.x, foot.y + 30f, foot.width, 22f),
                $"The young: Lv {young}   ·   <color={Text.RarityColor(0)}>Common {weights[0]:0%}</color>   " +
                $"<color={Text.RarityColor(1)}>Uncommon {weights[1]:0%}</color>   " +
                $"<color={Text.RarityColor(2)}>Rare {weights[2]:0%}</color>   " +
                $"·   <color=#ff9ef5>Shiny 1 in {shiny}</color>", preview);
        }
        else
        {
            GUI.Label(new Rect(foot.x, foot.y + 30f, foot.width, 22f), "<color=#bbbbbb>Pick two parents to see what the young could be.</color>", preview);
        }

        // A null reason means the pair may breed: the button is enabled and shows the default
        // tooltip. Otherwise the reason becomes the tooltip and the button is disabled.
        string why = BreedRules.CantBreed(_den, a, b, tamer);
        var offer = new Rect(foot.x + (foot.width - 200f) / 2f, foot.y + 60f, 200f, 38f);
        if (Tip.Button(offer, "Breed", why ?? "Feed them and let them rest here.", Styles.BigButton, why == null))
        {
            // Both picks are cleared after every attempt. A null or empty result from Start
            // flashes nothing.
            Flash(BreedRules.Start(_den, a, b));
            _b = _a = null;
        }
    }

    /// <summary>
    /// Clicking a picked row unpicks it. Otherwise the pick fills _a, then _b. For example, picking
    /// X then Y gives (X, Y); picking Z next gives (Y, Z).
    /// </summary>
    private static void Toggle(string id)
    {
        if (_a == id) { _a = null; return; }
        if (_b == id) { _b = null; return; }
        if (_a == null) { _a = id; return; }
        if (_b == null) { _b = id; return; }
        _a = _b; _b = id;                          // a third pick shifts the first out
    }

    // ------------------------------ state two and three: something is underway

    private static void Parents(Rect r)
    {
        float icon = 110f, gap = 160f;
        float y = r.y + 10f;
        // Two 110 pixel icons with a 160 pixel gap span 380 pixels and are centred. In a 740 wide
        // body they start 180 pixels in.
        float left = r.x + (r.width - 2f * icon - gap) / 2f;

        DrawParent(new Rect(left, y, icon, icon), _den.PrefabA, _den.RidA);
        GUIStyle plus = new GUIStyle(Styles.Title) { fontSize = 34 };
        GUI.Label(new Rect(left + icon, y + 30f, gap, 50f), "+", plus);
        DrawParent(new Rect(left + icon + gap, y, icon, icon), _den.PrefabB, _den.RidB);
    }

    private static void DrawParent(Rect icon, string prefab, string rid)
    {
        Icons.Draw(icon, Icons.Creature(prefab));
        // Roster details are looked up only for the player's own pair. Someone else's pair shows
        // just the creature's kind name.
        RosterEntry mine = _den.Mine ? Roster.Get(rid) : null;
        string name = mine != null ? $"{CompanionManager.DisplayName(mine)}  Lv {mine.lvl}" : CreatureNames.Name(prefab);
        GUIStyle ln = new GUIStyle(Styles.Center) { fontSize = 13 };
        Styles.Fit(new Rect(icon.x - 40f, icon.yMax + 4f, icon.width + 80f, 20f), name, ln);
        // Stars of size 13 are drawn 14 pixels apart, so starting stars*7 left of centre centres
        // them. With 3 stars the row starts 21 pixels left of centre.
        if (mine != null && mine.stars > 0) { Glyphs.Stars(icon.center.x - mine.stars * 7f, icon.yMax + 24f, 13f, mine.stars); }
    }

    private static void DrawBreeding(Rect r)
    {
        Parents(r);
        // The text starts 180 pixels down, below the parent icons, their names and their stars.
        float y = r.y + 180f;
        GUIStyle msg = new GUIStyle(Styles.Body) { fontSize = 15, alignment = TextAnchor.MiddleCenter };
        GUI.Label(new Rect(r.x, y, r.width, 24f),
            (_den.Mine ? "Resting together." : _den.OwnerName + "'s pair is resting here.")
            + "   " + Text.Duration((long)_den.SecondsLeft) + " left", msg);
        // Bar clamps the progress value to 0..1 itself.
        Glyphs.Bar(new Rect(r.x + 80f, y + 30f, r.width - 160f, 12f), _den.Progress, new Color(1f, 0.8f, 0.45f));
        if (!_den.Mine) { return; }              // nothing you can do about someone else's
        if (Tip.Button(new Rect(r.x + (r.width - 220f) / 2f, y + 64f, 220f, 36f),
                "Take them home", "Bring both back to your party now. There'll be no egg and the food is gone.", Styles.Button))
        {
            BreedRules.Cancel(_den);
        }
    }

    private static void DrawReady(Rect r)
    {
        Parents(r);
        float y = r.y + 180f;
        GUIStyle msg = new GUIStyle(Styles.Body) { fontSize = 17, alignment = TextAnchor.MiddleCenter };
        Icons.Draw(new Rect(r.x + (r.width - 64f) / 2f, y, 64f, 64f), "ChickenEgg");
        y += 70f;
        if (!_den.Mine)
        {
            GUI.Label(new Rect(r.x, y, r.width, 26f), "An egg is waiting for " + _den.OwnerName + ".", msg);
            return;
        }
        GUI.Label(new Rect(r.x, y, r.width, 26f), "<color=#ffd966>An egg is waiting!</color>", msg);
        var btn = new Rect(r.x + (r.width - 220f) / 2f, y + 36f, 220f, 40f);
        if (Tip.Button(btn, "Collect", "The egg hatches into your party and the parents come home.", Styles.BigButton))
        {
            // Whatever Collect returns is flashed, and nothing is shown if it is null or empty.
            Flash(BreedRules.Collect(_den));
        }
    }

    private static void Tint(Rect r, float a)
    {
        Color col = GUI.color;
        // A warm orange wash at the given alpha, with the caller's colour restored afterwards.
        GUI.color = new Color(1f, 0.7f, 0.3f, a);
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        GUI.color = col;
    }
}
