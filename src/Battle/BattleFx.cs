/*
 * Packs a battle visual event into a package and broadcasts it as "VCC_BattleFx", or replays it
 * locally when there is no routed RPC instance. OnFx reads the fields in the same order Send
 * writes them, resolves both characters by ZDOID and plays effects by kind. Lunge pushes a
 * creature's visual toward its target and back. Flight moves a copy of a prefab along an arc and
 * destroys it on arrival.
 */
using UnityEngine;
using VCC.Breeding;
using VCC.Core;
using VCC.Net;


namespace VCC.Battle
{
    public static class BattleFx
    {
        /// <summary>
        /// Sent as its int value, so sender and receiver must share this order.
        /// </summary>
        public enum Kind { Start, Hit, Lunge, Projectile, Orb, Heal }

        public static void Send(Kind kind, Character from, Character to,
            string prefab, string moveKey, float seconds = 0f)
        {
            ZPackage pkg = new ZPackage();
            // The write order here must match the read order in OnFx.
            pkg.Write((int)kind);
            // A missing character is sent as ZDOID.None, which Find turns back into null.
            pkg.Write(from != null ? from.GetZDOID() : ZDOID.None);
            pkg.Write(to != null ? to.GetZDOID() : ZDOID.None);
            pkg.Write(prefab ?? "");
            pkg.Write(moveKey ?? "");
            pkg.Write(seconds);
            if (ZRoutedRpc.instance != null)
            {
                VccRpc.Broadcast("VCC_BattleFx", pkg);
            }
            else
            {
                // Rewinds the package so OnFx reads from the first field.
                pkg.SetPos(0);
                OnFx(pkg);
            }
        }

        public static void OnFx(ZPackage pkg)
        {
            Kind kind = (Kind)pkg.ReadInt();
            Character from = Find(pkg.ReadZDOID());
            Character to = Find(pkg.ReadZDOID());
            string prefab = pkg.ReadString();
            string moveKey = pkg.ReadString();
            float seconds = pkg.ReadSingle();
            // A move is looked up only when a key was sent; prefab serves as the move book key
            // here and as a scene prefab name for Orb.
            Move move = string.IsNullOrEmpty(moveKey) ? null : MoveBook.Find(prefab, moveKey);

            switch (kind)
            {
                case Kind.Start:
                    // Start needs both the attacker and a known move; otherwise nothing plays.
                    if (from == null || move == null) { return; }
                    Core.Fx.LocalList(move.StartFx, from.transform.position, from.transform.rotation);
                    Core.Fx.LocalList(move.TriggerFx, from.GetCenterPoint(), from.transform.rotation);
                    break;

                case Kind.Hit:
                    if (to == null) { return; }
                    if (move != null)
                    {
                        Core.Fx.LocalList(move.HitFx, to.GetCenterPoint(), Quaternion.identity);
                    }
                    // The target's own hit effects play even when the move is unknown; the move's
                    // hit effects play only when it was found.
                    Core.Fx.LocalList(to.m_hitEffects, to.GetCenterPoint(), Quaternion.identity);
                    break;

                case Kind.Lunge:
                    if (from == null || to == null || from.m_visual == null) { return; }
                    Lunge.Play(from.m_visual.transform,
                        to.transform.position - from.transform.position, seconds);
                    break;

                case Kind.Projectile:
                    // Arc height 0.6 and maximum size 4 are passed to Launch.
                    if (from == null || to == null || move?.Projectile == null) { return; }
                    Flight.Launch(move.Projectile, from.GetCenterPoint(), to.GetCenterPoint(),
                        seconds, 0.6f, 4f);
                    break;

                case Kind.Orb:
                    if (from == null || to == null || ZNetScene.instance == null) { return; }
                    GameObject prefabGo = ZNetScene.instance.GetPrefab(prefab);
                    if (prefabGo != null)
                    {
                        // Starts half a unit above the sender's centre, with a higher arc of 1.8
                        // and a small maximum size of 0.42.
                        Flight.Launch(prefabGo, from.GetCenterPoint() + Vector3.up * 0.5f,
                            to.GetCenterPoint(), seconds, 1.8f, 0.42f);
                    }
                    break;

                case Kind.Heal:
                    if (from != null) { Core.Fx.Local(Tables.Items.fx.heal, from.GetCenterPoint()); }
                    break;
            }
        }

        private static Character Find(ZDOID id)
        {
            // A none id or a missing scene yields null, which every kind checks before use.
            if (id.IsNone() || ZNetScene.instance == null) { return null; }
            GameObject go = ZNetScene.instance.FindInstance(id);
            return go != null ? go.GetComponent<Character>() : null;
        }

        private class Lunge : MonoBehaviour
        {
            private Vector3 _home, _dir;
            private float _t0, _len;

            public static void Play(Transform visual, Vector3 toward, float seconds)
            {
                // Restarting a lunge first puts the visual back at the old home, so the new home
                // is not taken mid-lunge.
                Lunge prev = visual.GetComponent<Lunge>();
                if (prev != null)
                {
                    visual.localPosition = prev._home;
                    Destroy(prev);
                }
                Lunge l = visual.gameObject.AddComponent<Lunge>();
                l._home = visual.localPosition;
                // Flattened to the horizontal plane and turned into parent space, because the
                // motion is applied to localPosition. Reach is 0.35 of the distance clamped to
                // 0.3–1.2: 2 units away gives 0.7, 10 gives 1.2, 0.5 gives 0.3.
                Vector3 d = Vector3.ProjectOnPlane(toward, Vector3.up);
                l._dir = (visual.parent != null
                    ? visual.parent.InverseTransformDirection(d.normalized)
                    : d.normalized) * Mathf.Clamp(d.magnitude * 0.35f, 0.3f, 1.2f);
                l._t0 = Time.time;
                // Lasts at least 0.2 seconds, so a zero duration cannot divide by zero in Update.
                l._len = Mathf.Max(0.2f, seconds);
            }

            private void Update()
            {
                float u = (Time.time - _t0) / _len;
                if (u >= 1f)
                {
                    transform.localPosition = _home;
                    Destroy(this);
                    return;
                }
                // w rises linearly to 1 at 35% of the time, then falls to 0 at the end; squaring
                // eases it. Example: u 0.175 gives w 0.5 and an offset of 0.25 of the reach.
                float w = u < 0.35f ? u / 0.35f : 1f - (u - 0.35f) / 0.65f;
                transform.localPosition = _home + _dir * (w * w);
            }

            /// <summary>
            /// Destroying the component early still returns the visual home.
            /// </summary>
            private void OnDestroy()
            {
                transform.localPosition = _home;
            }
        }

        private class Flight : MonoBehaviour
        {
            private Vector3 _a, _b;
            private float _t0, _len, _arc;

            public static void Launch(GameObject prefab, Vector3 a, Vector3 b,
                float seconds, float arc, float maxSize)
            {
                GameObject go = new GameObject("VCC battle flight");
                go.transform.position = a;
                GameObject visual = VisualCopy.Make(prefab, go.transform, Vector3.zero,
                    Quaternion.LookRotation((b - a).normalized), maxSize, false, null, true);
                // Without a visual copy the empty holder is destroyed at once.
                if (visual == null) { Destroy(go); return; }
                Flight f = go.AddComponent<Flight>();
                f._a = a;
                f._b = b;
                f._t0 = Time.time;
                f._len = Mathf.Max(0.15f, seconds);
                f._arc = arc;
                // Backup destroy half a second after the flight should end, in case Update does
                // not reach u 1.
                Destroy(go, f._len + 0.5f);
            }

            private void Update()
            {
                float u = Mathf.Clamp01((Time.time - _t0) / _len);
                // The lift 4u(1−u) is 0 at both ends and 1 at u 0.5, so the peak height equals
                // arc, e.g. 0.6 above the straight line.
                Vector3 p = Vector3.Lerp(_a, _b, u) + Vector3.up * (_arc * 4f * u * (1f - u));
                Vector3 step = p - transform.position;
                transform.position = p;
                // Skips tiny steps, since LookRotation of a near-zero vector gives no usable
                // facing.
                if (step.sqrMagnitude > 0.0001f)
                {
                    transform.rotation = Quaternion.LookRotation(step.normalized);
                }
                if (u >= 1f) { Destroy(gameObject); }
            }
        }
    }
}
