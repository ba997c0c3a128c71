using UnityEngine;
using UnityEngine.InputSystem;
using VCC.Companions;
using VCC.Core;
using VCC.Data;
using VCC.UI;

namespace VCC.Battle
{
    /// <summary>
    /// The duel's camera. It stands behind and beside your companion and looks at the point
    /// between her and the wild creature. It eases toward that framing and pulls in where
    /// something is in the way. If the wild creature is gone, it keeps framing its last known
    /// spot.
    ///
    /// Turning: the mouse (right drag), the keyboard (WASD) and the pad (right stick). A middle
    /// click or a right-stick click resets the turn.
    /// </summary>
    public static class BattleCamera
    {
        private static BattleSession _session;
        private static Vector3 _pos;
        private static Vector3 _look;
        private static bool _placed;

        // Degrees the player has turned the rig.
        private static float _yaw;
        private static float _pitch;
        /// <summary>
        /// Below zero means no distance yet; the first frame takes the wanted distance outright.
        /// </summary>
        private static float _dist = -1f;

        private static Vector3 _lastFoe;
        /// <summary>
        /// Reset in Begin, so a spot remembered from an earlier duel isn't framed.
        /// </summary>
        private static bool _haveFoe;

        /// <summary>
        /// A foe seen once this duel is enough; your own creature must still be there.
        /// </summary>
        public static bool Active => _session != null
                                     && (VccConfig.BattleCamera.Value || VccConfig.FullBattleScreen.Value)
                                     && (_session.Wild?.C != null || _haveFoe)
                                     && _session.Mine?.C != null;

        /// <summary>
        /// A degree of slack before the rig counts as turned.
        /// </summary>
        public static bool Turned => Mathf.Abs(_yaw) > 1f || Mathf.Abs(_pitch) > 1f;

        public static void Begin(BattleSession s)
        {
            _session = s;
            _haveFoe = false;
            _placed = false;
            _yaw = _pitch = 0f;
            _dist = -1f;
        }

        public static void End()
        {
            _session = null;
            // The turn isn't reset here; Begin does that.
            _placed = false;
        }

        /// <summary>
        /// Ease the rig toward the duel framing, turn it by the player's input, and pull it in
        /// where something stands between the look point and the camera.
        /// </summary>
        public static void Apply(Transform cam)
        {
            if (!Active || cam == null) return;
            var mine = _session.Mine.C;
            var wild = _session.Wild?.C;
            Vector3 me = mine.GetCenterPoint();
            // The foe's last centre is kept for when it's gone.
            if (wild != null) { _lastFoe = wild.GetCenterPoint(); _haveFoe = true; }
            Vector3 he = _lastFoe;

            Vector3 mid = (me + he) * 0.5f;
            Vector3 between = Vector3.ProjectOnPlane(he - me, Vector3.up);
            float gap = between.magnitude;
            // Creatures on one spot give no direction, so forward stands in.
            between = gap > 0.01f ? between / gap : Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, between); // level, whatever angle the scene came at
            // Never under 1.5, and 1.5 stands in for a missing foe's height.
            float ht = Mathf.Max(mine.GetHeight(), wild != null ? wild.GetHeight() : 1.5f, 1.5f);

            // Gap 4 and height 2: back 5.5, aside 2.6 and up 2.4 from your companion.
            float back = 2.5f + gap * 0.45f + ht * 0.6f;
            Vector3 stand = me - between * back + side * (1.2f + gap * 0.35f) + Vector3.up * (1.2f + ht * 0.6f);
            Vector3 look = mid + Vector3.up * (ht * 0.15f);

            if (!_placed)
            {
                // First sight of us: start from where the camera already is.
                _pos = cam.position;
                // A look point straight ahead, so the first frame eases in instead of snapping.
                _look = cam.position + cam.forward * 5f;
                _placed = true;
            }

            // Frame-rate independent: about 95% of the way in one second. Scaled time, so a zero
            // time scale holds the framing while input still turns it.
            float lerp = 1f - Mathf.Exp(-3f * Time.deltaTime);
            _pos = Vector3.Lerp(_pos, stand, lerp);
            _look = Vector3.Lerp(_look, look, lerp);

            ReadInput();
            // The turn is laid over the eased offset each frame and never stored in _pos, so a
            // reset returns straight to the framing.
            Vector3 off = Orbit(_pos - _look);
            float d0 = off.magnitude;
            Vector3 dir = d0 > 0.01f ? off / d0 : Vector3.back;
            float want = d0;
            // Cast from the look point out toward the camera, ignoring triggers.
            if (Physics.SphereCast(_look, 0.3f, dir, out RaycastHit hit, d0, Mask, QueryTriggerInteraction.Ignore))
                want = Mathf.Max(1.5f, hit.distance - 0.2f);

            _dist = _dist < 0f || want < _dist ? want : Mathf.Lerp(_dist, want, lerp); // snap in, ease back out
            cam.position = _look + dir * _dist;
            cam.rotation = Quaternion.LookRotation((_look - cam.position).normalized);
        }

        private static Vector3 Orbit(Vector3 offset)
        {
            float len = offset.magnitude;
            if (len < 0.01f) return offset;
            // Pitch as elevation above the flat ground, kept between the limits.
            Vector3 flat = Vector3.ProjectOnPlane(offset, Vector3.up);
            float gap = flat.magnitude;
            float elevation = Mathf.Atan2(offset.y, gap) * Mathf.Rad2Deg;
            // Clamping the stored pitch keeps the total elevation between 4 and 70 degrees, so
            // input past a limit doesn't pile up: at 25 degrees elevation the pitch stays within
            // -21..45.
            _pitch = Mathf.Clamp(_pitch, MinElevation - elevation, MaxElevation - elevation);
            float tilt = (elevation + _pitch) * Mathf.Deg2Rad;
            Vector3 dir = gap > 0.01f ? flat / gap : Vector3.back;
            dir = Quaternion.AngleAxis(_yaw, Vector3.up) * dir;
            // Only the direction changes; the length is kept.
            return (dir * Mathf.Cos(tilt) + Vector3.up * Mathf.Sin(tilt)) * len;
        }

        /// <summary>Pitch limits as elevation above the flat ground.</summary>
        private const float MinElevation = 4f;
        private const float MaxElevation = 70f;


        private static void ReadInput()
        {
            // No turning while a menu, the console or a panel has the input.
            if (Menu.IsVisible() || Console.IsVisible() || CollectorPanel.Open || UI.Hud.WorldPanelOpen) return;
            // Unscaled, so turning works whatever the time scale.
            float dt = Time.unscaledDeltaTime;
            var mouse = Mouse.current;
            if (mouse != null)
            {
                if (mouse.rightButton.isPressed)
                {
                    Vector2 d = mouse.delta.ReadValue();
                    _yaw += d.x * 0.25f;                 // mouse up looks up, like free-look
                    _pitch -= d.y * 0.20f;
                }
                if (mouse.middleButton.wasPressedThisFrame) _yaw = _pitch = 0f;
            }
            var kb = Keyboard.current;
            // Keys are ignored while the player is typing.
            if (kb != null && !UI.Hud.Typing)
            {
                // 90 degrees a second of yaw, 60 of pitch.
                if (kb.aKey.isPressed) _yaw -= 90f * dt;
                if (kb.dKey.isPressed) _yaw += 90f * dt;
                if (kb.wKey.isPressed) _pitch += 60f * dt;
                if (kb.sKey.isPressed) _pitch -= 60f * dt;
            }
            var pad = Gamepad.current;
            if (pad != null)
            {
                Vector2 s = pad.rightStick.ReadValue();
                // A 0.15 deadzone, so a resting stick doesn't turn the rig.
                if (s.magnitude > 0.15f) { _yaw += s.x * 120f * dt; _pitch -= s.y * 80f * dt; }
                if (pad.rightStickButton.wasPressedThisFrame) _yaw = _pitch = 0f;
            }
            // Keep the turn within ±180 degrees (198 reads as -162).
            _yaw = Mathf.Repeat(_yaw + 180f, 360f) - 180f;
        }

        // What the camera pulls in from.
        private static readonly int Mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    }
}
