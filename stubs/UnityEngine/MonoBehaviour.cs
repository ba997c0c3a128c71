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

        public bool useGUILayout { get; set; } = true;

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
            EngineLoop.CancelInvokes(this, null);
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
        public Coroutine StartCoroutine(string methodName)
        {
            var m = Messages.Find(GetType(), methodName, 0);
            return m == null ? null : StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
        public void StopCoroutine(Coroutine routine) => EngineLoop.Stop(routine);
        public void StopCoroutine(IEnumerator routine) => EngineLoop.Stop(this, routine);
        public void StopAllCoroutines() => EngineLoop.StopCoroutines(this);

        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => EngineLoop.CancelInvokes(this, null);
        public void CancelInvoke(string methodName) => EngineLoop.CancelInvokes(this, methodName);
        public bool IsInvoking() => EngineLoop.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);

        public static void print(object message) => Debug.Log(message);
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
            if (r is IEnumerator e && target is MonoBehaviour mb && mb.gameObject != null && mb.gameObject.activeInHierarchy)
            {
                EngineLoop.Start(mb, e);
            }
        }

        internal static void SendArg(MonoBehaviour target, string name, object arg)
        {
            var m = Find(target.GetType(), name, 1) ?? Find(target.GetType(), name, 0);
            if (m == null) return;
            Invoke(target, m, m.GetParameters().Length == 1 ? new[] { arg } : null);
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
        internal float m_waitUntilReal = -1f;
        internal bool m_waitFixed;
        internal bool m_waitEndOfFrame;
        internal Coroutine m_waitFor;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0f) m_until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < m_until) return true;
                m_until = -1f;
                return false;
            }
        }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>A yield value the coroutine waits on while keepWaiting is true.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitUntil(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => !m_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitWhile(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => m_predicate();
    }

    /// <summary>An asynchronous operation; here always finished.</summary>
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone => true;
        public float progress => 1f;
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed;
    }
}
