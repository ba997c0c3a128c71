// Stand-in for the engine's MonoBehaviour, coroutines and yield instructions, written from this project's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Script component: its messages are found by reflection and called by the frame loop.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;
        internal bool m_enableSent;

        internal override Component CloneComponent(GameObject owner)
        {
            var c = (MonoBehaviour)base.CloneComponent(owner);
            c.m_awoken = false;
            c.m_started = false;
            c.m_enableSent = false;
            return c;
        }

        internal void Activated()
        {
            if (m_destroyed) return;
            if (!m_awoken)
            {
                m_awoken = true;
                Messages.Call(this, "Awake");
            }
            if (m_enabled && !m_enableSent && !m_destroyed && m_gameObject.activeInHierarchy)
            {
                m_enableSent = true;
                Messages.Call(this, "OnEnable");
            }
        }

        internal void Deactivated()
        {
            EngineLoop.StopCoroutines(this);
            if (m_enableSent)
            {
                m_enableSent = false;
                Messages.Call(this, "OnDisable");
            }
        }

        internal void EnabledChanged()
        {
            if (m_gameObject == null || !m_gameObject.activeInHierarchy) return;
            if (m_enabled) Activated();
            else if (m_enableSent)
            {
                m_enableSent = false;
                Messages.Call(this, "OnDisable");
            }
        }

        internal void Destroyed()
        {
            EngineLoop.StopCoroutines(this);
            if (m_awoken) Messages.Call(this, "OnDestroy");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return EngineLoop.Start(this, routine);
        }
    }

    /// <summary>Finds and calls message methods (any visibility) the way the engine does.</summary>
    internal static class Messages
    {
        static readonly Dictionary<(Type, string, int), MethodInfo> s_cache = new Dictionary<(Type, string, int), MethodInfo>();

        internal static MethodInfo Find(Type type, string name, int args)
        {
            var key = (type, name, args);
            if (s_cache.TryGetValue(key, out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args && !x.IsGenericMethodDefinition);
                if (m != null) break;
            }
            return s_cache[key] = m;
        }

        internal static bool Has(Object target, string name) => Find(target.GetType(), name, 0) != null;

        internal static void Call(Object target, string name)
        {
            var m = Find(target.GetType(), name, 0);
            if (m == null) return;
            object r = Invoke(target, m, null);
            // Any message that returns an IEnumerator, Awake and OnEnable included, is run here as
            // a coroutine; Unity lets Start run that way but does not let Awake act as a
            // coroutine.
            if (r is IEnumerator e && target is MonoBehaviour mb && mb.gameObject != null && mb.gameObject.activeInHierarchy)
            {
                EngineLoop.Start(mb, e);
            }
        }

        internal static object Invoke(Object target, MethodInfo m, object[] args)
        {
            try
            {
                return m.Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
                return null;
            }
        }
    }

    /// <summary>Base of the values a coroutine may yield.</summary>
    public class YieldInstruction
    {
    }

    /// <summary>A running coroutine.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_root;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        internal int m_waitFrame;
        internal float m_waitUntil = -1f;
        internal bool m_waitFixed;
        internal Coroutine m_waitFor;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }
}
