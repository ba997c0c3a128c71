/*
 * Writes a creature's custom stats into its ZDO. `Roll` handles a fresh wild spawn,
 * `RollBloodline` adds a bloodline to one already levelled, and `Force` sets level, stars or shiny
 * on demand. Each one writes the ZDO values first and then recomputes max health through
 * `Stats.MaxHealth`, since that reads what was just written. `Roll` and `Force` then rescale speed
 * through `ApplySpeed`.
 */
using System;
using UnityEngine;
using VCC.Core;

namespace VCC.Wild;

public static class WildInit
{
    // the owner writes a fresh spawn's stats once: everything follows from what is rolled here
    public static void Roll(VccCreature vc)
    {
        var c = vc.Character;
        var zdo = vc.Zdo;
        if (c == null || zdo == null)
            return;
        var species = CreatureCatalog.Get(vc.PrefabName);

        int level, floor;
        // A boss always gets its band minimum as both level and floor.
        if (species is { Boss: true })
        {
            level = floor = species.BandMin;
        }
        else
        {
            // The band is chosen from the species, then the biome at the creature's position, then
            // the default.
            var band = species?.Band
                       ?? CreatureCatalog.BandFor(Heightmap.FindBiome(c.transform.position))
                       ?? CreatureCatalog.DefaultBand;
            // The integer `Range` excludes its maximum, hence the +1: a 3–7 band yields 3 through
            // 7, with floor 3.
            level = UnityEngine.Random.Range(band.min, band.max + 1);
            floor = band.min;
        }

        // Only catalog species can be shiny. The chance combines the configured odds with a boost
        // based on species and position.
        var shiny = species != null && UnityEngine.Random.value < Core.ShinyMath.Chance(VccConfig.ShinyOdds.Value, ShinyBoost.MultiplierFor(species.Key, c.transform.position));
        // Read before max health changes. Only a creature at full health, within 0.01, is
        // refilled; others keep their current health.
        var heal = c.GetHealth() >= c.GetMaxHealth() - 0.01f;

        zdo.Set(ZdoKeys.Level, level);
        zdo.Set(ZdoKeys.Floor, floor);
        if (shiny)
            zdo.Set(ZdoKeys.Shiny, true);
        Bloodlines.RollInto(zdo);
        c.SetMaxHealth(Stats.MaxHealth(c, zdo));
        if (heal)
            c.SetHealth(c.GetMaxHealth());

        vc.ApplySpeed();

        if (shiny)
            VccLog.Info($"A shiny {vc.PrefabName} appeared (Lv {level}) at {c.transform.position}");
        VccLog.Debug($"Wild {vc.PrefabName}: Lv {level} (floor {floor}), stars {Stats.Stars(c)}, hp {c.GetMaxHealth():0}");
    }

    // gives an already levelled creature a bloodline, keeping its share of health
    public static void RollBloodline(VccCreature vc)
    {
        var c = vc.Character;
        var zdo = vc.Zdo;
        if (c == null || zdo == null || Bloodlines.Rolled(zdo))
            return;
        // The health fraction is kept: 50 of 100, with a new max of 140, becomes 70.
        var frac = c.GetHealthPercentage();
        Bloodlines.RollInto(zdo);
        c.SetMaxHealth(Stats.MaxHealth(c, zdo));
        c.SetHealth(c.GetMaxHealth() * frac);
    }

    public static void Force(Character c, int level = 0, int stars = -1, bool? shiny = null)
    {
        var view = c.m_nview;
        if (view == null || !view.IsValid())
            return;
        // Ownership is claimed so the ZDO writes below come from the owner.
        if (!view.IsOwner())
            view.ClaimOwnership();
        var zdo = view.GetZDO();
        if (stars >= 0)
            c.SetLevel(stars + 1);
        if (level > 0)
        {
            zdo.Set(ZdoKeys.Level, level);
            // A floor is written only if none is set yet, falling back to 1 for species missing
            // from the catalog.
            if (zdo.GetInt(ZdoKeys.Floor) <= 0)
                zdo.Set(ZdoKeys.Floor, CreatureCatalog.Get(Utils.GetPrefabName(c.gameObject))?.BandMin ?? 1);
        }

        if (shiny != null)
            zdo.Set(ZdoKeys.Shiny, shiny.Value);
        if (!Bloodlines.Rolled(zdo))
            Bloodlines.RollInto(zdo);
        c.SetMaxHealth(Stats.MaxHealth(c, zdo));
        // Unlike `Roll`, `Force` always refills health to the new maximum.
        c.SetHealth(c.GetMaxHealth());
        // Speeds change only if the creature carries a `VccCreature`.
        c.GetComponent<VccCreature>()?.ApplySpeed();
    }
}
