/*
 * Finds another BepInEx plugin by its GUID, reads that plugin's mode flag through a reflected
 * delegate, and treats ZDOs that carry a nonzero "vtd_role" int as foreign. The flag lookup runs
 * on the first read of TowerDefenseMode and is never retried. Tick compares the flag with the last
 * value it saw and acts only when the mode switches on.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace VCC.Core
{
    // Coexistence with Tower Defense (com.noxious.valheimtowerdefense): when it is absent,
    // everything here stays idle. Its marked ZDOs are foreign and left alone.
    public static class Compat
    {
        public const string TowerDefenseGuid = "com.noxious.valheimtowerdefense";
        /// <summary>
        /// Hashed once. GetInt falls back to 0 when the key is absent, so only ZDOs with a nonzero
        /// role count as foreign.
        /// </summary>
        private static readonly int VtdRole = "vtd_role".GetStableHashCode();

        /// <summary>
        /// Stays null when the lookup finds nothing or the delegate has thrown; a null delegate
        /// reads as mode off.
        /// </summary>
        static Func<bool> _modeActive;
        static bool _looked;
        static bool _wasMode;

        public static bool Foreign(ZDO zdo)
        {
            return zdo != null && zdo.GetInt(VtdRole, 0) != 0;
        }

        public static bool Foreign(Character c)
        {
            var nview = c == null ? null : c.m_nview;
            return nview != null && nview.IsValid() && Foreign(nview.GetZDO());
        }

        // Reflection into the other plugin's mode flag, looked up once: if it can't be found,
        // the mode counts as off.
        public static bool TowerDefenseMode
        {
            get
            {
                if (!_looked) Look();
                // A delegate that throws is dropped for good, so later reads return false without
                // calling it again.
                try { return _modeActive != null && _modeActive(); }
                catch { _modeActive = null; return false; }
            }
        }

        private static void Look()
        {
            // Set before anything can fail, so a failed lookup is not repeated on every read.
            _looked = true;
            try
            {
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(TowerDefenseGuid, out var info) || info?.Instance == null)
                    return;
                var type = info.Instance.GetType().Assembly.GetType("VTD.Mode.ModeController");
                var prop = type == null ? null : AccessTools.PropertyGetter(type, "Active");
                if (prop == null || prop.ReturnType != typeof(bool))
                {
                    VccLog.Info("Tower Defense found, but not its mode: its keys may overlap VCC's");
                    return;
                }
                _modeActive = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), prop);
                VccLog.Info("Tower Defense found: VCC leaves its arena creatures alone and stands down in its mode");
            }
            catch (Exception e) { VccLog.Info($"Tower Defense check: {e.Message}"); }
        }

        // On entering the mode: close the open panels and recall the companions.
        public static void Tick()
        {
            bool on = TowerDefenseMode;
            // Only a change of the flag gets past this point. Leaving the mode just records the
            // new state, and staying in it does nothing.
            if (on == _wasMode) return;
            _wasMode = on;
            // The switch is recorded even with no local player, so panels and companions are not
            // handled later during that same stay in the mode.
            if (!on || Player.m_localPlayer == null) return;
            if (UI.CollectorPanel.Open) UI.CollectorPanel.Close();
            if (UI.DenPanel.Open) UI.DenPanel.Close();
            if (UI.WaresPanel.Open) UI.WaresPanel.Close();
            if (Companions.CompanionManager.OutCount > 0)
            {
                Companions.CompanionManager.RecallAll(true);
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "Your companions rest in your Party while you play Tower Defense.");
            }
        }
    }
}
