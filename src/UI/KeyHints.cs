using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using VCC.Battle;
using VCC.Companions;
using VCC.Core;
using VCC.Data;
using VCC.Wild;

namespace VCC.UI
{
  public static class KeyHints
  {
    struct Hint
    {
      public string Key;
      public string Action;
      public string Status;
      public bool Warn;
      // Set when a pad is in use; drawn in place of the key text.
      public List<string> Icons;
    }

    static readonly List<Hint> _hints = new List<Hint>();
    static readonly Color WarnColor = new Color(1f, 0.54f, 0.48f);
    static float _nextBuild;

    static GUIStyle _key, _action, _status;
    static GUIStyle _builtFrom;

    static void EnsureStyles()
    {
      // Styles.Body can be swapped for a new instance, so the cached styles are rebuilt whenever
      // the one they were copied from is no longer current.
      if (_key != null && _builtFrom == Styles.Body) return;
      _builtFrom = Styles.Body;

      _key = new GUIStyle(Styles.Body) { fontSize = 11, alignment = TextAnchor.MiddleCenter, wordWrap = false, richText = false };
      _key.normal.textColor = new Color(1f, 0.85f, 0.4f);
      if (Theme.Bold != null) _key.font = Theme.Bold;
      _action = new GUIStyle(Styles.Body) { fontSize = 12, alignment = TextAnchor.MiddleLeft, wordWrap = false, richText = false };
      _action.normal.textColor = Theme.Beige;
      _status = new GUIStyle(_action) { clipping = TextClipping.Clip };
      if (Theme.Bold != null) _status.font = Theme.Bold;
      _status.normal.textColor = Theme.Orange;
    }

    // Called from the HUD.
    public static void Draw(Player p, float y)
    {
      if (!VccConfig.KeyHints.Value || p == null || p.IsDead()) return;
      // Keep it off any window that already explains itself.
      if (InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() ||
        p.InPlaceMode()) return;

      EnsureStyles();
      // The list is rebuilt at most four times a second on unscaled time, so it still refreshes
      // while the game is paused. An empty list is also rebuilt on Repaint, so the hints don't
      // wait out the timer before first showing.
      if (Time.unscaledTime >= _nextBuild || (Event.current.type == EventType.Repaint && _hints.Count == 0))
      {
        _nextBuild = Time.unscaledTime + 0.25f;
        Build(p);
      }

      foreach (Hint h in _hints)
      {
        // A pad player gets a glyph row in place of a keycap.
        bool iconHint = h.Icons != null && h.Icons.Count > 0;
        float rowH = iconHint ? 30f : 20f;
        // A glyph row is sized from its icons at the row height less 6, plus 8 padding. A keycap
        // is the text width plus 10, but never under 22, so "E" at 9 px still gets 22.
        float keyW = iconHint ? PadIcons.Width(h.Icons, rowH - 6f) + 8f : Mathf.Max(22f, _key.CalcSize(new GUIContent(h.Key)).x + 10f);
        // This is capped at 200 px, and the Clip style cuts off longer text.
        float statusW = string.IsNullOrEmpty(h.Status) ? 0f : Mathf.Min(200f, _status.CalcSize(new GUIContent(h.Status)).x + 8f);

        var bg = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.45f);
        // The backdrop spans a 2 px margin, the key, a 6 px gap, the 62 px action column and the
        // status. Those add up to keyW + 8 + 62 + statusW.
        GUI.DrawTexture(new Rect(14f, y, keyW + 8f + 62f + statusW, rowH), Texture2D.whiteTexture);
        GUI.color = new Color(1f, 0.85f, 0.4f, 0.55f);
        // These four 1 px strips outline the keycap.
        Rect k = new Rect(16f, y + 2f, keyW, rowH - 4f);
        GUI.DrawTexture(new Rect(k.x, k.y, k.width, 1f), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(k.x, k.yMax - 1f, k.width, 1f), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(k.x, k.y, 1f, k.height), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(k.xMax - 1f, k.y, 1f, k.height), Texture2D.whiteTexture);
        // Restore the tint so later GUI isn't drawn dark or gold.
        GUI.color = bg;

        if (iconHint) PadIcons.Draw(new Rect(k.x + 4f, k.y + 1f, k.width - 8f, k.height - 2f), h.Icons, _key);
        else GUI.Label(k, h.Key, _key);
        GUI.Label(new Rect(k.xMax + 6f, y, 62f, rowH), h.Action, _action);
        if (statusW > 0)
        {
          // The status style is shared by every row, so its colour is put back after a warning
          // row.
          Color cached = _status.normal.textColor;
          if (h.Warn) _status.normal.textColor = WarnColor;
          GUI.Label(new Rect(k.xMax + 6f + 62f, y, statusW, rowH), h.Status, _status);
          _status.normal.textColor = cached;
        }
        // Rows can mix heights of 20 and 30, so each one advances by its own height plus a 3 px
        // gap.
        y += rowH + 3f;
      }
    }

    // No hotkey configured = no line, rather than an orphaned action.
    // A pad player gets glyphs in place of the key name.
    static void Add(string key, ConfigEntry<PadButton> pad, string action, string status = null, bool warn = false)
    {
      if (string.IsNullOrEmpty(key)) return;
      List<string> icons = PadBinds.Using ? PadIcons.Keys(pad) : null;
      _hints.Add(new Hint { Key = key, Action = action, Status = status, Warn = warn, Icons = icons });
    }

    static void Build(Player p)
    {
      _hints.Clear();
      long now = Codec.Now();

      string summon = Keybinds.Shown(VccConfig.SummonKey, VccConfig.PadSummon);
      string next = Keybinds.Shown(VccConfig.NextMemberKey, VccConfig.PadNextMember);
      // Previous has no pad bind, so a pad player only sees next.
      string prev = PadBinds.Using ? null : Keybinds.Shown(VccConfig.PrevMemberKey, null);
      // This gives "X / Y" when both are bound, or whichever one is. If neither is bound it is
      // null, and Add drops the line.
      string swap = next == null || prev == null ? (next ?? prev) : next + " / " + prev;

      // ---- Summon / recall, command, ability. --
      if (CompanionManager.OutCount == 0)
      {
        // Your selected companion, so the hint matches what summon actually
        // recalls - and so the line still shows while that one is resting.
        RosterEntry selected = Roster.Selected;
        if (selected != null)
        {
          string name = CompanionManager.DisplayName(selected);
          if (selected.IsFainted(now)) Add(summon, VccConfig.PadSummon, "Summon", name + ": resting " + Core.Text.Duration(selected.faintUntil - now), warn: true);
          else if (selected.AtDen) Add(summon, VccConfig.PadSummon, "Summon", name + ": at the den", warn: true);
          else Add(summon, VccConfig.PadSummon, "Summon", $"{name} Lv {selected.lvl}");
        }
      }
      else
      {
        string one = FirstOut();
        RosterEntry shown = Roster.Get(one);
        // With several out, a count replaces the name.
        Add(summon, VccConfig.PadSummon, "Recall", CompanionManager.OutCount > 1 ? $"{CompanionManager.OutCount} out" : (shown != null ? CompanionManager.DisplayName(shown) : null));
        var inst = CompanionManager.Instance(one);
        // With no instance or ZDO, the mode falls back to 0.
        var mode = CompanionModes.Of(Stats.ZdoOf(inst)?.GetInt(ZdoKeys.Mode) ?? 0);
        Add(Keybinds.Shown(VccConfig.CommandKey, VccConfig.PadCommand), VccConfig.PadCommand, "Command", CompanionModes.Label(mode));

        if (VccConfig.AbilitiesOn.Value && !BattleManager.Active)
        {
          string abKey = Keybinds.Shown(VccConfig.AbilityKey, VccConfig.PadAbility);
          string readyId = Abilities.NextReady();
          if (readyId != null)
          {
            ActiveDef a = Abilities.ForEntry(Roster.Get(readyId));
            Add(abKey, VccConfig.PadAbility, "Ability", a?.name);
          }
          else
          {
            // Nothing is ready. Saying how long is left beats a key that
            // does nothing with no reason attached.
            float wait = CompanionManager.OutIds.Select(Abilities.Remaining).DefaultIfEmpty(0f).Min();
            Add(abKey, VccConfig.PadAbility, "Ability", $"resting {Mathf.CeilToInt(wait)}s", warn: true);
          }
        }
      }

      // ---- A lineup to page through, shown whether or not anything is out. --
      if (Roster.Entries.Count > 1 && CompanionManager.NextInLineup(1) != null)
        Add(swap, VccConfig.PadNextMember, "Switch", LineupPlace());

      // ---- Battles come after everything about your own companions. -------
      string target = CompanionManager.OutCount > 0 ? BattleTarget(p) : null;
      if (target != null) Add(Keybinds.Shown(VccConfig.BattleKey, VccConfig.PadBattle), VccConfig.PadBattle, "Battle", target);

      Add(Keybinds.Shown(VccConfig.MenuKey, VccConfig.PadMenu), VccConfig.PadMenu, "Collector", $"{Roster.Entries.Count} caught");
    }

    // Where you are in the lineup, and whether it is your team or your party.
    static string LineupPlace()
    {
      List<RosterEntry> lineup = CompanionManager.Lineup();
      // With nothing out, the position is taken from the selected companion.
      string current = FirstOut() ?? Roster.Selected?.id;
      int at = lineup.FindIndex(e => e.id == current);
      string party = BattleTeam.Members().Count > 0 ? "team" : "party";
      // The index is 1-based for display, so index 2 of 5 reads "3 of 5".
      return at >= 0 ? $"{at + 1} of {lineup.Count} ({party})" : $"{lineup.Count} in your {party}";
    }

    static string FirstOut()
    {
      foreach (string id in CompanionManager.OutIds) return id;
      return null;
    }

    // What the battle key would challenge - the creature under the crosshair,
    // provided it can be fought.
    static string BattleTarget(Player p)
    {
      if (!VccConfig.AllowBattles.Value || BattleManager.Active) return null;
      Character hover = p.GetHoverCreature();
      // Players, the dead, tamed creatures and companions can't be challenged, and nor can
      // anything already in a battle.
      if (hover == null || hover.IsPlayer() || hover.IsDead() || hover.IsTamed()) return null;
      ZDO zdo = Stats.ZdoOf(hover);
      if (zdo == null || Stats.IsCompanion(zdo) || BattleRegistry.IsBattling(hover)) return null;

      var creature = hover.GetComponent<VccCreature>();
      Species sp = creature != null ? CreatureCatalog.Get(creature.PrefabName) : null;
      // Bosses only qualify while boss battles are switched on.
      if (sp == null || (sp.Boss && !VccConfig.BossBattles.Value)) return null;

      int lvl = Stats.Level(zdo);
      // A level of 0 leaves only the name.
      return lvl > 0 ? $"{hover.GetHoverName()} Lv {lvl}" : hover.GetHoverName();
    }

    /// <summary>The menu footer: a row of pad glyphs when a pad is in use,
    /// otherwise the plain text from <see cref="Footer"/>.</summary>
    public static void DrawFooter(Rect r, GUIStyle style)
    {
      if (!PadBinds.Using)
      {
        GUI.Label(r, Footer(), style);
        return;
      }

      // D-pad moves, A presses, B goes back, LB/RB change tabs.
      var groups = new List<(List<string> keys, string text)>
      {
        (new List<string> { "dpad" }, "move"),
        (new List<string> { "buttonSouth" }, "press"),
        (new List<string> { "buttonEast" }, "back"),
        (new List<string> { "leftShoulder", "rightShoulder" }, "tabs"),
        (new List<string> { "rightStick" }, "scroll"),
      };
      var close = PadIcons.Keys(VccConfig.PadMenu);
      // The close glyph only appears when the menu's pad bind maps to glyphs.
      if (close.Count > 0) groups.Add((close, "close"));

      float iconH = Mathf.Min(26f, r.height);
      // A glyph's width is not its row height: the d-pad is wider than it
      // is tall, so sizing from the label alone crowded it into the next one.
      var widths = groups.Select(g => PadIcons.Width(g.keys, iconH) + 5f + style.CalcSize(new GUIContent(g.text)).x).ToList();
      // This centres the row with 22 px between groups. Three 60 px groups in 400 px take 224, so
      // x starts at r.x + 88.
      float x = r.x + (r.width - (widths.Sum() + 22f * (groups.Count - 1))) / 2f;
      float y = r.y + (r.height - iconH) / 2f;

      for (int i = 0; i < groups.Count; i++)
      {
        // The 200 px box is an upper bound. Draw returns the width it actually used, and the label
        // follows that.
        float w = PadIcons.Draw(new Rect(x, y, 200f, iconH), groups[i].keys, style);
        float textW = style.CalcSize(new GUIContent(groups[i].text)).x;
        GUI.Label(new Rect(x + w + 5f, r.y, textW + 4f, r.height), groups[i].text, new GUIStyle(style) { alignment = TextAnchor.MiddleLeft });
        x += widths[i] + 22f;
      }
    }

    /// <summary>One line of plain text naming the configured binds, used by
    /// the menu's footer.</summary>
    static readonly System.Text.StringBuilder _sb = new System.Text.StringBuilder();

    public static string Footer()
    {
      void Part(string key, string what)
      {
        if (string.IsNullOrEmpty(key)) return;
        // The separator only goes between parts, never before the first.
        if (_sb.Length > 0) _sb.Append("   ·   ");
        _sb.Append(key).Append(": ").Append(what);
      }

      // The builder is static and shared, so it is cleared on every call.
      _sb.Clear();
      if (PadBinds.Using)
      {
        Part("D-pad", "move");
        Part("A", "press");
        Part("B", "back");
        Part("LB / RB", "tabs");
        Part("R-stick", "scroll");
        Part(Keybinds.Shown(VccConfig.MenuKey, VccConfig.PadMenu), "close");
        return _sb.ToString();
      }
      Part(Keybinds.Shown(VccConfig.MenuKey), "this window");
      Part(Keybinds.Shown(VccConfig.SummonKey), "summon / recall");
      Part(Keybinds.Shown(VccConfig.CommandKey), "command");
      if (VccConfig.AbilitiesOn.Value) Part(Keybinds.Shown(VccConfig.AbilityKey), "ability");
      string next = Keybinds.Shown(VccConfig.NextMemberKey), prev = Keybinds.Shown(VccConfig.PrevMemberKey);
      Part(next == null || prev == null ? (next ?? prev) : next + " / " + prev, "swap companion");
      Part(Keybinds.Shown(VccConfig.BattleKey), "battle");
      _sb.Append("   ·   hold an orb to see catch chances");
      return _sb.ToString();
    }
  }
}
