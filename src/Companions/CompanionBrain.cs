/*
 * Runs a companion's combat and following, plus its interaction. Owner, id and mode are read from
 * the pet's ZDO, so every peer sees the same values. Assist and threat targets are remembered
 * locally for 12 seconds. Allows decides whether a target suits the current mode, and only the ZDO
 * owner's Update acts, four times a second. That tick removes a pet whose owner has been missing
 * for more than 8 seconds, applies mode changes, picks what to fight and teleports a pet that
 * strays past the leash distance. Pets without a MonsterAI keep their target in a field that
 * AnimalFighter reads through Target. CompanionInteract handles mounting, saddle fitting and
 * renaming for the local owner.
 */
using System.Collections.Generic;
using UnityEngine;
using VCC.Core;
using VCC.Data;
using VCC.Battle;
using VCC.Catching;
using VCC.Net;

namespace VCC.Companions
{
    public class CompanionBrain : MonoBehaviour
    {
        public Character Character { get; private set; }
        public MonsterAI Ai { get; private set; }
        public ZNetView View { get; private set; }

        public static readonly HashSet<CompanionBrain> All = new HashSet<CompanionBrain>();

        /// <summary>
        /// Null when the view is missing or not valid. The properties below then fall back to
        /// values cached in Start, or to defaults.
        /// </summary>
        public ZDO Zdo =>
            View != null && View.IsValid() ? View.GetZDO() : null;

        /// <summary>
        /// The live ZDO value wins. The cached id is used only when there is no ZDO.
        /// </summary>
        public long OwnerId =>
            Zdo?.GetLong(ZdoKeys.Owner, 0L) ?? _ownerId;

        /// <summary>
        /// The id cached in Start is preferred over the ZDO. Before Start, it is read from the ZDO,
        /// and with neither it is empty.
        /// </summary>
        public string Rid =>
            _rid ?? Zdo?.GetString(ZdoKeys.Rid, "") ?? "";

        public CompanionMode Mode =>
            CompanionModes.Of(Zdo?.GetInt(ZdoKeys.Mode, 0) ?? 0);

        public bool Passive =>
            Mode == CompanionMode.Passive;

        /// <summary>
        /// Always false when there is no local player.
        /// </summary>
        public bool Mine =>
            Player.m_localPlayer != null && OwnerId == Player.m_localPlayer.GetPlayerID();

        private void Awake()
        {
            Character = GetComponent<Character>();
            Ai = GetComponent<MonsterAI>();
            View = GetComponent<ZNetView>();
        }

        /// <summary>
        /// If the ZDO is not valid yet, the cached id and owner keep their defaults.
        /// </summary>
        private void Start()
        {
            _mount = GetComponent<VccMount>();
            ZDO z = Zdo;
            if (z == null) return;
            _rid = z.GetString(ZdoKeys.Rid, "");
            _ownerId = z.GetLong(ZdoKeys.Owner, 0L);
            _post = transform.position;
        }

        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);
        private void OnDestroy() => CompanionManager.OnGone(this);

        /// <summary>
        /// Every peer records the request, but only the ZDO owner engages at once. Passive pets
        /// ignore it entirely.
        /// </summary>
        public void Assist(Character target)
        {
            if (!Valid(target) || Passive) return;
            _assist = target; _assistUntil = Time.time + RememberSeconds;
            if (View != null && View.IsOwner()) Engage(target);
        }

        public void Threat(Character attacker)
        {
            if (!Valid(attacker)) return;
            _threat = attacker; _threatUntil = Time.time + RememberSeconds;
            // A threat is remembered even when the pet is passive. It is only engaged when the pet
            // has no current target.
            if (!Passive && View != null && View.IsOwner() && Target == null) Engage(attacker);
        }

        /// <summary>
        /// Pets with a MonsterAI report that AI's target. Others report their own target, or null
        /// once it is dead.
        /// </summary>
        public Character Target =>
            Ai != null ? Ai.m_targetCreature : _animalTarget != null && !_animalTarget.IsDead() ? _animalTarget : null;

        public bool IsAssistTarget(Character c) =>
            c != null && c == _assist && Time.time < _assistUntil;

        public bool IsThreat(Character c) =>
            c != null && c == _threat && Time.time < _threatUntil;

        // Does this mode let the pet fight this? An assist or threat target is fought unless passive.
        public bool Allows(Character target)
        {
            if (!Valid(target)) return false;
            if (IsAssistTarget(target) || IsThreat(target)) return !Passive;
            switch (Mode)
            {
                case CompanionMode.Passive: return false;
                // Attack mode fights any valid target, and peaceful animals only when the hunting
                // option is on.
                case CompanionMode.Attack:  return VccConfig.CompanionsHuntAnimals.Value || !IsPeacefulAnimal(target);
                // A staying pet fights only what is within 15 of its post and never peaceful
                // animals.
                case CompanionMode.Stay:    return Vector3.Distance(target.transform.position, _post) <= GuardRadius && !IsPeacefulAnimal(target);
                default:                    return ComingAtUs(target);
            }
        }

        /// <summary>
        /// Excludes self, dead characters, players, tamed creatures, hidden ones, other companions,
        /// anyone in a battle and foreign characters.
        /// </summary>
        private bool Valid(Character c) =>
            c != null && c != Character && !c.IsDead() && !c.IsPlayer() &&
            !c.IsTamed() && !CaptureHide.IsHidden(c) &&
            !Stats.IsCompanion(Stats.ZdoOf(c)) && !BattleRegistry.IsBattling(c) &&
            !Compat.Foreign(c);

        // A deer, hen, or other harmless animal.
        private static bool IsPeacefulAnimal(Character c)
        {
            // Any AnimalAI-driven creature counts as peaceful whatever its faction.
            if (c.GetBaseAI() is AnimalAI)
                return true;

            if (c.GetFaction() != Character.Faction.AnimalsVeg)
                return false;

            // An animal that is not hunting anything counts as peaceful.
            return !(c.GetBaseAI() is MonsterAI ai) || ai.m_targetCreature == null;
        }

        // Anyone hunting us or our owner.
        private bool ComingAtUs(Character c)
        {
            // Only MonsterAI-driven characters can count as coming at us.
            if (!(c.GetBaseAI() is MonsterAI ai) || ai.m_targetCreature == null) return false;
            Character t = ai.m_targetCreature;
            return t == Character || (t is Player p && p.GetPlayerID() == OwnerId);
        }

        private void Engage(Character target)
        {
            if (target == null || target.IsDead()) return;
            // Animals without a MonsterAI just store the target for AnimalFighter to chase.
            if (Ai == null) { _animalTarget = target; return; }
            Ai.m_targetCreature = target; Ai.m_updateTargetTimer = 2f; Ai.SetAlerted(true);
        }

        // Only the owner of the pet's ZDO runs its brain.
        private void Update()
        {
            if (View == null || !View.IsValid() || !View.IsOwner() || Character == null || Character.IsDead()) return;
            if (Time.time < _next) return;
            // Throttles the brain to one pass every quarter second.
            _next = Time.time + 0.25f;

            Player owner = VccRpc.PlayerById(OwnerId);
            if (owner == null)
            {
                // Give the owner a few seconds before the pet is removed.
                if (_ownerMissingSince <= 0f) { _ownerMissingSince = Time.time; return; }
                if (Time.time - _ownerMissingSince > 8f) ZNetScene.instance.Destroy(gameObject);
                return;
            }
            _ownerMissingSince = 0f;

            // Pets without a MonsterAI take the simpler animal path.
            if (Ai == null) { AnimalTick(owner); return; }
            if (BattleRegistry.IsBattling(Character)) return;
            if (_mount != null && _mount.Ridden)
            {
                // The rider steers; drop any target.
                Ai.m_targetCreature = null;
                return;
            }

            CompanionMode mode = Mode;
            // _lastMode starts at -1, so the first tick always counts as a mode change. A pet
            // spawned in Stay mode therefore sets its post where it stands.
            if (mode != _lastMode)
            {
                // Entering Stay fixes the post at the current position and stops following.
                // Leaving it resets the patrol point.
                if (mode == CompanionMode.Stay) { _post = transform.position; Ai.SetFollowTarget(null); Ai.SetPatrolPoint(); }
                else Ai.ResetPatrolPoint();
                if (mode == CompanionMode.Passive) { Ai.m_targetCreature = null; Ai.SetAlerted(false); }
                _lastMode = mode;
            }

            // Following is set on every tick, not just on a mode change.
            if (mode != CompanionMode.Stay)
                Ai.SetFollowTarget(owner.gameObject);

            if (mode == CompanionMode.Passive)
            {
                // Passive pets clear any target their AI picks up on its own.
                if (Ai.m_targetCreature != null) { Ai.m_targetCreature = null; Ai.SetAlerted(false); }
            }
            else
            {
                // Drop stale assist and threat targets, then pick what to fight.
                if (_assist != null && (!Valid(_assist) || Time.time >= _assistUntil)) _assist = null;
                if (_threat != null && (!Valid(_threat) || Time.time >= _threatUntil)) _threat = null;
                Character cur = Ai.m_targetCreature;
                // A current target that the mode no longer allows is dropped before choosing a new
                // one.
                if (cur != null && !Allows(cur)) { Ai.m_targetCreature = null; cur = null; }

                // An assist target overrides whatever the pet is fighting. Threats and incoming
                // attackers are considered only when it is idle.
                if (_assist != null && cur != _assist) Engage(_assist);
                else if (cur == null)
                {
                    // Attack mode never searches for attackers here, and only a remembered threat
                    // fills an empty slot.
                    Character fight = _threat ?? (mode != CompanionMode.Attack ? FindComingAtUs(owner, mode) : null);
                    if (fight != null) Engage(fight);
                }
            }

            // The leash applies outside Stay mode, when the pet is farther than the configured
            // distance and LeftAshore returns false.
            if (mode != CompanionMode.Stay &&
                Vector3.Distance(owner.transform.position, transform.position) > VccConfig.LeashDistance.Value &&
                !CompanionManager.LeftAshore(owner, Character))
                TeleportNear(owner);
        }

        // Companions without a MonsterAI: pick the target that AnimalFighter chases.
        private void AnimalTick(Player owner)
        {
            // The brain does nothing without an AnimalAI or during a battle.
            if (GetComponent<AnimalAI>() == null || BattleRegistry.IsBattling(Character)) return;
            CompanionMode mode = Mode;
            if (mode != _lastMode)
            {
                if (mode == CompanionMode.Stay) _post = transform.position;
                _lastMode = mode;
            }
            if (mode == CompanionMode.Passive) { _animalTarget = null; }
            else
            {
                if (_assist != null && (!Valid(_assist) || Time.time >= _assistUntil)) _assist = null;
                if (_threat != null && (!Valid(_threat) || Time.time >= _threatUntil)) _threat = null;
                // The target is dropped if it died or the mode no longer allows it. Assist then
                // overrides it, and threat or a search fills an empty slot.
                if (_animalTarget != null && (_animalTarget.IsDead() || !Allows(_animalTarget))) _animalTarget = null;
                if (_assist != null) _animalTarget = _assist;
                else if (_animalTarget == null)
                    _animalTarget = _threat ?? (mode != CompanionMode.Attack ? FindComingAtUs(owner, mode) : null);
            }
            if (mode != CompanionMode.Stay &&
                Vector3.Distance(owner.transform.position, transform.position) > VccConfig.LeashDistance.Value &&
                !CompanionManager.LeftAshore(owner, Character))
                TeleportNear(owner);
        }

        // Where a staying pet keeps guard.
        public Vector3 Post => _post;
        private Character FindComingAtUs(Player owner, CompanionMode mode)
        {
            // A staying pet searches within 15 of its post, and others within 25 of the owner.
            Vector3 at = mode == CompanionMode.Stay ? _post : owner.transform.position;
            float range = mode == CompanionMode.Stay ? GuardRadius : DefendRadius;
            Character best = null; float bestD = float.MaxValue;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == Character || c.IsPlayer()) continue;
                float d = Vector3.Distance(c.transform.position, at);
                // Keeps the nearest match, and ties keep the first one found. For example, with
                // attackers 10 and 20 from the owner, the one at 10 wins.
                if (d > range || d >= bestD || !Valid(c) || !ComingAtUs(c)) continue;
                best = c; bestD = d;
            }
            return best;
        }

        private void TeleportNear(Player owner)
        {
            Vector3 spot = CompanionManager.SpotBeside(owner, Character.m_flying);
            // Both the rigidbody and the transform are moved, and velocity is zeroed so the pet
            // does not keep its old momentum. Targets are cleared so it does not run straight
            // back.
            Character.m_body.position = spot;
            transform.position = spot;
            Character.m_body.linearVelocity = Vector3.zero;
            if (Ai != null) Ai.m_targetCreature = null;
            _animalTarget = null;
            VccLog.Debug("Companion " + name + " leashed back to " + owner.GetPlayerName());
        }

        public const float GuardRadius = 15f;
        public const float DefendRadius = 25f;
        /// <summary>
        /// How long assist and threat targets are remembered.
        /// </summary>
        private const float RememberSeconds = 12f;

        private float _next;
        private float _ownerMissingSince;
        private Character _assist, _threat;
        private float _assistUntil, _threatUntil;
        /// <summary>
        /// A value outside the defined modes, so the first tick registers a change.
        /// </summary>
        private CompanionMode _lastMode = (CompanionMode)(-1);
        private Vector3 _post;
        private string _rid;
        private long _ownerId;
        private VccMount _mount;
        private Character _animalTarget;
    }

    // Using your own companion mounts it through its saddle; the alternate use renames it.
    public class CompanionInteract : MonoBehaviour, Interactable, TextReceiver
    {
        private CompanionBrain _brain;

        private void Awake() { _brain = GetComponent<CompanionBrain>(); }

        /// <summary>
        /// Null unless the local player owns this companion, which gates all interaction.
        /// </summary>
        private RosterEntry Entry =>
            _brain != null && _brain.Mine ? Roster.Get(_brain.Rid) : null;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key does nothing, and only the local owner can interact.
            if (hold || user != Player.m_localPlayer || Entry == null) return false;
            if (!alt)
            {
                // Plain use goes to the saddle, if there is an active one and no battle is on.
                VccMount m = GetComponent<VccMount>();
                // Mounting is refused while a battle is active or the saddle is inactive.
                if (m != null && m.Sadle != null && m.Sadle.isActiveAndEnabled && !Battle.BattleManager.Active)
                    return m.Sadle.Interact(user, false, false);
                return false;
            }
            if (TextInput.instance == null) return false;
            // Opens a rename prompt limited to 24 characters, and the result arrives in SetText.
            TextInput.instance.RequestText(this, "$hud_rename", 24);
            return true;
        }

        // Use a saddle item on your own companion to fit it.
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            Player p = user as Player;
            // Only saddle items on your own companion are handled. Once one is, the use counts as
            // done even if Fit returns a message.
            if (p == null || p != Player.m_localPlayer || Entry == null || Mounts.SaddleOf(item) == null) return false;
            string say = Mounts.Fit(p, Entry, item);
            if (!string.IsNullOrEmpty(say)) p.Message(MessageHud.MessageType.Center, say);
            return true;
        }

        public string GetText() => Entry?.nick ?? "";
        public void SetText(string text)
        {
            RosterEntry e = Entry;
            if (e == null) return;
            CompanionManager.Rename(e, text);
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Now called " + CompanionManager.DisplayName(e) + ".");
        }
    }
}
