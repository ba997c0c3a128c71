/*
 * Keeps per-character progress for the battle team, champions, the compendium and lifetime stats.
 * Each one is stored as a JSON string in the local player's m_customData under its own key. Each
 * static store loads lazily through its Ensure. Ensure decodes the blob with Codec the first time
 * it is touched for a given Player object, passes an unreadable blob to SaveBackup.Unreadable, and
 * caches the result. When there is no player the cache is cleared, so another character triggers a
 * fresh decode. BattleTeam, Champions and Compendium write back after each persisted change, while
 * PlayerStats batches writes behind a dirty flag and a five-second gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using VCC.Core;

namespace VCC.Data
{
    /// <summary>
    /// Holds up to TeamFile.Max roster ids in slot order. Every mutator goes through Ensure and
    /// saves only when the TeamFile call reports a change.
    /// </summary>
    public static class BattleTeam
    {
        /// <summary>
        /// The m_customData key; existing saves are read from this exact string.
        /// </summary>
        private const string Key = "vcc_team";
        private static TeamFile _file;
        /// <summary>
        /// The Player the cache was decoded for, compared by reference, so any other Player
        /// instance forces a reload.
        /// </summary>
        private static Player _loadedFor;

        /// <summary>
        /// Returns false, and drops the cache, when there is no local player. On the first access
        /// for a player it decodes the blob and normalizes it against the current roster. An
        /// unreadable blob decodes to an empty file, which Normalize leaves unchanged, so nothing
        /// is written over the stored key at load time.
        /// </summary>
        private static bool Ensure()
        {
            var p = Player.m_localPlayer;
            if (p == null)
            {
                _file = null;
                _loadedFor = null;
                return false;
            }
            if (_file != null && _loadedFor == p)
            {
                return true;
            }

            // A missing key leaves payload null, which DecodeTeam treats as empty: a fresh file
            // with no error.
            p.m_customData.TryGetValue(Key, out var payload);
            string bad;
            _file = Codec.DecodeTeam(payload, out bad);
            if (bad != null)
            {
                SaveBackup.Unreadable(p, Key, payload, "Battle team", bad);
            }

            _loadedFor = p;
            // Drops ids that are empty, duplicated or absent from the roster, and writes back only
            // when the count shrank. For example, stored [a, a, b] with roster {a, b} becomes [a,
            // b], the count goes from 3 to 2, and it is saved.
            if (_file.Normalize(Roster.Entries.Select(e => e.id).ToList()))
            {
                Save();
            }

            return true;
        }

        /// <summary>
        /// Returns the live list while loaded. Normalize replaces the list, so a reference held
        /// across Members or a reload can stop being the live one.
        /// </summary>
        public static IReadOnlyList<string> Ids => Ensure() ? _file.ids : new List<string>();
        public static int Count => Ensure() ? _file.ids.Count : 0;
        public static bool Contains(string id) => Ensure() && _file.Contains(id);

        /// <summary>
        /// False when there is no player or TeamFile.Add refuses the id (empty, already present, or
        /// team full). The id is not checked against the roster here; a stale one is dropped at the
        /// next Members call.
        /// </summary>
        public static bool Add(string id)
        {
            if (!Ensure() || !_file.Add(id))
            {
                return false;
            }
            Save();
            return true;
        }

        public static void Remove(string id)
        {
            if (Ensure() && _file.Remove(id))
            {
                Save();
            }
        }

        /// <summary>
        /// Swaps the creature with the one by slots away rather than shifting the others; see
        /// TeamFile.Move.
        /// </summary>
        public static void Move(string id, int by)
        {
            if (Ensure() && _file.Move(id, by))
            {
                Save();
            }
        }

        /// <summary>Live entries in slot order. Also squashes out ids whose creature is gone.</summary>
        public static List<RosterEntry> Members()
        {
            if (!Ensure())
            {
                return new List<RosterEntry>();
            }
            // Re-normalizes on every call because the roster can change after load. A creature
            // gone from Roster.Entries loses its slot here, and the shortened team is saved.
            if (_file.Normalize(Roster.Entries.Select(e => e.id).ToList()))
            {
                Save();
            }

            // Resolves each id through Roster.Get in slot order and discards any id that returns
            // null.
            return _file.ids.Select(Roster.Get).Where(e => e != null).ToList();
        }

        /// <summary>
        /// Writes the whole team as JSON to whoever is the local player now; no event is raised.
        /// </summary>
        private static void Save()
        {
            var p = Player.m_localPlayer;
            if (p != null && _file != null)
            {
                p.m_customData[Key] = Codec.Encode(_file);
            }
        }
    }

    /// <summary>
    /// Champion definitions come from Core.Tables.Champions. Per-champion progress lives in a
    /// ChampionFile keyed by definition id, and a non-zero firstWin on a record is that champion's
    /// rune. Battle results, admin grants and resets all funnel through GetOrAdd/records and then
    /// Save, which raises Changed. Tick mirrors the rune bitmask onto the player's ZDO.
    /// </summary>
    public static class Champions
    {
        private const string Key = "vcc_champions";
        private static ChampionFile _file;
        private static Player _loadedFor;

        /// <summary>
        /// Raised only from Save, so once per persisted change.
        /// </summary>
        public static event Action Changed;
        /// <summary>
        /// Raised by Say with the champion and a non-empty line.
        /// </summary>
        public static event Action<ChampionDef, string> Spoke;

        /// <summary>
        /// Same lazy load as the other stores, but with no normalization, so loading never writes.
        /// </summary>
        private static bool Ensure()
        {
            var p = Player.m_localPlayer;
            if (p == null)
            {
                _file = null;
                _loadedFor = null;
                return false;
            }
            if (_file != null && _loadedFor == p)
            {
                return true;
            }

            p.m_customData.TryGetValue(Key, out var payload);
            string bad;
            _file = Codec.DecodeChampions(payload, out bad);
            if (bad != null)
            {
                SaveBackup.Unreadable(p, Key, payload, "Champions", bad);
            }

            _loadedFor = p;
            return true;
        }

        /// <summary>
        /// Refuses to write when the cache was loaded for a different Player than the current one.
        /// This keeps one character's records off another.
        /// </summary>
        private static void Save()
        {
            var p = Player.m_localPlayer;
            if (p == null || _file == null || _loadedFor != p)
            {
                return;
            }
            p.m_customData[Key] = Codec.Encode(_file);
            Changed?.Invoke();
        }

        /// <summary>
        /// Rebuilt on every call from the table. A missing table gives an empty list, and entries
        /// that are null or have no id are skipped.
        /// </summary>
        public static List<ChampionDef> All =>
            (Core.Tables.Champions.champions ?? new List<ChampionDef>()).Where(d => d != null && !string.IsNullOrEmpty(d.id)).ToList();

        /// <summary>
        /// Matches either the id or the biome, ignoring case, and returns the first match in table
        /// order. For example, Get("meadows") returns whichever comes first: a def with id
        /// "meadows" or one with biome "Meadows".
        /// </summary>
        public static ChampionDef Get(string idOrBiome) =>
            All.FirstOrDefault(d => string.Equals(d.id, idOrBiome, StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(d.biome, idOrBiome, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Tier of the band named by the champion's biome, or -1 when the catalog has no such band
        /// or d is null.
        /// </summary>
        public static int Tier(ChampionDef d) => CreatureCatalog.BandNamed(d?.biome)?.tier ?? -1;
        /// <summary>
        /// Falls back to the raw biome string, then to "?".
        /// </summary>
        public static string BiomeName(ChampionDef d) => CreatureCatalog.BandNamed(d?.biome)?.name ?? d?.biome ?? "?";
        public static string RuneName(ChampionDef d) => BiomeName(d) + " Rune";

        /// <summary>Their name, followed by the title when there is one.</summary>
        public static string FullName(ChampionDef d)
        {
            // For example, name "Ava" with title "the Bold" gives "Ava, the Bold". A null d gives
            // null.
            return string.IsNullOrEmpty(d?.title) ? d?.name : d.name + ", " + d.title;
        }

        /// <summary>The champion for the tier, or null if that tier has no champion / is out of range.</summary>
        public static ChampionDef ForTier(int tier) => All.FirstOrDefault(d => Tier(d) == tier);

        /// <summary>Does this tier have a beatable champion while champions are switched on?</summary>
        public static bool TierHasChampion(int tier) => VccConfig.ChampionsOn.Value && ForTier(tier) != null;

        /// <summary>
        /// Read-only lookup: returns null for a null def, no player, or a champion with no record
        /// yet, and never creates one.
        /// </summary>
        public static ChampionRecord Record(ChampionDef d)
        {
            if (d == null || !Ensure())
            {
                return null;
            }
            return _file.records.TryGetValue(d.id, out var r) ? r : null;
        }

        /// <summary>
        /// Requires Ensure to have succeeded already. A new record exists only in memory until the
        /// caller's Save.
        /// </summary>
        private static ChampionRecord GetOrAdd(ChampionDef d)
        {
            if (!_file.records.TryGetValue(d.id, out var r))
            {
                _file.records[d.id] = r = new ChampionRecord();
            }
            return r;
        }

        /// <summary>
        /// A champion with no record reads as firstWin 0, so it has no rune.
        /// </summary>
        public static bool HasRune(ChampionDef d) => (Record(d)?.firstWin ?? 0) > 0;
        public static int RuneCount => All.Count(HasRune);

        /// <summary>Which tiers have a rune, as a bitmask.</summary>
        public static int RuneMask()
        {
            // ORs in ChampionRules.RuneBit for the tier of each champion whose rune is held; a
            // champion with no band contributes the bit for tier -1.
            int mask = 0;
            foreach (var d in All)
            {
                if (HasRune(d))
                {
                    mask |= ChampionRules.RuneBit(Tier(d));
                }
            }
            return mask;
        }

        /// <summary>Marks the champion as met (not beaten).</summary>
        public static void Met(ChampionDef d)
        {
            if (d == null || !Ensure())
            {
                return;
            }
            var r = GetOrAdd(d);
            // Already met: return without a Save, so Changed does not fire again.
            if (r.met)
            {
                return;
            }
            r.met = true;
            Save();
        }

        public static long RematchIn(ChampionDef d)
        {
            var r = Record(d);
            // Zero while the rune is unearned. Otherwise ChampionRules decides from the last
            // battle time, now in Unix seconds, and the configured rematch minutes.
            return r == null || r.firstWin <= 0 ? 0 : ChampionRules.RematchIn(r.lastBattle, Codec.Now(), VccConfig.ChampionRematchMinutes.Value);
        }

        public static void Say(ChampionDef d, string line)
        {
            if (d != null && !string.IsNullOrEmpty(line))
            {
                Spoke?.Invoke(d, line);
            }
        }

        /// <summary>Records the outcome; grants the rune on the first win.</summary>
        public static void OnBattleEnd(Battle.BattleSession s)
        {
            // Battles without a champion foe leave champion records untouched.
            var d = s.Foe.Champion;
            var p = s.Player;
            if (d == null || p == null || !Ensure())
            {
                return;
            }
            var r = GetOrAdd(d);
            // Any battle with a champion counts as meeting them, whatever the result.
            r.met = true;
            long now = Codec.Now();
            if (s.Result == Outcome.Won)
            {
                r.wins++;
                r.lastBattle = now;
                PlayerStats.Add(f => f.championWins++);
                // First win: stamps the rune and shows the centre message, toast, effect and tip.
                // Later wins pay Essence only when the foe was flagged as a rematch; otherwise
                // they just add to wins.
                if (r.firstWin <= 0)
                {
                    r.firstWin = now;
                    p.Message(MessageHud.MessageType.Center, "<color=#ffd966>You earned the " + RuneName(d) + "!</color>");
                    UI.Toasts.Rune(d);
                    Fx.All(Core.Tables.Items.fx.levelUp, p.transform.position + UnityEngine.Vector3.up);
                    UI.HuginTips.Show("rune");
                }
                else if (s.Foe.Rematch)
                {
                    r.rematchWins++;
                    var tier = Care.Essence.ForTier(Tier(d));
                    // A negative configured reward is clamped to 0. Give returning null means
                    // nothing to announce.
                    string got = Care.Essence.Give(p, tier, Math.Max(0, Core.Tables.Champions.rematch.reward));
                    if (got != null)
                    {
                        p.Message(MessageHud.MessageType.TopLeft, d.name + " gives you " + got + ".");
                    }
                }
                // The lines are from the champion's side: after the player wins, the champion says
                // its lose line, and after a loss it says its win line.
                Say(d, d.lines?.lose);
            }
            else if (s.Result == Outcome.Lost)
            {
                r.losses++;
                r.lastBattle = now;
                Say(d, d.lines?.win);
            }
            // Saves for every result, so a battle ending neither Won nor Lost still persists the
            // met flag.
            Save();
        }

        private static float _nextTick;

        /// <summary>Mirrors the rune bitmask onto the player's ZDO. Checked once a second.</summary>
        public static void Tick()
        {
            // Throttled to once per second of game time; _nextTick starts at 0, so the first call
            // runs.
            if (Time.time < _nextTick)
            {
                return;
            }
            _nextTick = Time.time + 1f;
            var p = Player.m_localPlayer;
            // The ZDO is read only through a valid network view; without one the tick does
            // nothing.
            var z = p != null && p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;
            if (z == null || !Ensure())
            {
                return;
            }
            int mask = RuneMask();
            // Sets the value only when it differs from what the ZDO already holds.
            if (z.GetInt(ZdoKeys.Runes, 0) != mask)
            {
                z.Set(ZdoKeys.Runes, mask);
            }
        }

        /// <summary>Admin: hand over a rune we never fought for.</summary>
        public static void Grant(ChampionDef d)
        {
            if (d == null || !Ensure())
            {
                return;
            }
            var r = GetOrAdd(d);
            r.met = true;
            // Keeps an existing firstWin and leaves wins and lastBattle alone, so a granted rune
            // shows no wins.
            if (r.firstWin <= 0)
            {
                r.firstWin = Codec.Now();
            }
            Save();
        }

        /// <summary>Admin: take a rune back off. null = all of them.</summary>
        public static void Reset(ChampionDef d)
        {
            if (!Ensure())
            {
                return;
            }
            // With null, every record goes, including met flags and win/loss counts; otherwise the
            // one champion's record is removed whole.
            if (d == null)
            {
                _file.records.Clear();
            }
            else
            {
                _file.records.Remove(d.id);
            }
            Save();
        }
    }

    /// <summary>Every serialized blob in the mod is encoded and decoded here: accept what is readable,
    /// default what's missing, drop what's malformed, and report a bad blob instead of throwing.</summary>
    public static class Codec
    {
        /// <summary>
        /// NullValueHandling.Ignore leaves nulls out when writing and skips them when reading, so a
        /// field's initializer survives an explicit null. MissingMemberHandling.Ignore lets unknown
        /// keys through.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        // ---- The roster and the dex ------------------------------------------------

        public static string Encode(RosterFile f) => JsonConvert.SerializeObject(f, Settings);

        /// <summary>
        /// Overloads are picked by the argument's static type, so each file shape serializes with
        /// the same settings.
        /// </summary>
        public static string Encode(DexFile f) => JsonConvert.SerializeObject(f, Settings);

        /// <summary>Defaults only on an empty blob. A corrupt blob is reported through error for the
        /// caller to park, so the next write doesn't destroy it.</summary>
        public static RosterFile DecodeRoster(string json, out string error)
        {
            // The error stays null unless deserialization throws; an empty or missing blob is not
            // an error.
            error = null;
            if (string.IsNullOrEmpty(json))
            {
                return new RosterFile();
            }
            try
            {
                // A JSON literal null deserializes to null, which becomes a fresh file.
                var f = JsonConvert.DeserializeObject<RosterFile>(json, Settings) ?? new RosterFile();
                f.entries ??= new List<RosterEntry>();
                // Entries without a prefab are dropped from the decoded list.
                f.entries.RemoveAll(e => e == null || string.IsNullOrEmpty(e.prefab));
                foreach (var e in f.entries)
                {
                    if (string.IsNullOrEmpty(e.id))
                    {
                        // A missing id is generated in memory. Until the caller writes the file
                        // back, each load makes a different id.
                        e.id = NewId();
                    }
                    // Levels and floors below 1 are raised to 1, so a stored 0 or -3 reads as 1.
                    e.lvl = Math.Max(1, e.lvl);
                    e.floor = Math.Max(1, e.floor);
                }
                return f;
            }
            catch (Exception ex)
            {
                // On failure the message goes to the caller with an empty file. The caller keeps
                // the original blob aside before anything overwrites it.
                error = ex.Message;
                return new RosterFile();
            }
        }

        public static DexFile DecodeDex(string json, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(json))
            {
                return new DexFile();
            }
            try
            {
                var f = JsonConvert.DeserializeObject<DexFile>(json, Settings) ?? new DexFile();
                f.species ??= new Dictionary<string, DexEntry>();
                foreach (var d in f.species.Values)
                {
                    // Null values stay in the dictionary; d?. skips them, and Compendium.GetOrAdd
                    // replaces them when touched.
                    d?.Normalize();
                }
                return f;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return new DexFile();
            }
        }

        public static string Encode(StatsFile f) => JsonConvert.SerializeObject(f, Settings);

        public static StatsFile DecodeStats(string json, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(json))
            {
                return new StatsFile();
            }
            try
            {
                var f = JsonConvert.DeserializeObject<StatsFile>(json, Settings) ?? new StatsFile();
                // Pads catchesByTier to nine slots so tier indexing cannot run off a short stored
                // array.
                f.Normalize();
                return f;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return new StatsFile();
            }
        }

        // ---- The battle team ---------------------------------------------

        public static string Encode(TeamFile f) => JsonConvert.SerializeObject(f, Settings);

        /// <summary>A bad blob is an error (the caller parks it); defaults only on empty.</summary>
        public static TeamFile DecodeTeam(string json, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(json))
            {
                return new TeamFile();
            }
            try
            {
                // No cleanup here; BattleTeam.Ensure normalizes the ids against the roster.
                return JsonConvert.DeserializeObject<TeamFile>(json, Settings) ?? new TeamFile();
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return new TeamFile();
            }
        }

        // ---- Champions ---------------------------------------------------------

        public static string Encode(ChampionFile f) => JsonConvert.SerializeObject(f, Settings);

        public static ChampionFile DecodeChampions(string json, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(json))
            {
                return new ChampionFile();
            }
            try
            {
                var f = JsonConvert.DeserializeObject<ChampionFile>(json, Settings) ?? new ChampionFile();
                // Ensures records is never null, so callers can index it directly.
                f.records ??= new Dictionary<string, ChampionRecord>();
                return f;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return new ChampionFile();
            }
        }

        // ---- Trades ----------------------------------------------------------

        public static string Encode(TradeFile f) => JsonConvert.SerializeObject(f, Settings);

        public static TradeFile DecodeTrades(string json, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(json))
            {
                return new TradeFile();
            }
            try
            {
                // Returned as deserialized, with no cleanup of the outbox or log entries.
                return JsonConvert.DeserializeObject<TradeFile>(json, Settings) ?? new TradeFile();
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return new TradeFile();
            }
        }

        // ---- A single creature ---------------------------

        /// <summary>A single creature as a blob. Null when it can't be read.</summary>
        public static string Encode(RosterEntry e) => JsonConvert.SerializeObject(e, Settings);

        /// <summary>
        /// Unlike the file decoders, this reports no error and applies no clamping or id fill. It
        /// returns null on an empty or unreadable blob.
        /// </summary>
        public static RosterEntry DecodeEntry(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            try
            {
                return JsonConvert.DeserializeObject<RosterEntry>(json, Settings);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>A short random id, 12 hex characters.</summary>
        public static string NewId() => Guid.NewGuid().ToString("N").Substring(0, 12);

        /// <summary>Unix seconds.</summary>
        public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    /// <summary>
    /// Holds one DexEntry per species name in a DexFile. Sightings are de-duplicated per session in
    /// memory before touching the file. Catches, hatches and trades all go through RecordCatch, and
    /// every change ends in Save, which raises Changed.
    /// </summary>
    public static class Compendium
    {
        /// <summary>
        /// Aggregates over CreatureCatalog.Listed only; recorded species the catalog doesn't list
        /// are not counted.
        /// </summary>
        public struct Totals
        {
            public int Listed;
            public int Seen;
            public int Caught;
            public int Shiny;
        }

        private const string Key = "vcc_dex";
        private static DexFile _file;
        private static Player _loadedFor;

        /// <summary>Fires when a record is saved.</summary>
        public static event Action Changed;

        // ---- Record ---------------------------------------------------------

        /// <summary>Species already marked seen this session.</summary>
        private static readonly HashSet<string> _seenThisSession = new HashSet<string>();

        private static bool Ensure()
        {
            var p = Player.m_localPlayer;
            if (p == null)
            {
                _file = null;
                _loadedFor = null;
                return false;
            }
            if (_file != null && _loadedFor == p)
            {
                return true;
            }

            p.m_customData.TryGetValue(Key, out var payload);
            string bad = null;
            _file = Codec.DecodeDex(payload, out bad);
            if (bad != null)
            {
                SaveBackup.Unreadable(p, Key, payload, "Compendium", bad);
            }
            _loadedFor = p;
            // A fresh load also forgets this session's sightings, so a newly loaded character is
            // checked again species by species.
            _seenThisSession.Clear();
            return true;
        }

        /// <summary>Writes the file to the character.</summary>
        private static void Save()
        {
            var p = Player.m_localPlayer;
            // Refuses to write a cache that belongs to a different Player than the current one.
            if (p == null || _file == null || _loadedFor != p)
            {
                return;
            }
            p.m_customData[Key] = Codec.Encode(_file);
            Changed?.Invoke();
        }

        /// <summary>
        /// Returns the live entry: changing it alters the in-memory record without saving.
        /// </summary>
        public static DexEntry Get(string species)
        {
            if (!Ensure() || string.IsNullOrEmpty(species))
            {
                return null;
            }
            return _file.species.TryGetValue(species, out var d) ? d : null;
        }

        private static DexEntry GetOrAdd(string species)
        {
            // Also replaces a null slot left by decoding. Normalize then guarantees three star
            // slots before callers index them.
            if (!_file.species.TryGetValue(species, out var d) || d == null)
            {
                _file.species[species] = d = new DexEntry();
            }
            d.Normalize();
            return d;
        }

        /// <summary>Marks a creature as known once per session. Returns true on the first sighting.</summary>
        public static bool MarkSeen(string species)
        {
            // The session check runs before Ensure, so a species already in the set returns false
            // without a load. The species is added to the set even when the file already had it as
            // seen.
            if (string.IsNullOrEmpty(species) || _seenThisSession.Contains(species) || !Ensure())
            {
                return false;
            }
            _seenThisSession.Add(species);
            var d = GetOrAdd(species);
            if (d.seen > 0)
            {
                return false;
            }
            // Stamps the first sighting only when seen is still 0; a later sighting returns false
            // above.
            d.seen = Codec.Now();
            Save();
            return true;
        }

        /// <summary>Records a catch. Returns true when this is the first time this species has been caught.</summary>
        public static bool RecordCatch(string species, int stars, bool shiny, int level)
        {
            if (string.IsNullOrEmpty(species) || !Ensure())
            {
                return false;
            }
            var d = GetOrAdd(species);
            long now = Codec.Now();
            // Captured before the increment, so the first catch of a species returns true.
            bool first = d.caught == 0;

            // A catch implies the species was seen.
            if (d.seen == 0)
            {
                d.seen = now;
            }

            d.caught++;
            // Clamps stars to a valid slot: 5 becomes 2 and -1 becomes 0.
            int s = Math.Min(2, Math.Max(0, stars));
            d.byStars[s]++;
            if (shiny)
            {
                d.shinyByStars[s]++;
            }
            if (level > d.bestLevel)
            {
                d.bestLevel = level;
            }
            if (d.firstCaught == 0)
            {
                d.firstCaught = now;
            }
            Save();
            return first;
        }

        /// <summary>Records a creature raised from an egg: counted as a catch and as raised.</summary>
        public static bool RecordRaised(string species, int stars, bool shiny, int level)
        {
            // RecordCatch has already saved; the second Save stores the raised counter. Each call
            // therefore writes twice and raises Changed twice.
            bool first = RecordCatch(species, stars, shiny, level);
            GetOrAdd(species).raised++;
            Save();
            return first;
        }

        /// <summary>Traded in counts as knowing the species like a catch, but is counted apart too.</summary>
        public static bool RecordTraded(string species, int stars, bool shiny, int level)
        {
            bool first = RecordCatch(species, stars, shiny, level);
            // Same two-step save as RecordRaised, bumping traded instead.
            GetOrAdd(species).traded++;
            Save();
            return first;
        }

        public static void MarkDefeated(string species)
        {
            if (string.IsNullOrEmpty(species) || !Ensure())
            {
                return;
            }
            var d = GetOrAdd(species);
            // Idempotent: a second defeat neither saves nor raises Changed.
            if (d.defeated)
            {
                return;
            }
            d.defeated = true;
            if (d.seen == 0)
            {
                d.seen = Codec.Now();
            }
            Save();
        }

        /// <summary>Wipes this character's record.</summary>
        public static void Reset()
        {
            if (!Ensure())
            {
                return;
            }
            // Clearing the session set too lets MarkSeen report first sightings again after the
            // wipe.
            _file.species.Clear();
            _seenThisSession.Clear();
            Save();
        }

        /// <summary>Fills every listed species as caught at its min band level. Admin tool.</summary>
        public static void FillForTesting()
        {
            if (!Ensure())
            {
                return;
            }
            foreach (var sp in CreatureCatalog.Listed)
            {
                var d = GetOrAdd(sp.Key);
                // Species already caught keep their real counts; only uncaught ones get one
                // zero-star catch at the band minimum. A single Save at the end covers them all.
                if (d.seen == 0)
                {
                    d.seen = Codec.Now();
                }
                if (d.caught == 0)
                {
                    d.caught = 1;
                    d.byStars[0] = 1;
                    d.bestLevel = sp.BandMin;
                    d.firstCaught = Codec.Now();
                }
            }
            Save();
        }

        // ---- Queries -----------------------------------------------------------

        public static Totals Count()
        {
            var t = default(Totals);
            if (!Ensure())
            {
                return t;
            }
            foreach (var sp in CreatureCatalog.Listed)
            {
                // Every listed species counts, whether or not it has a record.
                t.Listed++;
                if (_file.species.TryGetValue(sp.Key, out var d) && d != null)
                {
                    // A caught species counts as seen even if its seen stamp is 0.
                    if (d.seen > 0 || d.caught > 0)
                    {
                        t.Seen++;
                    }
                    if (d.caught > 0)
                    {
                        t.Caught++;
                    }
                    // Shinies are summed across all star slots of each listed species.
                    t.Shiny += d.ShinyTotal;
                }
            }
            return t;
        }

        /// <summary>
        /// A snapshot list of pairs; the DexEntry objects inside are still the live ones.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, DexEntry>> All =>
            Ensure() ? _file.species.ToList() : new List<KeyValuePair<string, DexEntry>>();
    }

    /// <summary>Entry shapes. Field names are the stored keys: keeping them short and as they are keeps
    /// existing saves loading. Unknown fields are ignored.</summary>
    public class RosterEntry
    {
        public string id;
        public string prefab;
        public string nick;
        public long xp;
        public int stars; // 0..2
        public int lvl = 1;
        public int floor = 1;
        /// <summary>
        /// A fraction where 1 is full; HealthNow treats anything at or above 1 as full.
        /// </summary>
        public float hp = 1f;
        public bool shiny;
        /// <summary>
        /// Unix seconds when resting began; 0 or less means no regeneration is projected.
        /// </summary>
        public long restSince;
        /// <summary>
        /// Unix seconds; the creature counts as fainted while this is later than now.
        /// </summary>
        public long faintUntil;
        public long caught;
        public string biome;
        public int kills;
        public int faints;
        /// <summary>
        /// A non-empty value means the creature is at a den (AtDen).
        /// </summary>
        public string den;

        // ---- Where it came from ---------------------

        public bool bred;

        public string bloodline;

        public int vars;

        public int saddle;
        public bool locked;
        public bool stayYoung = false;
        public string young;

        /// <summary>Its original trainer.</summary>
        public string ot;

        public long otId;
        public long tradedAt;

        public bool IsFainted(long now) => faintUntil > now;
        public bool AtDen => !string.IsNullOrEmpty(den);

        /// <summary>Projected HP for a resting creature: regenerates since restSince, capped at full HP.</summary>
        public float HealthNow(long now, float fullAfterSeconds)
        {
            // For example, hp 0.4, restSince 100, now 160 and fullAfterSeconds 120 give gained
            // 0.5, so 0.9. A now earlier than restSince gives a negative gain, which is clamped to
            // 0.
            if (hp >= 1f)
            {
                return 1f;
            }
            if (restSince <= 0 || fullAfterSeconds <= 0f)
            {
                return Math.Max(0f, hp);
            }
            float gained = (now - restSince) / fullAfterSeconds;
            return Math.Min(1f, Math.Max(0f, hp + Math.Max(0f, gained)));
        }
    }

    /// <summary>One species' record. byStars and shinyByStars count catches per star level (0..2).</summary>
    public class DexEntry
    {
        public long seen;
        public int caught;
        /// <summary>
        /// Stored as JSON arrays, so an older or hand-edited save can come back shorter; Normalize
        /// pads them.
        /// </summary>
        public int[] byStars = new int[3];
        public int[] shinyByStars = new int[3];
        public int bestLevel;
        public long firstCaught;
        public bool defeated;

        /// <summary>How many were raised from eggs.</summary>
        public int raised;

        /// <summary>How many were traded in from another player.</summary>
        public int traded;

        public int ShinyTotal
        {
            get
            {
                int n = 0;
                // Sums every slot, including any beyond the third if a stored array was longer.
                foreach (int v in shinyByStars ?? Array.Empty<int>())
                {
                    n += v;
                }
                return n;
            }
        }

        /// <summary>Decoded arrays can be missing or shorter than three; pads them to three slots.</summary>
        public void Normalize()
        {
            // Arrays of three or more are left as they are; only short or missing ones are
            // replaced.
            if (byStars == null || byStars.Length < 3)
            {
                byStars = Resize(byStars);
            }
            if (shinyByStars == null || shinyByStars.Length < 3)
            {
                shinyByStars = Resize(shinyByStars);
            }
        }

        private static int[] Resize(int[] a)
        {
            var b = new int[3];
            if (a != null)
            {
                // Copies at most the first three values; the rest of the new array stays zero.
                Array.Copy(a, b, Math.Min(3, a.Length));
            }
            return b;
        }
    }

    /// <summary>Lifetime counters for one character.</summary>
    public class StatsFile
    {
        /// <summary>
        /// File version, written with every blob.
        /// </summary>
        public int v = 1;

        public long firstPlayed;
        public int abilitiesUsed;
        public int orbsThrown;
        public int catches;
        /// <summary>
        /// Nine per-tier catch counters; Normalize pads a shorter stored array.
        /// </summary>
        public int[] catchesByTier = new int[9];
        public int breakFrees;
        public int shiniesCaught;
        public int shiniesSeen;
        public int bossesCaught;
        public int released;
        public int grownUp;
        public int championBattles;
        public int championWins;
        public int tradesSent;
        public int tradesReceived;
        public int faints;
        public int revives;
        public int heals;
        public int companionKills;
        public int levelUps;
        public int highestLevel;
        public int eggsHatched;
        public int bredShinies;
        /// <summary>
        /// Seconds with at least one companion out, accrued by PlayerStats.Tick from its dt.
        /// </summary>
        public double companionSeconds;
        public string comboSpecies;
        public int combo;
        public int bestCombo;
        public string bestComboSpecies;

        // ---- Battles ---------------------------------------

        public int battles;
        public int battlesWon;
        public int battlesLost;
        public int battlesFled;
        public int battleCatches;
        public int battleTurns;
        public int superEffective;
        public int battleSwitches;
        public int battleStreak;
        public int bestBattleStreak;

        /// <summary>Decoded blobs can come back with a short array despite the initializer.</summary>
        public void Normalize()
        {
            // A longer stored array is kept untouched; only a short or missing one is rebuilt.
            if (catchesByTier == null || catchesByTier.Length < 9)
            {
                var a = new int[9];
                if (catchesByTier != null)
                {
                    Array.Copy(catchesByTier, a, Math.Min(9, catchesByTier.Length));
                }
                catchesByTier = a;
            }
        }
    }

    /// <summary>File shapes. v is the file version. No DataContract/DataMember attributes: field names
    /// are the stored keys.</summary>
    public class RosterFile
    {
        public int v = 1;
        public List<RosterEntry> entries = new List<RosterEntry>();
    }

    public class DexFile
    {
        public int v = 1;
        public Dictionary<string, DexEntry> species = new Dictionary<string, DexEntry>();
    }

    /// <summary>The chosen six: creature ids in slot order, for the Battle.</summary>
    public class TeamFile
    {
        public int v = 1;
        public List<string> ids = new List<string>();

        /// <summary>
        /// Enforced by Add and by Normalize's cap.
        /// </summary>
        public const int Max = 6;

        public bool Contains(string id) => id != null && ids.Contains(id);

        public bool Add(string id)
        {
            if (string.IsNullOrEmpty(id) || ids.Contains(id) || ids.Count >= Max)
            {
                return false;
            }
            ids.Add(id);
            return true;
        }

        public bool Remove(string id) => id != null && ids.Remove(id);

        /// <summary>
        /// Swaps two slots rather than shifting. For example, with [a, b, c], Move("a", 2) gives
        /// [c, b, a].
        /// </summary>
        public bool Move(string id, int by)
        {
            // A missing id gives -1 and is rejected. The target must also fall inside the list, so
            // moving the last slot by +1 does nothing.
            int i = ids.IndexOf(id);
            int j = i + by;
            if (i < 0 || j < 0 || j >= ids.Count)
            {
                return false;
            }
            ids[i] = ids[j];
            ids[j] = id;
            return true;
        }

        /// <summary>Drops empty, duplicate and unknown ids and caps. Returns whether the count changed.</summary>
        public bool Normalize(ICollection<string> roster)
        {
            // Keeps the first occurrence of each id in its original order. A null roster skips the
            // membership check. The result compares counts only: for example, ["a", "", "a", "x"]
            // with roster {a} becomes ["a"], changed because 4 != 1.
            int before = ids.Count;
            var seen = new HashSet<string>();
            var kept = new List<string>();
            foreach (string id in ids)
            {
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }
                if (roster != null && !roster.Contains(id))
                {
                    continue;
                }
                if (seen.Add(id) && kept.Count < Max)
                {
                    kept.Add(id);
                }
            }
            bool changed = kept.Count != before;
            ids = kept;
            return changed;
        }
    }

    /// <summary>One champion's record.</summary>
    public class ChampionRecord
    {
        /// <summary>Saw them, whether or not they were beaten.</summary>
        public bool met;

        /// <summary>Non-zero is the rune.</summary>
        public long firstWin;

        public int wins;
        public int losses;
        public int rematchWins;
        /// <summary>
        /// Unix seconds of the last win or loss; OnBattleEnd sets it on Won or Lost.
        /// </summary>
        public long lastBattle;
    }

    public class ChampionFile
    {
        public int v = 1;
        public Dictionary<string, ChampionRecord> records = new Dictionary<string, ChampionRecord>();
    }

    /// <summary>One item waiting in the trade outbox.</summary>
    public class OutboxItem
    {
        public string t;
        public long to;
        public string toName;
        public long at;
        public long lastSent;
        /// <summary>
        /// The whole creature record carried inline in the trade file.
        /// </summary>
        public RosterEntry entry;
    }

    /// <summary>One entry in the trade log.</summary>
    public class TradeLog
    {
        public const string Accepted = "accepted";
        public const string Done = "done";

        public string t;
        public long from;
        public long at;
        /// <summary>
        /// New entries, and stored ones that omit state, read as Accepted.
        /// </summary>
        public string state = Accepted;
    }

    public class TradeFile
    {
        public int v = 1;
        public List<OutboxItem> outbox = new List<OutboxItem>();
        public List<TradeLog> log = new List<TradeLog>();
    }

    /// <summary>Lifetime counters. One blob per character, written at most every few seconds rather
    /// than per event.</summary>
    public static class PlayerStats
    {
        /// <summary>
        /// Holds lifetime counters for the current character. Changes are applied in memory by Add
        /// and written by Flush at most once per five seconds of unscaled time, or straight away on
        /// Reset.
        /// </summary>
        private const string Key = "vcc_stats";
        private static StatsFile _file;
        private static Player _loadedFor;
        /// <summary>
        /// Set by any change and cleared by Flush; Tick only writes while it is set.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Unscaled time before which Tick will not flush again.
        /// </summary>
        private static float _nextWrite;

        /// <summary>
        /// Returns the live file. Without a player it returns a throwaway new StatsFile, so changes
        /// made to it are lost.
        /// </summary>
        public static StatsFile Now
        {
            get
            {
                Ensure();
                return _file ?? new StatsFile();
            }
        }

        /// <summary>Loads the blob for the current character. Returns false with no player.</summary>
        private static bool Ensure()
        {
            var p = Player.m_localPlayer;
            if (p == null)
            {
                _file = null;
                _loadedFor = null;
                return false;
            }
            if (_file != null && _loadedFor == p)
            {
                return true;
            }

            p.m_customData.TryGetValue(Key, out var payload);
            string bad;
            _file = Codec.DecodeStats(payload, out bad);
            if (bad != null)
            {
                SaveBackup.Unreadable(p, Key, payload, "Stats", bad);
            }
            // Stamps first play on a character with no stamp. It is not marked dirty, so it is
            // written with the next change that flushes.
            if (_file.firstPlayed == 0)
            {
                _file.firstPlayed = Codec.Now();
            }
            _loadedFor = p;
            return true;
        }

        /// <summary>Apply one event's increments.</summary>
        public static void Add(Action<StatsFile> change)
        {
            // Only marks the file dirty; the write happens at the next Tick past the gate or at an
            // explicit Flush.
            if (!Ensure())
            {
                return;
            }
            change(_file);
            _dirty = true;
        }

        /// <summary>Companion seconds accrue while anything is out.</summary>
        public static void Tick(float dt)
        {
            // Accrues companion time whenever CompanionManager reports any out, and marks the file
            // dirty each tick this happens.
            if (Companions.CompanionManager.OutCount > 0 && Ensure())
            {
                _file.companionSeconds += dt;
                _dirty = true;
            }
            // Gated on unscaled time, so a changed time scale does not stretch or shrink the
            // five-second window.
            if (!_dirty || Time.unscaledTime < _nextWrite)
            {
                return;
            }
            Flush();
        }

        public static void Flush()
        {
            if (!_dirty || !Ensure())
            {
                return;
            }
            // Direct calls bypass Tick's gate but still push the next Tick write five seconds out.
            _nextWrite = Time.unscaledTime + 5f;
            _dirty = false;
            // Ensure has just confirmed the local player, so this dereference has a target.
            Player.m_localPlayer.m_customData[Key] = Codec.Encode(_file);
        }

        /// <summary>Wipes this character's counters.</summary>
        public static void Reset()
        {
            if (!Ensure())
            {
                return;
            }
            // A fresh file stamped now, flushed at once instead of waiting for the gate.
            _file = new StatsFile { firstPlayed = Codec.Now() };
            _dirty = true;
            Flush();
        }
    }
}
