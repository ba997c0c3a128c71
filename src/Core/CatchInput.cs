/*
 * Bundles catch-related values: base, global and boss rates, creature and orb tiers, health
 * fraction, level and band minimum, stars, status flags and their bonuses.
 */
namespace VCC.Core
{
    public struct CatchInput
    {
        public float BaseRate;
        public int CreatureTier;
        public int OrbTier;
        public float OrbMultiplier;
        public float HealthFraction;
        public int Level;
        public int BandMin;
        public int Stars;
        public bool Sleeping;
        public bool Unaware;
        public float UnawareMultiplier;
        public bool Staggered;
        public bool Stunned;
        public float StunBonus;
        public float SkillBonus;
        public bool Boss;
        public float GlobalMultiplier;
        public float BossMultiplier;
    }
}
