/*
 * Builds display strings: star runs, rarity names and colors wrapped in rich-text color tags, and
 * time spans in clock, spelled-out and abbreviated forms.
 */
using System;

namespace VCC.Core
{
    /// <summary>Small formatting helpers.</summary>
    public static class Text
    {
        /// <summary>0-5 star rating as a yellow run, empty string for 0.</summary>
        public static string Stars(int stars)
        {
            // Zero or negative gives an empty string, and anything above five is capped at five
            // stars; the leading space separates the run from preceding text.
            if (stars <= 0)
                return "";
            return " <color=#ffcc33>" + new string('★', Math.Min(stars, 5)) + "</color>";
        }

        public const string ShinyColor = "#ff9ef5";

        public const string LevelColor = "#ffd966";

        /// <summary>m:ss or h:mm:ss for a countdown/elapsed span.</summary>
        public static string Duration(long seconds)
        {
            if (seconds < 0)
                seconds = 0;
            // With negatives already clamped to zero, 45 gives "45s"; 3725 gives h=1, m=2, s=5 and
            // "1:02:05"; 125 gives "2:05".
            if (seconds < 60)
                return seconds + "s";
            long h = seconds / 3600;
            long m = seconds / 60 % 60;
            long s = seconds % 60;
            return h > 0
                ? string.Format("{0}:{1:00}:{2:00}", h, m, s)
                : string.Format("{0}:{1:00}", m, s);
        }

        /// <summary>Spelled-out span: "8 hours 20 minutes", "45 minutes". Second precision only below a minute.</summary>
        public static string Words(double seconds)
        {
            string Unit(long n, string unit) => n == 1 ? $"1 {unit}" : $"{n} {unit}s";
            long total = (long)Math.Round(Math.Max(0, seconds));
            if (total < 60)
                return Unit(total, "second");
            // Adding 30 before dividing rounds to the nearest minute and drops the seconds: 89 s
            // gives 1 minute; 30020 s gives 500 min, so h=8, min=20 and "8 hours 20 minutes"; 3599
            // s rounds up to "1 hour".
            long m = (total + 30) / 60;
            long h = m / 60;
            long min = m % 60;
            if (h == 0)
                return Unit(min, "minute");
            return min == 0 ? Unit(h, "hour") : Unit(h, "hour") + " " + Unit(min, "minute");
        }

        /// <summary>Compact span: "45s", "5 min", "8 h 20 min".</summary>
        public static string Brief(double seconds)
        {
            long total = (long)Math.Round(Math.Max(0, seconds));
            if (total < 60)
                return total + "s";
            long m = (total + 30) / 60;
            long h = m / 60;
            long min = m % 60;
            if (h == 0)
                return min + " min";
            return min == 0 ? h + " h" : $"{h} h {min} min";
        }

        /// <summary>"Common"/"Uncommon"/"Rare" by star count.</summary>
        public static string Rarity(int stars) => stars <= 0 ? "Common" : (stars == 1 ? "Uncommon" : "Rare");

        /// <summary>
        /// Uses the same thresholds as Rarity, and the Rare color is the one Stars uses.
        /// </summary>
        public static string RarityColor(int stars) => stars <= 0 ? "#d9d9d9" : (stars == 1 ? "#7fd4ff" : "#ffcc33");
    }
}
