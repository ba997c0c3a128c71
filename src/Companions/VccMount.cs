using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VCC.Core;
using VCC.UI;
using VCC.Wild;

namespace VCC.Companions
{
    /// <summary>
    /// Makes a captured creature rideable — but only while it has a saddle put on. A Sadle script is a
    /// real ride you can get on; its attachPoint (a seat transform, posed at AttachAnimation) is what you
    /// sit on.
    /// </summary>
    public class VccMount : MonoBehaviour
    {
        /// <summary>
        /// Holds only enabled mounts: entries are added in OnEnable and removed in OnDisable and
        /// OnDestroy, so a disabled creature can't be found here.
        /// </summary>
        public static readonly Dictionary<BaseAI, VccMount> ByAi = new Dictionary<BaseAI, VccMount>();

        private GameObject _seatRoot;
        private Character _c;
        private BaseAI _ai;
        private MountDef _def;
        private float _next;
        private bool _wasRidden;

        public Sadle Sadle { get; private set; }
        /// <summary>Someone is riding it — possible only while a saddle is on.</summary>
        public bool Ridden => Sadle != null && _seatRoot != null && _seatRoot.activeSelf && Sadle.HaveValidUser();

        private void Awake()
        {
            _c = GetComponent<Character>();
            _ai = GetComponent<BaseAI>();
            var entry = CreatureCatalog.Get(Utils.GetPrefabName(gameObject));
            // Looked up by catalog key, falling back to the prefab name. A null def means Update
            // and Refresh do nothing, so the creature is never rideable.
            _def = Mounts.For(entry?.Key ?? Utils.GetPrefabName(gameObject));
        }

        private void OnEnable() { if (_ai != null) ByAi[_ai] = this; }
        private void OnDisable() { if (_ai != null) ByAi.Remove(_ai); }

        private void OnDestroy()
        {
            if (_ai != null) ByAi.Remove(_ai);

            // Even a lingering saddle shouldn't strand the player if the creature is killed under them.
            var p = Player.m_localPlayer;
            // Acts only when the local player is riding this exact saddle. Anyone on another
            // saddle is left alone.
            if (p != null && Sadle != null && p.GetDoodadController() is Sadle ds && ds == Sadle)
            {
                // Control is stopped before detaching, so the player isn't left steering a saddle
                // that is being destroyed.
                p.StopDoodadControl();
                if (p.IsAttached()) p.AttachStop();
            }
        }

        private void Update()
        {
            if (_def == null || Time.time < _next) return;
            // Refresh and the ride-speed check run every half second, not every frame.
            _next = Time.time + 0.5f;
            Refresh();

            // Keep the creature's speed tracking its current stats as you ride it.
            bool ridden = Ridden;
            // The speed factor is written only when riding starts or stops, not on every beat.
            if (ridden != _wasRidden)
            {
                _wasRidden = ridden;
                var wild = GetComponent<VccCreature>();
                if (wild != null)
                {
                    // The mount table's speed is kept within 0.3–3, so a speed of 5 rides at 3.
                    // Getting off puts the factor back to 1.
                    wild.RideFactor = ridden ? Mathf.Clamp(_def.speed, 0.3f, 3f) : 1f;
                    wild.ApplySpeed();
                }
            }
        }

        /// <summary>The saddle goes on or off with the creature's <see cref="ZdoKeys.Saddle"/> flag.</summary>
        public void Refresh()
        {
            if (_def == null || _c == null) return;
            var z = Stats.ZdoOf(_c);
            // A creature with no ZDO counts as unsaddled.
            bool want = z != null && z.GetInt(ZdoKeys.Saddle) > 0;

            // Build can clear _def (no MonsterAI), which stops every later Update and Refresh for
            // this creature.
            if (want && Sadle == null) Build();

            // Taking the saddle off hides the seat and the look but keeps them for the next time
            // the saddle goes on.
            if (_seatRoot != null && _seatRoot.activeSelf != want)
            {
                // The rider is put off before the seat is hidden, so nobody stays attached to an
                // inactive seat.
                if (!want) Mounts.Dismount(_c);
                _seatRoot.SetActive(want);
            }
            if (_look != null && _look.activeSelf != want)
                _look.SetActive(want);
        }

        /// <summary>
        /// The saddle you see on the creature — a copy of the one Valheim puts on lox (the lox's
        /// <see cref="Sadle"/>), taken straight off its prefab, so its shape, colours and where it sits are
        /// Valheim's own rather than a model of our own. It goes at the seat, on top of the body.
        /// </summary>
        private GameObject _look;
        private float _lookLift = 0.05f;       // how far its top sits over the seat
        private Vector3 _lookEuler;            // if you want it turned at all
        /// <summary>
        /// -1 means no refit is waiting.
        /// </summary>
        private int _fitFrame = -1;

        private void BuildLook(Transform seat)
        {
            // The old look is removed first, so a retune doesn't stack copies of the saddle.
            if (_look != null) Destroy(_look);
            var parts = LoxSaddle();
            // With no lox parts to copy, no saddle is shown, but the seat still works.
            if (parts == null || parts.Count == 0 || seat == null) return;

            _look = new GameObject("VCC_SaddleLook");
            _look.transform.SetParent(seat, false);
            _look.transform.localPosition = Vector3.zero;
            _look.transform.localRotation = Quaternion.Euler(_lookEuler);

            foreach (var it in parts)
            {
                var part = new GameObject("part");
                part.transform.SetParent(_look.transform, false);
                part.transform.localPosition = it.pos;
                part.transform.localRotation = it.rot;
                // Exactly how big it was set on the lox — not guessed from its mesh.
                part.transform.localScale = it.scale;

                var mf = part.AddComponent<MeshFilter>();
                mf.sharedMesh = it.mesh;
                var mr = part.AddComponent<MeshRenderer>();
                mr.sharedMaterials = it.mats;
            }
            FitLook(seat);

            // Fitted once more a couple of frames later, once the new parts' bounds are up to date.
            _fitFrame = Time.frameCount + 2;
        }

        private void LateUpdate()
        {
            if (_fitFrame < 0 || Time.frameCount < _fitFrame) return;
            // Cleared first, so the refit runs once.
            _fitFrame = -1;
            if (_look != null && Sadle?.m_attachPoint != null)
            { _look.transform.localScale = Vector3.one; _look.transform.localPosition = Vector3.zero; FitLook(Sadle.m_attachPoint); }
        }

        /// <summary>Sizes the saddle to the creature and puts it on its back.</summary>
        private void FitLook(Transform seat)
        {
            if (!Bounds(out var b)) return;

            // Sized by its longest dimension.
            float span = Mathf.Max(Mathf.Max(b.size.x, b.size.y), b.size.z);
            // Target size follows seat height: saddleScale × clamp(seat height × 0.55, 0.6, 2.5).
            // A seat 2 high gives 1.1, 0.5 high gives 0.6, and 6 high gives 2.5. A saddleScale of
            // 0 or less counts as 1.
            float target = (_def != null && _def.saddleScale > 0 ? _def.saddleScale : 1f) *
                           Mathf.Clamp(SeatLocal.y * 0.55f, 0.6f, 2.5f);
            // A span near zero is left unscaled, to avoid dividing by it.
            if (span > 0.0001f) _look.transform.localScale *= target / span;

            // Measured again, because scaling moved and resized the bounds.
            if (!Bounds(out b)) return;
            var sp = seat.position;
            // Centres the saddle over the seat and puts its top lift above it. A seat at y 2.0, a
            // lift of 0.05 and a top at 2.4 move the saddle down 0.35.
            _look.transform.position += new Vector3(sp.x - b.center.x, sp.y + _lookLift - b.max.y, sp.z - b.center.z);
        }

        private bool Bounds(out Bounds b)
        {
            b = default;
            // World-space union of every renderer under the look. False when there is no look or
            // it has no renderers.
            var rends = _look != null ? _look.GetComponentsInChildren<Renderer>() : null;
            if (rends == null || rends.Length == 0) return false;
            b = rends[0].bounds;
            for (int i = 1; i < rends.Length; i++) b.Encapsulate(rends[i].bounds);
            return true;
        }

        /// <summary>Changes the saddle's size, lift and turn, and puts it on again.</summary>
        public void TuneLook(float size, float? lift, Vector3? euler)
        {
            if (_def != null) _def.saddleScale = size;
            if (lift.HasValue) _lookLift = lift.Value;
            if (euler.HasValue) _lookEuler = euler.Value;
            // Rebuilds only a seat this class made. A prefab's own saddle keeps its own look.
            if (Sadle?.m_attachPoint != null && _seatRoot != null && _seatRoot.name == "VCC_Seat") BuildLook(Sadle.m_attachPoint);
        }

        /// <summary>Where the saddle is, in world terms, against the creature — for deciding what to change.</summary>
        public string LookInfo()
        {
            if (_look == null || !Bounds(out var b)) return "no saddle shown";
            var seat = Sadle?.m_attachPoint;
            return $"seat {(seat != null ? seat.position.ToString("F2") : "-")} saddle centre {b.center:F2} size {b.size:F2} top {b.max.y:F2} lift {_lookLift:0.00} turn {_lookEuler:F0} parts {_look.transform.childCount}";
        }

        // The saddle that lox is sat with in-game — its meshes, where each one sits against the seat, and
        // its own scale as it was set on the lox (parts aren't all the same size), read once off the prefab.
        private static List<(Mesh mesh, Material[] mats, Vector3 pos, Quaternion rot, Vector3 scale)> _loxSaddle;

        private static float _loxSeatHeight = 3f;

        private static List<(Mesh mesh, Material[] mats, Vector3 pos, Quaternion rot, Vector3 scale)> LoxSaddle()
        {
            if (_loxSaddle != null) return _loxSaddle;
            // The list is set before the lookup, so an empty result is cached too. The lookup and
            // the warning happen once per session.
            _loxSaddle = new List<(Mesh, Material[], Vector3, Quaternion, Vector3)>();

            var lox = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Lox") : null;
            var sadle = lox != null ? lox.GetComponentsInChildren<Sadle>(true).FirstOrDefault() : null;
            var seat = sadle != null ? sadle.m_attachPoint : null;
            if (sadle == null || seat == null)
            {
                VccLog.Warn("Mounts: no lox saddle to copy; saddles won't show.");
                return _loxSaddle;
            }

            // How high the lox's attach point sits, in the lox's own space.
            _loxSeatHeight = lox.transform.InverseTransformPoint(seat.position).y;
            foreach (var r in sadle.GetComponentsInChildren<Renderer>(true))
            {
                Mesh mesh = null;
                // Only mesh and skinned-mesh renderers are copied. Skinned meshes are drawn
                // unposed, as plain meshes.
                if (r is MeshRenderer) mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
                else if (r is SkinnedMeshRenderer sm) mesh = sm.sharedMesh;
                if (mesh == null) continue;

                // Where it sits against the lox's attach point, and how big it is set to — both copied,
                // so the saddle's own shape and its proportions are the lox's.
                var t = r.transform;
                // Offset and turn relative to the seat, in the seat's frame. They are put back the
                // same way under the look, which is parented to a seat.
                Vector3 local = Quaternion.Inverse(seat.rotation) * (t.position - seat.position);
                Quaternion lr = Quaternion.Inverse(seat.rotation) * t.rotation;
                _loxSaddle.Add((mesh, r.sharedMaterials, local, lr, t.lossyScale));
                VccLog.Debug($"Mounts: lox saddle part '{t.name}' ({r.GetType().Name}) at {local:F2} from the seat, scale {t.lossyScale:F3}, mesh {mesh.name} bounds {mesh.bounds.size:F2}");
            }
            return _loxSaddle;
        }

        /// <summary>Picks a saddle, or nothing if the prefab has none.</summary>
        private void Build()
        {
            // Only MonsterAI creatures can be ridden. Clearing _def switches this component off
            // for good.
            if (GetComponent<MonsterAI>() == null) { _def = null; return; }

            // Prefer a saddle the prefab already has.
            var existing = GetComponentsInChildren<Sadle>(true).FirstOrDefault();
            if (existing != null)
            {
                // A prefab's own saddle is used as it is, with no copied look on top.
                Sadle = existing;
                _seatRoot = existing.gameObject;
                _seatRoot.SetActive(true);
                Configure(existing);
                return;
            }

            _seatRoot = new GameObject("VCC_Seat");
            // Built inactive, so the Sadle added below doesn't run its Awake until its fields are
            // filled in and the root is switched on.
            _seatRoot.SetActive(false);
            _seatRoot.transform.SetParent(transform, false);

            var seatPoint = new GameObject("VCC_SeatPoint").transform;
            // The seat point hangs off a bone, not off the seat root, so it follows the creature's
            // animation.
            PlaceSeat(seatPoint);

            var sadle = _seatRoot.AddComponent<Sadle>();
            sadle.m_attachPoint = seatPoint;
            sadle.m_attachAnimation = RideAnimation();
            sadle.m_detachOffset = new Vector3(0f, 0.5f, -1.2f);
            sadle.m_maxUseRange = 10f;
            Configure(sadle);

            Sadle = sadle;
            _seatRoot.SetActive(true);
            BuildLook(seatPoint);                      // …and then a saddle everyone can see
        }

        /// <summary>
        /// The saddle's stamina from the mount table, and the species' icon and name.
        /// </summary>
        private void Configure(Sadle s)
        {
            // At least 10 stamina, so a table stamina of 0 still gives 10.
            s.m_maxStamina = Mathf.Max(10f, _def.stamina);
            s.m_runStaminaDrain = 10f;
            s.m_swimStaminaDrain = 10f;
            s.m_staminaRegen = 10f;
            s.m_staminaRegenHungry = 10f;
            s.m_mountIcon = Icons.Creature(Utils.GetPrefabName(gameObject));
            s.m_hoverText = CreatureNames.Name(Utils.GetPrefabName(gameObject));
        }

        /// <summary>
        /// Where you sit. Stored in creature space (<c>MountDef.seat</c>), or found on its collider, and
        /// hung on the nearest bone that says spine (or the mount table's bone).
        /// </summary>
        public void PlaceSeat(Transform seat, Vector3? local = null)
        {
            // An explicit point wins, then the table's seat (needs at least three numbers), then
            // one worked out from the collider.
            Vector3 pos = local ?? (_def?.seat != null && _def.seat.Length >= 3
                ? new Vector3(_def.seat[0], _def.seat[1], _def.seat[2])
                : AutoSeat());

            var world = transform.TransformPoint(pos);
            var bone = FindBone(world);
            // World position is kept when reparenting. With no matching bone, the seat hangs off
            // the creature root.
            seat.SetParent(bone != null ? bone : transform, true);
            seat.position = world;
            // Faces the way the creature's root faces, not the bone.
            seat.rotation = transform.rotation;
        }

        /// <summary>Moves the seat to a point in creature space, for fine tuning without a rebuild.</summary>
        public void MoveSeat(Vector3 local)
        {
            if (Sadle?.m_attachPoint == null) return;
            // Written into the def so a later Build puts the seat in the same place.
            if (_def != null) _def.seat = new[] { local.x, local.y, local.z };
            PlaceSeat(Sadle.m_attachPoint, local);
        }

        /// <summary>
        /// Zero when there is no seat, which makes FitLook use its smallest size of 0.6.
        /// </summary>
        public Vector3 SeatLocal => Sadle?.m_attachPoint != null
            ? transform.InverseTransformPoint(Sadle.m_attachPoint.position)
            : Vector3.zero;

        private Vector3 AutoSeat()
        {
            var col = _c != null ? _c.GetComponent<Collider>() : null;
            // A creature with no collider gets a seat 1.5 above its origin.
            if (col == null) return new Vector3(0f, 1.5f, 0f);

            var b = col.bounds;
            var point = transform.InverseTransformPoint(new Vector3(b.center.x, b.max.y, b.center.z));
            var floor = transform.InverseTransformPoint(new Vector3(b.center.x, b.min.y, b.center.z)).y;
            // 80% of the way up the collider from its bottom: a floor at 0 and a top at 2 give
            // 1.6.
            point.y = floor + (point.y - floor) * 0.8f;
            return point;
        }

        private Transform FindBone(Vector3 near)
        {
            var want = string.IsNullOrEmpty(_def?.bone) ? "spine" : _def.bone.ToLowerInvariant();
            Transform best = null;
            float bestD = float.MaxValue;
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                // Case-insensitive substring match. The root is excluded and inactive bones count.
                // The nearest match wins, and the result is null if none matches.
                if (t == transform || !t.name.ToLowerInvariant().Contains(want)) continue;
                var d = (t.position - near).sqrMagnitude;
                if (d < bestD) { bestD = d; best = t; }
            }
            return best;
        }

        /// <summary>
        /// The pose you sit in: the lox saddle's own attach animation, or "attach_lox" if it has none.
        /// </summary>
        private static string RideAnimation()
        {
            // Cached after the first call, including the fallback if ZNetScene wasn't ready then.
            if (_anim != null) return _anim;

            var lox = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Lox") : null;
            var loxSadle = lox != null ? lox.GetComponentsInChildren<Sadle>(true).FirstOrDefault() : null;
            string anim = loxSadle != null && !string.IsNullOrEmpty(loxSadle.m_attachAnimation)
                ? loxSadle.m_attachAnimation : "attach_lox";
            _anim = anim;
            return anim;
        }

        private static string _anim;
    }
}
