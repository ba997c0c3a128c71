using UnityEngine;
using VCC.Core;
using VCC.Wild;

namespace VCC.Battle
{
    /// <summary>
    /// A move as the battle scene uses it: the engine move data plus the bits the scene needs to
    /// *run* it (its effect lists, its animation). Built live from the def.
    /// </summary>
    public class Move
    {
        public string Key;
        public string Name;
        public int Type = -1;
        /// <summary>
        /// Ten entries, in the order of ChampionMind.ModsOf.
        /// </summary>
        public float[] Damages = new float[BattleMath.Types];
        public bool Ranged;
        public bool Heal;
        public float HealFrac = 0.3f;
        public int Cooldown;
        public int SeHash;
        public float SeChance;
        public bool Prioritized;
        public string Trigger;
        public int ChainLevels;
        public int RandomAnims;
        public float HitDelay = -1;
        public bool Looping;
        public int UnlockOverride = -1;

        public bool Fallback;
        public int Order;                // for stable tie-breaks: the book's own ordering

        public EffectList StartFx;
        public EffectList TriggerFx;
        public EffectList HitFx;
        public GameObject Projectile;

        public float Power { get { return BattleMath.Total(Damages); } }
        /// <summary>
        /// Heal moves never count as damaging, even when they carry damage values.
        /// </summary>
        public bool Damaging { get { return !Heal && Power > 0; } }
        public string TypeLabel
        {
            get
            {
                // Heal wins over the over-time label, which wins over the plain type label.
                return Heal ? "Heal" : (DotLabel ?? MoveNames.TypeLabel(Type));
            }
        }
        public string TypeColor { get { return Heal ? "#9fe08f" : MoveNames.TypeColor(Type); } }
        /// <summary>"Burns", "Poisons" and "Haunts" for fire, poison and spirit moves where most
        /// of the damage is damage over time.</summary>
        public string DotLabel
        {
            get
            {
                // Exactly half over time is not enough; the share must be above 0.5.
                if (BattleMath.DotShare(Damages) <= 0.5f)
                {
                    return null;
                }
                switch (Type)
                {
                    case BattleMath.Fire:
                        return "Burns";
                    case BattleMath.Poison:
                        return "Poisons";
                    case BattleMath.Spirit:
                        return "Haunts";
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Null without a trigger. Chain moves always start at "0" and take precedence over random
        /// ones; Trigger "attack" with RandomAnims 3 gives "attack0" to "attack2".
        /// </summary>
        public string TriggerFor(System.Random rng)
        {
            if (string.IsNullOrEmpty(Trigger))
            {
                return null;
            }
            if (ChainLevels > 1)
            {
                return Trigger + "0";
            }
            if (RandomAnims >= 2)
            {
                return Trigger + rng.Next(0, RandomAnims);
            }
            return Trigger;
        }
    }
}
