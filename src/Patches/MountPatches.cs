/*
 * Harmony patches that let the mod's own mounts be ridden through the game's Sadle component
 * without a Tameable. Tame-creature saddles stay on vanilla code: most patches fall back to
 * vanilla when m_tambable or GetTameable() is set, or when the AI is not in VccMount.ByAi. On each
 * AI tick the creature's owner drives riding. Steering sends a Controls RPC that carries the mount
 * skill factor. Stamina, saddle removal and the HUD panel are replaced for these mounts. A
 * prefix/postfix pair on Player.SetControls lets the local rider keep attack inputs while mounted.
 */
using HarmonyLib;
using UnityEngine;
using VCC.Companions;
using VCC.Core;
using Random = UnityEngine.Random;

namespace VCC.Patches
{
    [HarmonyPatch]
    public static class MountPatches
    {
        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
        [HarmonyPostfix]
        private static void Ride(MonsterAI __instance, float dt)
        {
            // The Count check skips the lookup when no mounts are registered.
            if (VccMount.ByAi.Count == 0 || !VccMount.ByAi.TryGetValue(__instance, out VccMount mount) || mount.Sadle == null)
                return;

            ZNetView nv = __instance.m_nview;
            // Only the network owner of the creature drives riding, so the ride is not simulated
            // on several clients at once.
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
                return;

            mount.Sadle.UpdateRiding(dt);
        }

        // same as vanilla except the mount skill replaces training as skillFactor
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.ApplyControlls))]
        [HarmonyPrefix]
        private static bool Steer(Sadle __instance, Vector3 moveDir, Vector3 lookDir, bool run, bool block)
        {
            // Returning true runs vanilla ApplyControlls for tame-creature saddles, when there is
            // no local player, or when the net view is invalid.
            if (__instance.m_tambable != null || Player.m_localPlayer == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
                return true;

            float skill = Player.m_localPlayer.GetSkills().GetSkillFactor((Skills.SkillType)MountSkillId);

            Vector3 forward = lookDir;
            forward.y = 0f;
            // When the look direction is nearly vertical, its flattened length is almost zero, so
            // the creature's facing is used instead, or world forward if there is no creature.
            if (forward.sqrMagnitude < 0.0001f)
                forward = __instance.m_character != null ? __instance.m_character.transform.forward : Vector3.forward;
            forward.Normalize();

            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Vector3 stick = new Vector3(moveDir.x, 0f, moveDir.z);

            Vector3 controls;
            int buttons;
            // The threshold is compared against the squared length. For example, a stick at (0.1,
            // 0, 0.1) has a squared length of 0.02, which counts as no input. Buttons is 2 when
            // running and 1 otherwise, 3 when block is held with no stick input, and 0 when idle.
            if (stick.sqrMagnitude > MinStickLen)
            {
                // Stick z maps to the flattened look direction and stick x to its right vector.
                // Normalizing gives diagonal input the same length as straight input.
                controls = (forward * stick.z + right * stick.x).normalized;
                buttons = run ? 2 : 1;
            }
            else if (block)
            {
                controls = forward;
                buttons = 3;
            }
            else
            {
                controls = Vector3.zero;
                buttons = 0;
            }

            __instance.m_nview.InvokeRPC("Controls", controls, buttons, skill);
            // Returning false skips the vanilla method, so only this Controls RPC is sent.
            return false;
        }

        private const float MinStickLen = 0.04f;
        private const int MountSkillId = 110;

        // ─── fighting on horseback ───────────────────────────────────────────
        // the rider's attack inputs are held back from SetControls while mounted and written back afterwards

        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        [HarmonyPrefix]
        private static void FightMounted(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, out int __state)
        {
            // __state carries the held-back inputs from this prefix to the postfix. A value of 0
            // tells the postfix to do nothing.
            __state = 0;
            if (__instance != Player.m_localPlayer || !Mounts.Riding)
                return;

            // For example, attack plus secondaryAttackHold gives 16|1|8 = 25. FightFlag marks that
            // inputs were captured, even when all four are false.
            __state = FightFlag | (attack ? AttackBit : 0) | (attackHold ? AttackHoldBit : 0) | (secondaryAttack ? SecondaryAttackBit : 0) | (secondaryAttackHold ? SecondaryAttackHoldBit : 0);
            // The inputs are cleared before the original SetControls runs, so it never sees them
            // while the player is riding.
            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        [HarmonyPostfix]
        private static void FightMountedAfter(Player __instance, int __state)
        {
            if ((__state & FightFlag) == 0)
                return;
            // The captured inputs are written straight into the player's fields after the original
            // method has run.
            __instance.m_attack = (__state & AttackBit) != 0;
            __instance.m_attackHold = (__state & AttackHoldBit) != 0;
            __instance.m_secondaryAttack = (__state & SecondaryAttackBit) != 0;
            __instance.m_secondaryAttackHold = (__state & SecondaryAttackHoldBit) != 0;
        }

        private const int FightFlag = 16;
        private const int AttackBit = 1;
        private const int AttackHoldBit = 2;
        private const int SecondaryAttackBit = 4;
        private const int SecondaryAttackHoldBit = 8;

        [HarmonyPatch(typeof(Player), nameof(Player.CanMove))]
        [HarmonyPostfix]
        private static void CanFightMounted(Player __instance, ref bool __result)
        {
            // Only turns a false result into true, and only for the local player while riding. It
            // stays false while the player is staggering, teleporting or in a cutscene.
            if (__result || __instance != Player.m_localPlayer || !Mounts.Riding)
                return;
            if (__instance.IsStaggering() || __instance.m_teleporting || __instance.InCutscene())
                return;
            __result = true;
        }

        [HarmonyPatch(typeof(Sadle), nameof(Sadle.UpdateStamina))]
        [HarmonyPrefix]
        private static bool Stamina(Sadle __instance, float dt)
        {
            if (__instance.m_tambable != null)
                return true;

            // The regen timer counts down on every call. There is no regen while it is positive,
            // or while the creature is attacking or swimming.
            __instance.m_staminaRegenTimer -= dt;
            Character c = __instance.m_character;
            if (__instance.m_staminaRegenTimer > 0f || c == null || c.InAttack() || c.IsSwimming())
                return false;

            float stamina = __instance.GetStamina();
            float max = __instance.GetMaxStamina();
            if (Mathf.Approximately(stamina, max))
                return false;

            float regen = __instance.m_staminaRegen;
            // Regen grows with missing stamina: 2× regen per second when empty and 1× when full.
            // For example, max 100, stamina 25 and regen 10 give 10 + 0.75·10 = 17.5 per second,
            // capped at max.
            stamina = Mathf.Min(max, stamina + (regen + (1f - stamina / max) * regen) * dt);
            __instance.SetStamina(stamina);
            return false;
        }

        [HarmonyPatch(typeof(Sadle), nameof(Sadle.RPC_RemoveSaddle))]
        [HarmonyPrefix]
        private static bool RemoveSaddle(Sadle __instance) => __instance.m_tambable != null;

        // character health over stamina bar
        [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateMount))]
        [HarmonyPrefix]
        private static bool MountPanel(Hud __instance, Player player)
        {
            // Falls back to the vanilla panel when the player is not on a Sadle, is on a
            // tame-creature saddle, or the saddle has no character.
            Sadle s = player != null ? player.GetDoodadController() as Sadle : null;
            if (s == null || s.GetTameable() != null)
                return true;

            Character c = s.GetCharacter();
            if (c == null)
                return true;

            __instance.m_mountPanel.SetActive(true);
            __instance.m_mountIcon.overrideSprite = s.m_mountIcon;
            __instance.m_mountHealthBarSlow.SetValue(c.GetHealthPercentage());
            __instance.m_mountHealthBarFast.SetValue(c.GetHealthPercentage());
            __instance.m_mountHealthText.text = Mathf.CeilToInt(c.GetHealth()).ToString();
            float stamina = s.GetStamina();
            // Clamping to at least 1 keeps the division defined when max stamina is zero or below.
            float maxStamina = Mathf.Max(1f, s.GetMaxStamina());
            __instance.m_mountStaminaBar.SetValue(stamina / maxStamina);
            __instance.m_mountStaminaText.text = Mathf.CeilToInt(stamina).ToString();
            __instance.m_mountNameText.text = c.GetHoverName();
            return false;
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.HaveRider))]
        [HarmonyPostfix]
        private static void HaveRider(BaseAI __instance, ref bool __result)
        {
            if (__result || VccMount.ByAi.Count == 0 || !VccMount.ByAi.TryGetValue(__instance, out VccMount mount))
                return;
            // Only changes a false result, and only for registered mounts; a true result from
            // vanilla is kept.
            __result = mount.Ridden;
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.GetRiderSkill))]
        [HarmonyPostfix]
        private static void RiderSkill(BaseAI __instance, ref float __result)
        {
            // Supplies the saddle's rider skill only when vanilla returned none and the registered
            // mount is being ridden.
            if (__result > 0f || VccMount.ByAi.Count == 0 || !VccMount.ByAi.TryGetValue(__instance, out VccMount mount) || !mount.Ridden)
                return;
            __result = mount.Sadle.GetRiderSkill();
        }
    }
}
