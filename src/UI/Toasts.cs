/*
 * Queues announcement cards and shows one at a time near the top centre of the HUD. Each public
 * method fills a Toast with a heading, a title, a detail line, a creature key for the icon, a
 * title colour, stars and shine, then pushes it. The queue drops its oldest waiting entry once it
 * grows past six. Draw must be called every GUI frame. It takes the next toast when none is
 * showing, keeps it for six seconds of unscaled time, fades it over the last 0.6 seconds, and then
 * lets it go.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VCC.Companions;
using VCC.Core;
using VCC.Data;

namespace VCC.UI;

// Big announcements for the moments a player should notice. One shows at a time,
// so a catch, a hatch and a trade do not pile on top of each other.
public static class Toasts
{
    /// <summary>
    /// Stars stays 0 for toasts without a rarity, such as Seen and Rune, so no stars are drawn and
    /// the title keeps its full width.
    /// </summary>
    private class Toast { public string Head, Title, Detail, Creature; public Color TitleColor; public int Stars; public bool Shiny; }
    private static readonly Queue<Toast> _queue = new();
    private static Toast _now;
    private static float _until;
    private const float Seconds = 6f, FadeOut = 0.6f;
    /// <summary>
    /// _builtFrom records which heading style the cached styles were copied from.
    /// </summary>
    private static GUIStyle _head, _title, _detail, _builtFrom;

    private static void Push(Toast t)
    {
        // Pushing when more than six wait drops the oldest, so at most seven wait; the toast on
        // screen is not counted.
        if (_queue.Count > 6) _queue.Dequeue();
        _queue.Enqueue(t);
    }

    public static void Caught(string key, int level, int stars, bool shiny, bool boss, bool firstOfSpecies)
    {
        var name = CreatureNames.Name(key);
        Push(new Toast
        {
            Head = boss ? "Legendary catch!" : shiny ? "Shiny catch!" : firstOfSpecies ? "New Compendium entry!" : "Caught!",
            Title = $"{name}  Lv {level}",
            Detail = $"{Text.Rarity(stars)}{(shiny ? " · Shiny" : "")} · added to your Party",
            Creature = key, Stars = stars, Shiny = shiny,
            TitleColor = boss ? new Color(1f, 0.55f, 0.25f) : shiny ? Glyphs.ShinyPink : Theme.Orange,
        });
    }

    public static void Hatched(string key, int level, int stars, bool shiny, bool firstOfSpecies)
    {
        Push(new Toast
        {
            Head = shiny ? "A shiny hatched!" : firstOfSpecies ? "Hatched: new Compendium entry!" : "An egg hatched!",
            Title = $"{CreatureNames.Name(key)}  Lv {level}",
            Detail = $"{Text.Rarity(stars)}{(shiny ? " · Shiny" : "")} · born at your Breeding Den",
            Creature = key, Stars = stars, Shiny = shiny,
            TitleColor = shiny ? Glyphs.ShinyPink : new Color(1f, 0.85f, 0.5f),
        });
    }

    /// <summary>A new Compendium entry in silhouette: the player spotted one.</summary>
    public static void Seen(string key)
        => Push(new Toast { Head = "Compendium", Title = $"{CreatureNames.Name(key)} seen", Detail = "Catch one to fill in its entry.", Creature = key, TitleColor = Theme.Beige });

    public static void GrewUp(RosterEntry e, string fromKey, bool firstOfSpecies)
        => Push(new Toast
        {
            Head = firstOfSpecies ? "Grown up: new Compendium entry!" : "Grown up!",
            Title = string.IsNullOrEmpty(e.nick) ? CreatureNames.Name(e.prefab) : $"{e.nick}: {CreatureNames.Name(e.prefab)}",
            Detail = $"It grew up from {CreatureNames.A(CreatureNames.Name(fromKey))}, keeping its level, rarity and bloodline.",
            Creature = e.prefab, Stars = e.stars, Shiny = e.shiny,
            TitleColor = new Color(1f, 0.85f, 0.4f),
        });

    /// <summary>Beating a champion earns their rune and makes their biome's Legendary catchable.</summary>
    public static void Rune(ChampionDef d)
    {
        // Picks the first listed boss whose band biome matches the champion's biome, ignoring
        // case. With none, the detail leaves out the catchable clause and the toast has no
        // creature key.
        var boss = CreatureCatalog.Listed.FirstOrDefault(s => s.Boss && s.Band != null && string.Equals(s.Band.biome, d.biome, System.StringComparison.OrdinalIgnoreCase));
        Push(new Toast
        {
            Head = "Rune earned!",
            Title = Champions.RuneName(d),
            Detail = $"You beat {d.name}. {(boss != null ? $"{boss.DisplayName} can be caught now, and " : "")}{d.name}'s wares are open to you.",
            Creature = boss?.Key,
            TitleColor = new Color(1f, 0.85f, 0.4f),
        });
    }

    public static void Traded(RosterEntry e, string fromName, bool firstOfSpecies)
        => Push(new Toast
        {
            Head = firstOfSpecies ? "Traded: new Compendium entry!" : "A trade!",
            Title = $"{CompanionManager.DisplayName(e)}  Lv {e.lvl}",
            Detail = $"{Text.Rarity(e.stars)}{(e.shiny ? " · Shiny" : "")} · from {fromName}",
            Creature = e.prefab, Stars = e.stars, Shiny = e.shiny,
            TitleColor = e.shiny ? Glyphs.ShinyPink : Theme.Orange,
        });

    public static void LevelUp(RosterEntry e)
        => Push(new Toast
        {
            Head = "Level up!",
            Title = $"{CompanionManager.DisplayName(e)} is now Lv {e.lvl}",
            Detail = "More health and harder hits.",
            Creature = e.prefab, Stars = e.stars, Shiny = e.shiny,
            TitleColor = new Color(1f, 0.85f, 0.4f),
        });

    public static void Fainted(RosterEntry e)
        => Push(new Toast
        {
            Head = "Fainted",
            Title = $"{CompanionManager.DisplayName(e)} fainted",
            Detail = $"Back in {Text.Duration(e.faintUntil - Data.Codec.Now())}, or sooner with a Revival Draught.",
            Creature = e.prefab, Stars = e.stars, Shiny = e.shiny,
            TitleColor = new Color(1f, 0.5f, 0.45f),
        });

    private static void EnsureStyles()
    {
        // The styles are rebuilt whenever Styles.Heading is a different instance than before, so a
        // theme change takes effect.
        if (_head != null && _builtFrom == Styles.Heading) return;
        _builtFrom = Styles.Heading;
        _head = new(Styles.Body) { fontSize = 12 }; _head.normal.textColor = Theme.Beige;
        _title = new(Styles.Heading) { fontSize = 18 };
        _detail = new(Styles.Body) { fontSize = 12 }; _detail.normal.textColor = Theme.Text;
    }

    public static void Draw()
    {
        if (_now == null)
        {
            if (_queue.Count == 0) return;
            // The clock starts only when a toast leaves the queue, so time spent waiting does not
            // shorten its display.
            _now = _queue.Dequeue();
            _until = Time.unscaledTime + Seconds;
        }
        var left = _until - Time.unscaledTime;
        // On expiry nothing is drawn this call; the next toast appears on the following call.
        if (left <= 0f) { _now = null; return; }

        const float w = 420f, h = 70f;
        var r = new Rect((Hud.W - w) / 2f, 120f, w, h);
        // Hovering keeps at least 1.5 s left. With 0.3 s remaining, it goes back to 1.5 s, and
        // since 1.5/0.6 clamps to 1 the card returns to full opacity.
        if (r.Contains(Event.current.mousePosition)) _until = Mathf.Max(_until, Time.unscaledTime + 1.5f);
        var prev = GUI.color;
        // Alpha scales with the time left over 0.6 s: at 0.3 s left the card is drawn at half
        // alpha.
        GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * Mathf.Clamp01(left / FadeOut));
        Styles.Box(r);

        var icon = new Rect(r.x + 10f, r.y + 10f, 50f, 50f);
        Icons.Draw(icon, Icons.Creature(_now.Creature));
        if (_now.Shiny) Glyphs.DrawSparkle(new Rect(icon.xMax - 16f, icon.y - 2f, 18f, 18f), Glyphs.ShinyPink);

        EnsureStyles();
        GUI.Label(new Rect(r.x + 70f, r.y + 6f, r.width - 80f, 18f), _now.Head, _head);
        // The title style is shared, so its colour is set for each toast.
        _title.normal.textColor = _now.TitleColor;
        // The title loses 15 px per star, so it does not run under the stars drawn in from the
        // right edge.
        Styles.Fit(new Rect(r.x + 70f, r.y + 23f, r.width - 80f - _now.Stars * 15f, 24f), _now.Title, _title, 10);
        if (_now.Stars > 0) Glyphs.Stars(r.xMax - 12f - _now.Stars * 15f, r.y + 28f, 14f, _now.Stars);
        Styles.Fit(new Rect(r.x + 70f, r.y + 47f, r.width - 80f, 18f), _now.Detail, _detail, 10);

        GUI.color = prev;
    }
}
