using System.Linq;
using VCC.Catching;
using VCC.Core;
using VCC.Data;
using UnityEngine;

namespace VCC.Wild
{
    /// <summary>
    /// What pushes a spawn toward shiny, per player, stacking with the shiny charm: a catch combo of
    /// the same species held for the configured length, and having completed the biome the spawn is in.
    /// A different species breaks the combo.
    /// </summary>
    public static class ShinyBoost
    {
        public static float MultiplierFor(string speciesKey, Vector3 pos)
        {
            Data.StatsFile s = PlayerStats.Now;
            // A combo only counts toward a spawn of the species it was built on; no stats file
            // means no combo.
            int combo = s != null && s.comboSpecies == speciesKey ? s.combo : 0;
            string biome = BiomeAt(pos);
            return ShinyMath.Multiplier(
                ShinyMath.ComboActive(combo, VccConfig.ShinyComboLength.Value), VccConfig.ShinyComboBonus.Value,
                biome != null && IsComplete(biome), VccConfig.BiomeCompleteShinyBonus.Value,
                ShinyCharm.Near(pos) ? VccConfig.ShinyCharmMultiplier.Value : 1f);
        }

        /// <summary>
        /// Null when the biome has no band.
        /// </summary>
        public static string BiomeAt(Vector3 pos) => CreatureCatalog.BandFor(Heightmap.FindBiome(pos))?.biome;

        /// <summary>
        /// Every non-boss species listed under this biome caught at least once. A biome with none is
        /// vacuously no.
        /// </summary>
        public static bool IsComplete(string biome)
        {
            if (string.IsNullOrEmpty(biome)) return false;
            bool any = false;
            foreach (Species sp in CreatureCatalog.Listed)
            {
                if (sp.Boss || sp.Band == null || sp.Band.biome != biome) continue;
                any = true;
                // A species with no compendium entry counts as uncaught.
                if (!(Compendium.Get(sp.Key)?.caught > 0)) return false;
            }
            return any;
        }

        /// <summary>How many biomes are complete, for the header.</summary>
        public static int CompleteCount() => Tables.Bands.biomes.Count(b => IsComplete(b.biome));

        /// <summary>
        /// A creature was caught: advance or break the combo and announce it, and announce a biome that
        /// this catch completed. The combo does not lapse with time, only when a different species is
        /// caught.
        /// </summary>
        public static void OnCatch(Player p, string speciesKey, bool biomeWasComplete)
        {
            // The old species and count are read before the update so a broken combo can still be
            // named.
            Data.StatsFile before = PlayerStats.Now;
            if (before == null) return;
            string oldSpecies = before.comboSpecies;
            int oldCombo = before.combo;
            int next = ShinyMath.NextCombo(oldSpecies, oldCombo, speciesKey);

            PlayerStats.Add(st =>
            {
                st.comboSpecies = speciesKey;
                st.combo = next;
                if (next > st.bestCombo) { st.bestCombo = next; st.bestComboSpecies = speciesKey; }
            });

            int length = VccConfig.ShinyComboLength.Value;
            string species = CreatureNames.Name(speciesKey);
            float pct = VccConfig.ShinyComboBonus.Value;

            // Only a combo of 2 or more is announced as broken; a first catch with no earlier
            // species says nothing.
            if (next == 1 && oldCombo >= 2 && !string.IsNullOrEmpty(oldSpecies))
                p.Message(MessageHud.MessageType.TopLeft, $"Your {CreatureNames.Name(oldSpecies)} combo ({oldCombo}) is broken.");

            // A length of 0 or a bonus of 0 turns the combo messages off; a single catch is never
            // announced.
            if (length > 0 && pct > 0f && next >= 2)
            {
                if (next < length)
                    p.Message(MessageHud.MessageType.TopLeft, $"Catch combo: {next} {species} in a row. {length - next} more and shiny {species} turn up more often.");
                else if (next == length)
                    p.Message(MessageHud.MessageType.TopLeft, $"<color=#ff9ef5>Catch combo {next}! Shiny {species} are {pct:0%} likelier while it lasts.</color>");
                else
                    p.Message(MessageHud.MessageType.TopLeft, $"Catch combo: {next} {species} <color=#ff9ef5>(shinies +{pct:0%})</color>.");
            }

            Species caught = CreatureCatalog.Get(speciesKey);
            string biome = caught != null && !caught.Boss ? caught.Band?.biome : null;
            // Fires only on the catch that turns the biome from incomplete to complete; boss
            // catches never do.
            if (biome != null && !biomeWasComplete && IsComplete(biome) && VccConfig.BiomeCompleteShinyBonus.Value > 0f)
                p.Message(MessageHud.MessageType.TopLeft,
                    $"<color=#ff9ef5>{caught.BiomeName} complete!</color>\nShinies are {VccConfig.BiomeCompleteShinyBonus.Value:0%} likelier in the {caught.BiomeName} from now on.");
        }
    }
}
