/*
 * Checks the tables that Tables loads. After a Reload, each of the eight gives content from its
 * embedded copy, and a JSON file of the same name in VccLog.DataDir takes a table's place. The
 * override test always deletes its file and reloads in finally, so later tests see the embedded
 * tables again.
 */
using System;
using System.IO;
using System.Linq;
using VCC.Core;
using Xunit;

namespace VCC.Tests.Data
{
    /// <summary>The eight embedded tables, and override files in the data folder.</summary>
    public class DataTablesTests
    {
        static string Captured(Action a)
        {
            // Swaps the console writer for a StringWriter while the action runs and restores the
            // old one even if the action throws, then returns what was printed.
            var old = System.Console.Out;
            var sw = new StringWriter();
            System.Console.SetOut(sw);
            try { a(); }
            finally { System.Console.SetOut(old); }
            return sw.ToString();
        }

        [Fact]
        public void EachTableLoadsFromItsEmbeddedCopy()
        {
            Play.Boot();
            Tables.Reload();
            Assert.Equal(new[] { 1, 2, 3 }, Tables.Bands.biomes.Select(b => b.tier).OrderBy(t => t).ToArray());
            Assert.Contains(Tables.Creatures.creatures, c => c.prefab == "Boar_piggy" && c.grows == "Boar");
            Assert.Contains(Tables.Creatures.creatures, c => c.boss);
            Assert.True(Tables.Items.orbs.Count >= 2 && Tables.Items.orbs.All(o => o.id.StartsWith("VCC_Orb")));
            Assert.Contains(Tables.Items.care, c => c.kind == "salve" && c.id.StartsWith("VCC_Salve"));
            Assert.Contains(Tables.Items.care, c => c.kind == "revive" && c.id.StartsWith("VCC_Revive"));
            Assert.NotEmpty(Tables.Items.essence.tiers);
            Assert.NotNull(Tables.Items.breeding.den.id);
            Assert.NotEmpty(Tables.Moves.items);
            Assert.True(Tables.Stats.bloodlines.Count >= 2);
            Assert.NotEmpty(Tables.Abilities.species);
            Assert.Contains("Lox", Tables.Mounts.mounts.Keys);
            Assert.NotEmpty(Tables.Mounts.saddles);
            // There is one champion per biome band, each with a team of exactly three.
            Assert.Equal(Tables.Bands.biomes.Count, Tables.Champions.champions.Count);
            Assert.All(Tables.Champions.champions, c => Assert.Equal(3, c.team.Count));
        }

        [Fact]
        public void AnOverrideReplacesTheWholeTableAndABrokenOneLeavesItEmpty()
        {
            Play.Boot();
            string path = Path.Combine(VccLog.DataDir, "bands.json");
            try
            {
                File.WriteAllText(path, "{ \"biomes\": [ { \"biome\": \"Swamp\", \"tier\": 7, \"min\": 1, \"max\": 2 } ] }");
                Tables.Reload();
                var only = Assert.Single(Tables.Bands.biomes);
                Assert.Equal(7, only.tier);
                // bossCatchRate, which the override leaves out, still reads 0.04.
                Assert.Equal(0.04f, Tables.Bands.bossCatchRate);

                File.WriteAllText(path, "{ \"biomes\": [ oops");
                Tables.Reload();
                // The failure line is expected while the table is read inside Captured, after
                // Reload has returned; the table then holds no biomes.
                string log = Captured(() => Assert.Empty(Tables.Bands.biomes));
                Assert.Contains("failed to load bands.json", log);
            }
            finally
            {
                File.Delete(path);
                Tables.Reload();
            }
            // With the file gone, the reload brings back the three embedded bands.
            Assert.Equal(3, Tables.Bands.biomes.Count);
        }
    }
}
