using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using BepInEx;

namespace VCC.Core {
    // ---------------------------------------------------------------------- on disk
    // The whole file. `_comment` is the file's own documentation and not part of the config.
    public class MovesFile {
        public string _comment;

        // Keyed by the Valheim item PREFAB name.
        public Dictionary<string, MoveOverride> items = new Dictionary<string, MoveOverride>();

        // Keyed by the CREATURE's prefab name, never its display name.
        public Dictionary<string, SpeciesMoveDef> species = new Dictionary<string, SpeciesMoveDef>();
    }

    // One move. Read it as a PATCH: every absent field means "leave it as the code gave it".
    public class MoveOverride {
        public string name;
        public string type;
        public string support;
        public bool hide;

        /// <summary>
        /// A value type cannot be absent, so -1 marks it. A real value of -1 cannot be set this
        /// way. `hide` has no such marker, so absent reads as false.
        /// </summary>
        public float power = -1f;    // -1 = absent
        public int unlock = -1;      // -1 = absent
        public int cooldown = -1;    // -1 = absent
        public float hitDelay = -1f; // -1 = absent

        public string trigger;
    }

    // A whole species record.
    public class SpeciesMoveDef {
        // Stands in for every move the species has that has no override of its own.
        public MoveOverride fallback;

        // Items this species must never use, by prefab name.
        public List<string> hide = new List<string>();
    }

    // ---------------------------------------------------------------------- naming
    // Move names worked out from item prefab names: the species' own names, filler words and
    // digit suffixes are dropped and what is left is split into known words.
    // Pure (no Unity, no game), so it can be unit-tested.
    public static class MoveNames {
        // Words a move can be made of; they also drive how a glued-together prefab word splits.
        static readonly string[] Words = {
            "ground", "slam", "tail", "swipe", "fire", "bolt", "ball", "frost", "ice", "poison", "spit",
            "claw", "bite", "punch", "kick", "throw", "stomp", "charge", "shoot", "shot", "spear", "sword",
            "axe", "club", "mace", "bow", "staff", "shield", "bash", "jump", "dive", "sting", "web",
            "breath", "nova", "beam", "roar", "swing", "log", "rock", "stone", "sap", "spike", "leap",
            "pounce", "slash", "stab", "smash", "crush", "hammer", "heal", "summon", "scream", "shout",
            "howl", "wave", "blast", "storm", "head", "butt", "horn", "gore", "ram", "lunge", "spin",
            "sweep", "drain", "life", "root", "vine", "spray", "acid", "tar", "flame", "lightning", "shock",
            "spirit", "ghost", "curse", "grab", "hug", "squeeze", "flap", "wing", "peck", "dart", "arrow",
            "lob", "hurl", "taunt", "cry", "bomb", "burst", "pulse", "ray", "orb", "rain", "meteor", "quake",
            "crash", "fist", "double", "triple", "heavy", "light", "quick", "big", "small", "jaw", "fang",
            "teeth", "trample", "rush", "tackle", "cold", "pincers", "cluster", "support", "buff", "poke",
            "rage", "combo", "flames", "claws", "antler", "shake", "body", "magic", "sand", "cloud", "back",
            "snow", "volley", "whip", "flurry", "drive", "fissure", "thrust", "cleave", "chain", "whirl",
            "horns", "hooves", "talons", "scratch", "feint", "great", "intense", "flying"
        };

        static readonly HashSet<string> Filler = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "attack", "attacks", "atk", "base", "default", "h", "v", "l", "r", "left", "right", "melee",
            "weapon", "npc", "item", "dmg", "damage", "the", "lvl", "level", "monster", "creature", "enemy",
            "ai", "aoe", "imp", "staff", "projectile", "proj", "spawn", "mob", "unarmed", "player", "baby",
            "young", "cub", "calf", "mage", "dw", "ashlands", "deepnorth", "frozen", "elite"
        };

        // Actions that are not attacks.
        static readonly string[] Utility = { "taunt", "takeoff", "take_off", "land", "teleport", "call", "summon", "spawn", "idle", "flee", "dodge", "dodger" };

        // True when any word of the prefab names a utility action rather than an attack.
        public static bool IsUtility(string itemPrefab) {
            if (string.IsNullOrEmpty(itemPrefab)) return false;
            foreach (var p in Split(itemPrefab)) {
                // Trailing digits are trimmed so "Taunt2" matches. Matching is on whole words, so
                // "landing" is not "land".
                string w = p.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9').ToLowerInvariant();
                foreach (var u in Utility) if (w == u) return true;
            }
            return false;
        }

        static readonly HashSet<string> MoveWords = new HashSet<string>(Words, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One-letter words are left out. Longest first, so "flames" is tried before "flame".
        /// Filler is included so a filler word glued inside a token still splits off and is then
        /// dropped.
        /// </summary>
        static readonly string[] Pieces = Words.Concat(Filler).Where(w => w.Length > 1).Distinct()
                                               .OrderByDescending(w => w.Length).ToArray();

        // From the item prefab alone, knowing what the rest of the species is called.
        public static string FromPrefab(string itemPrefab, string speciesPrefab,
                                         ICollection<string> creatureNames = null) {
            if (string.IsNullOrEmpty(itemPrefab)) return null;
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(speciesPrefab)) {
                names.Add(speciesPrefab);
                // Parts of the species name that are also move words are not treated as names, so
                // they can still appear in the move.
                foreach (var p in Split(speciesPrefab)) if (!MoveWords.Contains(p)) names.Add(p);
            }
            if (creatureNames != null)
                foreach (var n in creatureNames) if (!MoveWords.Contains(n)) names.Add(n);

            string initials = string.IsNullOrEmpty(speciesPrefab) ? ""
                : new string(Split(speciesPrefab).Where(t => t.Length > 0).Select(t => char.ToLowerInvariant(t[0])).ToArray());

            var kept = new List<string>();
            foreach (var raw in Split(itemPrefab)) {
                string p = raw.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9').ToLowerInvariant();
                // A token that is a whole name or a filler word is dropped outright.
                if (p.Length == 0 || names.Contains(p) || Filler.Contains(p)) continue;
                // Initials glued on the front: "dcslam" is Dvergr Chieftain's Slam.
                if (initials.Length >= 2 && p == initials) continue;
                // A species name glued onto a word is dropped too: draugr_axe_throw is still Axe Throw.
                string rest = StripNames(p, names);
                if (rest.Length == 0) continue;
                foreach (var w in Segment(rest))
                    if (!Filler.Contains(w) && !names.Contains(w) && !kept.Contains(w)) kept.Add(w);
            }
            // Null lets Generate fall through to the next source.
            if (kept.Count == 0) return null;
            return string.Join(" ", kept.Select(Title));
        }

        // Remove any species NAME (prefab or display) that is glued onto either end of the word,
        // recursively ("DraugrAxeThrow" -> "AxeThrow").
        // Minimum name length: a shorter name is never stripped, so "Killer Bee" keeps its Bee.
        const int MinNameLength = 4;

        static string StripNames(string token, HashSet<string> names) {
            foreach (var n in names) {
                string nl = n.ToLowerInvariant();
                // A token no longer than the name is left alone; an exact name was already dropped
                // before this. Each recursion shortens the token, so it ends.
                if (nl.Length < MinNameLength || token.Length <= nl.Length) continue;
                if (token.StartsWith(nl)) return StripNames(token.Substring(nl.Length), names);
                if (token.EndsWith(nl))   return StripNames(token.Substring(0, token.Length - nl.Length), names);
            }
            return token;
        }

        // The game's own name for the move. Junk shapes are dropped: a [bracket], an unlocalised
        // $token, anything with a digit, or a single all-lowercase or all-uppercase word.
        public static string FromGame(string gameName, string speciesPrefab,
                                       ICollection<string> creatureNames = null) {
            if (string.IsNullOrEmpty(gameName)) return null;
            string g = gameName.Trim();
            // A name that passes these checks still goes through the same cleanup as a prefab
            // name.
            if (g.StartsWith("[") || g.Contains("$") || g.Any(char.IsDigit)) return null;
            // "BITE" and "bite" are rejected; "Bite" and "Frost Bite" pass.
            if (!g.Contains(" ") && (g == g.ToLowerInvariant() || g == g.ToUpperInvariant())) return null;
            return FromPrefab(g, speciesPrefab, creatureNames);
        }

        // A plain name for a move of the given type, melee or ranged.
        public static string FromType(int type, bool ranged) {
            switch (type) {
                case BattleMath.Blunt: return ranged ? "Hurl"        : "Slam";
                case BattleMath.Slash: return ranged ? "Razor Throw" : "Claw";
                case BattleMath.Pierce: return ranged ? "Shot"        : "Bite";
                case BattleMath.Chop: return "Chop";
                case BattleMath.Pickaxe: return "Smash";
                case BattleMath.Fire: return ranged ? "Fire Bolt"   : "Ember";
                case BattleMath.Frost: return ranged ? "Frost Breath": "Frost Bite";
                case BattleMath.Lightning: return ranged ? "Bolt"        : "Shock";
                case BattleMath.Poison: return ranged ? "Spit"        : "Venom";
                case BattleMath.Spirit: return ranged ? "Wisp"        : "Haunt";
                default: return ranged ? "Throw"      : "Tackle";
            }
        }

        /// <summary>
        /// Prefab first, then the game's name, then the type. FromType never returns null, so
        /// neither does this.
        /// </summary>
        public static string Generate(string gameName, string itemPrefab, string speciesPrefab,
                                       int type, bool ranged, ICollection<string> creatureNames = null) =>
            FromPrefab(itemPrefab, speciesPrefab, creatureNames)
            ?? FromGame(gameName, speciesPrefab, creatureNames)
            ?? FromType(type, ranged);

        // Two attacks by the same name are made distinct, in order: Pounce, Pounce II.
        public static List<string> Unique(IEnumerable<string> names) {
            var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var outList = new List<string>();
            foreach (var n in names) {
                // A new name leaves k at 0. The match ignores case, so "pounce" after "Pounce"
                // becomes "pounce II". Past V the suffix is a plain number, e.g. "Pounce 6".
                seen.TryGetValue(n, out int k);
                seen[n] = k + 1;
                outList.Add(k == 0 ? n : n + " " + Roman(k + 1));
            }
            return outList;
        }

        // The type's display name; "Normal" when out of range.
        public static string TypeLabel(int type) {
            // Guards the bounds of BattleMath.TypeNames.
            if (type < 0 || type >= BattleMath.TypeNames.Length) return "Normal";
            return BattleMath.TypeNames[type];
        }

        // The type's colour, as a rich-text hex code.
        public static string TypeColor(int type) {
            // Any type not listed gets the grey #cccccc.
            switch (type) {
                case BattleMath.Blunt: return "#d0a868";
                case BattleMath.Slash: return "#e6e6e6";
                case BattleMath.Pierce: return "#b9d98a";
                case BattleMath.Chop: return "#b08458";
                case BattleMath.Pickaxe: return "#a3aab0";
                case BattleMath.Fire: return "#ff7a3c";
                case BattleMath.Frost: return "#8fd8ff";
                case BattleMath.Lightning: return "#ffe24a";
                case BattleMath.Poison: return "#8ed04a";
                case BattleMath.Spirit: return "#c9a0ff";
                default: return "#cccccc";
            }
        }

        // Longest-piece-first segmentation: "frostslam" -> frost/slam. Returns null rather than
        // one opaque token when nothing fits, so the caller can decide.
        static List<string> SegmentFrom(string s, int start) {
            if (start == s.Length) return new List<string>();
            // The first piece whose remainder also splits wins. Otherwise it backtracks to shorter
            // pieces.
            foreach (var piece in Pieces) {
                if (start + piece.Length > s.Length) continue;
                // The comparison is ordinal, so the token must already be lowercase, as FromPrefab
                // makes it; Words and Filler are all lowercase.
                if (string.CompareOrdinal(s, start, piece, 0, piece.Length) != 0) continue;
                var rest = SegmentFrom(s, start + piece.Length);
                if (rest != null) { rest.Insert(0, piece); return rest; }
            }
            return null;
        }

        // The token split into known pieces, or the whole token when it does not split.
        static IEnumerable<string> Segment(string token) {
            // An unknown word is kept whole rather than lost.
            return (SegmentFrom(token, 0) ?? new List<string> { token });
        }

        static string Title(string w) => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w.Substring(1);
        static string Roman(int n) => n == 2 ? "II" : n == 3 ? "III" : n == 4 ? "IV" : n == 5 ? "V" : n.ToString();

        // Split "DethSpawnSlamHead_1" into words, case/separator aware.
        static IEnumerable<string> Split(string s) {
            var words = new List<string>();
            var cur = new StringBuilder();
            for (int i = 0; i < s.Length; i++) {
                char ch = s[i];
                // Separators end the current word and are never part of one.
                if (ch == '_' || ch == '-' || ch == ' ' || ch == '(' || ch == ')' || ch == ':') {
                    if (cur.Length > 0) words.Add(cur.ToString());
                    cur.Clear();
                    continue;
                }
                char prev = i > 0 ? s[i - 1] : ' ';
                char next = i + 1 < s.Length ? s[i + 1] : ' ';
                // A boundary is lower to upper ("SlamHead"), the end of a capital run before a
                // lowercase letter ("DCSlam" gives DC, Slam), or a switch between letter and digit
                // ("Head1"). So "DethSpawnSlamHead_1" gives Deth, Spawn, Slam, Head, 1.
                bool boundary = i > 0 && ((char.IsUpper(ch) &&
                                            (char.IsLower(prev) || char.IsDigit(prev) ||
                                             (char.IsUpper(prev) && char.IsLower(next))))
                                          || (char.IsDigit(ch) != char.IsDigit(prev) && (char.IsLetter(prev) || char.IsLetter(ch))));
                if (boundary) {
                    if (cur.Length > 0) words.Add(cur.ToString());
                    cur.Clear();
                }
                cur.Append(ch);
            }
            if (cur.Length > 0) words.Add(cur.ToString());
            return words;
        }
    }
}
