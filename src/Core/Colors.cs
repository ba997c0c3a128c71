using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace VCC.Core
{
    // Colours from config, tinting, icons and effect lists.
    public static class Colors
    {
        public static Color Parse(string hex, Color fallback)
        {
            // Null, empty or unparseable text gives the fallback.
            return !string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex, out var c) ? c : fallback;
        }

        public static string Hex(Color c)
        {
            // Alpha is dropped, so only RGB survives a round trip through Hex.
            return "#" + ColorUtility.ToHtmlStringRGB(c);
        }

        // Multiplies a colour into an object's materials: renderers get tinted copies of their
        // materials, so the originals stay untouched.
        public static void Tint(GameObject go, Color color)
        {
            if (go == null) return;
            // One tinted copy per distinct source material.
            var tinted = new Dictionary<Material, Material>();
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i += 1)
                {
                    var m = mats[i];
                    if (m == null) continue;
                    // The dictionary is shared across renderers, so a material used by several of
                    // them is tinted once and not compounded.
                    if (!tinted.TryGetValue(m, out var copy))
                    {
                        copy = new Material(m) { name = m.name + " (VCC)" };
                        // Tinting multiplies the colour in. White leaves a material unchanged, and
                        // tinting an already tinted object darkens it again.
                        if (copy.HasProperty("_Color")) copy.SetColor("_Color", copy.GetColor("_Color") * color);
                        if (copy.HasProperty("_EmissionColor")) copy.SetColor("_EmissionColor", copy.GetColor("_EmissionColor") * color);
                        if (r is ParticleSystemRenderer && copy.HasProperty("_TintColor"))
                            copy.SetColor("_TintColor", copy.GetColor("_TintColor") * color);
                        tinted[m] = copy;
                    }
                    mats[i] = copy;
                }
                // The array is a copy, so the swapped materials only take effect when assigned
                // back.
                r.sharedMaterials = mats;
            }

            // Particle systems also carry the tint in their start colours.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // Only the constant colour is read, and the start colour becomes a single constant
                // whatever mode it had.
                main.startColor = new ParticleSystem.MinMaxGradient(main.startColor.color * color);
            }
        }

        // A rendered icon of the prefab itself; null when rendering fails.
        public static Sprite RenderIcon(GameObject prefab)
        {
            try { return RenderManager.Instance.Render(prefab, RenderManager.IsometricRotation); }
            catch (System.Exception e) { VccLog.Warn($"Icon for {prefab?.name}: {e.Message}"); return null; }
        }

        // Vanilla effects by prefab name; missing ones are logged and skipped.
        public static EffectList EffectList(params string[] prefabs)
        {
            var list = new List<EffectList.EffectData>();
            foreach (var p in prefabs)
            {
                if (string.IsNullOrEmpty(p)) continue;
                var go = PrefabManager.Instance.GetPrefab(p);
                if (go == null) VccLog.Warn($"Effect '{p}' not found");
                else list.Add(new EffectList.EffectData { m_prefab = go, m_enabled = true });
            }
            // If every name is missing or empty, the list has no effects rather than being null.
            return new EffectList { m_effectPrefabs = list.ToArray() };
        }
    }
}
