// Stand-in for the engine's animation, audio, curves, gradients, resources and RequireComponent (values only), written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    /// <summary>A curve of keys, evaluated with cubic Hermite segments.</summary>
    [Serializable]
    public class AnimationCurve
    {
        List<Keyframe> m_keys = new List<Keyframe>();
        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { m_keys = keys.OrderBy(k => k.time).ToList(); }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public enum GradientMode { Blend, Fixed, PerceptualBlend }

    /// <summary>Colour and alpha keys, evaluated by linear blending.</summary>
    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys.OrderBy(k => k.time).ToArray();
            this.alphaKeys = alphaKeys.OrderBy(k => k.time).ToArray();
        }
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    /// <summary>An animator controller; the host lists its parameters and names the event its trigger clips raise.</summary>
    public class RuntimeAnimatorController : Object
    {
        public readonly List<AnimatorControllerParameter> m_parameters = new List<AnimatorControllerParameter>();
        /// <summary>The function that the clip of each trigger parameter calls on the animator's object, a fixed time in (none when empty).</summary>
        public string m_event = "";
    }

    /// <summary>Animator parameters kept as values; parameters lists the controller's.</summary>
    public class Animator : Behaviour
    {
        readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
        readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
        readonly HashSet<int> m_triggers = new HashSet<int>();

        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;
        public AnimatorCullingMode cullingMode { get; set; }

        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = 23;
                foreach (char c in name ?? "") h = h * 31 + c;
                return h;
            }
        }
        public void SetBool(string name, bool value) => m_bools[StringToHash(name)] = value;
        public void SetTrigger(string name)
        {
            m_triggers.Add(StringToHash(name));
            // The trigger's clip plays: its animation event comes a short, fixed time later.
            RuntimeAnimatorController c = runtimeAnimatorController;
            if (c != null && !string.IsNullOrEmpty(c.m_event) && c.m_parameters.Exists(p => p.type == AnimatorControllerParameterType.Trigger && p.name == name))
                EngineLoop.QueueAnimationEvent(this, c.m_event);
        }
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController?.m_parameters.ToArray() ?? new AnimatorControllerParameter[0];
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public class AudioSource : Behaviour
    {
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID);
    }

    public class Font : Object
    {
        public int fontSize { get; set; } = 14;
    }

    // ---- attributes ----
    /// <summary>AddComponent adds these first when missing.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
}
