/*
 * Holds a character still for a battle: its AI is disabled, its rigidbody frozen and its animator
 * kept running off-screen, while each frame its movement is zeroed and it turns toward a foe.
 * Begin reuses a component already on the character. The first hold saves AI state, constraints
 * and culling mode; Restore puts them back once, through Release or destruction.
 */
using UnityEngine;

namespace VCC.Battle
{
    public class BattleHold : MonoBehaviour
    {
        private Character _c;
        private Character _foe;

        private BaseAI _ai;
        private bool _aiWas;
        private Rigidbody _body;
        private RigidbodyConstraints _constraints;
        private Animator _anim;
        private AnimatorCullingMode _culling;
        private bool _held;

        public static BattleHold Begin(Character c, Character foe)
        {
            if (c == null) { return null; }
            BattleHold h = c.GetComponent<BattleHold>();
            if (h == null) { h = c.gameObject.AddComponent<BattleHold>(); }
            h.Hold(c, foe);
            return h;
        }

        public void SetFoe(Character foe)
        {
            _foe = foe;
        }

        private void Hold(Character c, Character foe)
        {
            _foe = foe;
            // A repeated hold only changes the foe, keeping the settings saved by the first hold.
            if (_held) { return; }

            _c = c;
            _ai = c.GetBaseAI();
            _aiWas = _ai != null && _ai.enabled;
            if (_ai != null) { _ai.enabled = false; }

            _body = c.m_body;
            if (_body != null)
            {
                _constraints = _body.constraints;
                // Velocities are set only on non-kinematic bodies.
                if (!_body.isKinematic)
                {
                    _body.linearVelocity = Vector3.zero;
                    _body.angularVelocity = Vector3.zero;
                }
                _body.constraints = RigidbodyConstraints.FreezeAll;
            }

            _anim = c.m_animator;
            if (_anim != null)
            {
                _culling = _anim.cullingMode;
                _anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }

            c.m_moveDir = Vector3.zero;
            _held = true;
        }

        private void Update()
        {
            if (!_held || _c == null || _c.IsDead()) { return; }
            // No steering while the character is hidden by capture.
            if (Catching.CaptureHide.IsHidden(_c)) { return; }

            // The AI is switched off again every frame if it was turned back on.
            if (_ai != null && _ai.enabled) { _ai.enabled = false; }
            _c.m_moveDir = Vector3.zero;
            // Flying characters also have their current velocity cleared.
            if (_c.m_flying)
            {
                _c.m_currentVel = Vector3.zero;
                if (_body != null && !_body.isKinematic) { _body.linearVelocity = Vector3.zero; }
            }

            if (_foe == null) { return; }
            Vector3 toward = _foe.transform.position - transform.position;
            toward.y = 0f;
            // A foe within 0.1 units horizontally gives no turn, avoiding a zero-length look
            // direction.
            if (toward.sqrMagnitude < 0.01f) { return; }
            toward.Normalize();
            _c.SetLookDir(toward, 0f);
            // Turns at most 300 degrees per second.
            transform.rotation = Quaternion.RotateTowards(transform.rotation,
                Quaternion.LookRotation(toward), 300f * Time.deltaTime);
        }

        public void Release()
        {
            Restore();
            // Destroy also runs OnDestroy, but _held is already false, so Restore does nothing the
            // second time.
            Destroy(this);
        }

        private void Restore()
        {
            if (!_held) { return; }
            _held = false;
            if (_ai != null) { _ai.enabled = _aiWas; }
            if (_body != null) { _body.constraints = _constraints; }
            if (_anim != null) { _anim.cullingMode = _culling; }
        }

        private void OnDestroy()
        {
            Restore();
        }
    }
}
