using System;
using System.Collections.Generic;
using System.Linq;
using VCC.Core;
using VCC.Wild;

namespace VCC.Data
{
    /// <summary>
    /// The player's team: owned creatures kept in the player's custom data under
    /// vcc_roster, as one small string.
    /// </summary>
    public static class Roster
    {
        /// <summary>
        /// Keeps the team under this key in the player's custom data; Flush overwrites it with the
        /// full encoded team each time.
        /// </summary>
        const string Key = "vcc_roster";
        /// <summary>
        /// Kept apart from the team, so changing the selection never rewrites the team data.
        /// </summary>
        const string SelectedKey = "vcc_selected";

        static RosterFile _file;
        static Player _loadedFor;
        static bool _dirty;
        static float _nextWrite;

        /// <summary>Raised whenever the team or the selected creature changes.</summary>
        public static event Action Changed;

        public static List<RosterEntry> Entries
        {
            // With no player this is a fresh empty list, so anything added to it is lost.
            get { Ensure(); return _file?.entries ?? new List<RosterEntry>(); }
        }

        public static int Count => Entries.Count;
        public static bool Loaded => Ensure();

        /// <summary>
        /// Reloads whenever the local player object changes. It returns false with no player, and
        /// every mutator then does nothing.
        /// </summary>
        static bool Ensure()
        {
            Player p = Player.m_localPlayer;
            if (p == null) { _file = null; _loadedFor = null; return false; }
            // Compares by reference: a different player object forces a fresh decode even when the
            // data is already loaded.
            if (_file != null && ReferenceEquals(_loadedFor, p)) return true;

            p.m_customData.TryGetValue(Key, out string raw);
            _file = Codec.DecodeRoster(raw, out string error);
            // The unreadable blob goes aside under its own key. The main key keeps the raw data
            // until the next Flush writes the new team over it.
            if (error != null) SaveBackup.Unreadable(p, Key, raw, "Roster", error);
            _loadedFor = p;

            bool changed = false;
            // Upgrading older entries in place needs a save, or the upgrade is redone on every
            // load.
            foreach (var e in _file.entries) changed |= Bloodlines.Ensure(e);
            if (changed) Save();
            return true;
        }

        /// <summary>
        /// Only marks the team dirty and notifies listeners. The write happens in Flush, at most
        /// once per five seconds through Tick.
        /// </summary>
        public static void Save()
        {
            Player p = Player.m_localPlayer;
            if (p == null || _file == null || !ReferenceEquals(_loadedFor, p)) return;
            _dirty = true;
            Changed?.Invoke();
        }

        /// <summary>Write now, not at the next throttle tick — for actions the
        /// player confirmed (remove, clear): a log-out in the 5s window must not
        /// silently revive what they let go of.</summary>
        public static void SaveNow() { Save(); Flush(); }

        public static void Flush()
        {
            Player p = Player.m_localPlayer;
            if (!_dirty || p == null || _file == null || !ReferenceEquals(_loadedFor, p)) return;
            _dirty = false;
            // Sets the throttle window: Tick will not write again until five seconds after this
            // write.
            _nextWrite = UnityEngine.Time.unscaledTime + 5f;
            p.m_customData[Key] = Codec.Encode(_file);
        }

        public static void Tick()
        {
            if (_dirty && UnityEngine.Time.unscaledTime >= _nextWrite) Flush();
        }

        public static RosterEntry Get(string id)
            => string.IsNullOrEmpty(id) ? null : Entries.FirstOrDefault(e => e.id == id);

        public static RosterEntry Add(string prefab, int level, int floor, int stars, bool shiny, string biome)
        {
            if (!Ensure()) return null;
            long now = Codec.Now();
            var e = new RosterEntry
            {
                id = Codec.NewId(), prefab = prefab,
                lvl = Math.Max(1, level), floor = Math.Max(1, floor),
                stars = Math.Max(0, stars), shiny = shiny,
                hp = 1f, restSince = now, caught = now, biome = biome,
            };
            _file.entries.Add(e);
            // The first creature collected becomes the active one.
            if (Selected == null) Selected = e;
            Save();
            return e;
        }

        public static bool Remove(string id)
        {
            if (!Ensure()) return false;
            // Removal does not clear the stored selection; the Selected getter falls back to the
            // first entry when that id is gone.
            int n = _file.entries.RemoveAll(e => e.id == id);
            if (n > 0) Save();
            return n > 0;
        }

        /// <summary>Re-add a previously removed entry (undo toast). No-op when it
        /// already exists.</summary>
        public static bool Insert(RosterEntry e)
        {
            if (!Ensure() || e == null || string.IsNullOrEmpty(e.id) || _file.entries.Exists(x => x.id == e.id))
                return false;
            _file.entries.Add(e);
            Save();
            return true;
        }

        /// <summary>Remove several at once; one save.</summary>
        public static int RemoveMany(ICollection<string> ids)
        {
            if (!Ensure() || ids == null || ids.Count == 0) return 0;
            var set = new HashSet<string>(ids);
            int n = _file.entries.RemoveAll(e => set.Contains(e.id));
            if (n > 0) Save();
            return n;
        }

        public static void Clear()
        {
            if (!Ensure()) return;
            _file.entries.Clear();
            Save();
        }

        /// <summary>The active creature; null when the team is empty (the player is
        /// deliberately creatureless until something is collected).</summary>
        public static RosterEntry Selected
        {
            get
            {
                Player p = Player.m_localPlayer;
                if (p == null) return null;
                p.m_customData.TryGetValue(SelectedKey, out string id);
                // A stale or missing id falls back to the first creature, and null only when the
                // team is empty.
                return Get(id) ?? Entries.FirstOrDefault();
            }
            set
            {
                Player p = Player.m_localPlayer;
                if (p == null) return;
                if (value == null) p.m_customData.Remove(SelectedKey);
                else p.m_customData[SelectedKey] = value.id;
                Changed?.Invoke();
            }
        }

        public static bool Full => Count >= VccConfig.RosterCapacity.Value;
    }


    /// <summary>Never lose a player's save to a bad decode: copy the unreadable data
    /// to a *_unreadable_* key. Capped per key.</summary>
    public static class SaveBackup
    {
        const int Keep = 3;

        /// <summary>Copy aside an unreadable blob and say so — never silently lose saved data.</summary>
        public static void Unreadable(Player p, string key, string json, string what, string err)
        {
            // An empty or missing blob has nothing to preserve, so no backup is made.
            if (p == null || string.IsNullOrEmpty(json)) return;
            var ts = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            p.m_customData[key + "_unreadable_" + ts] = json;

            // The timestamp format sorts correctly as plain text, so ordinal descending order puts
            // the newest first. Skipping three leaves only older copies to delete.
            var old = p.m_customData.Keys
                .Where(k => k.StartsWith(key + "_unreadable", StringComparison.Ordinal))
                .OrderByDescending(k => k, StringComparer.Ordinal)
                .Skip(Keep).ToList();
            foreach (var k in old) p.m_customData.Remove(k);

            VccLog.Error($"{what}: couldn't read the saved data ({err}); it was kept as {key}_unreadable_{ts} and a new one started.");
        }
    }
}
