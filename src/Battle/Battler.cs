using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VCC.Companions;
using VCC.Core;
using VCC.Data;

namespace VCC.Battle
{
    // One side of a battle: a companion from the roster, or a wild creature.
    public class Battler
    {
        public Character C;
        public RosterEntry Entry;       // null for a wild creature
        public string Prefab;
        public int Level;
        public int Floor;
        public int Stars;
        public bool Shiny;
        public List<Move> Moves = new List<Move>();
        // Creature attack animation trigger names, filled lazily from the Animator's params.
        private HashSet<string> _triggers;

        // Wild ones do not have a saved name, so an empty one falls back to the species.
        public string Nick;
        /// <summary>
        /// The roster name wins. Otherwise the nick is used, then the species name by catalog key,
        /// or else the prefab name.
        /// </summary>
        public string Name => Entry != null ? CompanionManager.DisplayName(Entry)
            : (string.IsNullOrEmpty(Nick) ? CreatureNames.Name(CreatureCatalog.Get(Prefab)?.Key ?? Prefab) : Nick);
        public bool Wild => Entry == null;
        /// <summary>
        /// A creature that is not dead but has no health left does not count as alive.
        /// </summary>
        public bool Alive => C != null && !C.IsDead() && C.GetHealth() > 0f;
        public float HpFrac => C != null ? Mathf.Clamp01(C.GetHealthPercentage()) : 0f;
        public bool Boss => CreatureCatalog.Get(Prefab)?.Boss ?? (C != null && C.IsBoss());

        // Level, floor and shiny come from the roster entry, or from the creature for a wild one.
        public static Battler Of(Character c, RosterEntry e)
        {
            ZDO z = Stats.ZdoOf(c);
            Battler b = new Battler { C = c, Entry = e, Prefab = Utils.GetPrefabName(c.gameObject) };
            // For a wild creature, level and floor are never below 1. A missing ZDO gives floor 1.
            b.Level = e != null ? e.lvl : Mathf.Max(1, Stats.Level(z));
            b.Floor = e != null ? e.floor : Mathf.Max(1, z?.GetInt(ZdoKeys.Floor, 0) ?? 1);
            b.Stars = Stats.Stars(c);
            b.Shiny = e != null ? e.shiny : Stats.IsShiny(z);
            b.RefreshMoves();
            return b;
        }

        public float BestPower
        {
            get
            {
                float best = 0f;
                // 0 when there is no damaging move.
                foreach (Move m in Moves) if (m != null && m.Damaging && m.Power > best) best = m.Power;
                return best;
            }
        }

        // Reloads the usable moves and picks the one that never needs a rest.
        public void RefreshMoves()
        {
            // Takes level and floor from the roster entry first, so new moves match its progress.
            if (Entry != null) { Level = Entry.lvl; Floor = Entry.floor; }
            Moves = MoveBook.Usable(Prefab, Level, Floor);
            int free = BattleMath.AlwaysReady(Moves.Select(m => m.Cooldown).ToArray(), Moves.Select(m => m.Power).ToArray(),
                Moves.Select(m => m.Damaging).ToArray());
            // A negative index means no move is free. A free move loses any rest it was carrying.
            _free = free >= 0 ? Moves[free].Key : null;
            if (_free != null) _rest.Remove(_free);
        }

        // The move exempt from cooldowns.
        private string _free;

        public int CooldownOf(Move m)
        {
            // The free move reports a cooldown of 0, and so does a null move.
            return m != null && m.Key != _free ? m.Cooldown : 0;
        }

        /// <summary>
        /// True only for the free move, and only when it has a cooldown of its own.
        /// </summary>
        public bool NeverRests(Move m) => m != null && m.Cooldown > 0 && m.Key == _free;

        private readonly Dictionary<string, int> _rest = new Dictionary<string, int>();

        // blunt, slash, pierce, chop, pickaxe, fire, frost, lightning, poison, spirit.
        public int[] Mods()
        {
            // Ten zeros, in the same order as the list above.
            if (C == null) return new int[BattleMath.Types];
            HitData.DamageModifiers m = C.GetDamageModifiers();
            return new[] { (int)m.m_blunt, (int)m.m_slash, (int)m.m_pierce, (int)m.m_chop, (int)m.m_pickaxe,
                (int)m.m_fire, (int)m.m_frost, (int)m.m_lightning, (int)m.m_poison, (int)m.m_spirit };
        }

        public float Speed()
        {
            // 0.1 stands in when there is no creature.
            if (C == null) return 0.1f;
            float run = C.m_flying ? Mathf.Max(C.m_flyFastSpeed, C.m_runSpeed) : C.m_runSpeed;
            float mul = 1f;
            // If the status effects fail, the multiplier stays at 1.
            try { float seMul = 1f; C.GetSEMan().ApplyStatusEffectSpeedMods(ref seMul, Vector3.zero); mul = seMul; } catch { }
            return BattleMath.Speed(run, mul);
        }

        /// <summary>
        /// A move with no entry is ready.
        /// </summary>
        public bool Ready(Move m) => m != null && (!_rest.TryGetValue(m.Key, out int r) || r <= 0);
        public int RestOf(Move m) => m != null && _rest.TryGetValue(m.Key, out int r) ? Mathf.Max(0, r) : 0;

        public void Used(Move m)
        {
            int cd = CooldownOf(m);
            // Stored one higher so that the next EndTurn brings it to the cooldown. A cooldown of
            // 2 is stored as 3 and is ready after three EndTurn calls.
            if (cd > 0) _rest[m.Key] = cd + 1;
        }

        public void EndTurn()
        {
            // The keys are copied first because writing to a dictionary while enumerating it
            // throws. Rests never go below 0.
            foreach (string k in _rest.Keys.ToList()) _rest[k] = Mathf.Max(0, _rest[k] - 1);
        }

        // Whether the creature's animator has this trigger parameter.
        public bool HasTrigger(string name)
        {
            if (string.IsNullOrEmpty(name) || C == null) return false;
            // Filled once per battler. If the animator is missing on the first call, the set stays
            // empty.
            if (_triggers == null)
            {
                _triggers = new HashSet<string>();
                Animator a = C.m_animator;
                if (a != null && a.runtimeAnimatorController != null)
                    foreach (AnimatorControllerParameter p in a.parameters)
                        if (p.type == AnimatorControllerParameterType.Trigger) _triggers.Add(p.name);
            }
            return _triggers.Contains(name);
        }

        // Whatever this one uses, for a move whose owner did not say: every prefab names its
        // attacks differently.
        public string AnyAttackTrigger()
        {
            // The first name found, in this order, is used. Null if the animator has none of them.
            foreach (string n in new[] { "attack", "attack0", "attack1", "bite", "attack_bite", "attack_melee" })
                if (HasTrigger(n)) return n;
            return null;
        }
    }
}
