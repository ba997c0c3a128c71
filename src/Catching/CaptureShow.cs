using UnityEngine;
using Object = UnityEngine.Object;

namespace VCC.Catching
{
    /// <summary>
    /// The orb's journey, done locally on everyone's screen (see
    /// <see cref="VCC.Core.CaptureTimeline"/> for the why): out of the hand,
    /// up into the air, down, a few thumps from the creature, then either a
    /// click and the pull onto it, or it hops out the other side.
    /// </summary>
    public class CaptureShow : MonoBehaviour
    {
        private const float OrbSize = 0.42f;
        private const float MaxTilt = 30f;
        private const float BounceHeight = 0.12f;

        private Character _creature;
        private Transform _orb;
        private Light _light;
        private Vector3 _hit, _ground, _axis;
        private float _t0, _yaw;
        private int _shakes, _shook;
        private bool _success, _landed, _decided;

        /// <summary>
        /// Every client calls this with the same values, so every screen plays the same flight,
        /// shakes and outcome. If the creature isn't loaded here, c is null and the show still
        /// plays at the hit point.
        /// </summary>
        public static void Play(ZDOID creature, Vector3 hit, Vector3 ground, int tier, int shakes, bool success)
        {
            GameObject obj = ZNetScene.instance != null && !creature.IsNone() ? ZNetScene.instance.FindInstance(creature) : null;
            Character c = obj != null ? obj.GetComponent<Character>() : null;
            // The hide lasts three seconds past the show's end. A failed catch releases it
            // earlier, at the decision.
            CaptureHide.Begin(c, hit, Core.CaptureTimeline.End(shakes, success) + 3f);

            GameObject o = new GameObject("VCC capture orb");
            o.transform.position = hit;
            CaptureShow cs = o.AddComponent<CaptureShow>();
            // An unknown tier falls back to the tier-1 orb.
            cs.Setup(Orbs.ForTier(tier) ?? Orbs.ForTier(1), c, hit, ground, shakes, success);
        }

        private void Setup(Core.OrbDef orb, Character creature, Vector3 hit, Vector3 ground, int shakes, bool success)
        {
            _creature = creature;
            _hit = hit;
            _ground = ground;
            // Only up to three shakes are animated, and a negative count becomes zero.
            _shakes = Mathf.Clamp(shakes, 0, Core.CaptureTimeline.MaxShakes);
            _success = success;
            _t0 = Time.time;

            // The orb itself: a scaffold that spins, holding a visual copy of
            // the orb's item prefab.
            Color tint = orb != null ? Core.Colors.Parse(orb.color, Color.white) : Color.white;
            GameObject prefab = orb != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(orb.id) : null;
            Transform scaffold = new GameObject("orb").transform;
            scaffold.SetParent(transform, false);
            GameObject piece = prefab != null ? VCC.Breeding.VisualCopy.Make(prefab, scaffold, Vector3.zero, Quaternion.identity, OrbSize) : null;
            if (piece != null)
            {
                // VisualCopy scales around the model's own origin; an orb model can sit
                // off that origin, and the spin would then walk it. Centre the real
                // visual bounds on the scaffold instead.
                Bounds b = VCC.Breeding.VisualCopy.BoundsOf(piece);
                piece.transform.position += scaffold.position - b.center;
                // Half the visual height, at least 0.05, lifts the orb so its bottom rests on the
                // ground point.
                _radius = Mathf.Max(0.05f, b.extents.y);
                // This stays null when no model could be made. The scale steps below then skip,
                // and only the light shows.
                _orb = scaffold;
            }

            // A point light in the orb's colour.
            GameObject l = new GameObject("light");
            l.transform.SetParent(transform, false);
            _light = l.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = tint;
            _light.range = 3f;
            _light.intensity = 0f;
            _light.shadows = LightShadows.None;

            Transform cam = Camera.main != null ? Camera.main.transform : null;
            // The rock axis is the camera's forward flattened onto the ground plane, so the tilt
            // reads side to side from this view. Looking straight down flattens it to near zero,
            // so world forward is used instead.
            _axis = cam != null ? Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized : Vector3.forward;
            if (_axis.sqrMagnitude < 0.01f) _axis = Vector3.forward;

            Core.Fx.Local(Core.Tables.Items.fx.catchStart, hit);
        }

        private void Update()
        {
            Core.FxDef fx = Core.Tables.Items.fx;
            float age = Time.time - _t0;
            Vector3 topOfGround = _ground + Vector3.up * _radius;
            float tilt = 0f;
            Quaternion rot;

            if (age < Core.CaptureTimeline.Absorb)
            {
                // Up and away, near the hand: quick, spinning as it goes.
                _yaw += 540f * Time.deltaTime;
                transform.position = _hit;
            }
            else if (age < Core.CaptureTimeline.Landed)
            {
                // Down to the ground, then a small bounce; it lands standing.
                _yaw += 360f * Time.deltaTime;
                // The fall phase spans 0.45 s. The first 75% (about 0.34 s) eases in with s², and
                // the rest is one bounce that peaks at BounceHeight when d is 0.875.
                float d = (age - Core.CaptureTimeline.Absorb) / Core.CaptureTimeline.Drop;
                if (d < 0.75f)
                {
                    float s = d / 0.75f;
                    transform.position = Vector3.Lerp(_hit, topOfGround, s * s);
                }
                else
                {
                    if (!_landed) { _landed = true; Core.Fx.Local(fx.orbLand, _ground); }
                    transform.position = topOfGround + Vector3.up * (BounceHeight * Mathf.Sin(Mathf.PI * (d - 0.75f) / 0.25f));
                }
            }
            else
            {
                // This also fires here, so a frame that jumps past the fall still plays the
                // landing sound, and only once.
                if (!_landed) { _landed = true; Core.Fx.Local(fx.orbLand, _ground); }
                for (int i = 0; i < _shakes; i++)
                {
                    float t = age - Core.CaptureTimeline.ShakeStart(i);
                    // Each shake lasts 0.45 s from its own start. Outside that window it adds no
                    // tilt.
                    if (t < 0f || t >= Core.CaptureTimeline.ShakeLength) continue;
                    float d = t / Core.CaptureTimeline.ShakeLength;
                    // Each shake is one full rock, damped to half by its end: at d = 0.25 the tilt
                    // is 30 × 1 × 0.875 = 26.25°.
                    tilt = MaxTilt * Mathf.Sin(d * Mathf.PI * 2f) * (1f - 0.5f * d);
                    // _shook counts the shakes already sounded, so each shake's sound plays once
                    // across many frames.
                    if (_shook <= i) { _shook = i + 1; Core.Fx.Local(fx.orbShake, topOfGround); }
                }
            }

            // It stays standing; it doesn't tumble. It rocks around the
            // camera's flat forward axis and spins freely around up.
            rot = Quaternion.AngleAxis(tilt, _axis) * Quaternion.Euler(0f, _yaw, 0f);
            if (age >= Core.CaptureTimeline.Landed)
                transform.position = _ground + rot * (Vector3.up * _radius);
            transform.rotation = rot;

            float shakeSpan = Core.CaptureTimeline.Outcome(_shakes, _success);
            // The light ramps from 0 to 2.5 during the throw. After that it sits at 0.8 and rises
            // to 2.2 at full tilt.
            if (age < Core.CaptureTimeline.Absorb) _light.intensity = 2.5f * (age / Core.CaptureTimeline.Absorb);
            else if (age < shakeSpan) _light.intensity = 0.8f + 1.4f * Mathf.Abs(tilt) / MaxTilt;

            // The decision, to everyone: the sound, the flash, the orb's way.
            if (!_decided && age >= shakeSpan)
            {
                // This is set first, so the sounds, the flash and the release happen once, on the
                // first frame past shakeSpan.
                _decided = true;
                if (_success)
                {
                    Core.Fx.Local(fx.orbClick, transform.position);
                    Core.Fx.Local(fx.catchSuccess, transform.position);
                }
                else
                {
                    Core.Fx.Local(fx.orbBurst, transform.position);
                    Core.Fx.Local(fx.catchFail, transform.position);
                    // Each client shows the creature again itself at the decision. The owner also
                    // releases it in Resolve.
                    CaptureHide.Release(_creature);
                }
            }

            if (_decided)
            {
                float after = age - shakeSpan;
                if (_success)
                {
                    // The light fades down and the orb shrinks away.
                    _light.intensity = Mathf.Lerp(4f, 0.6f, Mathf.Clamp01(after / 0.6f));
                    // The orb stays full size until 0.75 s after the decision and shrinks to
                    // nothing at 1.1 s. At 0.9 s the scale is 0.2 / 0.35 ≈ 0.57.
                    float backIn = Mathf.Clamp01((Core.CaptureTimeline.AfterSuccess - after) / 0.35f);
                    if (_orb != null) _orb.localScale = _orbScale * backIn;
                    _light.intensity *= backIn;
                }
                else
                {
                    // The light goes out; the orb swells and vanishes.
                    _light.intensity = Mathf.Lerp(4f, 0f, Mathf.Clamp01(after / 0.3f));
                    if (_orb != null)
                    {
                        float u = Mathf.Clamp01(after / BounceHeight);
                        _orb.localScale = _orbScale * (1f + 0.6f * u);
                        if (u >= 1f && _orb.gameObject.activeSelf) _orb.gameObject.SetActive(false);
                    }
                }
            }

            if (age >= Core.CaptureTimeline.End(_shakes, _success))
                Object.Destroy(gameObject);
        }

        private Vector3 _orbScale = Vector3.one;
        /// <summary>
        /// 0.21 is half of OrbSize. It is the lift used when no model is built.
        /// </summary>
        private float _radius = 0.21f;
    }
}
