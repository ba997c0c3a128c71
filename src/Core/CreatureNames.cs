/*
 * Name resolves names in its fixed order. Override caches the table's names in a dictionary that
 * is rebuilt whenever Tables.Creatures returns a different creatures collection, compared by
 * reference. A, Plural and StripTags are string helpers for message text.
 */
using System.Collections.Generic;
using System.Text;

namespace VCC.Core
{
    // The readable name of a creature: the force list's own 'name' wins, else the game's
    // localized token, tags stripped, else the prefab name.
    public static class CreatureNames
    {
        private static Dictionary<string, string> _overrides;
        /// <summary>
        /// The collection instance the cache was built from. Any other instance triggers a rebuild,
        /// but edits inside the same instance are not seen.
        /// </summary>
        private static object _overridesFor;

        // The force list's own name for a creature, else null.
        public static string Override(string prefab)
        {
            var creatures = Tables.Creatures?.creatures;
            if (creatures == null || string.IsNullOrEmpty(prefab)) return null;
            if (_overrides == null || !ReferenceEquals(_overridesFor, creatures))
            {
                _overrides = new Dictionary<string, string>();
                foreach (var d in creatures)
                    if (!string.IsNullOrEmpty(d?.prefab) && !string.IsNullOrEmpty(d.name)) _overrides[d.prefab] = d.name;
                _overridesFor = creatures;
            }
            return _overrides.TryGetValue(prefab, out var n) ? n : null;
        }

        public static string Name(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return "?";
            if (Override(prefab) is string forced) return forced;

            var template = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            var c = template != null ? template.GetComponent<Character>() : null;
            if (c != null && Localization.instance != null)
            {
                var name = Localization.instance.Localize(c.m_name);
                // An empty result, or one starting with '[', is treated as an untranslated token
                // and skipped. This matches the catalog's debug-entry test.
                if (!string.IsNullOrEmpty(name) && !name.StartsWith("[")) return StripTags(name);
            }
            return prefab.Replace('_', ' ');
        }

        // English articles for names composed into sentences.
        public static string A(string name)
        {
            // Judged by the first letter only, e.g. "Ulv" becomes "an Ulv".
            return string.IsNullOrEmpty(name) ? name : (("AEIOUaeiou".IndexOf(name[0]) >= 0 ? "an " : "a ") + name);
        }

        public static string Plural(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            // The checks run in order and the first matching ending wins.
            if (name.EndsWith("f")) return name.Substring(0, name.Length - 1) + "ves";   // wolf → wolves
            if (name.EndsWith("s") || name.EndsWith("x") || name.EndsWith("sh") || name.EndsWith("ch")) return name + "es";
            // Example: "Fly" becomes "Flies", while "Grey" has a vowel before its y and becomes
            // "Greys".
            if (name.EndsWith("y") && name.Length > 1 && "aeiou".IndexOf(name[name.Length - 2]) < 0)
                return name.Substring(0, name.Length - 1) + "ies";
            return name + "s";
        }

        public static string StripTags(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf('<') < 0) return s;
            var sb = new StringBuilder(s.Length);
            bool inTag = false;
            // Drops everything from '<' up to the next '>', e.g. "<b>Neck</b>" becomes "Neck". A
            // '<' with no closing '>' drops the rest of the string.
            foreach (char ch in s)
            {
                if (ch == '<') inTag = true;
                else if (ch == '>') inTag = false;
                else if (!inTag) sb.Append(ch);
            }
            return sb.ToString();
        }
    }
}
