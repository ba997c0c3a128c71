/*
 * A status effect that hangs a warm, shadowless point light 2.2 above the character while it runs.
 * The light's range is taken from m_range when Setup runs.
 */
using UnityEngine;

namespace VCC.Companions
{
    public class SE_VccGlow : StatusEffect
    {
        public float m_range = 12f;
        private GameObject _light;

        public override void Setup(Character character)
        {
            base.Setup(character);
            // With no character there is no light.
            if (character == null) return;
            _light = new GameObject("VCC glow");
            _light.transform.SetParent(character.transform, false);
            _light.transform.localPosition = Vector3.up * 2.2f;
            Light l = _light.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, 0.72f, 0.4f);
            l.range = m_range;
            l.intensity = 1.6f;
            l.shadows = LightShadows.None;
        }

        public override void Stop()
        {
            base.Stop();
            // Either Stop or OnDestroy removes the light, whichever runs first.
            if (_light != null) Object.Destroy(_light);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            if (_light != null) Object.Destroy(_light);
        }
    }
}
