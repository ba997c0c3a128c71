using System;
using UnityEngine;
using VCC.Breeding;
using VCC.Core;

namespace VCC.Battle
{
    /// <summary>
    /// A Champion's camp: the props his definition lists, each a visual copy of
    /// a real prefab, with any fires lit and a warm point light over them.
    /// </summary>
    public static class ChampionCamp
    {
        static readonly Color Fire = new Color(1f, 0.72f, 0.42f);

        /// <summary>Builds the camp gear around a point; missing prefabs are
        /// skipped with a note rather than breaking the camp.</summary>
        public static GameObject Build(ChampionDef d, Transform parent, Vector3 at, float yaw)
        {
            // A null definition or parent gives no camp at all.
            if (d == null || parent == null) return null;
            var camp = new GameObject("VCC camp " + d.id);
            camp.transform.SetParent(parent, false);
            camp.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));

            // A null prop list still gives a camp holding only the light.
            foreach (var p in d.camp ?? new System.Collections.Generic.List<CampProp>())
            {
                if (p == null || string.IsNullOrEmpty(p.prefab)) continue;
                // Without ZNetScene no prefab is found, so every prop is warned about and skipped.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(p.prefab) : null;
                if (prefab == null) { VccLog.Warn("Champion camp " + d.id + ": no prefab " + p.prefab); continue; }
                // at is relative to the camp's centre, taken whole - y included.
                var lp = p.at != null && p.at.Length >= 3 ? new Vector3(p.at[0], p.at[1], p.at[2]) : Vector3.zero;
                // Each part goes down onto the ground at its offset, or a mirrored
                // one when that spot is blocked; a part with no free spot is left out.
                if (!Spot(camp.transform, lp, out Vector3 wp, out Vector3 nrm)) continue;
                // Spot returns ground height, and the recipe's y lifts the part above that ground.
                wp.y += lp.y;
                var pr = Quaternion.Euler(0f, yaw + p.yaw, 0f);
                // Flat parts, flagged or with a prefab name starting "rug_" in any case, tilt to
                // the ground's normal. All others stay upright.
                var wr = Flat(p) ? Quaternion.FromToRotation(Vector3.up, nrm) * pr : pr;
                // A scale of zero or less means unscaled.
                var scale = p.scale > 0f ? p.scale : 1f;
                // The copy is parented to the camp, so its position and rotation are turned into
                // camp-local values.
                VisualCopy.Make(prefab, camp.transform, camp.transform.InverseTransformPoint(wp),
                    Quaternion.Inverse(camp.transform.rotation) * wr, 100f, false, go =>
                {
                    // The recipe's scale is applied on top of the copy's own.
                    go.transform.localScale *= scale;
                    Kindle(go);
                });
            }

            // The fire is always lit, so a small warm light goes with it.
            var l = new GameObject("VCC camp light");
            l.transform.SetParent(camp.transform, false);
            l.transform.localPosition = new Vector3(0f, 2.6f, 0.9f);
            var light = l.AddComponent<Light>();
            light.type = LightType.Point;
            // glow needs at least three values, otherwise the warm default is used.
            light.color = d.glow != null && d.glow.Length >= 3
                ? new Color(d.glow[0], d.glow[1], d.glow[2]) : Fire;
            light.range = 10f;
            light.intensity = 1.6f;
            light.shadows = LightShadows.None;
            light.renderMode = LightRenderMode.ForcePixel;

            return camp;
        }

        /// <summary>
        /// The first of the offset's four mirrored spots around the camp's centre
        /// that, dropped to the ground, has room to stand: the returned normal is
        /// the ground's, so a flat part lays with the ground.
        /// </summary>
        static bool Spot(Transform camp, Vector3 o, out Vector3 world, out Vector3 normal)
        {
            // Spots are tried in this order: as given, x mirrored, z mirrored, both mirrored. A
            // zero offset makes all four the centre.
            foreach (var mirrored in new[] { new Vector3(o.x, 0f, o.z), new Vector3(-o.x, 0f, o.z),
                new Vector3(o.x, 0f, -o.z), new Vector3(-o.x, 0f, -o.z) })
            {
                world = camp.TransformPoint(mirrored);
                normal = Vector3.up;
                // Without a zone system, the spot keeps the camp's height and an upward normal.
                if (ZoneSystem.instance != null) ZoneSystem.instance.GetGroundData(ref world, out normal, out _, out _, out _);
                // This is a capsule from 0.3 to 1.4 m above ground with radius 0.35. Any collider
                // not belonging to a Champion makes the spot blocked.
                if (ChampionNpc.Blocked(world + Vector3.up * 0.3f, world + Vector3.up * 1.4f, 0.35f) == 0)
                    return true;
            }
            world = Vector3.zero;
            normal = Vector3.up;
            return false;
        }

        static bool Flat(CampProp p)
            => p.flat || p.prefab.StartsWith("rug_", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A copy's fireplace objects are switched to their burning, full state,
        /// because the camp's fire is always on.
        /// </summary>
        static void Kindle(GameObject go)
        {
            // Inactive children are included, so parts the prefab starts hidden are switched too.
            foreach (var f in go.GetComponentsInChildren<Fireplace>(true))
            {
                if (f.m_enabledObject != null) f.m_enabledObject.SetActive(true);
                if (f.m_enabledObjectHigh != null) f.m_enabledObjectHigh.SetActive(true);
                if (f.m_enabledObjectLow != null) f.m_enabledObjectLow.SetActive(false);
                if (f.m_fullObject != null) f.m_fullObject.SetActive(true);
                if (f.m_halfObject != null) f.m_halfObject.SetActive(false);
                if (f.m_emptyObject != null) f.m_emptyObject.SetActive(false);
            }
        }
    }
}
