using System;
using System.Collections.Generic;
using System.Linq;

namespace VCC.Core
{
    public static class PartyRules
    {
        // Every word of the query must turn up in one of the fields, in any case.
        public static bool Matches(string query, IEnumerable<string> fields)
        {
            // An empty or blank query matches everything.
            if (string.IsNullOrWhiteSpace(query)) return true;
            var words = query.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var present = fields.Where(f => !string.IsNullOrEmpty(f)).ToList();
            // Words are substrings and may match different fields. "wolf 5" matches the fields
            // "Grey Wolf" and "lvl 5".
            return words.All(w => present.Any(f => f.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        public static bool Matches(string query, params string[] fields) => Matches(query, (IEnumerable<string>)fields);

        // Why a companion can't be released, or null if it can.
        public static string CantRelease(bool locked, bool isOut, bool atDen, bool trading)
        {
            // When several apply, the reason checked first wins.
            if (locked) return "locked";
            if (isOut) return "out";
            if (atDen) return "at a den";
            if (trading) return "being traded";
            return null;
        }

        // "3 locked, 1 out": each reason with its count, the most common first.
        public static string Skipped(IEnumerable<string> reasons)
        {
            var counts = new Dictionary<string, int>();
            var order = new List<string>();
            foreach (var reason in reasons)
            {
                if (string.IsNullOrEmpty(reason)) continue;
                if (!counts.ContainsKey(reason))
                {
                    counts[reason] = 0;
                    order.Add(reason);
                }
                counts[reason]++;
            }
            // Equal counts fall back to ordinal order. Three "locked", one "out" and one "at a
            // den" give "3 locked, 1 at a den, 1 out". No reasons give "".
            order.Sort((a, b) => counts[b] == counts[a]
                ? string.CompareOrdinal(a, b)
                : counts[b].CompareTo(counts[a]));
            return string.Join(", ", order.Select(r => string.Format("{0} {1}", counts[r], r)));
        }
    }
}
