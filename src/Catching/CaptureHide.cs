/*
 * Hides a caught creature by animating its visual transform into a fixed orb point and later
 * growing it back. Begin attaches or reuses one CaptureHide per creature and starts the fold.
 * Update drives the shrink over CaptureTimeline.Absorb and turns renderers and lights off once the
 * visual arrives. On Release it runs a GrowSeconds pop-out, restores the transform and destroys
 * the component. A static set records which creatures are hidden for IsHidden, and only the
 * network owner freezes AI, rigidbody and animator, restoring each saved value afterwards.
 */
using System.Collections.Generic;
using UnityEngine;
using VCC.Core;

namespace VCC.Catching
{
    // Where a caught creature goes while its orb is up.
    //
    // The creature stays put and folds itself into the orb: it shrinks and
    // slides toward the orb point, is hidden once it gets there, and on
    // release grows back out to where it stood. The creature's owner also
    // freezes its AI, body and animator for the duration.
    public class CaptureHide : MonoBehaviour
    {
        private const float ShrinkTo = 0.03f;   // what is left of it once in the orb
        /// <summary>
        /// Length of the pop-out on release; the fold-in length comes from CaptureTimeline.Absorb
        /// instead.
        /// </summary>
        private const float GrowSeconds = 0.25f;

        private Character _c;
        private Transform _visual;
        private Vector3 _scale;
        /// <summary>
        /// _scale and _localPos are the visual's local scale and position captured in Hide: the
        /// rest pose every frame lerps from and PutBack restores.
        /// </summary>
        private Vector3 _localPos;
        private Vector3 _orbPoint;       // where to fold up to, in world space, fixed at the start
        // The mesh's renderers and lights, turned off when it is folded in
        // and on again when it comes back.
        private readonly List<Renderer> _renderers = new List<Renderer>();
        private readonly List<Light> _lights = new List<Light>();
        private bool _vanished;
        private bool _releasing;
        /// <summary>
        /// _dying marks a component that has finished and called Destroy; since Unity destroys it
        /// only later in the frame, Begin adds a fresh one rather than reusing it.
        /// </summary>
        private bool _dying;
        private float _start;
        /// <summary>
        /// _until is the backstop time after which Update releases the creature on its own.
        /// </summary>
        private float _until;
        private float _releaseStart;

        // Frozen while it is in the orb, and put back as it comes out. Saved
        // rather than assumed, because a creature's AI can already be off.
        private bool _froze;
        private bool _aiWasEnabled;
        private BaseAI _ai;
        private Rigidbody _body;
        private RigidbodyConstraints _constraints;
        private float _animSpeed = 1f;

        public static bool IsHidden(Character c) { return c != null && _hidden.Contains(c); }
        /// <summary>
        /// Shared by all instances; entries leave on Release, PutBack and OnDestroy, so a destroyed
        /// component cannot leave a creature listed.
        /// </summary>
        private static readonly HashSet<Character> _hidden = new HashSet<Character>();

        public static void Begin(Character c, Vector3 orbPoint, float maxSeconds)
        {
            if (c == null) return;
            CaptureHide h = c.GetComponent<CaptureHide>();
            if (h == null || h._dying) h = c.gameObject.AddComponent<CaptureHide>();
            h.Hide(c, orbPoint, maxSeconds);
        }

        public static void Release(Character c)
        {
            if (c == null) return;
            CaptureHide h = c.GetComponent<CaptureHide>();
            // A creature with no CaptureHide is simply ignored.
            if (h != null) h.Release();
        }

        private void Hide(Character c, Vector3 orbPoint, float maxSeconds)
        {
            // Already hidden: a second throw for the same creature must not
            // start the shrink again. Only extend.
            if (_c != null && !_releasing)
            {
                // Example: maxSeconds 10 at time 100 gives _until 110; a repeat throw at 105 with
                // 10 raises it to 115, and a shorter one never lowers it.
                _until = Mathf.Max(_until, Time.time + maxSeconds);
                return;
            }
            if (_releasing) PutBack(); // re-hide mid-pop-out: snap back, then animate again

            _c = c;
            // With no m_visual the rest still runs (hidden set, freeze, vanish) but Pose does
            // nothing, so the creature disappears without shrinking.
            _visual = c.m_visual != null ? c.m_visual.transform : null;
            if (_visual != null) { _scale = _visual.localScale; _localPos = _visual.localPosition; }
            // Fixed at the start, so the target drifting while this runs does
            // not drag the destination along with it.
            _orbPoint = orbPoint;
            _start = Time.time;
            _until = _start + maxSeconds;
            _vanished = false;
            _releasing = false;
            _hidden.Add(c);
            // Only the creature's owner freezes it; the shrink and slide run
            // on every client.
            ZNetView nview = c.m_nview;
            if (nview != null && nview.IsValid() && nview.IsOwner()) Freeze();
        }

        // Stops AI, movement, physics and animation while it is in the orb.
        private void Freeze()
        {
            _froze = true;
            _ai = _c.GetBaseAI();
            _aiWasEnabled = _ai != null && _ai.enabled;
            if (_ai != null) _ai.enabled = false;
            _c.m_moveDir = Vector3.zero;
            _body = _c.m_body;
            if (_body != null)
            {
                // The constraints are saved before FreezeAll so Unfreeze can write the exact
                // earlier value back.
                _constraints = _body.constraints;
                if (!_body.isKinematic)
                {
                    _body.linearVelocity = Vector3.zero;       // carry no momentum into the orb
                    _body.angularVelocity = Vector3.zero;
                }
                _body.constraints = RigidbodyConstraints.FreezeAll;
            }
            Animator a = _c.m_animator;
            if (a != null)
            {
                // The state itself is untouched, so a creature that was
                // mid-animation resumes it.
                _animSpeed = a.speed;
                a.speed = 0f;
            }
        }

        private void Unfreeze()
        {
            if (!_froze) return;
            _froze = false;
            // Back to what it was before, not simply on.
            if (_ai != null) _ai.enabled = _aiWasEnabled;
            if (_body != null) _body.constraints = _constraints;
            Animator a = _c != null ? _c.m_animator : null;
            // A saved speed at or below 0.01 falls back to 1, so a creature caught with its
            // animator already stopped comes back animating at normal speed.
            if (a != null) a.speed = _animSpeed > 0.01f ? _animSpeed : 1f;
        }

        private void Release()
        {
            // Guarded so a second release during the pop-out does not restart it.
            if (_c == null || _releasing) return;
            // Back to where the game sees it while it comes back up out of the orb.
            Unfreeze();
            Appear();
            _releasing = true;
            _releaseStart = Time.time;
            _hidden.Remove(_c);
        }

        private void Update()
        {
            if (_c == null || _dying) return;

            float now = Time.time;

            if (_releasing)
            {
                // back runs from 1 down to 0 over GrowSeconds and Pose(back * back) replays the
                // fold curve in reverse; 0.125 s in, back is 0.5 and the pose sits 0.25 of the way
                // to the orb.
                float back = 1f - Mathf.Clamp01((now - _releaseStart) / GrowSeconds);
                Pose(back * back);
                if (back > 0f) return;
                // Once back hits 0 the exact rest pose is written, then the component is marked
                // dying and removed.
                PutBack();
                _dying = true;
                Destroy(this);
                return;
            }

            // Backstop: a throw that never resolves cannot leave a creature
            // hidden.
            if (now > _until) { Release(); return; }

            // Keep the animator stopped while frozen.
            if (_froze && _c.m_animator != null && _c.m_animator.speed > 0f) _c.m_animator.speed = 0f;

            // Shrink and slide together, so the creature contracts INTO the
            // orb, and it is only out of view once it is there.
            float t = Mathf.Clamp01((now - _start) / CaptureTimeline.Absorb);
            float k = t * t;                        // ease-in: slow leaving, quick arrival
            // Example: halfway through Absorb, t is 0.5 and k is 0.25, so the visual is a quarter
            // of the way to the orb and scaled by Lerp(1, 0.03, 0.25) = 0.7575.
            Pose(k);
            // The _vanished check makes the renderer sweep run once per hide.
            if (t >= 1f && !_vanished) Vanish();
        }

        // One curve for both: the scale shrinks as the visual moves from its
        // own place to the orb point, in world space.
        private void Pose(float k)
        {
            if (_visual == null) return;
            _visual.localScale = _scale * Mathf.Lerp(1f, ShrinkTo, k);
            // The anchor is recomputed from the parent every frame, so if the creature's root
            // moves the start point follows it while the orb point stays fixed.
            Vector3 anchor = _visual.parent != null ? _visual.parent.TransformPoint(_localPos) : _localPos;
            _visual.position = Vector3.Lerp(anchor, _orbPoint, k);
        }

        // Renderers and lights off, remembered so they can be turned on again.
        private void Vanish()
        {
            _vanished = true;
            _renderers.Clear();
            _lights.Clear();
            foreach (Renderer r in _c.GetComponentsInChildren<Renderer>())
            {
                // Renderers already off are skipped and not recorded, so Appear never turns on
                // something that was off before the hide.
                if (!r.enabled) continue;
                r.enabled = false;
                _renderers.Add(r);
            }
            // A fire or a glow on a creature must not shine on with nothing to
            // light.
            foreach (Light l in _c.GetComponentsInChildren<Light>())
            {
                if (!l.enabled) continue;
                l.enabled = false;
                _lights.Add(l);
            }
        }

        private void Appear()
        {
            // The null checks cover renderers or lights destroyed while the creature was hidden.
            foreach (Renderer r in _renderers) if (r != null) r.enabled = true;
            foreach (Light l in _lights) if (l != null) l.enabled = true;
            _renderers.Clear();
            _lights.Clear();
            _vanished = false;
        }

        private void PutBack()
        {
            // Restores the saved values directly rather than through Pose, and clearing _c
            // afterwards means this instance no longer counts as hiding anything.
            if (_visual != null) { _visual.localScale = _scale; _visual.localPosition = _localPos; }
            Appear();
            Unfreeze();
            if (_c != null) _hidden.Remove(_c);
            _c = null;
            _releasing = false;
        }

        private void OnDestroy()
        {
            // Covers a component destroyed mid-hide, so the static set never keeps a creature
            // whose component is gone.
            if (_c != null) _hidden.Remove(_c);
        }
    }
}
