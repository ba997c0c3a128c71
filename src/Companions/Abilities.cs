/*
 * Gives each out companion one world-only skill, chosen from the abilities table or made up from
 * its moves, and plays it out with its own attacks, hits, projectiles and status effects. UseNext
 * is the entry point for the key: it checks the options and battle state, and NextReady picks
 * whose turn it is. Use then takes network ownership of the companion's view and scales the
 * skill's power by its passives. Run acts by kind, often through delayed coroutines built on
 * Later, Dash and Shoot. The static state shared across calls is the per-roster-id cooldown times,
 * the key's rotating turn, the cached fallback skills and animator triggers, and the reused Ward
 * and Glow status effects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VCC.Battle;
using VCC.Catching;
using VCC.Core;
using VCC.Data;
using VCC.UI;
using UnityObject = UnityEngine.Object;

namespace VCC.Companions
{
    /// <summary>
    /// Every creature has one ACTIVE SKILL. It costs nothing but a
    /// cooldown. One key uses the skills of the companions that are out,
    /// taking them in turn.
    ///
    /// A skill is used in the world and never during a battle.
    ///
    /// What a skill DOES depends on its kind. Each kind is played out
    /// with the creature's own attacks and effects and with the status
    /// effects in <see cref="Templates"/>. The creature's passives scale
    /// its power (<see cref="Passives.Power"/>).
    /// </summary>
    public static class Abilities
    {
        /// <summary>When each companion's ability is ready again,
        /// keyed by the roster id.</summary>
        private static readonly Dictionary<string, float> _readyAt = new Dictionary<string, float>();
        /// <summary>
        /// Generated skills for species missing from the table, cached per species so the move book
        /// is scanned once and the same instance is returned afterwards.
        /// </summary>
        private static readonly Dictionary<string, ActiveDef> _fallbacks = new Dictionary<string, ActiveDef>();

        /// <summary>Which one the key does NEXT.</summary>
        static int _turn = 0;

        /// <summary>
        /// Forgets only the generated fallbacks; cooldowns in _readyAt and the key's turn are kept.
        /// </summary>
        public static void Clear() => _fallbacks.Clear();

        // ---- what a creature can do ------------------------------------

        /// <summary>The creature's own skill from the abilities table.
        /// A creature that is not listed gets a skill that suits its
        /// moves: a volley if it has a damaging ranged attack, otherwise
        /// a pounce. So any creature always does something.</summary>
        public static ActiveDef For(string species)
        {
            // Null means "no skill", and Use treats a null skill as nothing to do.
            if (string.IsNullOrEmpty(species)) return null;

            // A table entry counts only when it has an active skill with a non-empty kind; any
            // other entry falls through to the generated skill.
            if (Tables.Abilities.species != null
                && Tables.Abilities.species.TryGetValue(species, out var table)
                && table?.active != null && !string.IsNullOrEmpty(table.active.kind))
                return table.active;

            if (_fallbacks.TryGetValue(species, out var fallback)) return fallback;

            // Uses the same test (ranged, has a projectile, damaging) that the volley case in Run
            // uses to find its move.
            var ranged = MoveBook.All(species).Any(m =>
                m.Ranged && m.Projectile != null && m.Damaging);

            // For example, a creature with a damaging ranged attack gets power 0.8, three shots
            // and a 25 s base cooldown. Anything else gets a pounce at power 1.4 with a 20 s base
            // cooldown.
            fallback = ranged
                ? new ActiveDef { name = "Volley", kind = "volley", power = 0.8f, count = 3,  cooldown = 25 }
                : new ActiveDef { name = "Pounce", kind = "pounce", power = 1.4f, cooldown = 20 };

            // The assignment both caches the new skill and returns it.
            return _fallbacks[species] = fallback;
        }

        /// <summary>
        /// Prefers the catalog key for the entry's prefab, and falls back to the raw prefab name
        /// when there is no catalog entry or it has no key.
        /// </summary>
        public static ActiveDef ForEntry(RosterEntry e)
            => e == null ? null : For(CreatureCatalog.Get(e.prefab)?.Key ?? e.prefab);

        /// <summary>How long a companion's skill takes to come round
        /// again.</summary>
        public static float CooldownOf(ActiveDef d)
            => Mathf.Max(1f, (d?.cooldown ?? 30f) * Mathf.Max(0.05f, VccConfig.AbilityCooldownScale.Value));

        /// <summary>
        /// Seconds left until ready, never negative; zero for a null id or a companion that has
        /// never used its skill.
        /// </summary>
        public static float Remaining(string rid)
            => rid != null && _readyAt.TryGetValue(rid, out var t) ? Mathf.Max(0f, t - Time.time) : 0f;

        // ---- the key ---------------------------------------------------

        /// <summary>Whose ability the key uses NEXT. The companions take
        /// turns: the search starts at the current turn and returns the
        /// first companion that is out, alive and ready. It returns null
        /// if none is ready.</summary>
        public static string NextReady()
        {
            // A snapshot, so the modulo below works on a fixed count even if companions come and
            // go.
            var outs = CompanionManager.OutIds.ToList();
            if (outs.Count == 0) return null;

            for (int i = 0; i < outs.Count; i++)
            {
                // Walks once round the list starting at the turn, e.g. with three out and _turn 2
                // it checks positions 2, 0, 1. The modulo also keeps a stale turn valid after the
                // list shrinks.
                var id = outs[(_turn + i) % outs.Count];
                var c = CompanionManager.Instance(id);
                if (c != null && !c.IsDead() && Remaining(id) <= 0)
                    return id;
            }
            return null;
        }

        public static void UseNext()
        {
            var player = Player.m_localPlayer;
            if (player == null) return;

            // The checks run in order: options off, then battle, then no companion out. Each gives
            // its own message, and none of them starts a cooldown.
            if (!VccConfig.AbilitiesOn.Value)
            {
                player.Message(MessageHud.MessageType.Center, "Companion abilities are off (Options).");
                return;
            }
            if (BattleManager.Active)
            {
                player.Message(MessageHud.MessageType.Center, "Not during a battle.");
                return;
            }

            var outs = CompanionManager.OutIds.ToList();
            if (outs.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center,
                    "Bring out a companion first (" + Keybinds.SayTmp(VccConfig.SummonKey, VccConfig.PadSummon) + ").");
                return;
            }

            var who = NextReady();
            if (who == null)
            {
                // Reports the shortest wait among the companions that are out, rounded up, e.g.
                // 4.2 s left shows as 5s.
                float soonest = outs.Min(Remaining);
                player.Message(MessageHud.MessageType.Center, $"Not ready yet ({Mathf.CeilToInt(soonest)}s).");
                return;
            }

            // The turn moves past whoever was chosen before Use runs, so it advances even if Use
            // then declines. With [a, b, c] and b chosen, _turn becomes 2.
            _turn = (outs.IndexOf(who) + 1) % outs.Count;
            Use(who);
        }

        /// <summary>Use a companion's ability, by roster id. Returns
        /// whether anything happened.</summary>
        public static bool Use(string rid)
        {
            var player = Player.m_localPlayer;
            var c      = CompanionManager.Instance(rid);
            var e      = Roster.Get(rid);
            // A missing player, companion or roster entry, or a dead companion, silently does
            // nothing and costs no cooldown.
            if (player == null || c == null || c.IsDead() || e == null) return false;
            // Companions hidden during a capture or locked in a battle cannot act.
            if (CaptureHide.IsHidden(c) || BattleRegistry.IsBattling(c)) return false;

            var def = ForEntry(e);
            if (def == null) return false;

            // The companion's view is taken over, so its effects are
            // raised where its body is simulated.
            var nv = c.m_nview;
            // Without a valid network view nothing is raised. If another client owns it, ownership
            // is claimed before any effect.
            if (nv == null || !nv.IsValid()) return false;
            if (!nv.IsOwner()) nv.ClaimOwnership();

            // A negative table power counts as zero. For example, 1.4 × a passive factor of 1.2
            // gives 1.68, and every case in Run works from this figure.
            float power = Mathf.Max(0f, def.power) * Passives.Power(e);
            var name    = CompanionManager.DisplayName(e);

            // A failure with an empty reason stays silent. A failure with a reason shows it centre
            // screen, and either way no cooldown is set.
            if (!Run(def, c, e, player, power, out string why))
            {
                if (!string.IsNullOrEmpty(why))
                    player.Message(MessageHud.MessageType.Center, why);
                return false;
            }

            // The cooldown starts only once the skill really ran. A
            // "nothing to pounce on" must not cost the player time.
            _readyAt[rid] = Time.time + CooldownOf(def);
            // Counted only for uses that really ran.
            PlayerStats.Add(s => { s.abilitiesUsed++; });

            // Names the skill by its name, else by its kind.
            player.Message(MessageHud.MessageType.TopLeft, $"{name}: <b>{def.name ?? def.kind}</b>!");
            return true;
        }

        /// <summary>What a skill will do, as words, for the satchel.</summary>
        public static string Describe(ActiveDef d, float power = 1f)
        {
            if (d == null) return "";
            // Scaled the same way as in Use when the caller passes the passive factor, so the
            // numbers shown match what Run will use.
            float p = Mathf.Max(0f, d.power) * power;

            // Kinds are matched case-insensitively, as in Run.
            switch ((d.kind ?? "").ToLowerInvariant())
            {
                case "howl":    return $"staggers and slows enemies within {d.radius:0} m";
                case "pounce":  return $"lunges at its target for {p:0.#}x its hit";
                case "slam":    return $"hits everything within {d.radius:0} m for {p:0.#}x its hit";
                // For example, p = 0.4 reads "heals your companions 40% and you 20%", matching the
                // half share Run gives the player.
                case "heal":    return $"heals your companions {p:0%} and you {p * 0.5f:0%}";
                case "cleanse": return $"clears burning, poison, frost and wet off you, and heals you {p:0%}";
                case "ward":    return $"shields you for {p:0%} of its health, {d.duration:0}s";
                // Uses the same 1 to 8 clamp on shot count as Run.
                case "volley":  return $"fires {Mathf.Clamp(d.count, 1, 8)} of its own shots, each {p:0.#}x its hit";
                case "taunt":   return $"draws enemies within {d.radius:0} m onto itself, and shrugs off blows for {d.duration:0}s";
                case "rally":   return $"you deal +{p:0%} damage for {d.duration:0}s";
                case "frenzy":  return $"its hits deal +{p:0%} for {d.duration:0}s";
                case "glow":    return "a light around you for " + Text.Duration((long)d.duration);
                case "scavenge":return $"fetches everything lying within {d.radius:0} m of you";
                case "fade":    return $"enemies lose sight of it for {d.duration:0}s";
                // An unknown kind is shown as its raw kind text.
                default:        return d.kind ?? "";
            }
        }

        /// <summary>Carries one ability's context into its delayed
        /// actions.</summary>
        sealed class Ctx
        {
            /// <summary>
            /// Everything in this context is captured by the delayed lambdas, so they see the
            /// values fixed when the skill started.
            /// </summary>
            public Character c;
            public Player p;
            public float radius;
            public float power;
            public ActiveDef d;
        }

        /// <summary>Plays out an ability according to its KIND. Returns
        /// false, with a reason in <paramref name="why"/>, when nothing
        /// was done.</summary>
        private static bool Run(ActiveDef d, Character c, RosterEntry e, Player p, float power, out string why)
        {
            // A null reason with a true result is the normal success path.
            why = null;
            var cx = new Ctx {c = c, p = p, power = power, d = d};
            // The working radius is at least 1 m, so a table radius of 0 still reaches nearby
            // foes.
            cx.radius = Mathf.Max(1f, cx.d.radius);

            // A null kind becomes empty and lands in the default case.
            switch ((d.kind ?? "").ToLowerInvariant())
            {
                // Howl deals no damage and ignores power: each enemy gets a zero-damage hit
                // carrying only the stun status effect.
                case "howl":
                    Animate(cx.c, Pick(cx.c, area: true));
                    // Enemies are gathered when the delay ends, not at the cast, so only those in
                    // range 0.4 s later are affected.
                    Later(0.4f, () =>
                    {
                        foreach (var t in Enemies(cx.c, cx.p, cx.radius))
                            Hit(cx.c, t, null, 0f, 0f, 0f, StunArrow.SeHash);

                        // Plays the creature's own alerted effect, if its AI has one, at its
                        // position.
                        cx.c.GetBaseAI()?.m_alertedEffects?.Create(cx.c.transform.position, Quaternion.identity);
                    });
                    return true;

                case "pounce":
                {
                    // A pounce without somewhere to go is a waste.
                    var target = Target(cx.c, cx.p, 18f);
                    // Failing here keeps the cooldown from starting, as Use only sets it after
                    // success.
                    if (target == null) { why = "Nothing to pounce on."; return false; }

                    // The move can be null for a creature with no moves. Hit then deals no damage
                    // but still pushes and staggers.
                    var move = Pick(cx.c);
                    Animate(cx.c, move);

                    // If the target dies before the landing, the hit is dropped.
                    Plugin.Instance.StartCoroutine(Dash(cx.c, target, () => Hit(cx.c, target, move, cx.power, 30f, 2f, 0)));
                    return true;
                }

                case "slam":
                {
                    var move = Pick(cx.c, area: true);
                    Animate(cx.c, move);
                    // Hits each enemy in radius 0.55 s after the cast with push 35 and stagger 3,
                    // then plays the burst effect at the companion.
                    Later(0.55f, () =>
                    {
                        foreach (var t in Enemies(cx.c, cx.p, cx.radius))
                            Hit(cx.c, t, move, cx.power, 35f, 3f, 0);

                        Fx.All(Tables.Items.fx.orbBurst, cx.c.transform.position + Vector3.up * 0.3f);
                    });
                    return true;
                }

                // For example, power 0.6 heals the player 30% of max health and every living out
                // companion, the user included, 60% of its own max.
                case "heal":
                    Animate(cx.c, Pick(cx.c, support: true));
                    cx.p.Heal(cx.p.GetMaxHealth() * cx.power * 0.5f);
                    foreach (var oid in CompanionManager.OutIds)
                    {
                        var o = CompanionManager.Instance(oid);
                        if (o != null && !o.IsDead()) o.Heal(o.GetMaxHealth() * cx.power);
                    }
                    Fx.All(Tables.Items.fx.heal, cx.p.transform.position + Vector3.up);
                    return true;

                case "cleanse":
                    Animate(cx.c, Pick(cx.c, support: true));
                    // Clears six effects, including smoked and tarred, but only those the player
                    // actually has.
                    var sem = cx.p.GetSEMan();
                    foreach (var h in new[] { SEMan.s_statusEffectBurning, SEMan.s_statusEffectPoison,
                                              SEMan.s_statusEffectFrost, SEMan.s_statusEffectWet,
                                              SEMan.s_statusEffectSmoked, SEMan.s_statusEffectTared })
                        if (sem.HaveStatusEffect(h)) sem.RemoveStatusEffect(h, false);
                    // Unlike heal, the player gets the full power fraction here, e.g. 0.3 heals
                    // 30% of max health.
                    cx.p.Heal(cx.p.GetMaxHealth() * cx.power);
                    Fx.All(Tables.Items.fx.heal, cx.p.transform.position + Vector3.up);
                    return true;

                case "ward":
                {
                    Animate(cx.c, Pick(cx.c, support: true));
                    // A shield worth the companion's health times the
                    // skill's power.
                    var se = Templates.Ward;
                    // Ward returns one shared instance, so its name, icon, lifetime and absorb
                    // amount are overwritten on every use.
                    se.m_name = cx.d.name ?? "Ward";
                    se.m_icon = Icons.Creature(e.prefab);
                    se.m_ttl  = Mathf.Max(1f, cx.d.duration);
                    // For example, a companion with 200 max health and power 1.5 gives a 300-point
                    // shield lasting at least 1 s.
                    se.m_absorbDamage = cx.c.GetMaxHealth() * cx.power;
                    // Zeroed so the shield size is exactly health times power.
                    se.m_absorbDamageWorldLevel = 0f;
                    cx.p.GetSEMan().AddStatusEffect(se, true);
                    return true;
                }

                case "volley":
                {
                    // Volley looks farther (30 m) than pounce (18 m).
                    var target = Target(cx.c, cx.p, 30f);
                    if (target == null) { why = "Nothing to aim at."; return false; }

                    // Its own strongest ranged attack.
                    var move = MoveBook.All(e.prefab)
                        .Where(m => m.Ranged && m.Projectile != null && m.Damaging)
                        .OrderByDescending(m => m.Power).FirstOrDefault();

                    // A creature whose prefab has no damaging ranged move with a projectile
                    // pounces instead. The pounce looks for its own target within 18 m and may
                    // then report nothing to pounce on.
                    if (move == null) goto case "pounce";

                    Animate(cx.c, move);
                    // Out-of-range counts are clamped, e.g. 0 becomes 1 and 12 becomes 8.
                    int n = Mathf.Clamp(cx.d.count, 1, 8);

                    // A volley, not a burst: the shots leave a beat apart,
                    // and only if the target is still there to be shot at.
                    for (int i = 0; i < n; i++)
                        Later(0.35f + 0.3f * i, () => Shoot(cx.c, target, move, cx.power));

                    return true;
                }

                case "taunt":
                    Animate(cx.c, Pick(cx.c, area: true));
                    // The companion gets blunt, slash and pierce resistance for the skill's
                    // duration, at least 1 s.
                    Buff(cx.c, Templates.Guard(cx.d, e), cx.d.duration);
                    Later(0.3f, () =>
                    {
                        foreach (var t in Enemies(cx.c, cx.p, cx.radius))
                        {
                            // A hit with no damage, push or stagger, attributed to the companion.
                            Hit(cx.c, t, null, 0f, 0f, 0f, 0);

                            // Only creatures whose view this client owns are retargeted, since
                            // their AI state is driven here.
                            if (t.GetBaseAI() is MonsterAI ai && t.m_nview != null && t.m_nview.IsOwner())
                            {
                                ai.m_targetCreature         = cx.c;
                                // Holds the new target for the duration, but at least 3 s before
                                // the AI looks for another.
                                ai.m_updateTargetTimer      = Mathf.Max(3f, cx.d.duration);
                            }
                        }
                    });
                    return true;

                case "rally":
                    Animate(cx.c, Pick(cx.c, area: true));
                    // Rally buffs the player's damage, while frenzy below buffs the companion's
                    // own.
                    Buff(cx.p, Templates.Damage("SE_VCC_Rally", cx.d, e, cx.power), cx.d.duration);
                    return true;

                case "frenzy":
                    Animate(cx.c, Pick(cx.c));
                    Buff(cx.c, Templates.Damage("SE_VCC_Frenzy", cx.d, e, cx.power), cx.d.duration);
                    return true;

                case "glow":
                {
                    // Like Ward, a single shared instance that is reset on each use.
                    var se = Templates.Glow;
                    se.m_name  = cx.d.name ?? "Glow";
                    se.m_icon  = Icons.Creature(e.prefab);
                    se.m_ttl   = Mathf.Max(5f, cx.d.duration);
                    // Range grows with power, e.g. power 1 gives 14 m; the light lasts at least 5
                    // s.
                    se.m_range = 10f + 4f * cx.power;
                    cx.p.GetSEMan().AddStatusEffect(se, true);
                    return true;
                }

                case "scavenge":
                {
                    Animate(cx.c, Pick(cx.c, support: true));

                    // Scavenge measures from the player, not the companion, and its radius is at
                    // least 1 m.
                    int got = 0;
                    var here = cx.p.transform.position;
                    // Iterates a copy because picking items up can change the live instance list
                    // during the loop.
                    foreach (var drop in ItemDrop.s_instances.ToList())
                    {
                        if (drop == null || !drop.m_nview || !drop.m_nview.IsValid()) continue;
                        if (Vector3.Distance(drop.transform.position, here) > cx.radius) continue;
                        // Only drops the game allows to be picked up are taken, and got counts
                        // just the successful pickups.
                        if (!drop.CanPickup(true)) continue;
                        if (cx.p.Pickup(drop.gameObject, false, false)) got++;
                    }

                    // An empty search reports a reason and costs no cooldown.
                    if (got == 0) { why = "Nothing lying around to fetch."; return false; }
                    return true;
                }

                case "fade":
                    Animate(cx.c, Pick(cx.c, support: true));
                    Buff(cx.c, Templates.Fade(cx.d, e), cx.d.duration);
                    // Any locally owned enemy within 30 m of the companion that was targeting it
                    // drops its target. Others keep theirs.
                    foreach (var t in Enemies(cx.c, cx.p, 30f))
                        if (t.GetBaseAI() is MonsterAI m && m.m_targetCreature == cx.c &&
                            t.m_nview != null && t.m_nview.IsOwner())
                            m.m_targetCreature = null;
                    return true;

                default:
                    // Unknown kinds fail with a message naming the kind, so no cooldown is spent.
                    why = "It doesn't know how to " + cx.d.kind + ".";
                    return false;
            }
        }

        // ---------------------------------------------------------------

        static void Later(float seconds, Action a) => Plugin.Instance.StartCoroutine(After(seconds, a));

        /// <summary>
        /// Runs the action after the delay. An exception from it is logged at debug level instead
        /// of escaping the coroutine.
        /// </summary>
        static IEnumerator After(float seconds, Action a)
        {
            yield return new WaitForSeconds(seconds);
            try { a(); }
            catch (Exception ex) { VccLog.Debug("Ability: " + ex.Message); }
        }

        static List<Character> Enemies(Character c, Player p, float radius)
        {
            // Builds a new list each call, so callers may sort or filter it freely.
            var enemies = new List<Character>();
            var here = c.transform.position;

            foreach (var t in Character.GetAllCharacters())
            {
                // Skips players, the dead and the tamed, which keeps companions and other pets
                // out.
                if (t == null || t == c || t.IsPlayer() || t.IsDead() || t.IsTamed()) continue;
                // The target's own radius is added, e.g. a 6 m radius reaches the centre of a
                // creature of radius 2 up to 8 m away.
                if (Vector3.Distance(t.transform.position, here) > radius + t.GetRadius()) continue;
                // Creatures hidden by capture, in a battle, or marked foreign are left alone.
                if (CaptureHide.IsHidden(t) || BattleRegistry.IsBattling(t) || Compat.Foreign(t)) continue;

                // A creature qualifies if it is hostile to either the companion or the player.
                if (BaseAI.IsEnemy(c, t) || BaseAI.IsEnemy(p, t)) enemies.Add(t);
            }
            return enemies;
        }

        /// <summary>Who the skill is aimed at: the companion's own
        /// target if it has one, else whatever the player is pointing
        /// at, else the nearest enemy about.</summary>
        static Character Target(Character c, Player p, float reach)
        {
            // The companion's own living, non-foreign target wins if it is strictly within reach.
            if (c.GetBaseAI() is MonsterAI ai && ai.m_targetCreature != null &&
                !ai.m_targetCreature.IsDead() && !Compat.Foreign(ai.m_targetCreature) &&
                Vector3.Distance(ai.m_targetCreature.transform.position, c.transform.position) < reach)
                return ai.m_targetCreature;

            // Next comes the creature under the player's cursor, with the same exclusions as
            // Enemies apart from capture and battle.
            var hovered = p.GetHoverCreature();
            if (hovered != null && !hovered.IsDead() && !hovered.IsPlayer() && !hovered.IsTamed() && !Compat.Foreign(hovered) &&
                Vector3.Distance(hovered.transform.position, c.transform.position) < reach)
                return hovered;

            // Else the nearest enemy by centre distance. Candidates come from Enemies, whose range
            // also counts each creature's radius. Null if there is none.
            return Enemies(c, p, reach).OrderBy(t =>
                Vector3.Distance(t.transform.position, c.transform.position)).FirstOrDefault();
        }

        /// <summary>The attack an ability is played out with: its
        /// strongest melee attack, or for support one that heals (else
        /// its weakest).</summary>
        static Move Pick(Character c, bool area = false, bool support = false)
        {
            // Looks moves up by the live object's prefab name.
            var all = MoveBook.All(Utils.GetPrefabName(c.gameObject));
            // No moves means no animation and a zero-damage hit wherever the result is used.
            if (all.Count == 0) return null;

            if (support)
                return all.FirstOrDefault(m => m.Heal) ?? all.OrderBy(m => m.Power).FirstOrDefault();

            // Otherwise the strongest damaging melee move, then the strongest damaging move of any
            // kind, else null.
            return
                (area ? all.Where(m => m.Damaging && !m.Ranged).OrderByDescending(m => m.Power).FirstOrDefault()
                      : all.Where(m => m.Damaging && !m.Ranged).OrderByDescending(m => m.Power).FirstOrDefault())
                ?? all.Where(m => m.Damaging).OrderByDescending(m => m.Power).FirstOrDefault();
        }

        /// <summary>Play one of a move's animation triggers, if the
        /// creature's animator has it, and the move's start effect.</summary>
        static void Animate(Character c, Move m)
        {
            // Nothing happens without a creature, a move or a synced animator.
            if (c == null || m == null || c.m_zanim == null) return;

            var who = Utils.GetPrefabName(c.gameObject);
            // The trigger names an animator declares are read once per prefab name and cached in
            // _triggers.
            if (!_triggers.TryGetValue(who, out var have))
            {
                have = new HashSet<string>();
                var anim = c.m_animator;
                if (anim != null && anim.runtimeAnimatorController != null)
                    foreach (var p in anim.parameters)
                        if (p.type == AnimatorControllerParameterType.Trigger)
                            have.Add(p.name);
                _triggers[who] = have;
            }

            var trigger = m.TriggerFor(_rng);
            // A trigger the animator lacks is skipped, but the start effect below still plays.
            if (!string.IsNullOrEmpty(trigger) && have.Contains(trigger))
                c.m_zanim.SetTrigger(trigger);

            m.StartFx?.Create(c.transform.position, c.transform.rotation);
        }

        /// <summary>Hit one creature as the companion would, with the
        /// move's damage types and more damage for each of the
        /// companion's stars. Without a move, or without power, the hit
        /// deals no damage and only carries push, stagger and a status
        /// effect.</summary>
        static void Hit(Character c, Character t, Move m, float power, float push, float stagger, int seHash)
        {
            // A target that is gone or dead by the time a delayed hit fires is skipped.
            if (t == null || t.IsDead()) return;

            // Each star adds half the base, e.g. power 1.4 with two stars gives 1.4 × 2 = 2.8.
            var stars = Stats.Stars(c);           // experience hits harder
            var hit   = new HitData
            {
                m_damage            = m == null || !(power > 0f) ? new HitData.DamageTypes()
                                    : MoveBook.Types(m.Damages, power * (1f + 0.5f * stars)),
                m_point             = t.GetCenterPoint(),
                m_dir               = (t.transform.position - c.transform.position).normalized,
                m_pushForce         = push,
                m_staggerMultiplier = stagger,
                m_statusEffectHash  = seHash,
                m_hitType           = HitData.HitType.EnemyHit
            };
            // The hit is credited to the companion, not the player.
            hit.SetAttacker(c);
            t.Damage(hit);

            // The hit effect plays only when there is a move.
            m?.HitFx?.Create(hit.m_point, Quaternion.identity);
        }

        /// <summary>Move the companion swiftly toward its target for a
        /// moment, then land the hit if both are still there.</summary>
        static IEnumerator Dash(Character c, Character target, Action land)
        {
            // With a rigidbody the body is moved physically, otherwise the transform is set.
            var body = c.GetComponent<Rigidbody>();
            float t  = 0f;

            // The dash lasts at most 0.45 s and ends early if either creature is destroyed or the
            // target dies.
            while (t < 0.45f && c != null && target != null && !target.IsDead())
            {
                var gap = target.transform.position - c.transform.position;
                gap.y = 0f;

                // Contact means the two radii plus 0.4 m apart on the ground plane. Height is
                // ignored.
                if (gap.magnitude <= c.GetRadius() + target.GetRadius() + 0.4f) break;

                // The step is capped at 22 m/s and never passes the contact distance. For example,
                // a fixed step of 0.02 s moves at most 0.44 m per physics frame.
                float step = Mathf.Min(gap.magnitude - (c.GetRadius() + target.GetRadius() + 0.4f), 22f * Time.fixedDeltaTime);
                var next = c.transform.position + gap.normalized * step;

                if (body != null) body.MovePosition(next); else c.transform.position = next;
                c.SetLookDir(gap.normalized);

                t += Time.fixedDeltaTime;
                yield return new WaitForFixedUpdate();
            }

            // The hit lands even if the dash timed out short of contact, as long as both are still
            // there.
            if (c != null && target != null && !target.IsDead()) land();
        }

        /// <summary>Loose the companion's own projectile at the target's
        /// centre, aimed a little higher to make up for its gravity.</summary>
        static void Shoot(Character c, Character target, Move m, float power)
        {
            if (c == null || target == null || target.IsDead() || m?.Projectile == null) return;

            // Fired from 0.6 m ahead of the eye, along the straight line to the target's centre.
            var from = c.GetEyePoint() + c.transform.forward * 0.6f;
            var aim  = target.GetCenterPoint() - from;
            var dir  = aim.normalized;

            // A projectile prefab with no Projectile component spawns but is not set up.
            var proj = UnityObject.Instantiate(m.Projectile, from, Quaternion.LookRotation(dir))
                .GetComponent<Projectile>();
            if (proj == null) return;

            var stars = Stats.Stars(c);
            // Same star scaling as Hit, with a fixed push of 10.
            var hit = new HitData
            {
                m_damage    = MoveBook.Types(m.Damages, power * (1f + 0.5f * stars)),
                m_pushForce = 10f,
                m_hitType   = HitData.HitType.EnemyHit
            };
            hit.SetAttacker(c);

            const float flightSpeed = 30f;
            // Adds the upward speed that cancels the fall over the flight, g·t/2. For example, 15
            // m at 30 m/s is 0.5 s, so gravity 5 adds 1.25 m/s up.
            float drop = Mathf.Max(0f, proj.m_gravity) * (aim.magnitude / flightSpeed) * 0.5f;
            // Passes -1 for the hit noise and no item or ammo.
            proj.Setup(c, dir * flightSpeed + Vector3.up * drop, -1f, hit, null, null);
        }

        static void Buff(Character who, StatusEffect template, float duration)
        {
            if (who == null || template == null) return;
            // The template's lifetime is set to at least 1 s before it is added, and the add call
            // is told to reset an existing copy.
            template.m_ttl = Mathf.Max(1f, duration);
            who.GetSEMan()?.AddStatusEffect(template, true);
        }

        /// <summary>
        /// Per-prefab animator trigger names, filled lazily by Animate.
        /// </summary>
        static readonly Dictionary<string, HashSet<string>> _triggers = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Passed to the move to choose among its triggers.
        /// </summary>
        static System.Random _rng = new System.Random();

        // ---- the status effects the abilities are built from -------------

        private static class Templates
        {
            /// <summary>
            /// Created once and reused; the cases in Run overwrite their fields on each use.
            /// </summary>
            private static SE_Shield _ward;
            private static SE_VccGlow _glow;

            public static SE_Shield Ward
            {
                get
                {
                    // Unity's null check also rebuilds the effect if the cached object has been
                    // destroyed.
                    if (_ward != null) return _ward;
                    _ward = ScriptableObject.CreateInstance<SE_Shield>();
                    _ward.name = "SE_VCC_Ward";
                    _ward.m_tooltip = "Soaks up damage until it breaks.";
                    return _ward;
                }
            }

            public static SE_VccGlow Glow
            {
                get
                {
                    if (_glow != null) return _glow;
                    _glow = ScriptableObject.CreateInstance<SE_VccGlow>();
                    _glow.name = "SE_VCC_Glow";
                    _glow.m_tooltip = "A warm light around you.";
                    return _glow;
                }
            }

            /// <summary>
            /// Unlike Ward and Glow, a new effect is made on every call, so each buff carries its
            /// own numbers.
            /// </summary>
            public static SE_Stats Damage(string id, ActiveDef d, RosterEntry e, float power)
            {
                var se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = id;
                se.m_name = d.name ?? "Rally";
                se.m_icon = Icons.Creature(e.prefab);
                // Power is added to a base of 1, e.g. 0.3 gives ×1.3 damage. Negative power adds
                // nothing.
                se.m_damageModifier = 1f + Mathf.Max(0f, power);
                se.m_tooltip = $"+{power:0%} damage.";
                return se;
            }

            public static SE_Stats Guard(ActiveDef d, RosterEntry e)
            {
                var se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = "SE_VCC_Guard";
                se.m_name = d.name ?? "Taunt";
                se.m_icon = Icons.Creature(e.prefab);
                // Halves nothing itself: it marks blunt, slash and pierce as resisted, and the
                // game applies that to incoming hits.
                se.m_mods = new List<HitData.DamageModPair>
                {
                    new HitData.DamageModPair { m_type = HitData.DamageType.Blunt,  m_modifier = HitData.DamageModifier.Resistant },
                    new HitData.DamageModPair { m_type = HitData.DamageType.Slash,  m_modifier = HitData.DamageModifier.Resistant },
                    new HitData.DamageModPair { m_type = HitData.DamageType.Pierce, m_modifier = HitData.DamageModifier.Resistant }
                };
                return se;
            }

            public static SE_VccFade Fade(ActiveDef d, RosterEntry e)
            {
                // A fresh effect each call that carries only a name and icon. What fading does
                // comes from the SE_VccFade type.
                var se = ScriptableObject.CreateInstance<SE_VccFade>();
                se.name = "SE_VCC_Fade";
                se.m_name = d.name ?? "Fade";
                se.m_icon = Icons.Creature(e.prefab);
                return se;
            }
        }
    }
}
