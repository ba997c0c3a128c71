// Stand-in for the engine's colliders, rigidbodies and physics queries (plain geometry), written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Answers physics queries from plain geometry, with no simulation. Every collider is treated
    /// as a bounding sphere rather than its real box, capsule or terrain shape, and an implicit
    /// flat ground at height 0 stands in for terrain. Raycast, Linecast and SphereCast all go
    /// through one sweep that sorts hits by distance and keeps the nearest.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

    public struct LayerMask
    {
        int m_Mask;
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        static readonly string[] s_names = BuildNames();
        /// <summary>
        /// Layer names come from this fixed table, whereas Unity reads them from project settings.
        /// A layer must be listed here before NameToLayer or GetMask can find it.
        /// </summary>
        static string[] BuildNames()
        {
            var n = new string[32];
            n[0] = "Default"; n[1] = "TransparentFX"; n[2] = "Ignore Raycast"; n[4] = "Water"; n[5] = "UI";
            string[] more = { "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid",
                "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock",
                "character_net", "character_noenv", "vehicle", "smoke", "camera", "LocalPlayer", "wateronly", "ui_hidden" };
            int i = 8;
            foreach (var s in more) { while (i < 32 && n[i] != null) i++; if (i < 32) n[i++] = s; }
            return n;
        }
        public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) m |= 1 << l;
            }
            return m;
        }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
    }

    /// <summary>Collider base: an enabled flag, a trigger flag and a bounding sphere for the queries.</summary>
    public class Collider : Component
    {
        internal static readonly HashSet<Collider> s_all = new HashSet<Collider>();
        public Collider() { s_all.Add(this); }
        internal override Component CloneComponent(GameObject owner)
        {
            var c = base.CloneComponent(owner);
            s_all.Add((Collider)c);
            return c;
        }
        internal override void DestroyNow()
        {
            base.DestroyNow();
            s_all.Remove(this);
        }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public virtual Vector3 WorldCenter => transform.position;
        public virtual float WorldRadius => 0.5f * MaxScale;
        internal float MaxScale { get { var s = transform.lossyScale; return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
        public Bounds bounds => new Bounds(WorldCenter, Vector3.one * WorldRadius * 2f);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Vector3 WorldCenter => transform.TransformPoint(center);
        public override float WorldRadius => Vector3.Scale(size, transform.lossyScale).magnitude * 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public override Vector3 WorldCenter => transform.TransformPoint(center);
        public override float WorldRadius => Math.Max(radius, height * 0.5f) * MaxScale;
    }

    public class TerrainCollider : Collider
    {
    }

    /// <summary>Rigidbody values (no simulation).</summary>
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Moves the transform at once, whereas Unity's MovePosition applies the move during the
        /// next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
    }

    public class Joint : Component
    {
    }

    /// <summary>Physics queries from collider bounding spheres, plus a flat ground at height 0 (the "terrain" layer).</summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool GroundEnabled = true;
        static Collider s_ground;

        /// <summary>The collider that ground hits report (flat ground at height 0). Made on first use
        /// ("Ground", a TerrainCollider on the terrain layer) unless the host sets its own.</summary>
        public static Collider GroundCollider
        {
            get
            {
                if (s_ground == null)
                {
                    var g = new GameObject("Ground") { layer = Math.Max(0, LayerMask.NameToLayer("terrain")) };
                    s_ground = g.AddComponent<TerrainCollider>();
                }
                return s_ground;
            }
            set => s_ground = value;
        }

        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            var m = o - c;
            float b = Vector3.Dot(m, d);
            float cc = Vector3.Dot(m, m) - r * r;
            t = 0f;
            if (cc > 0f && b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            // A ray that starts inside a sphere gets t clamped to 0 and counts as a hit at
            // distance 0. Unity's Raycast skips colliders that contain the origin, and its
            // SphereCast skips colliders that already overlap the starting sphere.
            t = Math.Max(0f, -b - (float)Math.Sqrt(disc));
            return true;
        }

        static bool Usable(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (c.m_destroyed || !c.enabled || c.gameObject == null || !c.gameObject.activeInHierarchy) return false;
            if (((1 << c.gameObject.layer) & layerMask) == 0) return false;
            if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers)) return false;
            return true;
        }

        static List<Collider> Colliders()
        {
            Collider.s_all.RemoveWhere(c => c.m_destroyed);
            return Collider.s_all.ToList();
        }

        static bool GroundIn(int layerMask) => GroundEnabled && (layerMask & (1 << GroundCollider.gameObject.layer)) != 0;

        /// <summary>All hits along a swept sphere of radius r (0 for a ray), nearest first.</summary>
        static List<RaycastHit> Sweep(Vector3 origin, float radius, Vector3 dir, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            dir = dir.normalized;
            if (dir.sqrMagnitude < 1e-12f) return hits;
            foreach (var c in Colliders())
            {
                if (!Usable(c, layerMask, q) || c == s_ground) continue;
                var center = c.WorldCenter;
                if (!RaySphere(origin, dir, center, c.WorldRadius + radius, out float t) || t > maxDistance) continue;
                var p = origin + dir * t;
                var n = (p - center).normalized;
                hits.Add(new RaycastHit { m_Collider = c, point = p - n * radius, normal = n, distance = t });
            }
            // Unity has no implicit ground. This plane is hit only by downward sweeps that start
            // at or above it.
            if (dir.y < -1e-6f && origin.y - radius >= 0f && GroundIn(layerMask))
            {
                float t = (origin.y - radius) / -dir.y;
                if (t <= maxDistance)
                {
                    var p = origin + dir * t;
                    p.y = 0f;
                    hits.Add(new RaycastHit { m_Collider = GroundCollider, point = p, normal = Vector3.up, distance = t });
                }
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
            => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var h = Sweep(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = h.Count > 0 ? h[0] : default;
            return h.Count > 0;
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask)
            => Linecast(start, end, out hitInfo, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var h = Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = h.Count > 0 ? h[0] : default;
            return h.Count > 0;
        }

        static List<Collider> Overlap(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var l = Colliders().Where(c => c != s_ground && Usable(c, layerMask, q) && (c.WorldCenter - position).magnitude <= radius + c.WorldRadius).ToList();
            if (position.y - radius <= 0f && GroundIn(layerMask)) l.Add(GroundCollider);
            return l;
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap((point0 + point1) * 0.5f, radius + (point1 - point0).magnitude * 0.5f, layerMask, queryTriggerInteraction).ToArray();
    }
}
