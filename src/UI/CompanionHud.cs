using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VCC.Companions;
using VCC.Core;
using VCC.Data;

namespace VCC.UI
{
    /// <summary>
    /// One procedurally drawn strip per Out companion at the lower left, with its name,
    /// icon, level, health and XP bars, a "+n XP" chip when it gains XP, and a passive
    /// and ability countdown line when those are on.
    /// </summary>
    public static class CompanionHud
    {
        public static void Draw(Player player)
        {
            // The stack starts 28% of the way down the screen.
            float y = Hud.H * 0.28f;
            if (VccConfig.ShowCompanionHud.Value)
            {
                foreach (string rid in CompanionManager.OutIds)
                {
                    Character c = CompanionManager.Instance(rid);
                    RosterEntry e = Roster.Get(rid);
                    // A missing instance or roster entry is skipped and takes no space in the
                    // stack.
                    if (c == null || e == null) continue;
                    // 80 px with the extra line and 64 px without; each adds a 6 px gap.
                    bool tall = VccConfig.AbilitiesOn.Value || VccConfig.PassivesOn.Value;
                    DrawOne(new Rect(14f, y, 250f, tall ? 80f : 64f), c, e);
                    y += tall ? 86f : 70f;
                }
            }

            /* Key hints follow down the same lower-left stack, under the strip. */
            KeyHints.Draw(player, y + 2f);
        }

        /// <summary>Charges a "+n XP" chip over one companion's HUD bar. Called only on a real gain.</summary>
        public static void OnXp(string rid, long xp)
        {
            if (string.IsNullOrEmpty(rid) || xp <= 0L) return;
            // An expired chip starts over; a live one adds to its count. Gain is a class, so g
            // updates the stored entry.
            if (!_gains.TryGetValue(rid, out Gain g) || Time.unscaledTime > g.Until) _gains[rid] = g = new Gain();
            g.Xp += xp;
            // Each gain restarts the 2.4 s timer, so a steady stream keeps one chip up.
            g.Until = Time.unscaledTime + GainSeconds;
        }

        /* A chip holds for 2.4 seconds, floats up fourteen pixels and fades over its last
           0.6 seconds, and the count climbs live so a burst of XP reads as one chip, not a spam. */
        private const float GainSeconds = 2.4f;
        private static readonly Dictionary<string, Gain> _gains = new Dictionary<string, Gain>();
        private class Gain { public long Xp; public float Until; }

        private static GUIStyle _gain;

        private static void DrawGain(Rect r, string rid)
        {
            if (!_gains.TryGetValue(rid, out Gain g)) return;
            float left = g.Until - Time.unscaledTime;
            // Expired chips are removed only here, when the strip is drawn.
            if (left <= 0f) { _gains.Remove(rid); return; }
            // t runs from 0 to 1 over the chip's life and lifts it up to 14 px.
            float t = 1f - left / GainSeconds;
            EnsureStyles();
            GUIStyle s = _gain;
            // Alpha stays full until the last 0.6 s; with 0.3 s left it is 0.5.
            s.normal.textColor = new Color(Glyphs.XpBlue.r, Glyphs.XpBlue.g, Glyphs.XpBlue.b,
                                           Mathf.Clamp01(left / 0.6f));
            GUI.Label(new Rect(r.xMax + 6f, r.y + 30f - t * 14f, 90f, 20f), $"+{g.Xp} XP", s);
        }

        private static GUIStyle _name, _lv, _small;
        private static GUIStyle _builtFrom;
        private static void EnsureStyles()
        {
            // Styles are rebuilt whenever Styles.Heading is replaced.
            if (_name != null && _builtFrom == Styles.Heading) return;
            _builtFrom = Styles.Heading;
            _name = new GUIStyle(Styles.Heading) { fontSize = 14 };
            _lv = new GUIStyle(Styles.Body) { fontSize = 13, alignment = TextAnchor.MiddleRight };
            _lv.normal.textColor = new Color(1f, 0.85f, 0.4f);
            _small = new GUIStyle(Styles.Body) { fontSize = 11 };
            _small.normal.textColor = Theme.Beige;
            // Built from _lv, so it must come after _lv.
            _gain = new GUIStyle(_lv) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
        }

        private static void DrawOne(Rect r, Character c, RosterEntry e)
        {
            EnsureStyles();
            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.45f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;

            Rect icon = new Rect(r.x + 6f, r.y + 6f, 52f, 52f);
            Icons.Draw(icon, Icons.Creature(e.prefab));
            if (e.shiny) Glyphs.DrawSparkle(new Rect(icon.xMax - 15f, icon.y - 2f, 16f, 16f), Glyphs.ShinyPink);

            float x = r.x + 64f, w = r.width - 70f;
            _name.normal.textColor = e.shiny ? Glyphs.ShinyPink : Theme.Orange;
            // 12 px per star is taken from the name's width.
            float starsW = e.stars * 12f;
            Styles.Fit(new Rect(x, r.y + 3f, w - 46f - starsW, 20f), CompanionManager.DisplayName(e),
                _name, 10);
            Glyphs.Stars(x + w - 46f - starsW, r.y + 7f, 11f, e.stars);
            GUI.Label(new Rect(x + w - 46f, r.y + 3f, 46f, 20f), $"Lv {e.lvl}", _lv);

            float hp = c.GetHealthPercentage();
            Glyphs.Bar(new Rect(x, r.y + 26f, w, 9f), hp, Glyphs.HealthColor(hp));
            long need = Leveling.XpToNext(e.lvl);
            // At the level cap the XP bar is drawn full.
            Glyphs.Bar(new Rect(x, r.y + 38f, w, 5f), e.lvl >= VccConfig.MaxCompanionLevel.Value ? 1f : (float)e.xp / need, Glyphs.XpBlue);

            string mode = CompanionModes.Label(
                CompanionModes.Of(Stats.ZdoOf(c)?.GetInt(ZdoKeys.Mode, 0) ?? 0));
            GUI.Label(new Rect(x, r.y + 44f, w, 18f), $"{c.GetHealth():0}/{c.GetMaxHealth():0} HP · {mode}", _small);

            /* Passive + ability line, only when there's room and something to say. */
            if (r.height >= 80f)
            {
                string line1 = VccConfig.PassivesOn.Value
                    ? Passives.For(CreatureCatalog.Get(e.prefab)?.Key ?? e.prefab)?.name : null;
                ActiveDef active = VccConfig.AbilitiesOn.Value ? Abilities.ForEntry(e) : null;
                float left = Abilities.Remaining(e.id);
                string line2 = active == null ? "" :
                    left > 0f ? $"{active.name} <color=#bbbbbb>{Mathf.CeilToInt(left)}s</color>"
                              : $"<color=#9fe08f>{active.name} ready</color>";
                // Empty parts are dropped so no stray separator shows.
                string joined = string.Join("  ·  ", new[] { line1, line2 }.Where(s => !string.IsNullOrEmpty(s)));
                GUI.Label(new Rect(r.x + 6f, r.y + 61f, r.width - 12f, 18f), joined, _small);
            }
            // Drawn last, just right of the strip.
            DrawGain(r, e.id);
        }
    }
}
