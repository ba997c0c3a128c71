using UnityEngine;
using Jotunn.Managers;

namespace VCC.Core {
    /// <summary>
    /// Fx plays effects either on this client only or on every peer, by prefab name and position.
    /// </summary>
    public static class Fx {
        public static void Local(string prefab, Vector3 pos) {
            if (string.IsNullOrEmpty(prefab) || ZNetScene.instance == null) return;
            LocalPrefab(ZNetScene.instance.GetPrefab(prefab), pos, Quaternion.identity);
        }

        public static void LocalList(EffectList list, Vector3 pos, Quaternion rot) {
            if (list?.m_effectPrefabs == null) return;
            foreach (var e in list.m_effectPrefabs) {
                // Disabled entries and entries without a prefab are skipped. The caller's rotation
                // is used only when the entry asks to inherit it.
                if (e != null && e.m_enabled && e.m_prefab != null)
                    LocalPrefab(e.m_prefab, pos, e.m_inheritParentRotation ? rot : Quaternion.identity);
            }
        }

        /// <summary>A purely local copy of an effect. A prefab with a ZNetView is instantiated with
        /// network init disabled, then its transform syncs and its ZNetView are removed so it stays
        /// local, and it is destroyed after ten seconds.</summary>
        public static void LocalPrefab(GameObject go, Vector3 pos, Quaternion rot) {
            if (go == null) return;
            if (go.GetComponent<ZNetView>() == null) {
                Object.Instantiate(go, pos, rot);
                return;
            }
            // The flag is raised only around this Instantiate, so the copy's ZNetView does not
            // init as a networked object. The finally clears it even if Instantiate throws, so
            // later spawns are not affected.
            ZNetView.m_forceDisableInit = true;
            GameObject n;
            try { n = Object.Instantiate(go, pos, rot); }
            finally { ZNetView.m_forceDisableInit = false; }
            // The sync components and the view are stripped so the copy has no network presence.
            // Destroy takes effect at the end of the frame.
            foreach (var t in n.GetComponentsInChildren<ZSyncTransform>()) Object.Destroy(t);
            Object.Destroy(n.GetComponent<ZNetView>());
            Object.Destroy(n, 10f);
        }

        /// <summary>To everyone, through the routed RPC; locally when there is no RPC yet.</summary>
        public static void All(string prefab, Vector3 pos) {
            if (string.IsNullOrEmpty(prefab)) return;
            // Before the routed RPC exists, only this client sees the effect.
            if (ZRoutedRpc.instance == null) { Local(prefab, pos); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "VCC_Fx", prefab, pos);
        }
    }
}
