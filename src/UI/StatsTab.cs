/*
 * Draws the statistics tab as a vertical stack of sections inside a scroll view. Each section
 * reads the current player stats, the compendium counts or the roster. Cards lays out one row of
 * equal-width boxes and moves the shared y cursor down. The final y becomes the content height,
 * which sets the scroll area on the next draw. SetScroll lets other code move the scroll position
 * directly.
 */
using System.Linq;
using UnityEngine;
using VCC.Core;

namespace VCC.UI {
  public static class StatsTab {
    private static Vector2 _scroll;
    /// <summary>
    /// Starts as a placeholder height until the first draw measures the real content, so the scroll
    /// range is always one frame behind the layout.
    /// </summary>
    private static float _contentH = 800f;

    public static void Draw(Rect r) {
      var s = Data.PlayerStats.Now;
      var comp = Data.Compendium.Count();
      var roster = Data.Roster.Entries;
      // Leaves 20 px for the vertical scrollbar.
      var view = new Rect(0, 0, r.width - 20, _contentH);
      // Gamepad scrolling is added before BeginScrollView, so it takes effect in the same frame.
      _scroll.y += PadNav.TakeScroll(r);
      _scroll = GUI.BeginScrollView(r, _scroll, view, false, view.height > r.height);

      float x = 0, w = view.width, y = 0;
      // firstPlayed is in Unix seconds; a value of zero or less shows "today".
      string since = s.firstPlayed > 0 ? System.DateTimeOffset.FromUnixTimeSeconds(s.firstPlayed).LocalDateTime.ToString("d MMM yyyy") : "today";
      var head = new GUIStyle(Styles.Body) { fontSize = 14 }; head.normal.textColor = Theme.Beige;
      GUI.Label(new Rect(x + 4, y, w, 22), "Collecting since " + since, head);
      y += 28;

      Widgets.Section(ref y, x, w, "Catching");
      // Keeps the thrown total from falling below the throws that held a creature: with 5 thrown,
      // 4 caught and 3 broke free, it shows 7.
      int thrown = Mathf.Max(s.orbsThrown, s.catches + s.breakFrees);
      Cards(ref y, x, w, ("Caught", s.catches.ToString("N0"), null),
        ("Broke free", s.breakFrees.ToString("N0"), null),
        ("Catch rate", s.catches + s.breakFrees > 0 ? string.Format("{0:0%}", (float)s.catches / (s.catches + s.breakFrees)) : "-", "Catches out of orbs that held a creature."),
        ("Orbs thrown", thrown.ToString("N0"), null));
      Cards(ref y, x, w, ("Shinies caught", s.shiniesCaught.ToString("N0"), null),
        ("Shinies seen", s.shiniesSeen.ToString("N0"), null),
        ("Bosses caught", s.bossesCaught.ToString("N0"), null),
        ("Released", s.released.ToString("N0"), null));
      // A minimum combo length of zero or less switches the tooltip to say combos are off.
      int comboMin = VccConfig.ShinyComboLength.Value;
      Cards(ref y, x, w, ("Catch combo",
          s.combo > 0 ? string.Format("{0} {1}", s.combo, CreatureNames.Name(s.comboSpecies)) : "-",
          comboMin > 0 ? string.Format("The same kind caught in a row. From {0}, its shinies are {1:0%} likelier; catching anything else starts over.", comboMin, VccConfig.ShinyComboBonus.Value) : "Catch combos are off."),
        ("Best combo",
          s.bestCombo > 0 ? string.Format("{0} {1}", s.bestCombo, CreatureNames.Name(s.bestComboSpecies)) : "-", null),
        ("Biomes complete", string.Format("{0}/{1}", Wild.ShinyBoost.CompleteCount(), Tables.Bands.biomes.Count),
          string.Format("Biomes with every creature caught (bosses aside): shinies are {0:0%} likelier there.", VccConfig.BiomeCompleteShinyBonus.Value)));

      Widgets.Section(ref y, x, w, "Compendium");
      Cards(ref y, x, w, ("Species seen", string.Format("{0}/{1}", comp.Seen, comp.Listed), null),
        ("Species caught", string.Format("{0}/{1}", comp.Caught, comp.Listed), null),
        ("Complete", comp.Listed > 0 ? string.Format("{0:0%}", (float)comp.Caught / comp.Listed) : "-", null),
        ("Shinies (all time)", comp.Shiny.ToString("N0"), null));
      // A progress bar for caught out of listed species; it stays empty when nothing is listed.
      Glyphs.Bar(new Rect(x + 4, y, w - 8, 8), comp.Listed > 0 ? (float)comp.Caught / comp.Listed : 0f, Theme.Orange);
      y += 18;

      Widgets.Section(ref y, x, w, "Your party");
      // Picks the highest level, and the ordering is stable, so ties go to the earliest roster
      // entry; it is null when the roster is empty.
      var best = roster.OrderByDescending(e => e.lvl).FirstOrDefault();
      Cards(ref y, x, w, ("Creatures", roster.Count.ToString("N0"), null),
        ("Common / Uncommon / Rare", string.Format("{0} / {1} / {2}", roster.Count(e => e.stars <= 0), roster.Count(e => e.stars == 1), roster.Count(e => e.stars >= 2)), null),
        ("Shinies", roster.Count(e => e.shiny).ToString("N0"), null),
        ("Strongest", best != null ? string.Format("{0} Lv {1}", Companions.CompanionManager.DisplayName(best), best.lvl) : "-", null));

      Widgets.Section(ref y, x, w, "Companions");
      Cards(ref y, x, w, ("Kills", s.companionKills.ToString("N0"), null),
        ("Level ups", s.levelUps.ToString("N0"), null),
        ("Highest level", s.highestLevel.ToString("N0"), null),
        ("Time out with you", s.companionSeconds > 0 ? Text.Words(s.companionSeconds) : "-", null));
      Cards(ref y, x, w, ("Faints", s.faints.ToString("N0"), null),
        ("Revived", s.revives.ToString("N0"), null),
        ("Salves used", s.heals.ToString("N0"), null),
        ("Abilities used", s.abilitiesUsed.ToString("N0"), null));
      Cards(ref y, x, w, ("Eggs hatched", s.bredShinies > 0 ? string.Format("{0:N0} ({1} shiny)", s.eggsHatched, s.bredShinies) : s.eggsHatched.ToString("N0"), null),
        ("Grown up", s.grownUp.ToString("N0"), "Young companions that grew up into their adult."),
        ("Trades", s.tradesSent + s.tradesReceived > 0 ? string.Format("{0} given, {1} got", s.tradesSent, s.tradesReceived) : "-", "Creatures you've traded with other players."));

      Widgets.Section(ref y, x, w, "Battles");
      Cards(ref y, x, w, ("Battles", s.battles.ToString("N0"), "Turn-based battles fought."), ("Won", s.battlesWon.ToString("N0"), null), ("Lost", s.battlesLost.ToString("N0"), null), ("Ran away", s.battlesFled.ToString("N0"), null));
      Cards(ref y, x, w, ("Caught in battle", s.battleCatches.ToString("N0"), null), ("Super effective hits", s.superEffective.ToString("N0"), null), ("Win streak", s.bestBattleStreak > 0 ? string.Format("{0} (best {1})", s.battleStreak, s.bestBattleStreak) : s.battleStreak.ToString("N0"), "Battles won or ended with a catch in a row."), ("Turns", s.battleTurns.ToString("N0"), null));

      Widgets.Section(ref y, x, w, "Catches by orb");
      var tiers = Tables.Items.orbs.OrderBy(o => o.tier).ToList();
      // Finds the largest per-tier count for scaling the bars. It is at least 1, so the division
      // below cannot be by zero, and any tier outside catchesByTier counts as 0.
      int max = Mathf.Max(1, tiers.Count == 0 ? 0 : tiers.Max(o => o.tier >= 0 && o.tier < s.catchesByTier.Length ? s.catchesByTier[o.tier] : 0));
      var rowStyle = new GUIStyle(Styles.Body) { fontSize = 13 };
      foreach (var o in tiers) {
        int n = o.tier >= 0 && o.tier < s.catchesByTier.Length ? s.catchesByTier[o.tier] : 0;
        Icons.Draw(new Rect(x + 4, y, 22, 22), o.id);
        GUI.Label(new Rect(x + 32, y, 150, 22), o.name, rowStyle);
        // The bar width is proportional to the largest count, plus a 2 px stub so an empty tier
        // still shows. With w = 600, n = 5 and max = 10, the width is 340 × 5 / 10 + 2 = 172.
        Glyphs.Bar(new Rect(x + 186, y + 6, (w - 260) * n / max + 2, 10), 1f, Colors.Parse(o.color, Theme.Orange));
        GUI.Label(new Rect(x + w - 64, y, 60, 22), n.ToString("N0"), rowStyle);
        y += 26;
      }
      // Stored for the next frame's view rectangle.
      _contentH = y + 10;
      GUI.EndScrollView();
    }

    private static void Cards(ref float y, float x, float w, params (string, string, string)[] cards) {
      // Splits the width evenly after the gaps: 4 cards in 580 px give (580 − 30) / 4 = 137.5 px
      // each.
      float gap = 10, cw = (w - gap * (cards.Length - 1)) / cards.Length;
      var lbl = new GUIStyle(Styles.Body) { fontSize = 12, alignment = TextAnchor.UpperCenter }; lbl.normal.textColor = Theme.Beige;
      var val = new GUIStyle(Styles.Stat) { fontSize = 20, alignment = TextAnchor.MiddleCenter };
      for (int i = 0; i < cards.Length; i++) {
        var cr = new Rect(x + i * (cw + gap), y, cw, 62);
        Styles.Card(cr);
        Styles.Fit(new Rect(cr.x + 4, cr.y + 6, cr.width - 8, 18), cards[i].Item1, lbl);
        Styles.Fit(new Rect(cr.x + 4, cr.y + 26, cr.width - 8, 30), cards[i].Item2, val);
        // Only cards with tooltip text become gamepad-navigable, and focusing one with the pad
        // shows its tooltip.
        if (cards[i].Item3 != null) { Tip.Area(cr, cards[i].Item3); bool focused; PadNav.Item(cr, true, out focused); if (focused) Tip.Focused(cards[i].Item3); }
      }
      // Each card is 62 px tall, and 8 px of spacing is added below the row.
      y += 70;
    }

    public static void SetScroll(float y) { _scroll.y = y; }
  }
}
