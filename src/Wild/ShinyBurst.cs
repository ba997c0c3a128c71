/*
 * Plays a one-off visual when a shiny appears. Play clamps the size and builds a temporary
 * GameObject at the spot. It attaches two particle systems to it, a scattering burst and a field
 * of twinkles, which share one material. It then adds a ShinyBurst component whose point light
 * fades out in Update, fires two configured effects, and schedules the whole object for
 * destruction. Size scales the particle speeds, particle sizes, spawn radii and the light's range.
 */
using VCC.Core;
using VCC.UI;
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace VCC.Wild
{
    /// <summary>
    /// The burst a shiny arrives with: pink and gold motes scattering from the middle, a fading point
    /// light and the shiny effects, played at the given spot.
    /// </summary>
    public class ShinyBurst : MonoBehaviour
    {
        const float Seconds = 3f;

        static readonly Color Pink = new Color(1f, 0.62f, 0.96f);
        static readonly Color Gold = new Color(1f, 0.85f, 0.45f);

        /// <summary>
        /// The material is cached in static fields. _materialLooked records that the lookup ran, so
        /// a failed lookup returns null at once instead of searching for shaders again on every
        /// shiny.
        /// </summary>
        static Material _material;
        static bool _materialLooked;

        Light _light;
        float _t0;

        public static void Play(Vector3 pos, float size)
        {
            // For example, a size of 10 becomes 4, so the light range tops out at 16, and a size
            // of 0.2 becomes 0.6.
            size = Mathf.Clamp(size, 0.6f, 4f);
            Material mat = SparkleMaterial();

            var go = new GameObject("VCC shiny burst");
            go.transform.position = pos;
            // Without a material both particle systems are skipped, but the light and the two Fx
            // effects still play.
            if (mat != null)
            {
                Burst(go.transform, mat, size);
                Twinkles(go.transform, mat, size);
            }
            go.AddComponent<ShinyBurst>().Setup(size);

            Fx.Local(Tables.Items.fx.shinySummon, pos);
            Fx.Local(Tables.Items.fx.shinySparkle, pos);
            // Destroying the root also removes the child particle systems and the light. The
            // longest-lived particles end by about 2.2s: twinkles emit for 1.6s and live up to
            // 0.6s. So 3.5s lets everything finish before removal.
            Object.Destroy(go, 3.5f);
        }

        void Setup(float size)
        {
            _t0 = Time.time;
            _light = gameObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = Pink;
            _light.range = 4f * size;
            _light.intensity = 3f;
            _light.shadows = LightShadows.None;
        }

        void Update()
        {
            // Lerp clamps its fraction to [0,1], so the intensity falls from 3 to 0 over 0.9s and
            // then stays at 0. At 0.45s it is 1.5.
            if (_light != null) _light.intensity = Mathf.Lerp(3f, 0f, (Time.time - _t0) / 0.9f);
        }

        static Material SparkleMaterial()
        {
            if (_materialLooked) return _material;
            _materialLooked = true;
            // The shaders are tried in order: additive first, then alpha-blended, then the sprite
            // default.
            Shader sh = Shader.Find("Legacy Shaders/Particles/Additive")
                     ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                     ?? Shader.Find("Sprites/Default");
            if (sh == null) { VccLog.Warn("Shiny burst: no particle shader found; shinies arrive without their sparkles."); return null; }
            _material = new Material(sh)
            {
                name = "VCC shiny sparkle",
                mainTexture = Glyphs.SparkleTexture,
            };
            return _material;
        }

        /// <summary>
        /// With RandomColor mode, each particle takes a random colour from along this pink, white
        /// and gold gradient.
        /// </summary>
        static Gradient Colours()
        {
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Pink, 0f), new GradientColorKey(Color.white, 0.5f), new GradientColorKey(Gold, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
            return g;
        }

        static ParticleSystem NewSystem(Transform parent, string name, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); // stopped so its modules can be set
            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.material = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ps;
        }

        // The scatter: two bursts of motes flying outward, slowed as they go, popping then shrinking,
        // spinning and fading out. Capped at 200 particles.
        static void Burst(Transform parent, Material mat, float size)
        {
            ParticleSystem ps = NewSystem(parent, "burst", mat);

            ParticleSystem.MainModule main = ps.main;
            main.duration = 0.6f;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            // At size 1, motes launch at 1.5 to 4 units per second and are 0.12 to 0.32 units
            // across.
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f * size, 4f * size);
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f * size, 0.32f * size);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(Colours()) { mode = ParticleSystemGradientMode.RandomColor };
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.12f); // drifts up as it burns out
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 200;

            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 0f;
            // There are 45 motes at the start and 25 more at 0.25s, 70 in all, well under the 200
            // cap.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)45), new ParticleSystem.Burst(0.25f, (short)25) });

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.4f * size;

            ParticleSystem.LimitVelocityOverLifetimeModule lim = ps.limitVelocityOverLifetime;
            lim.enabled = true;
            lim.dampen = 0.15f;
            // Motes faster than 0.5 × size are dampened toward that limit, so they shoot out
            // quickly and then slow sharply.
            lim.limit = 0.5f * size;

            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // The size multiplier starts at 0.6, peaks at 1.2 at 15% of lifetime, and shrinks to 0
            // at death.
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.6f), new Keyframe(0.15f, 1.2f), new Keyframe(1f, 0f))); // pop then shrink

            ParticleSystem.RotationOverLifetimeModule rol = ps.rotationOverLifetime;
            rol.enabled = true;
            // Each mote spins at a random rate between -3 and 3 radians per second.
            rol.z = new ParticleSystem.MinMaxCurve(-3f, 3f);

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime; // fade out by alpha
            col.enabled = true;
            var fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(fade);

            ps.Play();
        }

        // A field of still sparkles that swell and fade around the burst while it scatters past them.
        static void Twinkles(Transform parent, Material mat, float size)
        {
            ParticleSystem ps = NewSystem(parent, "twinkles", mat);

            ParticleSystem.MainModule main = ps.main;
            main.duration = 1.6f;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.6f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.4f * size, 0.8f * size);
            main.startRotation = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
            main.startColor = new ParticleSystem.MinMaxGradient(Colours()) { mode = ParticleSystemGradientMode.RandomColor };
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule em = ps.emission;
            // At 14 per second over the 1.6s duration, roughly 22 twinkles appear.
            em.rateOverTime = 14f;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.9f * size;

            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Each twinkle swells from nothing to full size at 35% of its lifetime, then shrinks
            // back to nothing.
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0f), new Keyframe(0.35f, 1f), new Keyframe(1f, 0f)));

            ps.Play();
        }
    }
}
