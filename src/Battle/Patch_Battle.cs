using HarmonyLib;
using System;
using UnityEngine;
using VCC.Catching;
using VCC.Companions;
using VCC.Core;
using VCC.Net;

namespace VCC.Battle
{
    // Hits from anywhere else are refused on this client. Ours are let through.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    [HarmonyPriority(Priority.First)]
    public static class Patch_BattleShield
    {
        /// <summary>
        /// True only for this client's battlers, and only when the hit has not been allowed.
        /// </summary>
        public static bool Refuses(Character c)
        {
            return BattleManager.Active && BattleManager.IsLocalBattler(c) && !BattleHit.IsAllowed(c);
        }

        private static bool Prefix(Character __instance, HitData hit)
        {
            if (!Refuses(__instance)) return true;
            // Someone else's capture shot. Say so instead of looking broken.
            if (hit != null && hit.m_statusEffectHash != 0 && hit.GetAttacker() is Player shooter
                && shooter != Player.m_localPlayer && ObjectDB.instance != null && ObjectDB.instance.GetStatusEffect(hit.m_statusEffectHash) is SE_Capture)
                VccRpc.Tell(shooter.GetPlayerID(), "That one is in someone else's battle.");
            // Returning false skips RPC_Damage entirely, so the hit does nothing.
            return false;
        }
    }

    // Timers freeze with the rest. Losing captures is covered by not letting a capture reach us.
    [HarmonyPatch(typeof(SEMan), "Update")]
    public static class Patch_BattleClock
    {
        private static bool Prefix(SEMan __instance, float dt)
        {
            Character c = __instance.m_character;
            // While the clock is stepping, or for creatures it has not paused, effects update as
            // usual.
            if (c == null || BattleClock.Stepping || !BattleClock.Paused(c)) return true;
            BattleClock.UpdateCaptureOnly(__instance, dt);
            // Only capture effects advance. The rest of SEMan.Update is skipped.
            return false;
        }
    }

    // Neither creature looks hostile to the other, so neither wanders off after the call.
    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
    public static class Patch_BattleTargets
    {
        // Set while the hud colours are decided.
        internal static bool ForHud;

        private static void Postfix(Character a, Character b, ref bool __result)
        {
            // ForHud leaves the result untouched so bars keep their colours. With no registered
            // battles, nothing is looked up.
            if (!__result || ForHud || !BattleRegistry.Any) return;
            try
            {
                // A battler is no one's enemy, and no one is its enemy.
                if (BattleRegistry.IsBattling(a) || BattleRegistry.IsBattling(b)) { __result = false; return; }
                // A creature under truce leaves the player and their companions alone.
                if (BattleRegistry.UnderTruce(a) && Mine(b)) { __result = false; return; }
                // Only companions are spared here. A player still counts as hostile to a creature
                // under truce.
                if (BattleRegistry.UnderTruce(b) && Mine(a) && !(a is Player)) { __result = false; return; }
            }
            catch (Exception ex) { Safe.Report("Battle targets", ex); }
        }

        private static bool Mine(Character c)
        {
            Player p = Player.m_localPlayer;
            if (c == null || p == null) return false;
            if (c == p) return true;
            ZDO z = Stats.ZdoOf(c);
            return Stats.IsCompanion(z) && z.GetLong(ZdoKeys.Owner, 0L) == p.GetPlayerID();
        }
    }

    // A fading creature is no one's enemy.
    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
    public static class Patch_FadeTargets
    {
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            // While no fade is active, the per-creature lookup is skipped.
            if (!__result || Patch_BattleTargets.ForHud || SE_VccFade.Active <= 0) return;
            try
            {
                if (Faded(a) || Faded(b)) __result = false;
            }
            catch (Exception ex) { Safe.Report("Faded targets", ex); }
        }

        private static bool Faded(Character c)
        {
            // Players never count as faded.
            return c != null && !c.IsPlayer() && c.GetSEMan() != null && c.GetSEMan().HaveStatusEffect(SE_VccFade.Hash);
        }
    }

    // Hud bars keep their hostile colours during a battle.
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    public static class Patch_BattleHudColours
    {
        private static void Prefix() { Patch_BattleTargets.ForHud = true; }

        /// <summary>
        /// A finalizer runs even if UpdateHuds throws, so ForHud is never left set.
        /// </summary>
        private static void Finalizer() { Patch_BattleTargets.ForHud = false; }
    }

    // Either animation event tells the battle that a strike has reached its hit.
    [HarmonyPatch(typeof(CharacterAnimEvent))]
    public static class Patch_BattleAnimImpact
    {
        [HarmonyPatch("OnAttackTrigger"), HarmonyPostfix]
        private static void OnAttackTrigger(CharacterAnimEvent __instance)
        {
            if (BattleManager.Active) BattleManager.OnAnimImpact(__instance.m_character);
        }

        [HarmonyPatch("Hit"), HarmonyPostfix]
        private static void Hit(CharacterAnimEvent __instance)
        {
            if (BattleManager.Active) BattleManager.OnAnimImpact(__instance.m_character);
        }
    }

    // While the battle camera is active it takes over from the game's own camera update.
    [HarmonyPatch(typeof(GameCamera))]
    public static class Patch_BattleCamera
    {
        [HarmonyPatch("UpdateCamera"), HarmonyPrefix]
        private static bool UpdateCamera()
        {
            // Returning false skips the game's camera update for the whole battle.
            return !BattleCamera.Active;
        }

        [HarmonyPatch("LateUpdate"), HarmonyPostfix]
        private static void LateUpdate(GameCamera __instance)
        {
            if (!BattleCamera.Active) return;
            try { BattleCamera.Apply(__instance.transform); }
            catch (Exception ex) { Safe.Report("Battle camera", ex); }
            // GameCamera only winds shake off while the player has control, and this stops UpdateCamera.
            __instance.m_shakeIntensity = Mathf.Max(0f, __instance.m_shakeIntensity - Time.deltaTime);
        }
    }

    [HarmonyPatch(typeof(Game), "Logout")]
    public static class Patch_BattleLogout
    {
        /// <summary>
        /// Ends the battle at once, before the world is torn down.
        /// </summary>
        private static void Prefix()
        {
            BattleManager.Abort("", true);
        }
    }
}
