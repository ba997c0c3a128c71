using System;
using System.Collections.Generic;
using System.Linq;
using VCC.Core;
using VCC.Data;

namespace VCC.Wild
{
    /// <summary>
    /// A creature's bloodline and signed stat variation, kept in its ZDO and on roster entries.
    /// Rolled the first time a creature is seen, filled in from a stable seed where missing, and
    /// inherited from both parents when one is bred.
    /// </summary>
    public static class Bloodlines
    {
        /// <summary>
        /// Built lazily from the stats table on first read of All; Clear drops both caches so the
        /// next read rebuilds them.
        /// </summary>
        static List<BloodlineDef> _all;
        static Dictionary<string, BloodlineDef> _byId;

        public static void Clear() { _all = null; _byId = null; }

        public static List<BloodlineDef> All
        {
            get
            {
                if (_all != null) return _all;
                _all = new List<BloodlineDef>(Tables.Stats.bloodlines ?? new List<BloodlineDef>());
                _all.RemoveAll(b => b == null || string.IsNullOrEmpty(b.id));
                if (_all.Count == 0) _all.Add(Builtin); // a config mangled out of shape still rolls
                // A duplicated id keeps both entries in _all, so Roll can return either, but Get
                // returns only the last one listed.
                _byId = new Dictionary<string, BloodlineDef>();
                foreach (BloodlineDef b in _all) _byId[b.id] = b;
                return _all;
            }
        }

        public static BloodlineDef Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Touching All builds _byId, which is null until the first read.
            _ = All;
            return _byId.TryGetValue(id, out BloodlineDef b) ? b : null;
        }

        public static Stat? Up(BloodlineDef b) => b == null ? null : BloodlineMath.Parse(b.up);
        public static Stat? Down(BloodlineDef b) => b == null ? null : BloodlineMath.Parse(b.down);
        public static float Growth(BloodlineDef b, Stat s) => BloodlineMath.Growth(s, Up(b), Down(b), VccConfig.BloodlineGrowth.Value);

        /// <summary>The variation band, as a whole-percent count for the math.</summary>
        public static int MaxVar => UnityEngine.Mathf.Clamp(
            UnityEngine.Mathf.RoundToInt(VccConfig.StatVariation.Value * 100f), 0, 50);

        /// <summary>
        /// The weighted pick. A config whose weights add up to nothing falls back to the first
        /// bloodline. rng is [0,1).
        /// </summary>
        public static BloodlineDef Roll(Func<double> rng)
        {
            List<BloodlineDef> all = All;
            float total = all.Sum(b => UnityEngine.Mathf.Max(0f, b.weight));
            // All is never empty (the builtin is added), so all[0] always exists.
            if (total <= 0f) return all[0];
            // rng is below 1, so x stays below total. With weights 3 and 1 and rng 0.8: x = 3.2,
            // minus 3 leaves 0.2, minus 1 goes negative, so the second bloodline is picked.
            double x = rng() * total;
            foreach (BloodlineDef b in all)
            {
                x -= UnityEngine.Mathf.Max(0f, b.weight);
                if (x < 0) return b;
            }
            // Reached only if float rounding leaves x at or above zero after every weight.
            return all[all.Count - 1];
        }

        /// <summary>
        /// UnityEngine.Random.value can return exactly 1; scaling it keeps the result below 1, as
        /// Roll needs.
        /// </summary>
        static double UnityRandom() => UnityEngine.Random.value * 0.999999;

        /// <summary>Stamp a fresh roll onto a creature the first time one is seen.</summary>
        public static void RollInto(ZDO zdo)
        {
            if (zdo == null) return;
            zdo.Set(ZdoKeys.Bloodline, Roll(UnityRandom).id);
            zdo.Set(ZdoKeys.Variation, BloodlineMath.Pack(BloodlineMath.Roll(UnityRandom, MaxVar)), false);
        }

        /// <summary>
        /// A packed variation of 0 counts as not rolled, the same test Ensure uses.
        /// </summary>
        public static bool Rolled(ZDO zdo) => zdo != null
            && !string.IsNullOrEmpty(zdo.GetString(ZdoKeys.Bloodline, ""))
            && zdo.GetInt(ZdoKeys.Variation, 0) != 0;

        /// <summary>
        /// An entry from before this mod carries no roll. It falls back to a seed of its own id, which
        /// is stable, so the same one comes out the same way on every read.
        /// Returns whether a roll had to be invented.
        /// </summary>
        public static bool Ensure(RosterEntry e)
        {
            if (e == null) return false;
            bool changed = false;
            // An id no longer in the config is re-rolled too. The separate "/bl" and "/var"
            // suffixes give the two rolls different seeds, each still stable.
            if (Get(e.bloodline) == null) { e.bloodline = Roll(BloodlineMath.SeededFrom(e.id + "/bl")).id; changed = true; }
            if (e.vars == 0) { e.vars = BloodlineMath.Pack(BloodlineMath.Roll(BloodlineMath.SeededFrom(e.id + "/var"), MaxVar)); changed = true; }
            return changed;
        }

        /// <summary>
        /// Roll a baby's bloodline and variation from its parents', filling in a parent's missing roll
        /// first. The bloodline is inherited at the configured chance, otherwise rolled fresh.
        /// </summary>
        public static void Inherit(RosterEntry young, RosterEntry a, RosterEntry b)
        {
            if (young == null) return;
            // This writes into the parents' own entries.
            Ensure(a);
            Ensure(b);
            List<BloodlineDef> all = All;
            // FindIndex gives -1 for a null parent or an unknown id; clamping to 0 lets the first
            // bloodline stand in.
            int ga = UnityEngine.Mathf.Max(0, all.FindIndex(x => x.id == a?.bloodline));
            int gb = UnityEngine.Mathf.Max(0, all.FindIndex(x => x.id == b?.bloodline));
            int pick = BloodlineMath.InheritBloodline(ga, gb, VccConfig.BloodlineInheritChance.Value, UnityRandom, () => all.IndexOf(Roll(UnityRandom)));
            // Guards a pick outside the list, such as -1 from IndexOf.
            young.bloodline = all[UnityEngine.Mathf.Clamp(pick, 0, all.Count - 1)].id;
            int max = MaxVar;
            // A null parent contributes Unpack(0). The spread is half the band but at least 1:
            // MaxVar 10 gives 5, MaxVar 1 gives 1.
            young.vars = BloodlineMath.Pack(BloodlineMath.InheritVariation(
                BloodlineMath.Unpack(a?.vars ?? 0), BloodlineMath.Unpack(b?.vars ?? 0), UnityRandom, UnityEngine.Mathf.Max(1, max / 2), max));
        }

        /// <summary>"+Rec -Agi", "-Pick" or "" for the detail lines.</summary>
        public static string Short(BloodlineDef b)
        {
            Stat? up = Up(b); Stat? down = Down(b);
            string s = "";
            // StatShort and StatNames are indexed by the Stat value.
            if (up.HasValue) s += "+" + BloodlineMath.StatShort[(int)up.Value];
            if (down.HasValue) s += (s.Length > 0 ? " " : "") + "-" + BloodlineMath.StatShort[(int)down.Value];
            return s;
        }

        public static string Describe(BloodlineDef b)
        {
            Stat? up = Up(b); Stat? down = Down(b);
            if (!up.HasValue && !down.HasValue) return "no stat favoured";
            if (up.HasValue && down.HasValue) return BloodlineMath.StatNames[(int)up.Value] + " grows faster, " + BloodlineMath.StatNames[(int)down.Value] + " slower";
            return up.HasValue ? BloodlineMath.StatNames[(int)up.Value] + " grows faster" : BloodlineMath.StatNames[(int)down.Value] + " grows slower";
        }

        // The dataset emptied out. A hand-edited config mangled out of shape falls back to this one,
        // so a creature always rolls something (and always has one to inherit).
        static readonly BloodlineDef Builtin = new BloodlineDef { id = "common", name = "Commonblood", weight = 1f };
    }
}
