/*
 * Builds, caches and filters each creature prefab's battle moves. For Humanoid prefabs, Build
 * collects default items, random weapons and random item sets, and FromAttack turns each usable
 * primary or secondary attack into a Move, applying per-item overrides from Tables.Moves. Build
 * then removes duplicate attack shapes, orders attacks weakest first, places heals after the first
 * attack, pads with a Tackle until there are two damaging moves, and makes display names unique.
 * All caches that list per prefab and numbers each move's Order, and Usable turns those orders
 * into unlock levels to choose the moves shown. Clear resets the cache and the creature word set
 * so both are rebuilt on next use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using VCC.Core;
using static Attack;
using static ItemDrop.ItemData;
using Random = UnityEngine.Random;

namespace VCC.Battle
{
    public static class MoveBook
    {
        /// <summary>
        /// Keyed by prefab name. All returns the cached list itself, so any change a caller makes
        /// to it shows up in later calls.
        /// </summary>
        private static readonly Dictionary<string, List<Move>> _cache = new Dictionary<string, List<Move>>();

        /// <summary>
        /// Both caches are dropped together, so the next All or CreatureWords call rebuilds from
        /// current data.
        /// </summary>
        public static void Clear()
        {
            _cache.Clear();
            _creatureWords = null;
        }

        /// <summary>
        /// A null or empty prefab gets a fresh, uncached empty list. A failed Build is logged and
        /// cached as a fallback list, so it is not retried until Clear.
        /// </summary>
        public static List<Move> All(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return new List<Move>();
            if (_cache.TryGetValue(prefab, out var hit)) return hit;
            try { hit = Build(prefab); }
            catch (Exception e)
            {
                VccLog.Warn("Moves for " + prefab + " couldn't be made: " + e.Message);
                hit = new List<Move>();
            }
            // Build always pads its result, so this path is reached only after Build has thrown.
            // The Character is null when the scene or prefab is missing, and Tackle then assumes
            // 50 health.
            if (hit.Count == 0)
                hit.Add(Tackle(prefab, ZNetScene.instance
                    ?.GetPrefab(prefab)?.GetComponent<Character>()));
            // Order is the final list position, and Usable passes it to BattleMath.UnlockLevel.
            // The order Build leaves moves in therefore decides when each one unlocks.
            for (int i = 0; i < hit.Count; i++) hit[i].Order = i;
            return _cache[prefab] = hit;
        }

        /// <summary>
        /// Each move's unlock level comes from its override when that is zero or more, as max(1,
        /// floor) + override. For example, floor 0 and override 3 give level 4. Otherwise the level
        /// comes from BattleMath.UnlockLevel with the configured spacing. ShownMoves returns
        /// indices that are mapped back into the cached list.
        /// </summary>
        public static List<Move> Usable(string prefab, int level, int floor)
        {
            List<Move> all = All(prefab);
            int every = VccConfig.BattleMoveEvery.Value;
            int[] unlock = all.Select(m => m.UnlockOverride >= 0
                ? Mathf.Max(1, floor) + m.UnlockOverride
                : BattleMath.UnlockLevel(m.Order, floor, every)).ToArray();
            bool[] dmg = all.Select(m => m.Damaging).ToArray();
            return BattleMath.ShownMoves(unlock, dmg, level, 4)
                .Select(i => all[i]).ToList();
        }

        /// <summary>
        /// Matches Key exactly, including case. Keys are item prefab names, with ":2" for
        /// secondaries, or "tackle". Returns null when nothing matches.
        /// </summary>
        public static Move Find(string prefab, string key) =>
            All(prefab).FirstOrDefault(m => m.Key == key);

        private static List<Move> Build(string prefab)
        {
            GameObject go = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character owner = go != null ? go.GetComponent<Character>() : null;

            MovesFile data = Tables.Moves;
            // A species without an entry leaves spec null, so the hide list is empty. Hidden names
            // match without regard to case.
            data.species.TryGetValue(prefab, out SpeciesMoveDef spec);
            var hidden = new HashSet<string>(spec?.hide ?? new List<string>(), StringComparer.OrdinalIgnoreCase);

            var found = new List<Move>();
            // Only Humanoid owners add item moves. Any other Character, or a missing prefab, goes
            // straight to the Tackle padding below.
            if (owner is Humanoid h)
            {
                var worn = new List<GameObject>();
                if (h.m_defaultItems != null) worn.AddRange(h.m_defaultItems);
                if (h.m_randomWeapon != null) worn.AddRange(h.m_randomWeapon);
                if (h.m_randomSets != null)
                    foreach (Humanoid.ItemSet s in h.m_randomSets)
                        if (s?.m_items != null) worn.AddRange(s.m_items);

                // Nulls are skipped, and items sharing a GameObject name are kept once, first seen
                // wins.
                foreach (GameObject item in worn.Where(i => i != null)
                                                .GroupBy(i => i.name).Select(g => g.First()))
                {
                    if (hidden.Contains(item.name)) continue;
                    ItemDrop drop = item.GetComponent<ItemDrop>();
                    SharedData sh = drop != null ? drop.m_itemData?.m_shared : null;
                    // Items without ItemDrop shared data, or whose type Wieldable rejects, add no
                    // moves.
                    if (sh == null || !Wieldable(sh.m_itemType)) continue;
                    Move p = FromAttack(item.name, sh, sh.m_attack, false, owner, data);
                    if (p != null) found.Add(p);
                    // A secondary counts only when it names an animation. Its ":2" key is also the
                    // key FromAttack uses to look up overrides.
                    if (sh.m_secondaryAttack != null
                        && !string.IsNullOrEmpty(sh.m_secondaryAttack.m_attackAnimation))
                    {
                        Move s = FromAttack(item.name + ":2", sh, sh.m_secondaryAttack, true, owner, data);
                        if (s != null) found.Add(s);
                    }
                }
            }

            // Drop duplicate attack shapes; attacks before heals, weakest first.
            found = found.Where(m => m != null)
                .GroupBy(m => $"{m.Trigger}|{(int)Mathf.Round(m.Power)}|{m.Type}|{m.Ranged}|{m.Heal}")
                .Select(g => g.First()).OrderBy(m => m.Heal ? 1 : 0).ThenBy(m => m.Power).ToList();

            // Heals go right after the first attack.
            var heals = found.Where(m => m.Heal).ToList();
            found     = found.Where(m => !m.Heal).ToList();
            // Each heal is inserted at min(1, count), so later heals land ahead of earlier ones.
            // Attacks [A, B] with heals [H1, H2] become A, H2, H1, B. With no attacks at all, each
            // heal goes to index 0.
            for (int i = 0; i < heals.Count; i++)
                found.Insert(Mathf.Min(1, found.Count), heals[i]);

            // Make sure there are at least two damaging moves.
            List<Move> dmg = found.Where(m => m.Damaging).ToList();
            // A single Tackle goes to the front whether one damaging move was found or none. It
            // uses the species fallback override and is scaled against the strongest damaging
            // move's Power, or 0 when there is none.
            if (dmg.Count < 2)
                found.Insert(0, Tackle(prefab, owner, spec?.fallback,
                    dmg.Count > 0 ? dmg.Max(m => m.Power) : 0f));

            // Unique display names last.
            var names = MoveNames.Unique(found.Select(m => m.Name));
            // Names are assigned by position, so this must run after all inserts and reordering.
            for (int i = 0; i < found.Count; i++) found[i].Name = names[i];
            return found;
        }

        // One equipped attack or secondary.
        private static Move FromAttack(string key, SharedData shared, Attack attack,
                                       bool secondary, Character owner, MovesFile data)
        {
            // Returns null to drop the attack when it is missing, hidden by its override, kills
            // its user, or spawns a Character on trigger.
            if (attack == null) return null;
            data.items.TryGetValue(key, out MoveOverride ov);
            if (ov != null && ov.hide) return null;
            if (attack.m_attackKillsSelf) return null;
            if (attack.m_spawnOnTrigger != null
                && attack.m_spawnOnTrigger.GetComponent<Character>() != null)
                return null;

            // An attack heals whenever the AI target type is not Enemy. An override support of
            // "heal" or "none" forces the choice, and any other value leaves it unchanged.
            bool heal = shared.m_aiTargetType != AiTarget.Enemy;
            if (ov?.support == "heal") heal = true;
            else if (ov?.support == "none") heal = false;

            // Body attacks are hidden unless support/name makes them meaningful.
            if (ov?.name == null && !heal
                && (attack.m_attackType == AttackType.None
                    || MoveNames.IsUtility(key.Replace(":2", ""))))
                return null;

            // If weapon damage times the multiplier totals zero, projectile damage is tried
            // instead. A non-heal that still totals zero is dropped, but a heal is kept even at
            // zero damage.
            float[] dmg = Vector(shared.m_damages, attack.m_damageMultiplier);
            if (BattleMath.Total(dmg) <= 0f) dmg = ProjectileDamage(attack); // spear/bow/magic
            if (!heal && BattleMath.Total(dmg) <= 0f) return null;

            // A move with neither an animation nor a projectile can't be played, unless it heals.
            if (string.IsNullOrEmpty(attack.m_attackAnimation)
                && attack.m_attackProjectile == null && !heal) return null;

            bool ranged = attack.m_attackType == AttackType.Projectile
                       || attack.m_attackType == AttackType.TriggerProjectile;
            // An override type picks a TypeNames entry by case-insensitive name. Unknown names
            // leave the primary type taken from the damage vector.
            int type = BattleMath.PrimaryType(dmg);
            if (ov != null && !string.IsNullOrEmpty(ov.type))
            {
                int t = Array.FindIndex(BattleMath.TypeNames,
                    n => n.Equals(ov.type, StringComparison.OrdinalIgnoreCase));
                if (t >= 0) type = t;
            }
            // A positive power override scales every slot. For example, 1.5 turns [10, 4, …] into
            // [15, 6, …]. Zero or negative values are ignored.
            if (ov != null && ov.power > 0f)
                for (int i = 0; i < dmg.Length; i++) dmg[i] *= ov.power;

            string weapon = Localization.instance != null
                ? Localization.instance.Localize(shared.m_name) : shared.m_name;
            string speciesPrefab = owner != null ? Utils.GetPrefabName(owner.gameObject) : null;
            string itemPrefab = key.Replace(":2", ""); // strip suffix
            HashSet<string> words = CreatureWords();
            // An override name wins. Heals then try FromPrefab, then FromGame, then fall back to
            // "Mend". Attacks get a generated name from the weapon, item, species, type and range.
            string name = ov?.name ?? (heal
                ? (MoveNames.FromPrefab(itemPrefab, speciesPrefab, words)
                    ?? MoveNames.FromGame(weapon, speciesPrefab, words) ?? "Mend")
                : MoveNames.Generate(weapon, itemPrefab, speciesPrefab, type, ranged, words));

            // The cooldown override applies only when it is zero or more, otherwise CooldownTurns
            // is used. HitDelay and UnlockOverride default to -1, which Usable reads as no unlock
            // override. SeHash is 0 when the item has no status effect.
            return new Move
            {
                Key = key,
                Name = name,
                Type = type,
                Damages = dmg,
                Ranged = ranged,
                Heal = heal,
                Cooldown = ov != null && ov.cooldown >= 0
                    ? ov.cooldown : BattleMath.CooldownTurns(shared.m_aiAttackInterval, heal),
                SeHash = shared.m_attackStatusEffect != null
                    ? shared.m_attackStatusEffect.NameHash() : 0,
                SeChance = shared.m_attackStatusEffectChance,
                Prioritized = shared.m_aiPrioritized,
                Trigger = !string.IsNullOrEmpty(ov?.trigger) ? ov.trigger : attack.m_attackAnimation,
                ChainLevels = attack.m_attackChainLevels,
                RandomAnims = attack.m_attackRandomAnimations,
                Looping = attack.m_loopingAttack,
                HitDelay = ov?.hitDelay ?? -1f,
                UnlockOverride = ov?.unlock ?? -1,
                StartFx = shared.m_startEffect,
                TriggerFx = shared.m_triggerEffect,
                HitFx = shared.m_hitEffect,
                Projectile = attack.m_attackProjectile
            };
        }

        private static HashSet<string> _creatureWords;
        /// <summary>
        /// Built on first use as a case-insensitive set of listed creature prefab names, then
        /// reused until Clear.
        /// </summary>
        private static HashSet<string> CreatureWords()
        {
            if (_creatureWords != null) return _creatureWords;
            _creatureWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in CreatureCatalog.Listed) _creatureWords.Add(c.Prefab);
            return _creatureWords;
        }

        private static bool Wieldable(ItemType t) => t == ItemType.None
            || t == ItemType.OneHandedWeapon || t == ItemType.Bow
            || t == ItemType.Hands || t == ItemType.TwoHandedWeapon
            || t == ItemType.Torch || t == ItemType.Tool
            || t == ItemType.Attach_Atgeir || t == ItemType.TwoHandedWeaponLeft;

        // Fallback move; its power is scaled against the creature's own best move.
        private static Move Tackle(string prefab, Character c,
                                   MoveOverride ov = null, float ownBest = 0f)
        {
            // Power is derived from the creature's best move, its health (50 without a Character)
            // and Stats.AnimalHit. All of it goes into the blunt slot of a 10-slot vector.
            float flat = BattleMath.TacklePower(ownBest,
                c != null ? c.m_health : 50f, Stats.AnimalHit(prefab));
            return new Move
            {
                Key = "tackle",
                Name = ov?.name ?? "Tackle",
                Type = BattleMath.Blunt,
                Damages = new[] { flat, 0, 0, 0, 0, 0, 0, 0, 0, 0 },
                Fallback = true,
                Trigger = ov?.trigger,
                HitDelay = ov?.hitDelay ?? -1f
            };
        }

        /// <summary>
        /// Slot 0 is blunt plus generic damage, slots 1 and 2 are slash and pierce, slots 3 and 4
        /// stay 0, and slots 5 to 9 are fire, frost, lightning, poison and spirit. Negatives are
        /// clamped to 0 before the multiplier, so blunt 5, damage 3 and mul 2 give slot 0 = 16.
        /// </summary>
        public static float[] Vector(HitData.DamageTypes t, float mul = 1f) =>
            new[] { t.m_blunt + t.m_damage, t.m_slash, t.m_pierce, 0f,
                    0f, t.m_fire, t.m_frost, t.m_lightning, t.m_poison,
                    t.m_spirit }.Select(v => Mathf.Max(0, v) * mul).ToArray();

        /// <summary>
        /// Maps the same slot layout back to game damage types, scaled by k, with slots 3 and 4
        /// going to chop and pickaxe. The array needs at least 10 entries.
        /// </summary>
        public static HitData.DamageTypes Types(float[] d, float k) => new HitData.DamageTypes
        {
            m_blunt = d[0] * k, m_slash = d[1] * k, m_pierce = d[2] * k,
            m_chop = d[3] * k, m_pickaxe = d[4] * k, m_fire = d[5] * k,
            m_frost = d[6] * k, m_lightning = d[7] * k, m_poison = d[8] * k,
            m_spirit = d[9] * k
        };

        // Projectile damage, then the projectile's Aoe, then the trigger Aoe.
        private static float[] ProjectileDamage(Attack attack)
        {
            // A projectile with zero damage falls back to its on-hit Aoe. Without one, it falls
            // through to the trigger Aoe, and with no source at all an all-zero vector is
            // returned.
            Projectile p = attack.m_attackProjectile != null
                ? attack.m_attackProjectile.GetComponent<Projectile>() : null;
            if (p != null)
            {
                float[] d = Vector(p.m_damage);
                if (BattleMath.Total(d) > 0f) return d;
                var s = p.m_spawnOnHit != null ? p.m_spawnOnHit.GetComponent<Aoe>() : null;
                if (s != null) return Vector(s.m_damage);
            }
            var a = attack.m_spawnOnTrigger != null
                ? attack.m_spawnOnTrigger.GetComponent<Aoe>() : null;
            return a != null ? Vector(a.m_damage) : new float[BattleMath.Types];
        }
    }
}
