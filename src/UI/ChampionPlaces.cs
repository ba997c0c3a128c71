/*
 * Puts champion NPCs into world locations as the game spawns them. A Harmony postfix on
 * ZoneSystem.SpawnProxyLocation passes each spawned location to OnLocation, which remembers it in
 * _loaded and calls Place. Place sets each champion whose altar location exists into that
 * location. The start temple instead gets every champion in start mode, or otherwise those whose
 * location is missing. Replace destroys every ChampionNpc and runs Place again over the remembered
 * locations. ChampionsTab draws the scrolling card grid of champions with their runes, records and
 * teams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using VCC.Battle;
using VCC.Breeding;
using VCC.Core;
using VCC.Data;
using Object = UnityEngine.Object;
namespace VCC.UI
{
    public static class ChampionPlaces
    {
        private const string StartTemple = "StartTemple";

        /// <summary>
        /// Pairs each location's name hash with its spawned instance. Entries whose instance Unity
        /// has destroyed compare equal to null and are pruned before each use.
        /// </summary>
        private static readonly List<(int Hash, GameObject Instance)> _loaded = new List<(int Hash, GameObject Instance)>();

        public static bool AtStart => VccConfig.ChampionPlacement.Value == ChampionPlace.StartTemple;

        /// <summary>
        /// True only when the champion names an altar location and an enabled location of the
        /// current world has that prefab name. It is false outside a world.
        /// </summary>
        public static bool Found(ChampionDef d)
        {
            string name = d?.altar?.location;
            if (string.IsNullOrEmpty(name) || ZoneSystem.instance == null)
            {
                return false;
            }
            return ZoneSystem.instance.m_locations.Any(l => l != null && l.m_enable && l.m_prefabName == name);
        }

        /// <summary>
        /// In start-temple mode this list holds every champion. Otherwise it holds only the
        /// champions whose own location is absent from this world, so none is left without a place.
        /// </summary>
        private static List<ChampionDef> AtStartList()
        {
            return Champions.All.Where(d => AtStart || !Found(d)).ToList();
        }

        public static void OnLocation(int hash, GameObject instance)
        {
            if (instance == null)
            {
                return;
            }
            _loaded.RemoveAll(l => l.Instance == null);
            // A location instance reported twice is stored once, but it is still placed again.
            // Make's duplicate check stops it from getting a second NPC.
            if (!_loaded.Any(l => l.Instance == instance))
            {
                _loaded.Add((hash, instance));
            }
            Place(hash, instance);
        }

        private static void Place(int hash, GameObject instance)
        {
            // Nothing is placed while champions are switched off, outside a network session, or on
            // a dedicated server.
            if (!VccConfig.ChampionsOn.Value || ZNet.instance == null || ZNet.instance.IsDedicated())
            {
                return;
            }
            if (!AtStart)
            {
                // Spawned locations arrive only as a hash, so each champion's location name is
                // hashed the same way to match it.
                foreach (ChampionDef d in Champions.All.Where(c => Found(c) && c.altar.location.GetStableHashCode() == hash))
                {
                    float[] offset = d.altar.offset;
                    // With fewer than three offset numbers, the champion stands 12 units along the
                    // location's negative local z.
                    Vector3 local = offset != null && offset.Length >= 3
                        ? new Vector3(offset[0], offset[1], offset[2])
                        : new Vector3(0f, 0f, -12f);
                    Make(d, instance.transform, local, d.altar.yaw);
                }
            }
            if (hash != StartTemple.GetStableHashCode())
            {
                return;
            }
            // Champions are fanned evenly across start.arc around start.yaw at start.radius. For
            // example, three champions with yaw 0 and arc 90 get t = 0, 0.5 and 1, which gives
            // yaws of -45, 0 and 45. A single champion sits at the centre, and each is turned 180
            // degrees to face inward.
            List<ChampionDef> here = AtStartList();
            ChampionStart start = Tables.Champions.start;
            for (int i = 0; i < here.Count; i++)
            {
                float t = here.Count == 1 ? 0.5f : (float)i / (here.Count - 1);
                float yaw = start.yaw + start.arc * (t - 0.5f);
                Vector3 local = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * start.radius;
                Make(here[i], instance.transform, local, yaw + 180f);
            }
        }

        private static void Make(ChampionDef d, Transform parent, Vector3 local, float yaw)
        {
            // The duplicate check compares the definition by reference under this parent only.
            // Errors are reported rather than thrown, so one failing champion does not stop the
            // rest of the loop.
            if (parent.GetComponentsInChildren<ChampionNpc>(true).Any(n => ReferenceEquals(n.Def, d)))
            {
                return;
            }
            try
            {
                ChampionNpc.Make(d, parent, local, yaw);
            }
            catch (Exception e)
            {
                Safe.Report("Placing champion " + d.id, e);
            }
        }

        public static void Replace()
        {
            // DestroyImmediate removes the old NPCs before Place runs below. Make's duplicate
            // check would otherwise still find them and skip every champion.
            foreach (ChampionNpc npc in ChampionNpc.All.ToList())
            {
                if (npc != null)
                {
                    Object.DestroyImmediate(npc.gameObject);
                }
            }
            _loaded.RemoveAll(l => l.Instance == null);
            foreach ((int Hash, GameObject Instance) loaded in _loaded.ToList())
            {
                Place(loaded.Hash, loaded.Instance);
            }
        }

        /// <summary>
        /// The filter is a case-insensitive substring match, and an empty filter keeps every
        /// enabled location. All matching rows are written sorted to locations.txt, while only the
        /// first 25 are returned for display.
        /// </summary>
        public static string DumpLocations(string filter)
        {
            if (ZoneSystem.instance == null)
            {
                return "locations: not in a world";
            }
            List<string> rows = ZoneSystem.instance.m_locations
                .Where(l => l != null && l.m_enable && (filter.Length == 0 || l.m_prefabName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0))
                .Select(l => string.Format("{0}\t{1}\tunique {2}\tquantity {3}", l.m_prefabName, l.m_biome, l.m_unique, l.m_quantity))
                .OrderBy(r => r)
                .ToList();
            string path = Path.Combine(VccLog.DataDir, "locations.txt");
            File.WriteAllLines(path, rows);
            return string.Format("locations: {0}{1} -> {2}\n", rows.Count, filter.Length > 0 ? " matching '" + filter + "'" : "", path)
                + string.Join("\n", rows.Take(25));
        }

        public static string SpawnTest(ChampionDef d, Player p)
        {
            // The test champion stands 5 units ahead of the player and is turned to face them.
            // Destroying the anchor after 300 seconds also removes the NPC beneath it.
            Vector3 position = p.transform.position + p.transform.forward * 5f;
            GameObject anchor = new GameObject("VCC test champion " + d.id);
            anchor.transform.position = position;
            ChampionNpc npc = ChampionNpc.Make(d, anchor.transform, Vector3.zero, p.transform.eulerAngles.y + 180f);
            Object.Destroy(anchor, 300f);
            return "champion: " + d.name + " stands in front of you for 5 minutes (" + (npc != null ? "ok" : "failed") + ")";
        }

        public static string OffsetHere(Player p)
        {
            // Finds the nearest remembered location and expresses the player's position in that
            // location's local space. The result can be pasted as an altar offset. The yaw is the
            // player's heading relative to the location plus 180, wrapped into 0–360. For example,
            // a player heading of 30 and a location heading of 350 give Repeat(-140, 360) = 220.
            _loaded.RemoveAll(l => l.Instance == null);
            (int Hash, GameObject Instance) near = _loaded
                .OrderBy(l => Vector3.Distance(l.Instance.transform.position, p.transform.position))
                .FirstOrDefault();
            if (near.Instance == null)
            {
                return "offset: no location loaded near you";
            }
            Vector3 local = near.Instance.transform.InverseTransformPoint(p.transform.position);
            float yaw = Mathf.Repeat(p.transform.eulerAngles.y - near.Instance.transform.eulerAngles.y + 180f, 360f);
            // The location name is found by matching hashes; if no location matches, the hash
            // number is shown instead.
            string name = ZoneSystem.instance?.m_locations
                .FirstOrDefault(l => l != null && l.m_prefabName.GetStableHashCode() == near.Hash)?.m_prefabName
                ?? near.Hash.ToString();
            return string.Format("offset: in {0}, \"offset\": [ {1:0.0}, {2:0.0}, {3:0.0} ], \"yaw\": {4:0} (facing you)", name, local.x, local.y, local.z, yaw);
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), "SpawnProxyLocation")]
    public static class Patch_ChampionPlaces
    {
        /// <summary>
        /// Errors are reported and swallowed, so a placement failure never breaks the game's own
        /// location spawning.
        /// </summary>
        private static void Postfix(int hash, GameObject __result)
        {
            try
            {
                ChampionPlaces.OnLocation(hash, __result);
            }
            catch (Exception e)
            {
                Safe.Report("Champion placement", e);
            }
        }
    }

    public static class ChampionsTab
    {
        /// <summary>
        /// The scroll position persists across frames and can be set from outside through
        /// SetScroll.
        /// </summary>
        private static Vector2 _scroll;
        private static float _contentH = 600f;

        public static void SetScroll(float y)
        {
            _scroll.y = y;
        }

        /// <summary>
        /// When champions are off, only the rune header and a notice are drawn. Otherwise cards are
        /// laid out two per row, 162 units apart, with 18 units reserved for the scrollbar and a
        /// 12-unit gap between columns. For example, five champions make three rows, which is 486
        /// units of content. The vertical bar appears only when the content is taller than the
        /// view.
        /// </summary>
        public static void Draw(Rect r)
        {
            List<ChampionDef> all = Champions.All;
            GUIStyle header = new GUIStyle(Styles.Body) { fontSize = 15 };
            int runes = Champions.RuneCount;
            string hint = VccConfig.BossCatchNeedsRune.Value ? "  ·  <color=#bbbbbb>a biome's boss can be caught once you hold its Rune</color>" : "";
            Styles.Fit(new Rect(r.x + 4f, r.y, r.width - 8f, 26f), string.Format("Runes <b>{0}</b>/{1}{2}", runes, all.Count, hint), header, 11);
            if (!VccConfig.ChampionsOn.Value)
            {
                GUIStyle off = new GUIStyle(Styles.Body) { fontSize = 15, alignment = TextAnchor.MiddleCenter, wordWrap = true };
                GUI.Label(new Rect(r.x, r.y + 60f, r.width, 60f), "<color=#ff8a7a>Champions are off on this world.</color>", off);
                return;
            }
            Rect view = new Rect(r.x, r.y + 34f, r.width, r.height - 34f);
            int columns = 2;
            float cardWidth = Mathf.Floor((view.width - 18f - 12f * (columns - 1)) / columns);
            _contentH = Mathf.CeilToInt((float)all.Count / columns) * 162f;
            Rect content = new Rect(0f, 0f, view.width - 18f, Mathf.Max(_contentH, view.height - 4f));
            // Scroll input from PadNav for this view is added before the scroll view is drawn.
            _scroll.y += PadNav.TakeScroll(view);
            _scroll = GUI.BeginScrollView(view, _scroll, content, false, content.height > view.height);
            for (int i = 0; i < all.Count; i++)
            {
                Card(new Rect(i % columns * (cardWidth + 12f), i / columns * 162f, cardWidth, 150f), all[i]);
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// The champion's name shows as ??? until they are met or their rune is held. Their team's
        /// icons stay dimmed and level-less until met. The first-win time is stored as Unix seconds
        /// and shown as a local date.
        /// </summary>
        private static void Card(Rect r, ChampionDef d)
        {
            Styles.Card(r);
            ChampionRecord record = Champions.Record(d);
            bool rune = Champions.HasRune(d);
            bool met = record != null && record.met;
            Species boss = BossOf(d);
            Rect icon = new Rect(r.x + 10f, r.y + 10f, 56f, 56f);
            Icons.Draw(icon, Icons.Creature(boss?.Key ?? ""), rune ? 1f : 0.25f);
            if (rune)
            {
                Glyphs.DrawStar(new Rect(icon.xMax - 16f, icon.y - 4f, 20f, 20f), Glyphs.StarGold);
            }
            float textX = icon.xMax + 12f;
            float textW = r.width - (textX - r.x) - 10f;
            GUIStyle title = new GUIStyle(Styles.Heading) { fontSize = 17 };
            title.normal.textColor = rune ? Theme.Orange : Theme.Beige;
            Styles.Fit(new Rect(textX, r.y + 8f, textW, 24f), met || rune ? d.name : "???", title, 12);
            GUIStyle small = new GUIStyle(Styles.Body) { fontSize = 13, wordWrap = false };
            Styles.Fit(new Rect(textX, r.y + 32f, textW, 20f), d.title + " · " + Champions.BiomeName(d), small, 10);
            Styles.Fit(new Rect(textX, r.y + 52f, textW, 20f), "<color=#bbbbbb>" + Where(d, boss) + "</color>", small, 10);
            string status = rune
                ? string.Format("<color=#9fe08f>{0}</color>  <color=#bbbbbb>{1:d MMM yyyy}</color>", Champions.RuneName(d), DateTimeOffset.FromUnixTimeSeconds(record.firstWin).LocalDateTime)
                : "<color=#bbbbbb>Rune not yet earned</color>";
            if (record != null && record.wins + record.losses > 0)
            {
                status += string.Format("   ·   won {0}, lost {1}", record.wins, record.losses);
            }
            if (rune && VccConfig.ChampionRematches.Value)
            {
                long wait = Champions.RematchIn(d);
                status += wait > 0L ? "   ·   rematch in " + Text.Brief(wait) : "   ·   <color=#ffd966>rematch ready</color>";
            }
            Styles.Fit(new Rect(r.x + 10f, r.y + 76f, r.width - 20f, 20f), status, small, 10);
            List<ChampionMemberDef> team = d.team ?? new List<ChampionMemberDef>();
            float x = r.x + 10f;
            float y = r.y + 100f;
            BandDef band = CreatureCatalog.BandNamed(d.biome);
            foreach (ChampionMemberDef member in team)
            {
                Rect slot = new Rect(x, y, 38f, 38f);
                Icons.Draw(slot, Icons.Creature(member.prefab), met ? 1f : 0.15f);
                if (met)
                {
                    // The displayed level falls back to a band maximum of 5 when the champion's
                    // biome has no band. It also uses the rematch wins recorded so far, so it
                    // changes as rematches are won.
                    int level = ChampionRules.MemberLevel(
                        band != null ? band.max : 5,
                        member.lvl,
                        record != null ? record.rematchWins : 0,
                        Tables.Champions.rematch.levelStep,
                        Tables.Champions.rematch.maxBonus,
                        VccConfig.ChampionLevelOffset.Value,
                        VccConfig.MaxCompanionLevel.Value);
                    GUIStyle levelStyle = new GUIStyle(Styles.Body) { fontSize = 10, alignment = TextAnchor.LowerRight };
                    levelStyle.normal.textColor = member.ace ? new Color(1f, 0.85f, 0.4f) : Theme.Beige;
                    GUI.Label(new Rect(slot.x - 4f, slot.y, slot.width + 6f, slot.height + 6f), string.Format("{0}", level), levelStyle);
                    string memberName = string.IsNullOrEmpty(member.nick)
                        ? CreatureNames.Name(member.prefab)
                        : member.nick + " (" + CreatureNames.Name(member.prefab) + ")";
                    Tip.Area(slot, string.Format("{0}, Lv {1}{2}", memberName, level, member.ace ? ": their best, sent out last" : ""));
                }
                x += 44f;
            }
            if (!met)
            {
                GUIStyle hidden = new GUIStyle(Styles.Body) { fontSize = 12, alignment = TextAnchor.MiddleLeft };
                hidden.normal.textColor = new Color(0.65f, 0.6f, 0.55f);
                GUI.Label(new Rect(x + 6f, y, r.xMax - x - 16f, 38f), "Meet them to see their team.", hidden);
            }
        }

        /// <summary>
        /// Gives the first listed boss species whose band biome matches the champion's biome,
        /// ignoring case, or null when none matches.
        /// </summary>
        private static Species BossOf(ChampionDef d)
        {
            return CreatureCatalog.Listed.FirstOrDefault(s => s.Boss && s.Band != null && string.Equals(s.Band.biome, d.biome, StringComparison.OrdinalIgnoreCase));
        }

        private static string Where(ChampionDef d, Species boss)
        {
            // This follows the same rule AtStartList uses for who stands at the start temple.
            if (ChampionPlaces.AtStart || !ChampionPlaces.Found(d))
            {
                return "Stands by the starting stones";
            }
            if (boss == null)
            {
                return "Stands at their biome's boss altar";
            }
            return "Stands by " + boss.DisplayName + "'s altar";
        }
    }
}
