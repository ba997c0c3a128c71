using System;
using System.Linq;
using UnityEngine;
using VCC.Core;

namespace VCC.Breeding
{

    /// <summary>
    /// A creature on display is a <b>copy</b> of its own prefab. Every behaviour, joint,
    /// collider, body and sound is stripped away from it, so it stands inert.
    ///
    /// The copy is sized to fit and set on the floor at its point. It poses through the
    /// prefab's own Animator: a bool <c>onGround</c> parameter is set when there is one,
    /// and <c>sleeping</c> is set too when a sleeping pose is asked for.
    /// </summary>
    public static class VisualCopy
    {
        /// <summary>
        /// Instantiate + strip + place, in that order, on a holder that ISN'T active yet
        /// (so Awake/OnEnable can't see a partial copy). The strip sweeps behaviours over a
        /// few passes (RequireComponent chains). Returns the display object's root, or null
        /// on failure.
        /// <para/>
        /// <c>before</c> runs on the copy while it still sits in the inert holder.
        /// </summary>
        public static GameObject Make(GameObject prefab, Transform parent, Vector3 localPos, Quaternion localRot,
                                      float maxSize, bool sleep = false, Action<GameObject> before = null, bool toFloor = true)
        {
            if (prefab == null || parent == null) return null;
            var holder = new GameObject("vcc_copy_holder");
            // Inactive before the copy is made: the copy inherits it, so none of its behaviours
            // wake before Strip.
            holder.SetActive(false);
            GameObject go;
            try
            {
                go = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
                // Runs before Strip, so it still sees the copy's behaviours.
                before?.Invoke(go);
                Strip(go);
            }
            catch (Exception ex)
            {
                VccLog.Warn("Display copy of " + prefab.name + " failed: " + ex.Message);
                // Takes the half-made copy with it.
                UnityEngine.Object.Destroy(holder);
                return null;
            }
            go.name = prefab.name + " (VCC display)";
            // Moved out before the holder goes; by the time the parent can wake it, only models
            // and animators remain.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;
            UnityEngine.Object.Destroy(holder);

            // Fit within maxSize.
            var b = BoundsOf(go);
            float size = Mathf.Max(b.size.x, b.size.y, b.size.z);
            // Only shrinks, never enlarges: a 4 m creature with maxSize 2 is scaled by 0.5. A size
            // under 0.01 is left alone.
            if (size > maxSize && size > 0.01f) go.transform.localScale *= maxSize / size;
            // toFloor: feet on the local point's own height.
            b = BoundsOf(go);
            // No drawing renderers gives zero-size bounds and no lift.
            if (toFloor && b.size.sqrMagnitude > 0f)
                go.transform.position += Vector3.up * (parent.TransformPoint(localPos).y - b.min.y);

            // onGround: the bool animators' grounded state; root motion must not move the copy.
            foreach (var anim in go.GetComponentsInChildren<Animator>(true))
            {
                // Root motion would walk the copy off its spot, and events have no receivers left
                // after Strip.
                anim.applyRootMotion = false;
                anim.fireEvents = false;
                if (anim.runtimeAnimatorController == null) continue;
                // Only bool parameters count; setting a parameter the controller lacks would log a
                // warning.
                var pars = anim.parameters.Where(p => p.type == AnimatorControllerParameterType.Bool).Select(p => p.name).ToList();
                if (pars.Contains("onGround")) anim.SetBool("onGround", true);
                if (sleep && pars.Contains("sleeping")) anim.SetBool("sleeping", true);
            }
            return go;
        }

        /// <summary>
        /// Tear a copy's behaviour off at whatever depth it sits. MonoBehaviours are swept
        /// over up to three passes, then every joint, collider, rigidbody and audio source
        /// goes. What survives is models and animators.
        /// </summary>
        private static void Strip(GameObject go)
        {
            // Components that others require can only go once those are gone, so sweep
            // again until nothing is left.
            for (int pass = 0; pass < 3; pass++)
            {
                var left = go.GetComponentsInChildren<MonoBehaviour>(true);
                if (left.Length == 0) break;
                // Late to earlier: the requirements are added on top of their owner, so
                // destroying them one at a time unwinds a chain.
                for (int i = left.Length - 1; i >= 0; i--)
                    if (left[i] != null) UnityEngine.Object.DestroyImmediate(left[i]);
            }
            // Joints go before rigidbodies, since a joint requires one and would block its
            // removal.
            foreach (var j in go.GetComponentsInChildren<Joint>(true))
                UnityEngine.Object.DestroyImmediate(j);
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(c);
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(rb);
            foreach (var a in go.GetComponentsInChildren<AudioSource>(true))
                UnityEngine.Object.DestroyImmediate(a);
        }

        /// <summary>
        /// Bounds of the renderers that will actually draw: particles, trails and lines
        /// don't count toward the scale and the lift.
        /// </summary>
        public static Bounds BoundsOf(GameObject go)
        {
            // Inactive children and disabled renderers are left out, as they don't draw.
            var rs = go.GetComponentsInChildren<Renderer>(false)
                .Where(r => r.enabled && r.gameObject.activeInHierarchy &&
                       !(r is ParticleSystemRenderer) && !(r is TrailRenderer) && !(r is LineRenderer))
                .ToArray();
            // Nothing draws: zero-size bounds at the copy's pivot, which turns both the scale and
            // the lift off.
            if (rs.Length == 0) return new Bounds(go.transform.position, Vector3.zero);
            var b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
            return b;
        }
    }
}
