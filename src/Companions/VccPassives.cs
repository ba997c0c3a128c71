using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VCC.Core;
using VCC.Data;
using VCC.UI;

namespace VCC.Companions
{
    /// <summary>
    /// A creature you have out gives you its ability. Which one is no choice at all — it's whichever
    /// creatures walk with you.
    ///
    /// The ability is a status effect on you, so it's Valheim's own bonus rules that run it — carry weight,
    /// damage, regeneration, stamina use, armour, noise, stealth, and skills — and it goes away the moment
    /// the creature stops being out or dies.
    /// </summary>
    public static class Passives
    {
        /// <summary>
        /// Tick's hash and the template's name are built from this same prefix plus species, so
        /// they must stay in step.
        /// </summary>
        private const string Prefix = "SE_VCC_Passive_";

        /// <summary>Built once per species, on first use.</summary>
        private static readonly Dictionary<string, SE_VccPassive> _templates = new Dictionary<string, SE_VccPassive>();

        /// <summary>The effects we've put on the player.</summary>
        private static readonly HashSet<int> _mine = new HashSet<int>();

        /// <summary>
        /// Clears templates only. Fallback passives stay remembered.
        /// </summary>
        public static void Clear() => _templates.Clear();

        /// <summary>What a species gives. Its table entry; failing that one worked out from the prefab,
        /// and remembered.</summary>
        public static PassiveDef For(string species)
        {
            if (string.IsNullOrEmpty(species)) return null;
            // A table entry with no passive falls through to the worked-out one.
            if (Tables.Abilities.species != null &&
                Tables.Abilities.species.TryGetValue(species, out var spec) && spec?.passive != null)
                return spec.passive;
            return Fallback(species);
        }

        private static readonly Dictionary<string, PassiveDef> _fallbacks = new Dictionary<string, PassiveDef>();

        /// <summary>
        /// For a species the tables don't know: take the first element it resists — a creature that shrugs
        /// off fire gives you fire resistance — failing which it's plainly a friend to have about. Remembered,
        /// so the prefab is asked once.
        /// </summary>
        private static PassiveDef Fallback(string species)
        {
            if (_fallbacks.TryGetValue(species, out var have)) return have;

            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(species) : null;
            var c = prefab != null ? prefab.GetComponent<Character>() : null;
            // A species with no prefab or Character isn't remembered, so it is looked up again
            // next time.
            if (c == null) return null;

            var m = c.m_damageModifiers;
            // Checked in the order Fire, Frost, Poison, Lightning, Spirit. The first at Resistant
            // or better wins, whatever its level.
            var resisted = new[]
            {
                ("Fire", m.m_fire), ("Frost", m.m_frost), ("Poison", m.m_poison),
                ("Lightning", m.m_lightning), ("Spirit", m.m_spirit),
            }.Where(p => p.Item2 == HitData.DamageModifier.Immune || p.Item2 == HitData.DamageModifier.VeryResistant
                      || p.Item2 == HitData.DamageModifier.Resistant).FirstOrDefault();

            // With no match the tuple is default and its name is null, so the creature gives 5%
            // stamina regen instead.
            return _fallbacks[species] = resisted.Item1 != null
                ? new PassiveDef { name = resisted.Item1 + "-blooded", resist = new Dictionary<string, string> { { resisted.Item1, "Resistant" } } }
                : new PassiveDef { name = "Good company", staminaRegen = 0.05f };
        }

        /// <summary>How strong a creature's ability is on you — growing with stars and if it's shiny, so the
        /// rare ones are worth the battle to get.</summary>
        public static float Power(RosterEntry e)
        {
            // Each star adds 0.25 and shiny adds 0.25, times the config scale (a negative scale
            // counts as 0). Two stars, shiny, at scale 1 gives 1.75.
            float p = 1f + 0.25f * Mathf.Max(0, e?.stars ?? 0) + (e != null && e.shiny ? 0.25f : 0f);
            return p * Mathf.Max(0f, VccConfig.AbilityPowerScale.Value);
        }

        /// <summary>
        /// Keeps the ability on you while its creature is out, and only its. Called on a beat — the work
        /// is a scan of the active creatures instead of a per-frame thing.
        /// </summary>
        public static void Tick()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;

            var player = Player.m_localPlayer;
            if (player == null || player.GetSEMan() == null) return;
            var sem = player.GetSEMan();

            // What we should have on us, and how strong.
            var want = new Dictionary<int, (string species, RosterEntry entry, float power)>();
            // With passives off or the player dead, nothing is wanted, so the next loop takes
            // every passive off.
            if (VccConfig.PassivesOn.Value && !player.IsDead())
                foreach (var id in CompanionManager.OutIds)
                {
                    var c = CompanionManager.Instance(id);
                    var e = Roster.Get(id);
                    if (c == null || c.IsDead() || e == null) continue;

                    string species = CreatureCatalog.Get(e.prefab)?.Key ?? e.prefab;
                    int hash = (Prefix + species).GetStableHashCode();
                    float p = Power(e);
                    // One effect per species: of several creatures of the same kind, the strongest
                    // sets the power.
                    if (!want.TryGetValue(hash, out var cur) || cur.power < p)
                        want[hash] = (species, e, p);
                }

            // Out: whatever's there and shouldn't be.
            foreach (var hash in _mine.ToList())
                if (!want.ContainsKey(hash) || !sem.HaveStatusEffect(hash))
                {
                    if (sem.HaveStatusEffect(hash)) sem.RemoveStatusEffect(hash, true);
                    _mine.Remove(hash);
                }

            // In: whatever should be there and isn't.
            foreach (var kv in want)
            {
                // An effect already present isn't rescaled, even if a stronger creature of that
                // species has since come out.
                if (sem.HaveStatusEffect(kv.Key)) continue;

                var t = Template(kv.Value.species, kv.Value.entry);
                if (t == null) continue;

                var got = sem.AddStatusEffect(t, true) as SE_VccPassive;
                if (got == null) continue;
                // Scaled on what AddStatusEffect returns, never on the cached template.
                got.Scale(kv.Value.power);
                _mine.Add(kv.Key);
            }
        }

        /// <summary>Takes every passive off (no companion, or a new world).</summary>
        public static void RemoveAll()
        {
            var sem = Player.m_localPlayer?.GetSEMan();
            if (sem != null)
                foreach (var h in _mine)
                    if (sem.HaveStatusEffect(h)) sem.RemoveStatusEffect(h, true);
            // Cleared even when there is no player to take effects off.
            _mine.Clear();
        }

        private static SE_VccPassive Template(string species, RosterEntry e)
        {
            // One template per species. The first roster entry seen sets its icon.
            if (_templates.TryGetValue(species, out var t) && t != null) return t;

            var def = For(species);
            if (def == null) return null;

            t = ScriptableObject.CreateInstance<SE_VccPassive>();
            t.name = Prefix + species;
            t.m_name = string.IsNullOrEmpty(def.name) ? CreatureNames.Name(species) : def.name;
            t.m_tooltip = $"From your {CreatureNames.Name(species)}, while it's out.";
            t.m_ttl = 0f;                                // no time limit; it lasts while the creature is out
            t.m_icon = Icons.Creature(e?.prefab ?? species);     // its portrait
            t.Load(def);
            return _templates[species] = t;
        }

        /// <summary>A passive, written as it's earned.</summary>
        public static string Describe(PassiveDef d)
        {
            if (d == null) return "";
            var parts = new List<string>();
            // Values are fractions: 0.05 prints as 5%.
            void Pct(float v, string more, string less) { if (Math.Abs(v) > 0.0001f) parts.Add(v > 0 ? $"{more} +{v:0%}" : $"{less} {-v:0%}"); }

            if (d.carry > 0f) parts.Add($"+{d.carry:0} carry weight");
            Pct(d.speed, "speed", "speed -");
            Pct(d.swimSpeed, "swim speed", "swim speed -");
            // Negated so a negative use modifier reads as a saving: -0.2 becomes "less stamina
            // running +20%".
            Pct(-d.swimStamina, "less stamina swimming", "more stamina swimming");
            Pct(-d.runStamina, "less stamina running", "more stamina running");
            Pct(-d.jumpStamina, "less stamina jumping", "more stamina jumping");
            Pct(-d.dodgeStamina, "less stamina dodging", "more stamina dodging");
            Pct(-d.attackStamina, "less stamina attacking", "more stamina attacking");
            Pct(d.staminaRegen, "stamina regen", "stamina regen -");
            Pct(d.healthRegen, "health regen", "health regen -");
            Pct(d.eitrRegen, "eitr regen", "eitr regen -");
            Pct(d.damage, "damage", "damage -");
            Pct(-d.fallDamage, "less fall damage", "more fall damage");
            Pct(-d.noise, "quieter", "louder");
            Pct(d.stealth, "stealth", "stealth -");
            if (d.armor > 0f) parts.Add($"+{d.armor:0.#} armor");

            if (d.resist != null)
                foreach (var r in d.resist) parts.Add($"{r.Key.ToLowerInvariant()} {Resist(r.Value)}");
            if (d.skills != null)
                foreach (var s in d.skills) parts.Add($"+{s.Value:0} {s.Key}");

            return string.Join(", ", parts.Select(x => x.Replace("+ ", "+")));
        }

        /// <summary>
        /// Case-insensitive. Any other value, null included, reads as plain resistance.
        /// </summary>
        private static string Resist(string v)
            => (v ?? "").ToLowerInvariant() switch
            {
                "immune" => "immunity",
                "veryresistant" => "strong resistance",
                _ => "resistance",
            };

        private static float _next;
    }

    /// <summary>
    /// Valheim's own bonus rules, filled in off a <see cref="PassiveDef"/>. Being SE_Stats means the game
    /// itself adds these to carry weight, damage, regeneration, stamina use, armour, noise and stealth,
    /// and raises the skills — we only say how much.
    /// </summary>
    public class SE_VccPassive : SE_Stats
    {
        public void Load(PassiveDef d)
        {
            m_addMaxCarryWeight = d.carry;
            m_speedModifier = d.speed;
            m_swimSpeedModifier = d.swimSpeed;
            m_swimStaminaUseModifier = d.swimStamina;
            m_runStaminaDrainModifier = d.runStamina;
            m_jumpStaminaUseModifier = d.jumpStamina;
            m_dodgeStaminaUseModifier = d.dodgeStamina;
            m_attackStaminaUseModifier = d.attackStamina;
            // Regen and damage are stored as multipliers around 1, so a 0.1 bonus becomes 1.1.
            m_staminaRegenMultiplier = 1f + d.staminaRegen;
            m_healthRegenMultiplier = 1f + d.healthRegen;
            m_eitrRegenMultiplier = 1f + d.eitrRegen;
            m_damageModifier = 1f + d.damage;
            m_addArmor = d.armor;
            m_fallDamageModifier = d.fallDamage;
            m_noiseModifier = d.noise;
            m_stealthModifier = d.stealth;

            m_mods = new List<HitData.DamageModPair>();
            if (d.resist != null)
                foreach (var r in d.resist)
                    if (Enum.TryParse(r.Key, true, out HitData.DamageType type) &&
                        Enum.TryParse(r.Value, true, out HitData.DamageModifier mod))
                        m_mods.Add(new HitData.DamageModPair { m_type = type, m_modifier = mod });

            m_skillLevel = Skills.SkillType.None;
            m_skillLevel2 = Skills.SkillType.None;
            if (d.skills != null)
            {
                int n = 0;
                foreach (var s in d.skills)
                    if (Enum.TryParse(s.Key, true, out Skills.SkillType type))
                    {
                        // Only the first two skills that parse are used, in the dictionary's
                        // order.
                        if (n == 0) { m_skillLevel = type; m_skillLevelModifier = s.Value; }
                        else if (n == 1) { m_skillLevel2 = type; m_skillLevelModifier2 = s.Value; }
                        n++;
                    }
            }
        }

        /// <summary>
        /// How strong this one is, against the average: the bonuses are multiplied by <paramref name="k"/>.
        /// Stamina and noise cuts stop at 90%, fall damage cuts at 100%.
        /// </summary>
        public void Scale(float k)
        {
            // At a power of 1 nothing changes, so the clamps below don't apply to unscaled values.
            if (Mathf.Approximately(k, 1f)) return;

            m_addMaxCarryWeight *= k;
            m_speedModifier *= k;
            m_swimSpeedModifier *= k;
            m_swimStaminaUseModifier *= k; m_runStaminaDrainModifier *= k;
            m_jumpStaminaUseModifier *= k; m_dodgeStaminaUseModifier *= k; m_attackStaminaUseModifier *= k;
            // Only the bonus part is scaled: 1.1 at power 1.5 becomes 1.15.
            m_staminaRegenMultiplier = 1f + (m_staminaRegenMultiplier - 1f) * k;
            m_healthRegenMultiplier = 1f + (m_healthRegenMultiplier - 1f) * k;
            m_eitrRegenMultiplier = 1f + (m_eitrRegenMultiplier - 1f) * k;
            m_damageModifier = 1f + (m_damageModifier - 1f) * k;
            m_addArmor *= k;
            // A fall-damage cut stops at -1, which is no fall damage.
            m_fallDamageModifier = Mathf.Max(-1f, m_fallDamageModifier * k);
            // The clamp follows the scaling: -0.7 at power 1.5 would be -1.05, and is held at
            // -0.9.
            m_swimStaminaUseModifier = Mathf.Max(-0.9f, m_swimStaminaUseModifier);   // at most 90% less stamina
            m_runStaminaDrainModifier = Mathf.Max(-0.9f, m_runStaminaDrainModifier);
            m_jumpStaminaUseModifier = Mathf.Max(-0.9f, m_jumpStaminaUseModifier);
            m_dodgeStaminaUseModifier = Mathf.Max(-0.9f, m_dodgeStaminaUseModifier);
            m_noiseModifier = Mathf.Max(-0.9f, m_noiseModifier * k);
            m_stealthModifier *= k;
            m_skillLevelModifier *= k; m_skillLevelModifier2 *= k;
        }
    }
}
