/*
 * Draws the battle menus, creature cards and log line for an IMGUI battle screen, and turns
 * clicks, number keys and pad input into BattleAction choices on the current BattleSession. Draw
 * is the per-frame entry point. It resets the open menu when the session, turn or phase changes,
 * restarts pad focus when the visible screen changes, handles keys, then hands drawing to
 * BattleScreen or BattleHud by config. All state is static and carries across frames: the open
 * menu, the last session, turn and phase seen, the chosen care item, a short error flash and each
 * creature's displayed HP. The public pieces Card, LogLine, MenuArea and TeamStrip read styles
 * that stay null until Ensure has run, and Draw calls it every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using VCC.Battle;
using VCC.Catching;
using VCC.Care;
using VCC.Companions;
using VCC.Core;
using VCC.Data;

namespace VCC.UI;

/// <summary>
/// The battle screen's buttons, with help on every one.
/// </summary>
public static class BattleUi
{
    /// <summary>
    /// Which panel MenuArea draws. BagTarget is the second step after a salve or draught is picked
    /// in Bag, and GiveUp is the confirmation shown before giving up.
    /// </summary>
    private enum Menu
    {
        Main,
        Fight,
        Bag,
        BagTarget,
        Team,
        GiveUp
    }

    /// <summary>
    /// The open panel. Draw resets it on a new session, turn or forced switch, and buttons, keys,
    /// Back and Do change it otherwise.
    /// </summary>
    static Menu _menu;
    /// <summary>
    /// The last (menu, waiting, turn, phase) tuple Draw saw. Any difference counts as a new screen.
    /// </summary>
    static (Menu, bool, int, BattleSession.Phase) _padScreen;
    /// <summary>
    /// Index into Tables.Items.care of the item picked in Bag. BagTarget reads it both to build its
    /// rows and to fill the action it sends.
    /// </summary>
    static int _careIndex;
    /// <summary>
    /// The session, turn and phase Draw last saw. Draw compares them each frame to tell a new
    /// battle, a new turn or a phase change apart.
    /// </summary>
    static BattleSession _for;
    static int _turn;
    static BattleSession.Phase _phase;
    /// <summary>
    /// Error text from a refused action. LogLine shows it until _flashUntil, which Do sets to 3
    /// seconds of unscaled time after the refusal.
    /// </summary>
    static string _flash;
    static float _flashUntil;

    /// <summary>
    /// Built once by Ensure. All of them are null before the first Draw.
    /// </summary>
    static GUIStyle _name, _small, _line, _chip, _banner, _moveName, _moveInfo, _teamLabel, _back;

    // Each creature's bar shows a trailing 'ghost' of its own: when a hit comes the ghost stays where the
    // bar was while the bar drops to its new place, so the loss reads as a slide instead of a jump.
    static readonly Dictionary<Character, float> _shownHp = new();

    /// <summary>
    /// The match is non-greedy, so each tag is removed on its own:
    /// "&lt;color=#fff&gt;Hit&lt;/color&gt;" becomes "Hit". The typewriter count in LogLine then
    /// covers only visible characters.
    /// </summary>
    static readonly Regex Tags = new Regex("<.*?>");

    /// <summary>What the battle is "about": for a champion's trainer, 'Hoskoff's Skeleton' instead of
    /// 'Wild Skeleton'.</summary>
    static string FoeName(Battler b)
    {
        // With no current battle, or a wild foe, the name is "Wild " plus the creature's name.
        // Otherwise the foe's Title supplies the wording, and its first letter is upper-cased.
        Foe foe = BattleManager.Current?.Foe;
        if (foe == null || foe.Kind == FoeKind.Wild) return "Wild " + b.Name;
        string title = foe.Title(b.Name);
        return char.ToUpperInvariant(title[0]) + title.Substring(1);
    }

    /// <summary>How many of a champion's own team are still standing ('Team of 3', 'Last one'), as a
    /// row of dots at the end of the strip.</summary>
    static void FoeTeam(Rect r, BattleSession s)
    {
        Foe f = s?.Foe;
        // Only champions with a non-empty team get the dots and the count text.
        if (f == null || f.Kind != FoeKind.Champion || f.Team.Count == 0) return;
        // Draws only during Repaint. On layout and input events the method returns before
        // anything, including the label, is drawn.
        if (Event.current.type != EventType.Repaint) return;

        int n = f.Team.Count, alive = f.Left;
        // With n = 3: alive 3 gives "Team of 3", alive 2 gives "2 of 3 left", and alive 1 or 0
        // gives "Last one".
        string text = alive >= n ? $"Team of {n}" : alive <= 1 ? "Last one" : $"{alive} of {n} left";
        const float size = 16f, step = 21f;
        // The dots sit 21 apart and the last one is 16 wide, so the row is n*21-5 wide (58 for
        // three dots) and is right-aligned to r.xMax.
        float width = n * step - 5f, x = r.xMax - width;
        Color keep = GUI.color;
        for (int i = 0; i < n; i++)
        {
            FoeMember m = f.Team[i];
            Rect dot = new Rect(x + i * step, r.y + (r.height - size) / 2f, size, size);
            // A dark disc is drawn first, then a smaller disc inset 2.5 on each side. The inner
            // disc is dim for a fainted member, gold for the one at f.Index and cream for the
            // rest.
            GUI.color = new Color(0.08f, 0.05f, 0.03f, 0.95f);
            GUI.DrawTexture(dot, Glyphs.Dot);
            GUI.color = m.Fainted ? new Color(0.30f, 0.25f, 0.22f)
                : i == f.Index ? new Color(1f, 0.78f, 0.30f)
                : new Color(0.95f, 0.90f, 0.80f);
            GUI.DrawTexture(new Rect(dot.x + 2.5f, dot.y + 2.5f, dot.width - 5f, dot.height - 5f), Glyphs.Dot);
        }
        // Puts back the caller's tint so later drawing isn't coloured by the last dot.
        GUI.color = keep;

        // The text fills the space left of the dots, with an 8-pixel gap, right-aligned against
        // them.
        GUI.Label(new Rect(r.x, r.y, r.width - width - 8f, r.height), text, _teamLabel);
    }

    /// <summary>
    /// Returns true when it used the back press by changing the menu, and false when there was
    /// nothing to go back from. BagTarget steps back to Bag. GiveUp goes to Team during a forced
    /// switch and to Main otherwise. Other submenus go to Main, except during a forced switch,
    /// where Team has to stay open.
    /// </summary>
    public static bool Back()
    {
        if (!BattleManager.Active) return false;
        BattleSession s = BattleManager.Current;
        if (_menu == Menu.BagTarget) { _menu = Menu.Bag; return true; }
        if (_menu == Menu.GiveUp) { _menu = s?.Now == BattleSession.Phase.ForcedSwitch ? Menu.Team : Menu.Main; return true; }
        if (_menu != Menu.Main && s?.Now != BattleSession.Phase.ForcedSwitch)
        {
            _menu = Menu.Main;
            return true;
        }
        return false;
    }

    public static void Draw()
    {
        BattleSession s = BattleManager.Current;
        if (s == null) return;
        Ensure();
        // A forced switch always opens Team, and a new session or a new turn returns to Main. A
        // phase change within the same turn keeps whatever menu was open.
        if (s != _for || s.Turn != _turn || s.Now != _phase)
        {
            _menu = s.Now == BattleSession.Phase.ForcedSwitch ? Menu.Team
                  : s != _for || s.Turn != _turn ? Menu.Main : _menu;
            _for = s;
            _turn = s.Turn;
            _phase = s.Now;
        }

        // A screen is a place: pad focus starts over its first button.
        (Menu, bool, int, BattleSession.Phase) screen = (_menu, s.WaitingForPlayer, s.Turn, s.Now);
        // Including WaitingForPlayer means focus also restarts when the menu comes back after the
        // wait between decisions.
        if (!screen.Equals(_padScreen)) { _padScreen = screen; PadNav.Restart(); }

        // Keys runs before the layout is drawn, so a menu chosen by key applies to this frame's
        // drawing.
        Keys(s);
        if (VccConfig.FullBattleScreen.Value) BattleScreen.Draw(s);
        else BattleHud.Draw(s);
    }

    static void Ensure()
    {
        // The _name check guards every style, because they are all set together below.
        if (_name != null) return;
        _name = new GUIStyle(Styles.Heading) { fontSize = 20, richText = true, alignment = TextAnchor.MiddleLeft };
        _small = new GUIStyle(Styles.Body) { fontSize = 15, richText = true, wordWrap = true };
        _line = new GUIStyle(Styles.Body) { fontSize = 20, richText = true, wordWrap = true, alignment = TextAnchor.MiddleLeft };
        _chip = new GUIStyle(Styles.Body) { fontSize = 14, richText = true, alignment = TextAnchor.MiddleRight };
        _banner = new GUIStyle(Styles.Title) { fontSize = 34, alignment = TextAnchor.MiddleCenter, richText = true };
        _moveName = new GUIStyle(Styles.Heading) { fontSize = 18, richText = true, alignment = TextAnchor.UpperLeft };
        _moveInfo = new GUIStyle(Styles.Body) { fontSize = 14, richText = true, alignment = TextAnchor.LowerLeft };
        // Built from _small, so it has to come after that line.
        _teamLabel = new GUIStyle(_small) { alignment = TextAnchor.MiddleRight, wordWrap = false };
        _back = new GUIStyle(Styles.Small) { fontSize = 15 };
    }

    /// <summary>One side of the battle: name, level, stars, HP bar and ailments, in a card.</summary>
    public static void Card(Rect r, Battler b, bool wild)
    {
        Styles.Box(r);
        // The box is drawn even when there is no battler, leaving an empty card.
        if (b == null) return;
        const float pad = 12;
        float x = r.x + pad, w = r.width - pad * 2;
        string shiny = b.Shiny ? "<color=#ff9ef5>Shiny</color> " : "";

        Styles.Fit(new Rect(x, r.y + 6, w - 76, 28), shiny + (wild ? FoeName(b) : b.Name), _name, 14);
        GUI.Label(new Rect(x + w - 76, r.y + 6, 76, 28), $"<color=#ffd966>Lv {b.Level}</color>",
            new GUIStyle(_name) { alignment = TextAnchor.MiddleRight });
        if (b.Stars > 0) Glyphs.Stars(x, r.y + 34, 12, b.Stars);

        float hp = b.HpFrac;
        if (b.C != null)
        {
            // A creature seen for the first time starts at its true value, so it doesn't slide in.
            // After that the value moves at 0.8 of a full bar per second of unscaled time, so a
            // drop from 100% to 60% takes half a second. Entries are kept per Character.
            if (!_shownHp.TryGetValue(b.C, out float shown)) shown = hp;
            shown = Mathf.MoveTowards(shown, hp, Time.unscaledDeltaTime * 0.8f);
            _shownHp[b.C] = shown;
            hp = shown;
        }
        Glyphs.Bar(new Rect(x, r.y + 50, w, 12), hp, Glyphs.HealthColor(hp));
        // A wild foe shows the sliding percent. The player's side shows the real health, rounded
        // up, which changes at once.
        string hpText = b.C != null
            ? (wild ? $"{hp:0%}" : $"{Mathf.CeilToInt(b.C.GetHealth())} / {Mathf.CeilToInt(b.C.GetMaxHealth())}")
            : "";
        GUI.Label(new Rect(x, r.y + 64, w, 20), hpText, _small);
        // The foe's team dots share the HP text row, drawn at its right end.
        if (wild) FoeTeam(new Rect(x, r.y + 64, w, 20), BattleManager.Current);

        string ailments = Ailments(b);
        // The wild creature's weaknesses and resistances, so the fight gives you a lead on what's
        // worth using.
        if (wild && VccConfig.BattleHints.Value)
        {
            string resist = Resistances(b);
            // Joins ailments and resistance chips with three spaces, and skips the separator when
            // either one is empty.
            if (resist.Length > 0) ailments = ailments.Length > 0 ? ailments + "   " + resist : resist;
        }
        if (ailments.Length > 0)
            GUI.Label(new Rect(x, r.y + 86, w, Mathf.Max(20, r.height - 90)), ailments, _small);
    }

    static string Ailments(Battler b)
    {
        // Without a spawned character there are no status effects to read, so the text is empty.
        if (b?.C == null) return "";
        SEMan sem = b.C.GetSEMan();
        List<string> list = new();
        if (sem.HaveStatusEffect(SEMan.s_statusEffectBurning)) list.Add("<color=#ff8a4a>Burning</color>");
        if (sem.HaveStatusEffect(SEMan.s_statusEffectPoison)) list.Add("<color=#9fe05a>Poisoned</color>");
        if (sem.HaveStatusEffect(SEMan.s_statusEffectFrost)) list.Add("<color=#9fdcff>Frozen</color>");
        if (sem.HaveStatusEffect(SEMan.s_statusEffectLightning)) list.Add("<color=#ffe24a>Shocked</color>");
        if (sem.HaveStatusEffect(SEMan.s_statusEffectWet)) list.Add("<color=#7fb0ff>Wet</color>");
        return string.Join(" ", list);
    }

    /// <summary>A creature's weaknesses and immunities, as short chips. The resistance table is the same
    /// one the damage math reads, so what this shows is what the move does.</summary>
    static string Resistances(Battler b)
    {
        // One entry per damage type index, with chop and pickaxe left out. ModMult turns each
        // entry into a multiplier, and the result is sorted into three groups: 1.5 gives Weak, 0.5
        // gives Resists, 0 gives Immune, and exactly 1 adds nothing.
        int[] mods = b.Mods();
        List<string> weakTo = new(), resists = new(), immune = new();
        for (int i = 0; i < mods.Length; i++)
        {
            if (i == BattleMath.Chop || i == BattleMath.Pickaxe) continue;
            float m = BattleMath.ModMult(mods[i]);
            string chip = "<color=" + MoveNames.TypeColor(i) + ">" + MoveNames.TypeLabel(i) + "</color>";
            // Small tolerances keep float rounding of 0 and 1 from producing chips.
            if (m <= 0.001f) immune.Add(chip);
            else if (m > 1.001f) weakTo.Add(chip);
            else if (m < 0.999f) resists.Add(chip);
        }
        List<string> parts = new();
        if (weakTo.Count > 0) parts.Add("Weak: " + string.Join(", ", weakTo));
        if (resists.Count > 0) parts.Add("Resists: " + string.Join(", ", resists));
        if (immune.Count > 0) parts.Add("Immune: " + string.Join(", ", immune));
        // The result is empty when every type is neutral, and Card then leaves out the hints.
        return string.Join(" · ", parts);
    }

    /// <summary>The battle's scrolling line, each flavour event typed out in turn.</summary>
    public static void LogLine(Rect r, BattleSession s)
    {
        Styles.Box(r);
        Rect t = new Rect(r.x + 16, r.y + 4, r.width - 32, r.height - 8);
        string full = s.Line ?? "";
        string plain = Tags.Replace(full, "");
        // Letters appear at 70 per second times the battle speed, with the speed treated as at
        // least 0.5. At speed 1, half a second after LineAt, 35 characters show. This uses scaled
        // Time.time, while the error flash uses unscaled time.
        int shown = Mathf.FloorToInt((Time.time - s.LineAt) * 70 * Mathf.Max(0.5f, VccConfig.BattleSpeed.Value));
        // While typing, a prefix of the tag-free text is shown, so no half-written tag ever
        // appears. Once every letter is out, the full rich text replaces it and its colours show.
        GUI.Label(t, shown >= plain.Length ? full : plain.Substring(0, Mathf.Clamp(shown, 0, plain.Length)), _line);

        // The flash is drawn at the bottom right of the same area as the line.
        if (!string.IsNullOrEmpty(_flash) && Time.unscaledTime < _flashUntil)
        {
            GUIStyle flash = new GUIStyle(_small) { alignment = TextAnchor.LowerRight };
            flash.normal.textColor = new Color(1f, 0.6f, 0.5f);
            GUI.Label(t, _flash, flash);
        }
    }

    public static void MenuArea(Rect r, BattleSession s)
    {
        // A finished battle shows only its result banner.
        if (s.Finished) { GUI.Label(r, Banner(s), _banner); return; }
        if (!s.WaitingForPlayer)
        {
            // Quiet three-dot wait for the next player decision.
            string dots = new string('.', 1 + (int)(Time.time * 2f) % 3);
            GUI.Label(r, "<color=#bbbbbb>" + dots + "</color>", _banner);
            return;
        }
        switch (_menu)
        {
            case Menu.Main: Main(r, s); break;
            case Menu.Fight: Fight(r, s); break;
            case Menu.Bag: Bag(r, s); break;
            case Menu.BagTarget: BagTarget(r, s); break;
            case Menu.Team: Team(r, s); break;
            case Menu.GiveUp: GiveUpMenu(r, s); break;
        }
    }

    /// <summary>
    /// A win over a champion whose rune isn't yet held names that rune. A loss is worded by GaveUp.
    /// Any other result falls to the last case, which uses WildFled.
    /// </summary>
    static string Banner(BattleSession s) => s.Result switch
    {
        Outcome.Won => s.Foe.Champion is { } c && !Champions.HasRune(c)
            ? $"<color=#ffd966>Victory!</color>\n<size=18>The {Champions.RuneName(c)} is yours</size>"
            : "<color=#ffd966>Victory!</color>",
        Outcome.Lost when s.GaveUp => "<color=#ff8a7a>You gave up</color>",
        Outcome.Lost => "<color=#ff8a7a>Defeat</color>",
        Outcome.Caught => "<color=#ff9ef5>Caught!</color>",
        Outcome.Ran => "<color=#bbbbbb>Got away</color>",
        _ => s.WildFled ? "<color=#bbbbbb>It ran away</color>" : "<color=#bbbbbb>The battle is over</color>",
    };

    // A button's key hint: a number on the keyboard, which pad bindings have no labels for.
    static string Num(int n) => PadBinds.Using ? "" : $"  <size=15>({n})</size>";

    // Shown on the Back buttons. Without this, a pad player sees 'Back (Escape or Backspace)' on a
    // Back button and concludes the buttons are keyboard-only.
    static string BackTip => PadBinds.Using ? "Back (B)." : "Back (Escape or Backspace).";

    static void Main(Rect r, BattleSession s)
    {
        // A 2x2 grid of equal buttons with 10-pixel gaps.
        float w = (r.width - 10) / 2, h = (r.height - 10) / 2;
        GUIStyle big = new GUIStyle(Styles.BigButton) { fontSize = 23 };
        if (Tip.Button(new Rect(r.x, r.y, w, h), "Fight" + Num(1),
            "Pick one of " + s.Mine.Name + "'s moves.", big))
            _menu = Menu.Fight;
        string bagTip = s.Foe.CanCatch
            ? "Capture orbs, Mending Salves and Revival Draughts."
            : $"Mending Salves and Revival Draughts ({s.Foe.Owner}'s creatures can't be caught).";
        if (Tip.Button(new Rect(r.x + w + 10, r.y, w, h), "Bag" + Num(2), bagTip, big)) _menu = Menu.Bag;
        // When Sendable() is 0 the Team button is disabled, and Keys applies the same test to key
        // 3.
        int teamChoices = s.Sendable();
        if (Tip.Button(new Rect(r.x, r.y + h + 10, w, h), "Team" + Num(3),
            teamChoices > 0 ? "Send out another of your battle team (takes your turn)."
                            : "Nobody else on your battle team can fight (Party tab: Battle team).", big,
            teamChoices > 0)) _menu = Menu.Team;
        Rect runRect = new Rect(r.x + w + 10, r.y + h + 10, w, h);
        // When the foe allows running, this button acts at once. Otherwise it only opens the
        // give-up confirmation.
        if (s.Foe.CanRun)
        {
            if (Tip.Button(runRect, "Run" + Num(4), "Try to get away (faster creatures get away more easily).", big))
                Do(s, BattleAction.Of(ActionKind.Run));
        }
        else if (Tip.Button(runRect, "Give up" + Num(4),
            $"End the battle: {s.Foe.Owner} wins this one (you're asked first).", big))
            _menu = Menu.GiveUp;
    }

    /// <summary>Giving up to a champion's team is asked once more before it counts.</summary>
    static void GiveUpMenu(Rect r, BattleSession s)
    {
        GUI.Label(new Rect(r.x, r.y, r.width, r.height * 0.45f),
            "Give up? " + s.Foe.Owner + " wins this one.", new GUIStyle(_line) { alignment = TextAnchor.MiddleCenter });
        float w = (r.width - 10) / 2, h = r.height * 0.45f;
        GUIStyle big = new GUIStyle(Styles.BigButton) { fontSize = 21 };
        // Keep fighting is the button passed to PadNav.Prefer, the same call Fight uses for its
        // first ready move.
        var first = new Rect(r.x + w + 10, r.yMax - h, w, h);
        PadNav.Prefer(first);
        if (Tip.Button(new Rect(r.x, r.yMax - h, w, h), "Give up", "It counts as a loss.", big))
            Do(s, BattleAction.Of(ActionKind.Run));
        if (Tip.Button(first, "Keep fighting", BackTip, big))
            _menu = s.Now == BattleSession.Phase.ForcedSwitch ? Menu.Team : Menu.Main;
    }

    static void Fight(Rect r, BattleSession s)
    {
        List<Move> moves = s.Mine.Moves;
        const float backH = 28;
        Rect slots = new Rect(r.x, r.y, r.width, r.height - backH - 6);
        float w = (slots.width - 10) / 2, h = (slots.height - 10) / 2;
        // The preferred cell uses the same formula as the loop. Index 2 gives the left column of
        // the second row.
        int firstReady = moves.FindIndex(m => s.Mine.Ready(m));
        if (firstReady >= 0) PadNav.Prefer(new Rect(slots.x + (firstReady % 2) * (w + 10), slots.y + (firstReady / 2) * (h + 10), w, h));
        for (int i = 0; i < 4; i++)
        {
            Rect rr = new Rect(slots.x + (i % 2) * (w + 10), slots.y + (i / 2) * (h + 10), w, h);
            // When there are fewer than four moves, the empty slots still get a blank card, so the
            // grid keeps its shape.
            if (i >= moves.Count) { Styles.Card(rr); continue; }
            MoveButton(rr, s, i, moves[i]);
        }
        if (Tip.Button(new Rect(r.x, r.yMax - backH, 110, backH), "Back", BackTip, _back))
            _menu = Menu.Main;
    }

    static void MoveButton(Rect r, BattleSession s, int i, Move m)
    {
        bool ready = s.Mine.Ready(m);
        string tip = MoveTip(s, m);

        if (ready)
        {
            // The button is drawn with no text, and the labels below are drawn over it.
            if (Tip.Button(r, "", tip, Styles.Button))
                Do(s, BattleAction.Of(ActionKind.Move, i));
        }
        else
        {
            Styles.Card(r);
            // It's resting, not hitting: the card is shaded over.
            if (Event.current.type == EventType.Repaint)
            {
                Color keep = GUI.color;
                GUI.color = new Color(0.25f, 0.42f, 0.62f, 0.3f);
                GUI.DrawTexture(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6),
                    Texture2D.whiteTexture);
                GUI.color = keep;
            }
            // A resting move gets no button, but it still has a tooltip and is registered with
            // PadNav, and its tip shows when the pad focuses it.
            Tip.Area(r, tip);
            PadNav.Item(r, false, out bool focused);
            if (focused) Tip.Focused(tip);
        }

        Rect inner = new Rect(r.x + 10, r.y + 6, r.width - 20, r.height - 12);
        GUI.Label(new Rect(inner.x, inner.y, inner.width, 26),
            ready ? $"<color=#ffd966>{i + 1}</color>  {m.Name}" : $"<color=#8fa6bd>{i + 1}  {m.Name}</color>", _moveName);
        GUI.Label(new Rect(inner.x, inner.y, inner.width, 24),
            $"<color={m.TypeColor}>{m.TypeLabel}</color>", _chip);

        // What it does, small and at the bottom of the card. The cooldown sits with the damage because
        // it's the cost half of the bargain.
        List<string> info = new List<string>();
        if (m.Heal) info.Add($"Heals {m.HealFrac:0%}");
        else
        {
            // The estimate is made against the current wild creature. Only its type multiplier
            // decides the verdict.
            float dealt = Estimate(s.Mine, s.Wild, m, out float effMultEst);
            info.Add($"~{dealt:0%}");
            if (VccConfig.BattleHints.Value)
            {
                // And which kind: type match-up only, everything else held equal.
                Verdict verdict = BattleMath.VerdictOf(effMultEst);
                if (verdict == Verdict.SuperEffective) info.Add($"<color=#9fe08f>Super effective</color>");
                else if (verdict == Verdict.Effective) info.Add($"<color=#c8e89a>Effective</color>");
                else if (verdict == Verdict.NoEffect) info.Add($"<color=#ff7a6a>No effect</color>");
                else if (verdict == Verdict.NotVeryEffective || verdict == Verdict.Resisted)
                    info.Add($"<color=#ffb36a>Not very effective</color>");
            }
        }
        // When a move is ready, its cooldown is added as the cost of using it. When it is resting,
        // the remaining turns replace all other text.
        int cd = s.Mine.CooldownOf(m);
        if (!ready)
        {
            int turns = s.Mine.RestOf(m);
            info.Clear(); // it can't be used: that's the whole news
            info.Add("<color=#9cc8f0>Resting: " + (turns <= 1 ? "ready next turn" : $"ready in {turns} turns") + "</color>");
        }
        else if (cd > 0) info.Add($"<color=#bbbbbb>then rests {cd}</color>");
        GUI.Label(new Rect(inner.x, inner.yMax - 20, inner.width, 20), string.Join("  ·  ", info), _moveInfo);
    }

    /// <summary>The tooltip behind a move: what kind of move it is, what it'd do if it were used now,
    /// what its effect is, and how long the wait lasts.</summary>
    static string MoveTip(BattleSession s, Move m)
    {
        if (m.Heal)
            return $"<b>{m.Name}</b>\nHeals {s.Mine.Name} for {m.HealFrac:0%} of its health.";

        List<string> parts = new List<string>();
        parts.Add($"<b>{m.Name}</b> ({m.TypeLabel}{(m.Ranged ? ", ranged" : "")})");
        float deal = Estimate(s.Mine, s.Wild, m, out float effMult);
        // The multiplier is named only when it differs from 1 by more than 0.05. So 1.5 adds
        // "(x1.5 for its resistances)", while 1.02 ends the sentence with a plain period.
        string resist = Mathf.Abs(effMult - 1f) > 0.05f
            ? $" (x{effMult:0.##} for its resistances)." : ".";
        parts.Add($"About {deal:0%} of {s.Foe.Title(s.Wild.Name)}'s health{resist}");
        if (m.DotLabel != null) parts.Add($"{m.DotLabel} over the next turns.");

        int cooldown = s.Mine.CooldownOf(m);
        // Checked in order: resting now, then a rest after use, then never resting.
        if (!s.Mine.Ready(m)) parts.Add($"Resting: ready in {s.Mine.RestOf(m)} turn(s).");
        else if (cooldown > 0) parts.Add($"Rests {cooldown} turn(s) after use.");
        else if (s.Mine.NeverRests(m)) parts.Add($"{s.Mine.Name}'s quickest move: it never needs rest.");
        return string.Join("\n", parts);
    }

    static float Estimate(Battler user, Battler target, Move m, out float eff)
    {
        // eff is set before the null check, so callers get a multiplier even when the estimate is
        // 0.
        eff = BattleMath.Effectiveness(m.Damages, target.Mods());
        if (target.C == null) return 0f;
        // The star and attack multipliers scale both the move's power and the user's best power.
        float atk = BattleMath.StarFactor(user.Stars) * Stats.AttackMult(Stats.ZdoOf(user.C));
        // The move's fraction only, taken at the low end of its roll.
        float dealt = BattleMath.MoveFraction(m.Power * atk, user.BestPower * atk,
            target.C.GetMaxHealth(), VccConfig.BattleDamageScale.Value,
            VccConfig.BattleMinHit.Value, VccConfig.BattleMaxHit.Value) * 0.925f;
        // A boss takes a good deal less of it.
        if (target.Boss) dealt *= 0.35f;
        // The type multiplier is applied last, after the roll factor and any boss reduction.
        return dealt * eff;
    }

    static void Bag(Rect r, BattleSession s)
    {
        Player p = s.Player;
        // The rows the bag has: the capture orbs when the wild one can be caught at all, then one row
        // per salve and draught the bag has.
        var rows = new List<(string Label, string Tip, Action Act, bool Go)>();
        // When catching isn't allowed there are no orb rows. Otherwise orbs are listed from lowest
        // tier up.
        List<OrbDef> orbs = s.Foe.CanCatch ? Tables.Items.orbs.OrderBy(o => o.tier).ToList() : new();
        foreach (OrbDef o in orbs)
        {
            int n = s.CountItem(o.id);
            // Items with none in the bag get no row, so an empty bag falls through to Grid's empty
            // message.
            if (n <= 0) continue;
            float chance = CatchResolver.ChanceFor(s.Wild.C, o);
            OrbDef orb = o;
            string infinite = VccConfig.InfiniteOrbs.Value ? "\nInfinite orbs is on: it isn't used up." : "";
            // The catch chance is worked out again on every draw, from the wild creature's current
            // state and the orb.
            rows.Add(($"{o.name} ({n})  <color=#9ad0ff>{chance:0%}</color>",
                $"<b>{o.name}</b>\nThrow it: {chance:0%} to catch the wild {s.Wild.Name} now (weaker is easier).{infinite}",
                () => Do(s, BattleAction.Of(ActionKind.Orb, orb.tier)), true));
        }
        foreach (CareDef item in CareItems.Salves.Concat(CareItems.Revives))
        {
            int n = CareItems.Count(p, item);
            if (n <= 0) continue;
            // The item's position in the care table is what BagTarget and the action need.
            int idx = Tables.Items.care.IndexOf(item);
            string infinite = VccConfig.InfiniteCareItems.Value ? "\nInfinite salves and draughts is on: it isn't used up." : "";
            rows.Add(($"{item.name} ({n})",
                (item.IsRevive ? $"<b>{item.name}</b>\nWakes a fainted team member with {item.power:0%} health."
                               : $"<b>{item.name}</b>\nHeals {item.power:0%}.") + infinite,
                () => { _careIndex = idx; _menu = Menu.BagTarget; }, true));
        }
        Grid(r, rows, "Your bag is empty: craft capture orbs, salves and draughts.");
    }

    static void BagTarget(Rect r, BattleSession s)
    {
        CareDef def = Tables.Items.care[_careIndex];
        long now = Codec.Now();
        var rows = new List<(string, string, Action, bool)>();
        var roster = new List<RosterEntry>();
        // The creature that's out is offered only while it is alive. Distinct drops it if Bench
        // also returns it.
        if (s.Mine.Entry != null && s.Mine.Alive) roster.Add(s.Mine.Entry);
        roster.AddRange(s.Bench());
        foreach (RosterEntry e in roster.Distinct())
        {
            bool fainted = e.IsFainted(now);
            Character made = CompanionManager.Instance(e.id);
            // A spawned companion reports its live health. Otherwise the roster works out its
            // health at this moment, using the configured heal time.
            float hp = made != null ? made.GetHealthPercentage() : e.HealthNow(now, VccConfig.RosterHealSeconds.Value);
            // A draught fits only a fainted member. A salve fits only a standing one below full
            // health, and the 0.999 limit keeps rounding from counting as hurt.
            bool ok = def.IsRevive ? fainted : !fainted && hp < 0.999f;
            rows.Add(($"{CompanionManager.DisplayName(e)}  {(fainted ? "<color=#ff8a7a>fainted</color>" : $"{hp:0%}")}",
                ok ? $"Use the {def.name} on {CompanionManager.DisplayName(e)}."
                   : (def.IsRevive ? "It hasn't fainted." : fainted ? "It has fainted: it needs a Revival Draught." : "Already at full health."),
                () => Do(s, BattleAction.Of(def.IsRevive ? ActionKind.Revive : ActionKind.Salve, _careIndex, e.id)), ok));
        }
        Grid(r, rows, "Nobody to use it on.");
    }

    static void Team(Rect r, BattleSession s)
    {
        bool forced = s.Now == BattleSession.Phase.ForcedSwitch;
        long now = Codec.Now();
        var rows = new List<(string Label, string Tip, Action Act, bool Go)>();
        foreach (RosterEntry e in s.Bench())
        {
            string why = s.CantSendOut(e);
            float hp = e.HealthNow(now, VccConfig.RosterHealSeconds.Value);
            string label = $"{CompanionManager.DisplayName(e)} <color=#ffd966>Lv {e.lvl}</color>  {(e.IsFainted(now) ? "<color=#ff8a7a>fainted</color>" : $"{hp:0%}")}";
            RosterEntry entry = e;
            // CantSendOut gives a reason, or null when the member can go. Null enables the row and
            // gives it the "Send out" tip.
            rows.Add((label, why ?? $"Send out {CompanionManager.DisplayName(e)}" + (forced ? "" : " (takes your turn)") + ".", () => Do(s, BattleAction.Of(ActionKind.Switch, 0, entry.id)), why == null));
        }
        // A forced switch gets no Back button.
        if (forced)
        {
            // A forced switch still offers a way out of the battle.
            rows.Add(s.Foe.CanRun
                ? ("Run", "Leave the battle.", () => Do(s, BattleAction.Of(ActionKind.Run)), true)
                : ("Give up", $"End the battle: {s.Foe.Owner} wins this one.", () => { _menu = Menu.GiveUp; }, true));
        }
        // Back is hidden during a forced switch, so one of the rows has to be chosen.
        Grid(r, rows, "Nobody else on your battle team (Party tab: Battle team).", back: !forced);
    }

    static void Grid(Rect r, List<(string Label, string Tip, Action Act, bool Go)> cells, string empty, bool back = true)
    {
        float reserved = back ? 28 : 0;
        Rect slots = new Rect(r.x, r.y, r.width, r.height - reserved - (back ? 6 : 0));
        // The empty message is drawn, and the Back button still appears below it.
        if (cells.Count == 0)
            GUI.Label(slots, "<color=#bbbbbb>" + empty + "</color>", _small);

        const int cols = 2;
        // Two columns, and rows = ceil(count/2), at least 1. The height is clamped to 28–44. With
        // 5 cells in a 200-high area: 3 rows, (200-12)/3 ≈ 62.7, so 44.
        int rows = Mathf.Max(1, Mathf.CeilToInt(cells.Count / (float)cols));
        float h = Mathf.Clamp((slots.height - (rows - 1) * 6) / rows, 28, 44);
        float w = (slots.width - (cols - 1) * 8) / cols;
        GUIStyle style = new GUIStyle(Styles.Button) { fontSize = 16, richText = true };
        for (int i = 0; i < cells.Count; i++)
        {
            var c = cells[i];
            Rect rr = new Rect(slots.x + (i % cols) * (w + 8), slots.y + (i / cols) * (h + 6), w, h);
            // Cells that would fall below the area are not drawn. The loop stops at the first one
            // that overflows.
            if (rr.yMax > slots.yMax + 1) break;
            if (Tip.Button(rr, c.Label, c.Tip, style, c.Go)) c.Act();
        }
        if (back && Tip.Button(new Rect(r.x, r.yMax - reserved, 110, reserved), "Back", BackTip, _back))
            _menu = _menu == Menu.BagTarget ? Menu.Bag : Menu.Main;
    }

    static void Do(BattleSession s, BattleAction a)
    {
        // Choose returns an error text or null. On an error the menu stays open and the text
        // flashes for 3 seconds. On success the menu goes back to Main.
        string error = s.Choose(a);
        if (error != null) { _flash = error; _flashUntil = Time.unscaledTime + 3f; }
        else _menu = Menu.Main;
    }

    /// <summary>The small line of your team in the battle, the creature that's out first, then the
    /// rest of the battle team.</summary>
    public static void TeamStrip(Rect r, BattleSession s)
    {
        var lineup = new List<RosterEntry>();
        if (s.Mine.Entry != null) lineup.Add(s.Mine.Entry);
        // The creature that's out comes first, then the bench, without repeating it.
        lineup.AddRange(s.Bench().Where(e => !lineup.Contains(e)));
        // Six square cells with 6-pixel gaps, each as large as both the height and the width
        // allow. At 400 wide and 80 high, each is (400-30)/6 ≈ 61.7.
        float cell = Mathf.Min(r.height, (r.width - 5 * 6) / 6);
        long now = Codec.Now();
        for (int i = 0; i < 6; i++)
        {
            Rect rr = new Rect(r.x + i * (cell + 6), r.y, cell, cell);
            Styles.Card(rr);
            if (i >= lineup.Count) continue;
            RosterEntry e = lineup[i];
            // Counts as gone when fainted, or when it is the creature out and no longer alive.
            bool gone = e.IsFainted(now) || e == s.Mine.Entry && !s.Mine.Alive;
            // The icon draws at 0.3 when gone, 1 for the creature out, and 0.75 for the bench.
            float c = gone ? 0.3f : e == s.Mine.Entry ? 1f : 0.75f;
            Icons.Draw(new Rect(rr.x + 3, rr.y + 3, rr.width - 6, rr.height - 6), Icons.Creature(e.prefab), c);
            Tip.Area(rr, $"{CompanionManager.DisplayName(e)} Lv {e.lvl}{(gone ? " (fainted)" : e == s.Mine.Entry ? " (out)" : "")}");
        }
    }

    static void Keys(BattleSession s)
    {
        Event e = Event.current;
        // Only key presses while the session waits for the player's decision are handled.
        if (e == null || e.type != EventType.KeyDown || !s.WaitingForPlayer) return;
        int digit = e.keyCode switch
        {
            KeyCode.Alpha1 or KeyCode.Keypad1 => 1,
            KeyCode.Alpha2 or KeyCode.Keypad2 => 2,
            KeyCode.Alpha3 or KeyCode.Keypad3 => 3,
            KeyCode.Alpha4 or KeyCode.Keypad4 => 4,
            _ => 0,
        };
        // Backspace goes through Back. Its result is ignored and the event is always used.
        if (e.keyCode == KeyCode.Backspace) { Back(); e.Use(); return; }
        if (digit == 0) return;
        // A digit larger than the move count does nothing. A resting move is still sent, and any
        // refusal from Choose shows as the flash.
        if (_menu == Menu.Fight && digit <= s.Mine.Moves.Count) Do(s, BattleAction.Of(ActionKind.Move, digit - 1));
        else if (_menu == Menu.Main)
        {
            if (digit == 1) _menu = Menu.Fight;
            else if (digit == 2) _menu = Menu.Bag;
            else if (digit == 3 && s.Sendable() > 0) _menu = Menu.Team;
            else if (digit == 4)
            {
                // Key 4 follows the same rule as the button in that slot: it runs when the foe
                // allows it, and otherwise opens the give-up confirmation.
                if (s.Foe.CanRun) Do(s, BattleAction.Of(ActionKind.Run));
                else _menu = Menu.GiveUp;
            }
        }
        // Every digit key is used up here, even when the open menu has nothing for it, such as in
        // Bag.
        e.Use();
    }
}
