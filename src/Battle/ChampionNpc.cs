using System;
using System.Collections.Generic;
using UnityEngine;
using VCC.Battle;
using VCC.Core;
using VCC.Data;
using VCC.UI;

namespace VCC.Battle
{
    /// <summary>
    /// A Champion in the world. It has no AI and no Humanoid: a collider, a
    /// copied model, and a spot on the ground it settles onto shortly after
    /// it appears, with its camp built around it. It turns to face the player
    /// (or its creature during its battle) and greets them when near.
    /// </summary>
    public class ChampionNpc : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// This holds the enabled Champions. Settle reads it to keep their spots apart.
        /// </summary>
        public static readonly List<ChampionNpc> All = new List<ChampionNpc>();

        public ChampionDef Def;
        Transform _model;
        float _nextGround, _groundUntil;
        bool _grounded;
        Vector3 _want;          // where he was placed, for settling
        float _yaw;
        GameObject _camp;       // the camp gear, set up when grounded

        /// <summary>
        /// When he last greeted the player: he greets again when the player is
        /// close, no battle is on and five minutes have passed.
        /// </summary>
        float _greeted = -999f;

        /// <summary>How far from an altar a Champion's spot must be.</summary>
        public const float AltarClearance = 6f;
        /// <summary>The camp's radius: the ground out to it is checked for
        /// unevenness and clutter.</summary>
        public const float CampRadius = 2.6f;

        /// <summary>
        /// No Humanoid: a capsule collider on the piece layer, the copied model,
        /// and a minute's window to find ground to settle on.
        /// </summary>
        public static ChampionNpc Make(ChampionDef d, Transform parent, Vector3 localPos, float yaw)
        {
            var go = new GameObject("VCC champion " + d.id);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            go.layer = LayerMask.NameToLayer("piece");
            var cap = go.AddComponent<CapsuleCollider>();
            cap.height = 1.9f;
            cap.radius = 0.45f;
            // The centre at half the height puts the capsule's base at the root.
            cap.center = new Vector3(0f, 0.95f, 0f);
            var npc = go.AddComponent<ChampionNpc>();
            npc.Def = d;
            npc._model = ChampionModel.Build(d, go.transform);
            // After 60 s settling stops. A Champion not grounded by then stays where placed, with
            // no camp.
            npc._groundUntil = Time.time + 60f;
            npc._want = go.transform.position;
            npc._yaw = go.transform.eulerAngles.y;
            return npc;
        }

        /// <summary>The yaw he was placed with, which his camp turns to match.</summary>
        public float CampYaw => _yaw;

        void OnDestroy()
        {
            // The camp hangs under his parent, not under him, so it must be destroyed here.
            if (_camp != null) Destroy(_camp);
        }

        void OnEnable()
        {
            All.Add(this);
            // Subscribing only while enabled means the static event never reaches a disabled
            // Champion.
            Champions.Spoke += OnSpoke;
        }

        void OnDisable()
        {
            All.Remove(this);
            Champions.Spoke -= OnSpoke;
        }

        void OnSpoke(ChampionDef d, string line)
        {
            if (d != Def) return;
            var player = Player.m_localPlayer;
            // With no local player the distance is zero, so he still speaks.
            if (Vector3.Distance(transform.position,
                    player != null ? player.transform.position : transform.position) < 40f)
                Say(line);
        }

        /// <summary>
        /// The ground height at a point, or false while the zone has no ground
        /// there yet.
        /// </summary>
        public static bool Ground(Vector3 p, out float y)
        {
            y = 0f;
            var zs = ZoneSystem.instance;
            if (zs == null || !zs.GetGroundHeight(p, out float h)) return false;
            y = h;
            // A solid, non-moving surface just above the terrain counts as ground too.
            if (Physics.Raycast(new Vector3(p.x, h + 1.6f, p.z), Vector3.down,
                    out var hit, 2.2f, zs.m_solidRayMask)
                && !hit.collider.attachedRigidbody)
                y = Mathf.Max(h, hit.point.y);
            return true;
        }

        /// <summary>
        /// Where the Champion should settle: rings of candidate spots around
        /// where he was placed, each on the ground, clear of other grounded
        /// Champions, not too uneven and with no Problem; the best by
        /// ChampionRules.SpotScore wins. False while the zone is not loaded.
        /// </summary>
        public static bool Settle(Vector3 want, out Vector3 at, ChampionNpc self = null)
        {
            at = want;
            var zs = ZoneSystem.instance;
            // This stays false until the zone is loaded, and Update retries a second later.
            if (zs == null || !zs.IsZoneLoaded(want) || !zs.GetGroundHeight(want, out float h))
                return false;
            at.y = h;

            // Candidates reach at most 24 m out, and the altar check needs 6 m more, so 48 m
            // covers every one.
            var altars = Altars(want, 48f);
            var taken = new List<Vector3>();
            // He is excluded so his own position cannot block him.
            foreach (var c in All)
                if (c != null && c != self && c._grounded && Vector3.Distance(c.transform.position, want) < 40f)
                    taken.Add(c.transform.position);

            float best = float.MaxValue;
            // Rings are 2 m apart, out to 24 m. Ring 0 is the placed point alone, and every other
            // ring holds 16 spots. The search stops at the first ring whose radius is at least the
            // best cost so far.
            for (int ring = 0; ring <= 12 && best > ring * 2f; ring++)
            {
                float r = ring * 2f;
                int spots = ring == 0 ? 1 : 16;
                for (int i = 0; i < spots; i++)
                {
                    float a = i * Mathf.PI * 2f / spots;
                    var p = want + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                    if (!zs.GetGroundHeight(p, out float gh)) continue;
                    p.y = gh;
                    // The 6.2 m horizontal gap is a little over two camp radii (5.2 m).
                    if (taken.Exists(o => new Vector2(o.x - p.x, o.z - p.z).magnitude < 6.2f)) continue;
                    float rough = Unevenness(p);
                    if (rough > ChampionRules.MaxUnevenness) continue;                 // too steep for the camp
                    if (Problem(p, altars) != null) continue;

                    float cost = ChampionRules.SpotScore(r, rough, Clutter(p));
                    if (cost < best) { best = cost; at = p; }
                }
            }
            // If no candidate passes, at stays the placed point at ground height and still counts
            // as settled.
            return true;
        }

        /// <summary>The complaint for a spot - under water, lava, near an altar,
        /// blocked, under an overhang, walled in - or null when a Champion may
        /// stand there.</summary>
        public static string Problem(Vector3 p, List<Vector3> altars = null)
        {
            var zs = ZoneSystem.instance;
            // With no zone system every spot passes.
            if (zs == null) return null;
            // Up to 0.2 m below water level is tolerated.
            if (p.y < zs.m_waterLevel - 0.2f) return $"{zs.m_waterLevel - p.y:0.0} m under water";
            if (zs.IsLava(p)) return "on lava";
            // Any altar nearby, not just one.
            foreach (var a in altars ?? Altars(p, 40f))
            {
                float ad = new Vector2(a.x - p.x, a.z - p.z).magnitude;
                if (ad < AltarClearance) return $"{ad:0.0} m from the altar";
            }
            if (Blocked(p + Vector3.up * 0.15f, p + Vector3.up * 2f, 0.6f) > 0) return "in a tree, rock or wall";
            if (Physics.Raycast(p + Vector3.up * 0.5f, Vector3.up, out var up, 12f, zs.m_blockRayMask) && !Ours(up.collider))
                return "under an overhang";

            int round = 0;
            // There are 12 level rays, one every 30°, each 6 m long from 1.5 m up. Seven or more
            // blocked means walled in, so half blocked still passes.
            for (int i = 0; i < 12; i++)
            {
                var o = Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward;
                if (Physics.Raycast(p + Vector3.up * 1.5f, o, out var wall, 6f, zs.m_blockRayMask) && !Ours(wall.collider)) round++;
            }
            if (round > ChampionRules.MaxBlockedDirections) return $"walled in ({round} of 12 ways blocked)";
            return null;
        }

        /// <summary>The height difference of the ground between the spot and
        /// eight points on the camp's radius around it.</summary>
        public static float Unevenness(Vector3 p)
        {
            var zs = ZoneSystem.instance;
            // Points with no ground are skipped, so if all eight are missing the result is 0.
            float lo = p.y, hi = p.y;
            for (int i = 0; i < 8; i++)
            {
                var q = p + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * CampRadius;
                if (zs.GetGroundHeight(q, out float gh)) { if (gh < lo) lo = gh; if (gh > hi) hi = gh; }
            }
            return hi - lo;
        }

        /// <summary>How many colliders not of our own fill a sphere of the camp's
        /// radius above the spot.</summary>
        public static int Clutter(Vector3 p)
            => Blocked(p + Vector3.up * 3.1f, p + Vector3.up * 3.1f, CampRadius);

        /// <summary>How many colliders in a capsule block it: any that are not
        /// part of a Champion.</summary>
        public static int Blocked(Vector3 a, Vector3 b, float radius)
        {
            int n = 0;
            foreach (var c in Physics.OverlapCapsule(a, b, radius, ZoneSystem.instance.m_blockRayMask))
                if (c != null && !Ours(c)) n++;
            return n;
        }

        static bool Ours(Collider c)
            => c != null && c.GetComponentInParent<ChampionNpc>() != null;

        /// <summary>The positions of the offering bowls within range of a point.</summary>
        public static List<Vector3> Altars(Vector3 near, float range)
        {
            var list = new List<Vector3>();
            // This range is a 3D distance, while Problem compares altars horizontally.
            foreach (var bowl in UnityEngine.Object.FindObjectsByType<OfferingBowl>(FindObjectsSortMode.None))
                if (bowl != null && Vector3.Distance(bowl.transform.position, near) <= range)
                    list.Add(bowl.transform.position);
            return list;
        }

        public void Say(string line)
        {
            if (string.IsNullOrEmpty(line) || Chat.instance == null) return;
            Chat.instance.SetNpcText(gameObject, Vector3.up * 2.3f, 25f, 6f, "", line, false);
        }

        void Update()
        {
            // Until grounded, try once a second for the first minute to settle
            // him and build his camp.
            if (!_grounded && Time.time >= _nextGround && Time.time < _groundUntil)
            {
                // This is set before the attempt, so a failed Settle waits a second.
                _nextGround = Time.time + 1f;
                if (Settle(_want, out var spot, this))
                {
                    transform.position = spot;
                    // Grounded is set before the camp is built, so a camp failure is reported once
                    // and settling is not retried.
                    _grounded = true;
                    try { _camp = ChampionCamp.Build(Def, transform.parent != null ? transform.parent : transform, spot, _yaw); }
                    catch (Exception e) { Safe.Report("Champion camp " + Def?.id, e); }
                }
            }

            // Face the player, or his own creature while his battle is on.
            var player = Player.m_localPlayer;
            if (player == null) return;
            var toPlayer = player.transform.position - transform.position;
            float d = toPlayer.magnitude;

            var battle = BattleManager.Current;
            Vector3 face;
            // He watches a creature only in a battle against his own definition that has a
            // creature in it.
            if (battle != null && battle.Foe.Champion == Def && battle.Wild?.C != null)
                face = battle.Wild.C.transform.position - transform.position;
            else
                face = toPlayer;
            // Flattened so he turns only about the vertical.
            face.y = 0f;
            if (d < 12f && face.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(face.normalized), 160f * Time.deltaTime);

            if (d < 8f && Time.time - _greeted > 300f && battle == null)
            {
                _greeted = Time.time;
                // An owner of his rune hears the wares line, anyone else the greeting. A missing
                // line says nothing, but still counts as greeted.
                Say(Champions.HasRune(Def) ? Def.lines?.wares : Def.lines?.greet);
                Champions.Met(Def);
                HuginTips.Show("champion");
            }
        }

        // --- Hoverable ---
        public string GetHoverName() => Def?.name ?? "";
        public float GetHoverOffset() => 0f;
        public string GetHoverText()
        {
            if (Def == null) return "";
            var head = $"<color=#ffd966>{Def.name}</color>, {Def.title}";
            var use = Localization.instance != null
                ? Localization.instance.Localize("$KEY_Use") : "E";
            var shift = Localization.instance != null
                ? Localization.instance.Localize("$KEY_AltPlace") : "Shift";
            // How big his team is, up front.
            int team = Def.team?.Count ?? 0;
            var teamNote = team > 0 ? $"  <color=#bbbbbb>(team of {team})</color>" : "";
            if (!Champions.HasRune(Def))
                return head + "\n[<color=yellow><b>" + use + "</b></color>] Battle" + teamNote;
            // Owned: interact opens his wares; the rematch is on the alt-interact.
            var text = $"{head}  <color=#9fe08f>({Champions.RuneName(Def)})</color>"
                + "\n[<color=yellow><b>" + use + "</b></color>] Wares";
            if (!VccConfig.ChampionRematches.Value) return text;
            long wait = Champions.RematchIn(Def);
            // While the rematch wait runs, the time left replaces the rematch prompt.
            return text + (wait > 0
                ? $"\n<color=#bbbbbb>Rematch in {Text.Brief(wait)}</color>"
                : "\n[<color=yellow><b>" + shift + " + " + use + "</b></color>] Rematch" + teamNote);
        }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user != Player.m_localPlayer || Def == null) return false;
            // A Champion cannot be challenged during a battle or while a modal panel is open.
            if (BattleManager.Active || UI.Hud.Modal) return false;
            if (!Champions.HasRune(Def))
            {
                BattleManager.ChallengeChampion(Def, transform.position);
                return true;
            }
            if (alt)
            {
                // Already beaten: this is the same fight again.
                BattleManager.ChallengeChampion(Def, transform.position, rematch: true);
                return true;
            }

            // An owned Champion's plain interact opens his wares.
            WaresPanel.Show(Def, this);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
