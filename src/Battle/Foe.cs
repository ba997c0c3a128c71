/*
 * Describes the opposing side of a battle. FoeMember holds one creature's identity and its running
 * state as a health fraction and a fainted flag. Foe holds the kind, the team list, the index of
 * the member on the field, potion and switch budgets, and the field and challenger positions.
 * OfWild returns a foe with an empty team and Index -1, so Out stays null until a member is added
 * and Index is set. OfChampion builds a team from a champion definition, with levels capped by the
 * champion's biome band and raised for rematches.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VCC.Core;
using VCC.Wild;

namespace VCC.Battle
{
    /// <summary>
    /// One foe creature: the wild creature itself, or one member of a champion's team.
    /// </summary>
    public class FoeMember
    {
        public string Prefab;
        public string Nick;             // "" for a species you catch
        public string Bloodline;
        public int Level;
        public int Floor;
        public int Stars;               // 0..2
        public int Vars;                // packed 8/8/8/8
        public bool Shiny;
        public bool Ace;
        public float Hp = 1f;           // fraction left
        public bool Fainted;

        public string Name
        {
            get
            {
                // An empty or null nickname falls back to the species name for the prefab.
                return string.IsNullOrEmpty(Nick) ? CreatureNames.Name(Prefab) : Nick;
            }
        }
    }

    /// <summary>
    /// The side you are fighting against: a wild creature, or a champion and their team.
    /// Only a wild creature can be caught or run from.
    /// </summary>
    public class Foe
    {
        public FoeKind Kind;
        public ChampionDef Champion;
        public readonly List<FoeMember> Team = new List<FoeMember>();
        /// <summary>
        /// -1 means nobody is out; Out returns null for any index outside the team.
        /// </summary>
        public int Index = -1;          // who is out on the field
        public int Potions;
        public int Switches;
        public Vector3 Spot;            // where the field is
        public Vector3 Face;            // where the challenger stood
        public bool Rematch;
        public int RematchWins;

        public bool CanCatch { get { return Kind == FoeKind.Wild; } }
        public bool CanRun { get { return Kind == FoeKind.Wild; } }
        public string Owner { get { return Champion?.name ?? ""; } }
        public FoeMember Out { get { return Index >= 0 && Index < Team.Count ? Team[Index] : null; } }
        public int Left
        {
            get
            {
                // A wild foe always counts as one left, whatever its team list holds; a champion
                // counts the members that have not fainted.
                return Kind == FoeKind.Wild ? 1 : Team.Count(m => !m.Fainted);
            }
        }

        public string Title(string name)
        {
            if (Kind == FoeKind.Wild)
            {
                return "the wild " + name;
            }
            FoeMember m = Out;
            // On the champion side, the member's nickname replaces the whole title; without one,
            // the title is the owner's name, then "'s ", then the name passed in.
            return m != null && !string.IsNullOrEmpty(m.Nick) ? m.Nick : Owner + "'s " + name;
        }

        public static Foe OfWild()
        {
            return new Foe { Kind = FoeKind.Wild };
        }

        public static Foe OfChampion(ChampionDef d, int rematchWins, bool rematch)
        {
            // Negative potion and switch counts in the definition become 0.
            var f = new Foe
            {
                Kind = FoeKind.Champion,
                Champion = d,
                Potions = Mathf.Max(0, d.potions),
                Switches = Mathf.Max(0, d.switches),
                Rematch = rematch,
                RematchWins = rematchWins
            };
            BandDef band = CreatureCatalog.BandNamed(d.biome);
            // The level cap is the top of the champion's biome band, or 5 when the band name is
            // unknown.
            int cap = band != null ? band.max : 5;
            ChampionRematch r = Tables.Champions.rematch;
            foreach (ChampionMemberDef def in d.team)
            {
                // Null entries and entries without a prefab are dropped, so the team can be
                // shorter than the definition and indexes refer to the built list.
                if (def == null || string.IsNullOrEmpty(def.prefab))
                {
                    continue;
                }
                Species sp = CreatureCatalog.Get(def.prefab);
                // Rematch wins raise the level only when this is a rematch; otherwise 0 wins are
                // passed in.
                int level = ChampionRules.MemberLevel(cap, def.lvl, rematch ? rematchWins : 0,
                    r.levelStep, r.maxBonus, VccConfig.ChampionLevelOffset.Value, VccConfig.MaxCompanionLevel.Value);
                // Floor is the species' band minimum, else the biome band's minimum, else 1.
                // Variations are packed only when exactly four values are given, otherwise 0.
                f.Team.Add(new FoeMember
                {
                    Prefab = def.prefab,
                    Nick = def.nick,
                    Level = level,
                    Floor = sp != null ? sp.BandMin : (band != null ? band.min : 1),
                    Stars = Mathf.Clamp(def.stars, 0, 2),
                    Bloodline = def.bloodline,
                    Vars = def.vars != null && def.vars.Length == 4 ? BloodlineMath.Pack(def.vars) : 0,
                    Ace = def.ace
                });
            }
            return f;
        }
    }
}
