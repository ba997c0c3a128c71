using System;
using BepInEx;
using UnityEngine;
using VCC.Core;

namespace VCC.Catching
{
    /// <summary>
    /// "Catching": a real Valheim skill, defined in code (Jotunn.Managers.SkillManager), trained by
    /// throwing capture orbs, and by losing them. Higher skill adds a little catch chance and throws the
    /// orb farther/faster.
    /// </summary>
    public static class CatchSkill
    {
        /// <summary>
        /// Identifier passed to AddSkill; keep it stable, or players' trained levels would go to a
        /// different skill.
        /// </summary>
        public const string Identifier = "com.examplemodder.valheimcreaturecollector.catching";
        public const string Name = "Catching";

        /// <summary>Our SkillType, assigned by SkillManager at (early) plugin load. Zero until then.</summary>
        public static Skills.SkillType Type { get; private set; } = Skills.SkillType.None;

        /// <summary>False if Jotunn couldn't register the skill this session.</summary>
        public static bool Ready => Type != Skills.SkillType.None;

        public static void Register()
        {
            // On failure Type stays None, so Ready is false and every method here returns zero or
            // does nothing.
            try
            {
                Type = Jotunn.Managers.SkillManager.Instance.AddSkill(new Jotunn.Configs.SkillConfig
                {
                    Identifier = Identifier,
                    Name = Name,
                    Description = "Throwing capture orbs. Higher skill throws faster, farther and steadier, and catches a little more often.",
                    IncreaseStep = 1f
                });
            }
            catch (Exception e)
            {
                VccLog.Error("Catching skill: couldn't add it: " + e.Message);
            }
        }

        public static void SetIcon(Sprite icon)
        {
            // A null icon leaves the skill with the icon it already has.
            if (!Ready || icon == null) { return; }
            try
            {
                var s = Jotunn.Managers.SkillManager.Instance.GetSkill(Type);
                if (s != null) { s.m_icon = icon; }
            }
            catch (Exception e) { VccLog.Debug("Catching skill icon: " + e.Message); }
        }

        /// <summary>0..100. Zero when there's no one to ask, or the skill isn't wired this session.</summary>
        public static float Level(Character c)
        {
            // Creatures and other non-player throwers always read as level 0.
            if (!Ready || !(c is Player p)) { return 0f; }
            return p.GetSkillLevel(Type);
        }

        /// <summary>The flat catch-chance bonus at a level.</summary>
        public static float BonusAt(float level) => Mathf.Max(0f, VccConfig.CatchSkillCatchBonus.Value) * Mathf.Clamp01(level / 100f);

        /// <summary>The catch-chance bonus a thrower earns, for the local player only.</summary>
        public static float CatchBonus(Character thrower)
        {
            // Only the local player's level is read here; throws by any other thrower get no
            // bonus.
            if (thrower == null || thrower != Player.m_localPlayer) { return 0f; }
            return BonusAt(Level(thrower));
        }

        /// <summary>Scales the orb's throw velocity for a local thrower (farther and faster with skill).</summary>
        public static float ThrowMultiplier(Character thrower)
            => 1f + Mathf.Max(0f, VccConfig.CatchSkillThrowBonus.Value) * Mathf.Clamp01(Level(thrower) / 100f);

        /// <summary>Raises the skill when a capture of `tier` resolves.</summary>
        public static void OnResult(Player p, bool success, int tier)
        {
            if (!Ready || p == null) { return; }
            // Success gives 2 + 0.25 per tier above 1: tier 1 gives 2, tier 3 gives 2.5. A tier of
            // 0 or below still gives 2. A miss gives 0.75.
            p.RaiseSkill(Type, success ? 2f + 0.25f * Mathf.Max(0, tier - 1) : 0.75f);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    public static class Patch_OrbThrowSpeed
    {
        /// <summary>
        /// Runs before Setup stores the velocity, so the scaled value is the one the projectile
        /// flies with.
        /// </summary>
        private static void Prefix(Character owner, ref Vector3 velocity, ItemDrop.ItemData item)
        {
            if (owner == null || owner != Player.m_localPlayer || Orbs.For(item) == null) { return; }   // orb throws only
            // With a throw bonus of 0.5 at level 50, the multiplier is 1 + 0.5 * 0.5 = 1.25.
            velocity = velocity * CatchSkill.ThrowMultiplier(owner);      // farther and faster with skill
        }
    }
}
