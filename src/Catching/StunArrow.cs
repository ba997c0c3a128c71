/*
 * Sets up the Stun Arrow as two linked pieces. Register creates one stun status effect, then
 * clones an arrow from a base prefab whose hits always apply that effect. The effect staggers a
 * creature when it lands, then scales its speed down over time. Stunned lets other code check for
 * the effect by its hash.
 */
using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using VCC.Core;

namespace VCC.Catching
{
    /// <summary>The Stun Arrow: a crafted arrow whose hits stun the target
    /// for a moment, then slow it for a while.</summary>
    public static class StunArrow
    {
        public const string SeName = "SE_VCC_Stun";
        /// <summary>
        /// The hash comes from SeName, the same name given to the effect in Register. Stunned
        /// therefore finds the effect only because both use this one string.
        /// </summary>
        public static readonly int SeHash = StringExtensionMethods.GetStableHashCode(SeName);

        private static bool _registered;
        public static StunArrowDef Def => Tables.Items.stunArrow ?? new StunArrowDef();

        /// <summary>Register the arrow while the world loads.</summary>
        public static void Register()
        {
            // The flag is set before the base-prefab check, so a missing base arrow is reported
            // once per session and not retried.
            if (_registered) return;
            _registered = true;
            var d = Def;
            if (PrefabManager.Instance.GetPrefab(d.basePrefab) == null)
            {
                VccLog.Error($"Stun Arrow: base arrow '{d.basePrefab}' not found; no stun arrows this session.");
                return;
            }
            try
            {
                var se = ScriptableObject.CreateInstance<SE_VccStun>();
                se.name = SeName;
                se.m_name = "Stunned";
                se.m_tooltip = "Hit by a Stun Arrow: it can't move for a moment, then only slowly.";
                // Values from the tables are kept in range. The lifetime is at least 0.5s, the
                // stun time is never negative, and slow is clamped to 0..1. A slow of 1.5
                // therefore becomes 1, which halts the creature for the whole lifetime.
                se.m_ttl = Mathf.Max(0.5f, d.duration);
                se.m_stunSeconds = Mathf.Max(0f, d.stunSeconds);
                se.m_slow = Mathf.Clamp01(d.slow);
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));

                var cfg = new ItemConfig
                {
                    Name = d.name,
                    Description = $"{d.description}\n\n<color=orange>Stuns</color> for {d.stunSeconds:0.#}s, then " +
                                  $"slows it to {1f - d.slow:0%} speed for {d.duration - d.stunSeconds:0.#}s. " +
                                  "Never kills anything an orb could catch, and a stunned creature is a little " +
                                  "easier to catch.",
                    CraftingStation = d.station,
                    MinStationLevel = Mathf.Max(1, d.stationLevel),
                    Amount = Mathf.Max(1, d.amount),
                    Requirements = d.requirements.Select(r => new RequirementConfig(r.item, r.amount)).ToArray()
                };
                var custom = new CustomItem(d.id, d.basePrefab, cfg);
                var shared = custom.ItemDrop.m_itemData.m_shared;
                // The clone's damage becomes blunt only, with no per-level growth and no knockback
                // force.
                shared.m_damages = new HitData.DamageTypes { m_blunt = Mathf.Max(0f, d.damage) };
                shared.m_damagesPerLevel = default;
                shared.m_attackForce = 0f;
                shared.m_attackStatusEffect = se;
                // A chance of 1 means every hit applies the effect.
                shared.m_attackStatusEffectChance = 1f;
                Colors.Tint(custom.ItemPrefab, Colors.Parse(d.color, Color.white));
                ItemManager.Instance.AddItem(custom);
                var made = Colors.RenderIcon(custom.ItemPrefab);
                if (made != null) shared.m_icons = new Sprite[] { made };
                // The status effect shows the arrow's icon, or none if no icon exists.
                se.m_icon = shared.m_icons is { Length: > 0 } ? shared.m_icons[0] : null;
                VccLog.Info($"Stun Arrow registered ({d.id}, from {d.basePrefab})");
            }
            catch (Exception ex) { VccLog.Error($"Stun Arrow: couldn't add it: {ex}"); }
        }

        /// <summary>True while the creature carries the stun effect.</summary>
        public static bool Stunned(Character c) =>
            c != null && c.GetSEMan() is { } sem && sem.HaveStatusEffect(SeHash);
    }

    /// <summary>Short stun then a long slow: a stagger when it lands, no
    /// movement for the stun seconds, then reduced speed until the effect
    /// runs out.</summary>
    public class SE_VccStun : StatusEffect
    {
        /// <summary>
        /// These defaults apply only until Register overwrites them from the tables.
        /// </summary>
        public float m_stunSeconds = 1.5f;
        public float m_slow = 0.5f;

        public override void Setup(Character character)
        {
            base.Setup(character);
            // A short stagger so it visibly flinches to a stop.
            if (character != null && !character.IsPlayer() && character.m_nview != null &&
                character.m_nview.IsOwner())
                character.Stagger(-character.transform.forward);
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // Players keep full control of their own movement; only creatures
            // (wild or tamed companions) are stunned.
            if (character != null && character.IsPlayer()) return;
            // While m_time is below the stun time, the full base speed is subtracted and the
            // result is clamped to 0. After that, only the slow fraction is subtracted. For
            // example, with base 6 and slow 0.5, speed 6 drops to 3.
            float factor = m_time < m_stunSeconds ? 1f : m_slow;
            speed -= baseSpeed * factor;
            if (speed < 0f) speed = 0f;
        }
    }
}
