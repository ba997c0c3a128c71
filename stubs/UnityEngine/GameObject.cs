// Stand-in for the engine's GameObject and Component, written from this project's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>A scene object: a transform, components, children, an active flag.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        bool m_activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Contains(typeof(RectTransform));
            m_transform = rect ? new RectTransform() : new Transform();
            Attach(m_transform);
            if (components != null)
            {
                foreach (var t in components)
                {
                    if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
                }
            }
        }

        internal GameObject(bool bare) { }

        public Transform transform => m_transform;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed || !m_activeSelf) return false;
                var p = m_transform?.m_parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_destroyed || m_activeSelf == value) return;
            var before = Subtree().Select(g => (g, g.activeInHierarchy)).ToList();
            m_activeSelf = value;
            foreach (var (g, was) in before)
            {
                bool now = g.activeInHierarchy;
                if (was == now) continue;
                foreach (var c in g.m_components.ToList())
                {
                    if (c is MonoBehaviour mb) { if (now) mb.Activated(); else mb.Deactivated(); }
                }
            }
        }

        internal IEnumerable<GameObject> Subtree()
        {
            yield return this;
            foreach (var ch in m_transform.m_children.ToList())
            {
                foreach (var g in ch.gameObject.Subtree()) yield return g;
            }
        }

        void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return m_transform;
            if (m_destroyed) return null;
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                // Only the first type a RequireComponent names is added in this stub; Unity also
                // adds the second and third types the attribute can name.
                var t = req.m_Type0;
                if (t != null && !typeof(Transform).IsAssignableFrom(t) && GetComponent(t) == null) AddComponent(t);
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb)
            {
                EngineLoop.Register(mb);
                if (activeInHierarchy) mb.Activated();
            }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            if (m_destroyed) return null;
            foreach (var c in m_components)
            {
                if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed && c is T).Cast<T>().ToArray();

        internal IEnumerable<Component> InChildren(Type type, bool includeInactive)
        {
            if (m_destroyed) yield break;
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var c in m_components.ToList())
            {
                if (!c.m_destroyed && type.IsInstanceOfType(c)) yield return c;
            }
            foreach (var ch in m_transform.m_children.ToList())
            {
                foreach (var c in ch.gameObject.InChildren(type, includeInactive)) yield return c;
            }
        }
        internal IEnumerable<Component> InParent(Type type, bool includeInactive)
        {
            for (var t = m_transform; t != null; t = t.m_parent)
            {
                var g = t.gameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (var c in g.m_components.ToList())
                {
                    if (!c.m_destroyed && type.IsInstanceOfType(c)) yield return c;
                }
            }
        }

        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)InChildren(typeof(T), includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)InParent(typeof(T), includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive) => InParent(typeof(T), includeInactive).Cast<T>().ToArray();

        // ---- finding ----
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var parts = name.TrimStart('/').Split('/');
            foreach (var g in FindObjectsByType<GameObject>(FindObjectsSortMode.InstanceID))
            {
                if (g.name != parts[parts.Length - 1]) continue;
                var t = g.transform;
                bool ok = true;
                for (int i = parts.Length - 2; i >= 0 && ok; i--)
                {
                    t = t.parent;
                    ok = t != null && t.name == parts[i];
                }
                if (ok && (!name.StartsWith("/") || t.parent == null)) return g;
            }
            return null;
        }

        // ---- destroy ----
        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            var all = Subtree().ToList();
            foreach (var g in all)
            {
                foreach (var c in g.m_components.ToList())
                {
                    if (c is MonoBehaviour mb && g.activeInHierarchy) mb.Deactivated();
                }
            }
            foreach (var g in all)
            {
                foreach (var c in g.m_components.ToList())
                {
                    if (c is MonoBehaviour mb) mb.Destroyed();
                }
            }
            m_transform.m_parent?.m_children.Remove(m_transform);
            foreach (var g in all)
            {
                foreach (var c in g.m_components.ToList()) c.MarkDestroyed();
                g.MarkDestroyedGo();
            }
        }
        void MarkDestroyedGo() => base.DestroyNow();

        // ---- cloning ----
        internal static GameObject CloneHierarchy(GameObject src, Transform parent, Vector3? pos, Quaternion? rot, bool worldStays, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            var root = CopyTree(src, map);
            root.name = src.name + "(Clone)";
            foreach (var kv in map)
            {
                if (kv.Value is Component c && !(c is Transform)) Cloning.Remap(c, map);
            }
            var t = root.m_transform;
            if (pos.HasValue)
            {
                t.SetParent(parent, false);
                t.position = pos.Value;
                t.rotation = rot.Value;
            }
            else if (parent != null)
            {
                t.localPosition = src.transform.localPosition;
                t.localRotation = src.transform.localRotation;
                if (worldStays)
                {
                    t.localPosition = src.transform.position;
                    t.localRotation = src.transform.rotation;
                }
                t.SetParent(parent, worldStays);
            }
            else
            {
                t.localPosition = src.transform.position;
                t.localRotation = src.transform.rotation;
            }
            if (root.activeInHierarchy)
            {
                foreach (var g in root.Subtree().ToList())
                {
                    if (!g.activeInHierarchy) continue;
                    foreach (var c in g.m_components.ToList())
                    {
                        if (c is MonoBehaviour mb && !mb.m_destroyed && g.activeInHierarchy) mb.Activated();
                    }
                }
            }
            return root;
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(true);
            g.name = src.name;
            g.layer = src.layer;
            g.tag = src.tag;
            g.m_activeSelf = src.m_activeSelf;
            map[src] = g;
            foreach (var c in src.m_components)
            {
                if (c.m_destroyed) continue;
                var cc = c.CloneComponent(g);
                if (cc is Transform tr) g.m_transform = tr;
                g.m_components.Add(cc);
                map[c] = cc;
                if (cc is MonoBehaviour mb) EngineLoop.Register(mb);
            }
            foreach (var ch in src.m_transform.m_children)
            {
                if (ch.m_destroyed || ch.gameObject.m_destroyed) continue;
                var cg = CopyTree(ch.gameObject, map);
                cg.m_transform.m_parent = g.m_transform;
                g.m_transform.m_children.Add(cg.m_transform);
            }
            return g;
        }
    }

    /// <summary>Field copying and reference remapping used by Instantiate.</summary>
    internal static class Cloning
    {
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        static readonly HashSet<Type> s_engineBases = new HashSet<Type>
        {
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(ScriptableObject),
        };

        static FieldInfo[] Fields(Type t)
        {
            if (s_fields.TryGetValue(t, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var x = t; x != null && !s_engineBases.Contains(x); x = x.BaseType)
            {
                list.AddRange(x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            }
            return s_fields[t] = list.ToArray();
        }

        static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        // A serialized plain class (not an engine object): the engine gives the copy its own.
        static bool IsPlain(Type t) => t.IsClass && !t.IsArray && t != typeof(string) && !typeof(Object).IsAssignableFrom(t)
            && !typeof(Delegate).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false);

        static object CopyPlain(object v, Dictionary<Object, Object> map)
        {
            object copy = s_memberwiseClone.Invoke(v, null);
            foreach (var f in Fields(v.GetType()))
            {
                object x = f.GetValue(copy);
                if (f.IsNotSerialized) f.SetValue(copy, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
                else if (x is Object o && map.TryGetValue(o, out var n)) f.SetValue(copy, n);
                else if (x != null && IsPlain(x.GetType())) f.SetValue(copy, CopyPlain(x, map));
                else if (x is IList list && !(x is Array) && x.GetType().IsGenericType)
                {
                    var items = (IList)Activator.CreateInstance(x.GetType());
                    foreach (var e in list) items.Add(e is Object eo && map.TryGetValue(eo, out var m) ? m : e != null && IsPlain(e.GetType()) ? CopyPlain(e, map) : e);
                    f.SetValue(copy, items);
                }
                else if (x is Array arr && arr.Rank == 1) f.SetValue(copy, arr.Clone());
                else if (x is IDictionary) f.SetValue(copy, Activator.CreateInstance(x.GetType(), x));
            }
            return copy;
        }

        internal static void Remap(Object c, Dictionary<Object, Object> map)
        {
            // Arrays whose element type is not an engine object are left as the same instance in
            // the clone, because no branch below handles them. Unity serializes such arrays, so
            // its clone gets its own copy.
            foreach (var f in Fields(c.GetType()))
            {
                object v = f.GetValue(c);
                if (v == null) continue;
                if (v is Delegate)
                {
                    // Event handlers are never copied by the engine.
                    f.SetValue(c, null);
                }
                else if (v is Object o)
                {
                    if (map.TryGetValue(o, out var n)) f.SetValue(c, n);
                }
                else if (IsPlain(v.GetType()))
                {
                    f.SetValue(c, CopyPlain(v, map));
                }
                else if (v is Array arr && arr.Rank == 1 && typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()))
                {
                    var copy = (Array)arr.Clone();
                    for (int i = 0; i < copy.Length; i++)
                    {
                        if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var n)) copy.SetValue(n, i);
                    }
                    f.SetValue(c, copy);
                }
                else if (v.GetType().IsGenericType)
                {
                    var g = v.GetType().GetGenericTypeDefinition();
                    if (g == typeof(List<>))
                    {
                        var copy = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var e in (IList)v) copy.Add(e is Object eo && map.TryGetValue(eo, out var n) ? n : e != null && IsPlain(e.GetType()) ? CopyPlain(e, map) : e);
                        f.SetValue(c, copy);
                    }
                    else if (g == typeof(Dictionary<,>) || g == typeof(HashSet<>))
                    {
                        // Containers are not shared between the original and its copy.
                        var comparer = v.GetType().GetProperty("Comparer")?.GetValue(v);
                        // Unity does not serialize Dictionary or HashSet fields, so in Unity the
                        // clone would not carry these entries over from the original.
                        f.SetValue(c, Activator.CreateInstance(v.GetType(), v, comparer));
                    }
                }
            }
        }
    }

    /// <summary>Base of everything attached to a GameObject.</summary>
    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
        /// <summary>
        /// A tag that is not defined simply compares false in this stub, while Unity reports an
        /// error for an undefined tag.
        /// </summary>
        public bool CompareTag(string tag) => m_gameObject.tag == tag;

        internal virtual Component CloneComponent(GameObject owner)
        {
            // MemberwiseClone copies every field, including private and NonSerialized ones.
            // Unity's Instantiate copies only serialized fields, so in Unity the other fields keep
            // their field-initializer values in the clone.
            var c = (Component)MemberwiseClone();
            c.m_id = NextId();
            c.m_destroyed = false;
            s_live.Add(c);
            c.m_gameObject = owner;
            return c;
        }
        internal void MarkDestroyed() => base.DestroyNow();
        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            // Destroying a Transform does nothing here and reports nothing. Unity logs an error
            // saying that destroying the transform component is not permitted.
            if (this is Transform) return;
            if (this is MonoBehaviour mb)
            {
                if (m_gameObject != null && m_gameObject.activeInHierarchy) mb.Deactivated();
                mb.Destroyed();
            }
            m_gameObject?.m_components.Remove(this);
            base.DestroyNow();
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
    }

    /// <summary>A component that can be enabled and disabled.</summary>
    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb) mb.EnabledChanged();
            }
        }
        public bool isActiveAndEnabled => !m_destroyed && m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    /// <summary>Base of script components.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Call(so, "Awake");
            Messages.Call(so, "OnEnable");
            return so;
        }
    }
}
