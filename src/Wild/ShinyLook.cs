using System.Collections.Generic;
using System.Linq;
using VCC.Core;
using UnityEngine;

namespace VCC.Wild
{
    /// <summary>
    /// A shiny is the creature re-tinted by its species' shiny hue - materials, particle colours and
    /// lights - and given a sparkle component.
    /// </summary>
    public static class ShinyLook
    {
        // One material per (source, hue), shared by every creature that uses it.
        static readonly Dictionary<(int, float), Material> _tinted = new Dictionary<(int, float), Material>();

        /// <summary>Idempotent: a creature that already sparkles is left alone.</summary>
        public static void Apply(VccCreature vc)
        {
            // The sparkle component marks a creature as done; tinting twice would shift the hue
            // twice.
            if (vc == null || vc.GetComponent<ShinySparkle>() != null) return;
            TintObject(vc.gameObject, vc.PrefabName);
            vc.gameObject.AddComponent<ShinySparkle>();
        }

        public static void TintObject(GameObject go, string prefabName)
        {
            // A species not in the catalog is shifted by 0.30 of the colour wheel.
            float hue = CreatureCatalog.Get(prefabName)?.ShinyHue ?? 0.30f;

            foreach (Renderer rend in go.GetComponentsInChildren<Renderer>(true))
            {
                if (rend is TrailRenderer || rend is LineRenderer) continue; // trails and lines stay their colour
                bool glow = rend is ParticleSystemRenderer;
                // sharedMaterials hands back an array, so the edited array must be assigned back
                // for it to take effect.
                Material[] mats = rend.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material shifted = glow ? TintedGlow(mats[i], hue) : Tinted(mats[i], hue);
                    // A material handed back unchanged is compared by reference and not written
                    // back.
                    if (shifted != mats[i]) { mats[i] = shifted; changed = true; }
                }
                if (changed) rend.sharedMaterials = mats;
            }
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                // main is a handle onto the system, so setting startColor on the local copy still
                // applies.
                main.startColor = Shift(main.startColor, hue);
            }
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
            {
                if (l.gameObject.name == "VCC shiny light") continue; // the sparkle's own light
                l.color = Shift(l.color, hue);
            }
        }

        // Each distinct source material becomes its own tinted copy. Shaders with _Hue/_Saturation/_Value
        // get those shifted; anything else with a _Color gets that shifted; a lit _EmissionColor is shifted either way.
        static Material Tinted(Material m, float hue)
        {
            if (m == null) return null;
            var key = (m.GetInstanceID(), hue);
            // A cached material that has been destroyed compares equal to null and is rebuilt.
            if (_tinted.TryGetValue(key, out Material tinted) && tinted != null) return tinted;
            tinted = m;
            if (m.HasProperty("_Hue") && m.HasProperty("_Saturation") && m.HasProperty("_Value"))
            {
                tinted = new Material(m) { name = m.name + " (VCC shiny)" };
                tinted.SetFloat("_Hue", m.GetFloat("_Hue") + hue);
                tinted.SetFloat("_Saturation", m.GetFloat("_Saturation") + 0.15f);
                tinted.SetFloat("_Value", m.GetFloat("_Value") + 0.05f);
            }
            else if (m.HasProperty("_Color"))
            {
                tinted = new Material(m) { name = m.name + " (VCC shiny)" };
                Color.RGBToHSV(m.GetColor("_Color"), out float h, out float s, out float v);
                // Repeat wraps the hue: 0.8 + 0.3 gives 0.1.
                Color c = Color.HSVToRGB(Mathf.Repeat(h + hue, 1f), Mathf.Clamp01(s + 0.25f), Mathf.Clamp01(v + 0.10f));
                c.a = m.GetColor("_Color").a;
                tinted.SetColor("_Color", c);
            }
            if (m.HasProperty("_EmissionColor") && Lit(m.GetColor("_EmissionColor")))
            {
                // A copy is made only if one of the branches above has not already made one.
                if (tinted == m) tinted = new Material(m) { name = m.name + " (VCC shiny)" };
                tinted.SetColor("_EmissionColor", Shift(m.GetColor("_EmissionColor"), hue));
            }
            // A material with none of these properties caches itself, so it is not inspected
            // again.
            return _tinted[key] = tinted;
        }

        // Particle materials take their colour from _TintColor, _Color or _EmissionColor; each lit one is
        // shifted. The cache key is offset so these copies don't collide with Tinted's.
        static Material TintedGlow(Material m, float hue)
        {
            if (m == null) return null;
            var key = (m.GetInstanceID(), hue + 10f);
            if (_tinted.TryGetValue(key, out Material tinted) && tinted != null) return tinted;
            tinted = m;
            foreach (string prop in new[] { "_TintColor", "_Color", "_EmissionColor" })
            {
                if (m.HasProperty(prop) && Lit(m.GetColor(prop)))
                {
                    if (tinted == m) tinted = new Material(m) { name = m.name + " (VCC shiny)" };
                    tinted.SetColor(prop, Shift(m.GetColor(prop), hue));
                }
            }
            return _tinted[key] = tinted;
        }

        // Near-black colours stay put: tinting them just adds noise.
        static bool Lit(Color c) => c.maxColorComponent > 0.02f;

        // Shift a colour's hue, scaling it back up so a bright (HDR) colour keeps its brightness.
        static Color Shift(Color c, float hue)
        {
            // An HDR colour is brought into 0..1 for the HSV round trip and scaled back: (2, 1,
            // 0.5) is converted as (1, 0.5, 0.25), then doubled. A colour already within 0..1 is
            // not scaled.
            float max = Mathf.Max(1f, c.maxColorComponent);
            Color.RGBToHSV(c / max, out float h, out float s, out float v);
            Color shifted = Color.HSVToRGB(Mathf.Repeat(h + hue, 1f), Mathf.Clamp01(s + 0.15f), v) * max;
            shifted.a = c.a;
            return shifted;
        }

        static ParticleSystem.MinMaxGradient Shift(ParticleSystem.MinMaxGradient g, float hue)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(Shift(g.color, hue));
                case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(Shift(g.colorMin, hue), Shift(g.colorMax, hue));
                case ParticleSystemGradientMode.Gradient: return new ParticleSystem.MinMaxGradient(Shift(g.gradient, hue));
                case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(Shift(g.gradientMin, hue), Shift(g.gradientMax, hue));
                // Building from a gradient sets Gradient mode, so RandomColor is restored
                // afterwards.
                case ParticleSystemGradientMode.RandomColor: return new ParticleSystem.MinMaxGradient(Shift(g.gradient, hue)) { mode = ParticleSystemGradientMode.RandomColor };
                default: return g;
            }
        }

        static Gradient Shift(Gradient g, float hue)
        {
            if (g == null) return null;
            // Alpha keys are reused untouched; only colour keys are shifted.
            var shifted = new Gradient { mode = g.mode };
            shifted.SetKeys(g.colorKeys.Select(k => new GradientColorKey(Shift(k.color, hue), k.time)).ToArray(), g.alphaKeys);
            return shifted;
        }
    }
}
