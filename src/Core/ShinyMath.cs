using System;
using System.Collections.Generic;

namespace VCC.Core
{
    /// <summary>
    /// Worked Chance: odds 4096 with multiplier 2 gives 2/4096, one in 2048. A multiplier under 1
    /// counts as 1. Odds of zero or less count as 1, which makes the chance certain.
    /// </summary>
    public static class ShinyMath
    {
        // A combo counts once the run of one species has reached its length.
        public static bool ComboActive(int combo, int comboLength) =>
            comboLength > 0 && combo >= comboLength;

        // What the combo becomes after a catch. A new species starts it over;
        // the same species carries on.
        public static int NextCombo(string comboSpecies, int combo, string caught)
            => !string.IsNullOrEmpty(comboSpecies) && comboSpecies == caught
                ? Math.Max(0, combo) + 1
                : 1;

        // How much the odds improve. A bonus below zero counts as none, and the
        // charm never makes the odds worse.
        public static float Multiplier(bool comboActive, float comboBonus, bool biomeComplete, float biomeBonus, float charm = 1f)
            => (1 + (comboActive ? Math.Max(0, comboBonus) : 0f) + (biomeComplete ? Math.Max(0, biomeBonus) : 0f)) * Math.Max(1f, charm);

        // The Charm's upkeep: every needed species not yet caught.
        public static int CharmMissing(IEnumerable<string> needed, ICollection<string> caught)
        {
            int missing = 0;
            // A species listed twice in needed counts as missing twice.
            foreach (string key in needed)
            {
                // Uses the collection's own equality, so a case-sensitive set tells keys apart by
                // case.
                if (!caught.Contains(key))
                    missing++;
            }
            return missing;
        }

        // The chance of a shiny: one in odds, improved by the multiplier, never
        // above certain.
        public static float Chance(int odds, float multiplier)
            => Math.Min(1f, Math.Max(1f, multiplier) / Math.Max(1, odds));
    }
}
