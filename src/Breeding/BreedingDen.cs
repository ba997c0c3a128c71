/*
 * Keeps one breeding per den on the den's networked ZDO. Begin writes a fresh key, the owner, both
 * roster entries' ids, prefabs and shiny flags, and a start/end pair in server ticks. Clear blanks
 * the key, ids, prefabs, species and owner. State, countdown and progress are not stored; they are
 * worked out from those fields against ZNet time, so every client gets the same answer. Once a
 * second, Update notices when the ZDO's key no longer matches the breeding this instance began,
 * lets the owner's client call BreedRules.Reconcile every five seconds, and rebuilds local models
 * of the pair and an egg when the shown state changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VCC.Core;
using VCC.Data;

namespace VCC.Breeding
{
    /// <summary>
    /// A placed den that can hold one breeding in progress. State lives on the object's ZDO, so every client near it sees
    /// the same breeding, and the hover text says whose it is. Progress runs off the server clock.
    /// </summary>
    public class BreedingDen : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Empty means RidA is blank. Breeding means the end tick is still ahead. Ready means the
        /// end tick has been reached.
        /// </summary>
        public enum State { Empty, Breeding, Ready }

        /// <summary>
        /// Holds the dens that are currently enabled. OnEnable adds to it and OnDisable removes
        /// from it, so the set never holds disabled dens.
        /// </summary>
        public static readonly HashSet<BreedingDen> All = new HashSet<BreedingDen>();

        /// <summary>
        /// GetStableHashCode gives every client the same int for the same name, so all clients read
        /// and write the same ZDO slots.
        /// </summary>
        private static readonly int KKey = "vcc_den_key".GetStableHashCode();
        private static readonly int KOwner = "vcc_den_owner".GetStableHashCode();
        private static readonly int KOwnerName = "vcc_den_ownername".GetStableHashCode();
        private static readonly int KSpecies = "vcc_den_species".GetStableHashCode();
        private static readonly int KRidA = "vcc_den_rida".GetStableHashCode();
        private static readonly int KRidB = "vcc_den_ridb".GetStableHashCode();
        private static readonly int KPrefabA = "vcc_den_prefaba".GetStableHashCode();
        private static readonly int KPrefabB = "vcc_den_prefabb".GetStableHashCode();
        private static readonly int KShinyA = "vcc_den_shinya".GetStableHashCode();
        private static readonly int KShinyB = "vcc_den_shinyb".GetStableHashCode();
        /// <summary>
        /// Start and end are DateTime ticks of ZNet time, at 10,000,000 ticks per second.
        /// </summary>
        private static readonly int KStart = "vcc_den_start".GetStableHashCode();
        private static readonly int KEnd = "vcc_den_end".GetStableHashCode();

        private ZNetView _nv;
        /// <summary>
        /// Time of the next Update pass. Begin and Clear reset it to 0 so the next frame refreshes
        /// at once.
        /// </summary>
        private float _next;
        private float _nextReconcile;
        private GameObject _visA, _visB, _egg;
        private string _startedKey;   // this instance's key for its current breeding; differs from the ZDO's once taken over
        /// <summary>
        /// Signature of what the local models currently show. An empty string means nothing is
        /// built.
        /// </summary>
        private string _shown = "";

        /// <summary>
        /// Null when the ZNetView is missing or invalid. Every accessor below then falls back to
        /// its empty default.
        /// </summary>
        public ZDO Zdo => _nv != null && _nv.IsValid() ? _nv.GetZDO() : null;
        public bool Valid => Zdo != null;
        public string Id => Zdo?.GetString(KKey, "") ?? "";
        public long OwnerId => Zdo?.GetLong(KOwner, 0L) ?? 0L;
        public string OwnerName => Zdo?.GetString(KOwnerName, "") ?? "";
        public string SpeciesKey => Zdo?.GetString(KSpecies, "") ?? "";
        public string RidA => Zdo?.GetString(KRidA, "") ?? "";
        public string RidB => Zdo?.GetString(KRidB, "") ?? "";
        public string PrefabA => Zdo?.GetString(KPrefabA, "") ?? "";
        public string PrefabB => Zdo?.GetString(KPrefabB, "") ?? "";
        /// <summary>
        /// False when there is no local player, so in that case the den is treated as someone
        /// else's.
        /// </summary>
        public bool Mine => Player.m_localPlayer != null && OwnerId == Player.m_localPlayer.GetPlayerID();

        /// <summary>
        /// Reads 0 without ZNet. Any end tick above 0 then reads as still Breeding.
        /// </summary>
        private static long NowTicks => ZNet.instance == null ? 0 : ZNet.instance.GetTime().Ticks;

        public State Current
        {
            get
            {
                var z = Zdo;
                if (z == null || string.IsNullOrEmpty(z.GetString(KRidA, ""))) return State.Empty;
                // Example: with end = start + 600 s of ticks, the den is Breeding at start + 599 s
                // and Ready from start + 600 s.
                return NowTicks < z.GetLong(KEnd, 0L) ? State.Breeding : State.Ready;
            }
        }

        public double SecondsLeft
        {
            get
            {
                var z = Zdo;
                // A negative remainder is clamped to 0, so a Ready den reports 0.
                if (z == null || Current == State.Empty) return 0;
                long left = z.GetLong(KEnd, 0L) - NowTicks;
                return Math.Max(0, left / (double)TimeSpan.TicksPerSecond);
            }
        }

        public float Progress
        {
            get
            {
                var z = Zdo;
                if (z == null) return 0;
                long s = z.GetLong(KStart, 0L), e = z.GetLong(KEnd, 0L);
                // A zero-length breeding counts as done: Begin with seconds 0 gives end == start,
                // and progress is 1.
                if (e <= s) return 1f;
                // Example: start 0, end 100, now 25 gives 0.25. Reads taken before start or after
                // end are clamped into 0..1.
                return Mathf.Clamp01((NowTicks - s) / (float)(e - s));
            }
        }

        /// <summary>
        /// Without a ZNetView, Valid stays false and every public method returns early.
        /// </summary>
        private void Awake() => _nv = GetComponent<ZNetView>();
        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);
        private void OnDestroy() => ClearVisuals();

        /// <summary>Start a new breeding (owner only; the caller checks).</summary>
        public void Begin(Player owner, string species, RosterEntry a, RosterEntry b, double seconds)
        {
            if (!Valid) return;
            // Writes go to a ZDO this client owns, so ownership is claimed before any Set.
            if (!_nv.IsOwner()) _nv.ClaimOwnership();
            var z = Zdo; long now = NowTicks;
            // A new 32-hex-digit key per breeding lets each instance tell its own breeding from a
            // later one.
            z.Set(KKey, System.Guid.NewGuid().ToString("N"));
            z.Set(KOwner, owner.GetPlayerID());
            z.Set(KOwnerName, owner.GetPlayerName());
            z.Set(KSpecies, species);
            z.Set(KRidA, a.id);
            z.Set(KRidB, b.id);
            z.Set(KPrefabA, a.prefab);
            z.Set(KPrefabB, b.prefab);
            z.Set(KShinyA, a.shiny);
            z.Set(KShinyB, b.shiny);
            z.Set(KStart, now);
            // Converts seconds to ticks. Example: 90 s gives 900,000,000 ticks.
            z.Set(KEnd, now + (long)(seconds * TimeSpan.TicksPerSecond));
            _next = 0; _startedKey = z.GetString(KKey, "");
        }

        /// <summary>Clear (after the egg is taken, or if the inputs are gone).</summary>
        public void Clear()
        {
            if (!Valid) return;
            // Dropped before the write, so the next Update doesn't report a takeover of a breeding
            // this instance cleared itself.
            _startedKey = null;
            if (!_nv.IsOwner()) _nv.ClaimOwnership();
            var z = Zdo;
            // Start, end and shiny fields are left as they are. Current ignores them once RidA is
            // blank, and Begin overwrites them.
            z.Set(KKey, "");
            z.Set(KRidA, "");
            z.Set(KRidB, "");
            z.Set(KPrefabA, "");
            z.Set(KPrefabB, "");
            z.Set(KSpecies, "");
            z.Set(KOwner, 0L);
            z.Set(KOwnerName, "");
            _next = 0;
        }

        /// <summary>Dev/test: end the breeding now, so the egg can be had without the waiting.</summary>
        public void FinishNow()
        {
            if (!Valid || Current != State.Breeding) return;
            if (!_nv.IsOwner()) _nv.ClaimOwnership();
            // Setting end to the current tick makes Current read Ready from now on.
            Zdo.Set(KEnd, NowTicks);
        }

        // --- visuals (local only: each client builds its own copies) ---

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            if (!Valid) return;
            // The key changes when any client calls Begin or Clear on this den. The old key is
            // passed on once, then forgotten.
            if (_startedKey != null && Id != _startedKey) { BreedRules.TakenOver(_startedKey); _startedKey = null; }
            // Only the owner's client reconciles, only while the den is not Empty, and at most
            // every five seconds.
            if (Mine && Current != State.Empty && Time.time >= _nextReconcile)
            {
                _nextReconcile = Time.time + 5f;
                BreedRules.Reconcile(this);
            }
            State s = Current;
            // The signature holds the state, so Breeding→Ready triggers a rebuild that adds the
            // egg. It holds the ids, so a new pair triggers a rebuild too. It leaves out progress,
            // so the models aren't rebuilt every second.
            string key = s == State.Empty ? "" : $"{s}|{RidA}|{RidB}";
            if (key == _shown) return;
            ClearVisuals();
            _shown = key;
            // When the den is Empty or there is no ZNetScene, the old models are gone and nothing
            // replaces them.
            if (s == State.Empty || ZNetScene.instance == null) return;
            var z = Zdo;
            // The pair sits 0.55 to either side, turned at 90° and -90° to face each other.
            _visA = Rest(PrefabA, z.GetBool(KShinyA, false), new Vector3(-0.55f, 0.02f, 0f), Quaternion.Euler(0f, 90f, 0f));
            _visB = Rest(PrefabB, z.GetBool(KShinyB, false), new Vector3(0.55f, 0.02f, 0f), Quaternion.Euler(0f, -90f, 0f));
            if (s == State.Ready) _egg = Egg();
        }

        private GameObject Rest(string prefab, bool shiny, Vector3 at, Quaternion facing)
        {
            var v = VisualCopy.Make(ZNetScene.instance.GetPrefab(prefab), transform, at, facing, 1.25f, true);
            // Tint is only applied when a copy was made.
            if (v != null && shiny) Wild.ShinyLook.TintObject(v, prefab);
            return v;
        }

        private GameObject Egg()
        {
            // The egg is the ChickenEgg item model at 0.45 scale, placed slightly forward. There
            // is none when ObjectDB is missing.
            var egg = VisualCopy.Make(ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("ChickenEgg") : null, transform, new Vector3(0f, 0.02f, 0.25f), Quaternion.identity, 0.45f, false);
            if (egg == null) return null;
            // A child point light 0.3 up, with no shadows, makes the egg glow.
            var glow = new GameObject("VCC egg glow"); glow.transform.SetParent(egg.transform, false);
            glow.transform.localPosition = Vector3.up * 0.3f;
            var l = glow.AddComponent<Light>();
            l.type = LightType.Point; l.color = new Color(1f, 0.9f, 0.6f); l.range = 2.5f; l.intensity = 1.5f; l.shadows = LightShadows.None;
            return egg;
        }

        private void ClearVisuals()
        {
            if (_visA != null) Destroy(_visA);
            if (_visB != null) Destroy(_visB);
            if (_egg != null) Destroy(_egg);
            // Resetting the signature makes the next Update rebuild from scratch. OnDestroy uses
            // this to remove the models.
            _visA = _visB = _egg = null; _shown = "";
        }

        public string GetHoverName() => Tables.Items.breeding.den.name;
        public float GetHoverOffset() => 0;

        public string GetHoverText()
        {
            string name = Tables.Items.breeding.den.name;
            // Localize swaps $KEY_Use for the player's bound use key.
            string use = Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>]");
            switch (Current)
            {
                case State.Breeding:
                {
                    // Other players see the owner's name before the den's name.
                    string who = Mine ? "" : OwnerName + "'s ";
                    return who + name + "\n" + CreatureNames.Name(SpeciesKey) + " × " + CreatureNames.Name(SpeciesKey) + " · " + Text.Duration((long)SecondsLeft) + " left\n" + use + " Look";
                }
                case State.Ready:
                    // Only the owner is offered Collect; everyone else gets Look.
                    return Mine ? name + "\n<color=#ffd966>An egg is waiting!</color>\n" + use + " Collect" : OwnerName + "'s " + name + "\nAn egg is waiting for " + OwnerName + ".\n" + use + " Look";
                default:
                    return name + "\n" + use + " Bring two creatures to breed";
            }
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a tap from the local player on a valid den is handled.
            if (hold || user == null || user != Player.m_localPlayer || !Valid) return false;
            // When ward access is refused, the call still counts as handled but no panel opens.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
            UI.DenPanel.Show(this);
            return true;
        }

        /// <summary>
        /// Items can't be used on the den.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
