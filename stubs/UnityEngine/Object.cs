// Stand-in for the engine's Object base class, written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    /// <summary>Base of every engine object: name, instance id, destroyed state.</summary>
    public class Object
    {
        static int s_nextId = 1;
        internal static readonly HashSet<Object> s_live = new HashSet<Object>();
        internal int m_id;
        internal bool m_destroyed;
        string m_name = "";

        public Object()
        {
            m_id = s_nextId++;
            s_live.Add(this);
        }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public int GetInstanceID() => m_id;
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && !Alive(this));
        public override string ToString() => Alive(this) ? name + " (" + GetType().FullName + ")" : "null";

        internal static bool Alive(Object o) => (object)o != null && !o.m_destroyed;

        public static implicit operator bool(Object exists) => Alive(exists);
        public static bool operator ==(Object x, Object y)
        {
            bool ax = Alive(x), ay = Alive(y);
            if (!ax || !ay) return ax == ay;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);

        // ---- destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            EngineLoop.QueueDestroy(obj, Time.time + Math.Max(0f, t));
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored, so any live object is destroyed at once; Unity refuses
        /// to destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!Alive(obj)) return;
            obj.DestroyNow();
        }
        /// <summary>There is one scene and it never unloads, so this keeps nothing special.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>Destroys the object now (components and children first for a GameObject).</summary>
        internal virtual void DestroyNow()
        {
            m_destroyed = true;
            s_live.Remove(this);
        }

        // ---- instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Instantiate((Object)original, position, rotation);

        public static Object Instantiate(Object original)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            return CloneAny(original, null, null, null, false);
        }
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            return CloneAny(original, parent, null, null, instantiateInWorldSpace);
        }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            return CloneAny(original, null, position, rotation, true);
        }

        static Object CloneAny(Object original, Transform parent, Vector3? pos, Quaternion? rot, bool worldStays)
        {
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                Object copy = original.CloneObject();
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject)
                {
                    Cloning.Remap(copy, new Dictionary<Object, Object>());
                    Messages.Call(copy, "Awake");
                    Messages.Call(copy, "OnEnable");
                }
                return copy;
            }
            GameObject go = GameObject.CloneHierarchy(srcGo, parent, pos, rot, worldStays, out var map);
            if (original is Component c) return map.TryGetValue(c, out var cc) ? cc : null;
            return go;
        }

        /// <summary>Copy of a plain (non-GameObject) object: its fields, shallow, with a fresh id.</summary>
        internal virtual Object CloneObject()
        {
            // MemberwiseClone leaves reference fields such as arrays and lists shared between
            // original and copy, whereas Unity's Instantiate copies serialized fields through
            // serialization.
            var copy = (Object)MemberwiseClone();
            copy.m_id = s_nextId++;
            copy.m_destroyed = false;
            s_live.Add(copy);
            return copy;
        }

        internal static int NextId() => s_nextId++;

        // ---- finding ----
        static bool Reachable(Object o, bool includeInactive)
        {
            if (o.m_destroyed) return false;
            if (includeInactive) return true;
            if (o is GameObject g) return g.activeInHierarchy;
            if (o is Component c) return c.m_gameObject != null && c.m_gameObject.activeInHierarchy;
            return true;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = s_live.OfType<T>().Where(o => Reachable(o, findObjectsInactive == FindObjectsInactive.Include));
            // sortMode is ignored: results always come in m_id order, the order of creation, even
            // for FindObjectsSortMode.None, which in Unity leaves them unsorted.
            return list.OrderBy(o => o.m_id).ToArray();
        }
    }
}
