using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using VCC.Battle;
using VCC.Care;
using VCC.Catching;
using VCC.Companions;
using VCC.Core;
using VCC.Data;
using VCC.Net;
using VCC.UI;
using VCC.Wild;

namespace VCC.Patches
{
    // ---- capture: hits on a sleeping creature do nothing --------------------

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    [HarmonyPriority(Priority.First)]
    public static class Patch_CaptureNoDamage
    {
        /// <summary>
        /// Placed first among the prefixes on RPC_Damage. Only hidden creatures are affected.
        /// </summary>
        static bool Prefix(Character __instance, HitData hit)
        {
            if (!CaptureHide.IsHidden(__instance)) return true;
            if (hit != null && hit.m_statusEffectHash != 0)
            {
                if (hit.GetAttacker() is Player p && ObjectDB.instance != null
                    && ObjectDB.instance.GetStatusEffect(hit.m_statusEffectHash) is SE_Capture)
                    VccRpc.Tell(p.GetPlayerID(), "That one is already in an orb!");
            }
            // The original damage handling is skipped, so the hit has no effect.
            return false;
        }
    }
    // ---- the Mercy Charm: a hit that would fell a creature leaves it at 1 HP -
    //
    // Measured around the damage itself rather than predicted, so a hit the
    // game refuses (invulnerable creature, immune type) is never "corrected".

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    public static class Patch_MercyHits
    {
        /// <summary>
        /// The health is recorded before the damage, so the postfix can tell that this hit is what
        /// brought the creature to zero.
        /// </summary>
        static void Prefix(Character __instance, HitData hit, out float __state)
        {
            __state = 0f;
            if (MercyCharm.Spares(__instance, hit))
                __state = __instance.GetHealth();
        }
        static void Postfix(Character __instance, float __state)
        {
            // Zero means the prefix never recorded a health, including a creature that was already
            // at 0 before the hit.
            if (__state <= 0f) return;                  // the charm never acted
            // A creature the game has already marked dead is not brought back.
            if (__instance.IsDead()) return;
            if (__instance.GetHealth() > 0f) return;    // it survived anyway

            // The floor is the health before the hit, capped at 1. At 30 HP the creature is left
            // at 1; at 0.4 HP it stays at 0.4 rather than being healed up to 1.
            __instance.SetHealth(Mathf.Min(1f, __state));

            // A floating word says what happened.
            if (DamageText.instance != null)
                DamageText.instance.ShowText(
                    DamageText.TextType.Bonus, __instance.GetTopPoint(), "Mercy", false);
        }
    }

    // ---- damage scaling: attacks by VCC creatures scale with level ----------

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class Patch_DamageScale
    {
        static void Prefix(HitData hit)
        {
            if (hit == null) return;
            // Moves apply their own numbers under a scope that disables this.
            if (Battle.BattleHit.Applying) return;
            var attacker = hit.GetAttacker();
            if (attacker == null || attacker.IsPlayer()) return;
            var zdo = Stats.ZdoOf(attacker);
            // An attacker with no level leaves the hit as the game made it.
            if (Stats.Level(zdo) <= 0) return;
            float m = Stats.AttackMult(zdo);
            // Modify scales every damage type on the hit. A multiplier of 1.5 turns 20 damage into
            // 30; a multiplier of exactly 1 is skipped.
            if (!Mathf.Approximately(m, 1f)) hit.m_damage.Modify(m);
        }
    }

    // ---- a creature's armor is part of its record. It is applied to the hit
    //      only on the creature's own client, and a player's armor is never
    //      touched.

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class Patch_CreatureArmor
    {
        /// <summary>
        /// Low priority runs this after the default-priority damage scaling, so armor reduces the
        /// already scaled hit.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || Battle.BattleHit.Applying) return;
            if (__instance.IsPlayer()) return;
            var nv = __instance.m_nview;
            // Only the owner applies armor, so the reduction is taken on one client.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            var s = Stats.Of(__instance);
            if (s.Level <= 0) return;
            float armor = Stats.Armor(s);
            if (armor > 0) hit.ApplyArmor(armor);
        }
    }

    // ---- companions faint rather than dying ---------------------------------

    [HarmonyPatch(typeof(Character), "CheckDeath")]
    public static class Patch_Faint
    {
        static bool Prefix(Character __instance)
        {
            // Players, creatures already dead and creatures with health left go through the game's
            // death check untouched.
            if (__instance.IsPlayer() || __instance.IsDead() || __instance.GetHealth() > 0f) return true;
            var zdo = Stats.ZdoOf(__instance);
            // A champion gets the dead flag set here, and the game's own death check is skipped.
            if (Stats.IsChampion(zdo)) { __instance.m_isDead = true; return false; }
            if (!Stats.IsCompanion(zdo)) return true;
            CompanionManager.Faint(__instance);
            return false;
        }
    }

    // ---- a creature's death, on its owning client, is offered to the
    //      companion XP tracker.

    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class Patch_KillXp
    {
        static void Prefix(Character __instance)
        {
            var nv = __instance.m_nview;
            // Only the client that owns the creature offers its death; players are never offered.
            if (__instance.IsPlayer() || nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            // An error in the XP tracker is logged rather than thrown out of the death handling.
            try { CompanionXp.OnKill(__instance); }
            catch (Exception e) { VccLog.Error("Kill XP: " + e); }
        }
    }

    // ---- companions and champions drop nothing ------------------------------

    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    public static class Patch_Drops
    {
        static void Postfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            // Falls back to the Character on the same object when m_character is unset.
            var zdo = Stats.ZdoOf(__instance.m_character != null ? __instance.m_character : __instance.GetComponent<Character>());
            if (Stats.IsCompanion(zdo) || Stats.IsChampion(zdo))
                __result = new List<KeyValuePair<GameObject, int>>();
        }
    }

    // ============================ companion skills =============================
    // The game's own skill raises are skipped for companions.

    [HarmonyPatch(typeof(Character), "RaiseSkill")]
    public static class Patch_RaiseSkill
    {
        /// <summary>
        /// Players always pass; a companion's raise is skipped.
        /// </summary>
        static bool Prefix(Character __instance)
            => __instance.IsPlayer() || !Stats.IsCompanion(Stats.ZdoOf(__instance));
    }

    // ---- a tamed creature drops a target its companion brain does not allow

    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    public static class Patch_CompanionTargets
    {
        static void Postfix(MonsterAI __instance)
        {
            var me = __instance.m_character;
            if (me == null || !me.m_tamed) return;                 // only our tamed
            var target = __instance.m_targetCreature;
            if (target == null) return;
            var brain = me.GetComponent<CompanionBrain>();
            if (brain == null) return;
            if (!brain.Allows(target)) __instance.m_targetCreature = null;
        }
    }

    // ---- when the player is hurt, the nearby companions come for whoever did

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class Patch_CompanionDefend
    {
        static void Prefix(Character __instance, HitData hit)
        {
            if (Battle.BattleHit.Applying) return;
            // A character the battle shield refuses is not defended over.
            if (Battle.Patch_BattleShield.Refuses(__instance))
                return;
            var attacker = hit?.GetAttacker();
            // Hits from players and a creature hitting itself start no defense.
            if (attacker == null || attacker.IsPlayer() || attacker == __instance) return;

            // Each client reacts only for its own local player; any other hit character must be a
            // tamed creature.
            if (__instance == Player.m_localPlayer)
                CompanionManager.OnOwnerAttacked(attacker);
            else
            {
                // Another companion of mine took the hit.
                if (__instance.IsPlayer() || !__instance.m_tamed) return;
                var brain = __instance.GetComponent<CompanionBrain>();
                if (brain != null) brain.Threat(attacker);
            }
        }
    }

    // ---- hitting something is a call for assistance -------------------------
    //
    // A hit by the local player on anything else ends its truce and, when
    // companions are out, tells them to help.

    [HarmonyPatch(typeof(Character), "Damage")]
    public static class Patch_Assist
    {
        static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null) return;
            var player = Player.m_localPlayer;
            if (player == null || hit.GetAttacker() != player) return;
            if (__instance == player) return;
            // The truce ends before the companion and capture checks, so it ends even with no
            // companion out and even on a capture hit.
            BattleRegistry.EndTruce(__instance);
            // With no companion out there is no one to tell.
            if (CompanionManager.OutCount == 0) return;
            // A capture hit is not an attack to assist with.
            if (hit.m_statusEffectHash != 0 && ObjectDB.instance != null
                && ObjectDB.instance.GetStatusEffect(hit.m_statusEffectHash) is SE_Capture)
                return;
            CompanionManager.OnPlayerHit(__instance);
        }
    }

    // ---- level, owner, mode and health on the hover text --------------------

    [HarmonyPatch(typeof(Character), "GetHoverText")]
    public static class Patch_CompanionHover
    {
        static void Postfix(Character __instance, ref string __result)
        {
            // An error leaves the hover text as far as it was built, rather than breaking the
            // hover.
            try { Hover(__instance, ref __result); }
            catch (Exception e) { Safe.Report("Companion hover text", e); }
        }

        static void Hover(Character __instance, ref string __result)
        {
            var zdo = Stats.ZdoOf(__instance);
            if (!Stats.IsCompanion(zdo)) return;
            string mode = CompanionModes.Label(CompanionModes.Of(zdo.GetInt(ZdoKeys.Mode, 0)));
            string owner = zdo.GetString(ZdoKeys.OwnerName, "");
            __result = $"{__instance.GetHoverName()} <color=#ffd966>Lv {Stats.Level(zdo)}</color>{Text.Stars(Stats.Stars(__instance))}\n"
                     + $"<color=#9fe08f>{owner}'s companion</color> · {mode} · {__instance.GetHealth():0}/{__instance.GetMaxHealth():0} HP";

            var me = Player.m_localPlayer;
            // The hints go only to the owner; an owner of 0 matches no player.
            if (me == null || zdo.GetLong(ZdoKeys.Owner, 0) != me.GetPlayerID()) return;
            if (Localization.instance == null) return;

            // The owner gets the ride hint when the saddle is on, and the rename hint.
            var m = __instance.GetComponent<VccMount>();
            // The ride hint needs the saddle active and the mount not already ridden.
            if (m != null && m.Sadle != null && m.Sadle.isActiveAndEnabled && !m.Ridden)
                __result += Localization.instance.Localize(
                    $"\n[<color=yellow><b>$KEY_Use</b></color>] Ride");
            // Localize expands the $KEY_ tokens into the bound keys.
            __result += Localization.instance.Localize(
                $"\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_rename");
        }
    }

    // ============================= scene / inventory lifecycle =================

    [HarmonyPatch(typeof(Game), "Start")]
    public static class Patch_GameStart
    {
        // Registers the RPCs and drops everything cached from the previous scene.
        static void Postfix()
        {
            VccRpc.Register();
            CreatureCatalog.Invalidate();
            Core.SpeciesBase.Clear();
            // A scene change destroys the companions both registries point at.
            Companions.Passives.Clear();
            Companions.Abilities.Clear();
            // A battle cannot outlive the scene it is drawn in, and Ended does
            // not fire on a scene change — the new menu would stay locked.
            Battle.BattleManager.Reset();
            // Drawn learnsets describe battles; a new scene starts clean.
            Battle.MoveBook.Clear();
        }
    }

    // ---- owned companions follow the player on a long warp, and a running
    //      battle ends when the player leaves.

    [HarmonyPatch(typeof(Player), "TeleportTo")]
    public static class Patch_Teleport
    {
        static void Prefix(Player __instance, Vector3 pos)
        {
            if (__instance != Player.m_localPlayer) return;
            // The battle is aborted before the warp happens.
            if (BattleManager.Active) BattleManager.Abort("The battle ended when you left.", true);
            // Only a warp of more than 60 m moves the companions; one of 50 m leaves them where
            // they are.
            if (Vector3.Distance(__instance.transform.position, pos) > 60f)
                CompanionManager.BeforeTeleport();
        }
    }

    [HarmonyPatch(typeof(Player), "Save")]
    public static class Patch_PlayerSave
    {
        // Snapshot the companions, then flush the roster and the player's
        // stats, before the player is saved.
        static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // A failed snapshot is logged, and the flushes and the save still go ahead.
            try { CompanionManager.Snapshot(); }
            catch (Exception e) { VccLog.Error("Companion snapshot: " + e); }
            Roster.Flush();
            Data.PlayerStats.Flush();
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    public static class Patch_PlayerDeath
    {
        static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // The battle is aborted before the companions are handled.
            BattleManager.Abort("", true);
            CompanionManager.OnPlayerDeath();
            Companions.Passives.RemoveAll();
        }
    }

    // ---- waking up in a bed counts as the companions' rest ------------------

    [HarmonyPatch(typeof(Player), "SetSleeping")]
    public static class Patch_BedRest
    {
        /// <summary>
        /// True only on the step from sleeping to awake. Lying down, where sleep is true, gives
        /// false.
        /// </summary>
        static void Prefix(Player __instance, bool sleep, out bool __state)
            => __state = __instance.m_sleeping && !sleep;

        static void Postfix(Player __instance, bool __state)
        {
            if (!__state || __instance != Player.m_localPlayer) return;
            try { CompanionManager.RestedInBed(); }
            catch (Exception e) { VccLog.Error("Bed rest: " + e); }
        }
    }

    [HarmonyPatch(typeof(Player), "ConsumeItem")]
    public static class Patch_ConsumeCare
    {
        /// <summary>
        /// Setting the result to false and returning false skips the game's own consumption.
        /// </summary>
        static bool Prefix(Player __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result)
        {
            // In a battle, care items and essence are used from the Bag.
            // Refuse before the item is touched.
            if (__instance == Player.m_localPlayer && BattleManager.Active
                && (CareItems.For(item) != null || Essence.For(item) != null))
            {
                __instance.Message(MessageHud.MessageType.Center, "Use the Bag in battle.");
                // This runs before the essence branch, so essence is refused in battle too, and
                // nothing leaves the inventory.
                __result = false; return false;
            }
            // Essence is not food. Intercepting it here catches every way of
            // eating it, because the game consumes them all through this one
            // call. Only the local player acts.
            var essence = Essence.For(item);
            if (essence != null)
            {
                __result = false;
                // On another player's copy the item is refused and nothing is removed.
                if (__instance != Player.m_localPlayer) return false;
                if (Essence.FeedOut(__instance, essence))
                {
                    // Taken only once the feeding went through; with no
                    // inventory given, from the player's own.
                    (inventory ?? __instance.GetInventory()).RemoveOneItem(item);
                    __result = true;
                }
                return false;
            }
            var def = CareItems.For(item);
            // An item that is neither essence nor a care item is left to the game.
            if (def == null) return true;
            __result = false;
            if (__instance != Player.m_localPlayer) return false;
            if (CareUse.FromInventory(__instance, def))
            {
                // Unless care items are configured as infinite, one is taken.
                if (!VccConfig.InfiniteCareItems.Value)
                {
                    (inventory ?? __instance.GetInventory()).RemoveOneItem(item);
                }
                __result = true;
            }
            return false;
        }
    }

    // ---- a registered boss kill folds into the defeat record ----------------

    [HarmonyPatch(typeof(Game), "RPC_RegisterKill")]
    public static class Patch_RegisterKill
    {
        // The first listed boss whose name token matches is marked defeated.
        static void Postfix(string enemyName)
        {
            // Without a local player nothing is recorded.
            if (string.IsNullOrEmpty(enemyName) || Player.m_localPlayer == null) return;
            // The order of Listed decides which boss is marked when several share a name token.
            foreach (var s in CreatureCatalog.Listed)
                if (s.Boss && s.NameToken == enemyName)
                {
                    Compendium.MarkDefeated(s.Key);
                    return;
                }
        }
    }

    // ---- while the collector is open the cursor is free, every time it is read

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    public static class Patch_Cursor
    {
        static bool Prefix()
        {
            if (!UI.Hud.Modal) return true;
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
            // Skipping the original keeps the camera from capturing the cursor again.
            return false;
        }
    }

    // ---- modal: the panel owns input, so the player and its controller take none

    [HarmonyPatch]
    public static class Patch_PlayerInput
    {
        [HarmonyPatch(typeof(Player), "TakeInput")]
        [HarmonyPostfix]
        static void PlayerTakeInput(Player __instance, ref bool __result)
        {
            // Only the local player's input is cut; other players are left alone.
            if (UI.Hud.Modal && __instance == Player.m_localPlayer) __result = false;
        }

        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        [HarmonyPostfix]
        static void ControllerTakeInput(ref bool __result)
        {
            if (UI.Hud.Modal) __result = false;
        }
    }

    // After every ZInput tick, the regular and the fixed one alike, the pad
    // bindings get their turn.
    [HarmonyPatch]
    public static class Patch_PadSilence
    {
        [HarmonyPatch(typeof(ZInput), "InternalUpdate")]
        [HarmonyPostfix]
        static void AfterUpdate() => PadBinds.AfterZInputTick();

        [HarmonyPatch(typeof(ZInput), "InternalUpdateFixed")]
        [HarmonyPostfix]
        static void AfterFixed() => PadBinds.AfterZInputTick();
    }

    // ---- modal: the scroll wheel reads as zero, so the world does not zoom --

    [HarmonyPatch(typeof(ZInput), "Internal_GetMouseScrollWheel")]
    public static class Patch_ScrollWheel
    {
        static void Postfix(ref float __result)
        {
            if (UI.Hud.Modal) __result = 0f;
        }
    }

    // Esc belongs to the panel while it is open, before Menu.Update reads it,
    // unless a text input is showing.
    [HarmonyPatch(typeof(Menu), "Update")]
    public static class Patch_MenuEscape
    {
        static bool Prefix()
        {
            // An open text input keeps Esc for the menu's own handling.
            if (!UI.Hud.Modal || TextInput.IsVisible()) return true;
            var k = Keyboard.current;
            if (k == null || !k.escapeKey.wasPressedThisFrame) return true;
            // One escape, one rung: the battle is the bottom rung.
            if (BattleManager.Active && !CollectorPanel.Open && !UI.Hud.WorldPanelOpen
                && !Core.Keybinds.Active)
                return !BattleUi.Back();
            // Outside a bare battle, the top panel closes and the menu never sees the key.
            UI.Hud.CloseTop();
            return false;
        }
    }

    // ---- modal: silence gameplay reads while typing ---------------------------
    // Every button and key read of ZInput says false while a text entry blocks.

    [HarmonyPatch]
    public static class Patch_TypingSilence
    {
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var t = typeof(ZInput);
            yield return AccessTools.Method(t, "GetButtonDown", new[] { typeof(string) });
            yield return AccessTools.Method(t, "GetButtonUp", new[] { typeof(string) });
            yield return AccessTools.Method(t, "GetButton", new[] { typeof(string) });
            yield return AccessTools.Method(t, "GetKey", new[] { typeof(KeyCode), typeof(bool) });
            yield return AccessTools.Method(t, "GetKeyDown", new[] { typeof(KeyCode), typeof(bool) });
            yield return AccessTools.Method(t, "GetKeyUp", new[] { typeof(KeyCode), typeof(bool) });
        }
        static bool Prefix(ref bool __result)
        {
            // Outside a blocking text entry, every read goes through unchanged.
            if (!TextEntry.Blocking) return true;
            __result = false;
            return false;
        }
    }

    // ---- the vanilla nameplate and health bar ---------------------------------

    [HarmonyPatch(typeof(EnemyHud), "Awake")]
    public static class Patch_EnemyHudRange
    {
        // Awake runs again on every scene load. The originals are cached at
        // the first load and every reload puts those back when the option is off.
        static void Postfix() => Apply();

        /// <summary>
        /// -1 marks that the vanilla values have not been cached yet.
        /// </summary>
        static float _vanillaDistance = -1f, _vanillaHover = -1f;

        public static void Apply()
        {
            var hud = EnemyHud.instance;
            if (hud == null) return;
            // The originals are cached only while the sentinel is still negative, so values this
            // method has already overridden are never taken for the vanilla ones.
            if (_vanillaDistance < 0f)
            {
                _vanillaDistance = hud.m_maxShowDistance;
                _vanillaHover = hud.m_hoverShowDuration;
            }
            if (VccConfig.ShowAllHuds.Value)
            {
                hud.m_maxShowDistance = VccConfig.HudRange.Value;
                // A duration of 10,000,000 seconds, about 116 days, keeps a hud up for as long as
                // the creature is in range.
                hud.m_hoverShowDuration = 10000000f;
            }
            else
            {
                // Off means off, including on the next scene load.
                hud.m_maxShowDistance = _vanillaDistance;
                hud.m_hoverShowDuration = _vanillaHover;
            }
        }
    }

    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    public static class Patch_EnemyHudLevel
    {
        // The game's own nameplate gets the level, shiny mark, owner, catch
        // chance, bloodline and battle hint appended.
        static void Postfix(EnemyHud __instance, Player player)
        {
            try { Update(__instance, player); }
            catch (Exception e) { Safe.Report("Creature levels on the HUD", e); }
        }

        /// <summary>
        /// One builder is shared across all huds and cleared before each label.
        /// </summary>
        static readonly StringBuilder _sb = new StringBuilder();

        // The text last written to each hud, so an unchanged nameplate is not
        // rebuilt every frame.
        static readonly Dictionary<EnemyHud.HudData, string> _written = new Dictionary<EnemyHud.HudData, string>();

        // The game's label each hud was built from, and whether it was built for the hovered one.
        static readonly Dictionary<EnemyHud.HudData, (string Base, bool Hovered)> _source = new Dictionary<EnemyHud.HudData, (string Base, bool Hovered)>();

        /// <summary>Opens the level suffix on a nameplate.</summary>
        static readonly string Marker = " <color=#ffd966>Lv ";

        /// <summary>
        /// Whether the hovered wild creature gets the battle key hint: battles
        /// are allowed and bound, no battle is running, a companion is out, and
        /// a boss only when boss battles are on.
        /// </summary>
        static bool BattleHintFor(Character c, string prefab)
        {
            if (!VccConfig.AllowBattles.Value
                || Keybinds.Shown(VccConfig.BattleKey, VccConfig.PadBattle) == null)
                return false;
            // One battle at a time, and only with a companion out.
            if (BattleManager.Active || CompanionManager.OutCount == 0) return false;
            var s = CreatureCatalog.Get(prefab);
            return s != null && (!s.Boss || VccConfig.BossBattles.Value);
        }

        static void Update(EnemyHud __instance, Player player)
        {
            var huds = __instance.m_huds;
            // No creature has a hud this frame: nothing cached still applies.
            if (huds == null || huds.Count == 0) { _written.Clear(); _source.Clear(); CaughtBadge.Hide(); return; }
            // Let the cache refill rather than carry stale huds forever.
            if (_written.Count > huds.Count + 32) { _written.Clear(); _source.Clear(); }
            var orb = VccConfig.ShowCatchChance.Value ? Orbs.Held(player) : null;
            // With no player the owner id is 0, and every owned creature's owner compares against
            // that.
            long me = player != null ? player.GetPlayerID() : 0;
            var hover = player != null ? player.GetHoverCreature() : null;
            bool hoveredCaught = false;
            // The Lens is worn or it is not; asked once.
            bool bloodlines = SeersLens.Worn(player);
            foreach (var kv in huds)
            {
                var c = kv.Key; var hud = kv.Value;
                if (c == null || hud == null || hud.m_gui == null) continue;
                // A sleeping creature shows no hud at all.
                if (CaptureHide.IsHidden(c))
                {
                    // Deactivated each frame it is found active, so the hud stays hidden for as
                    // long as the creature is hidden.
                    if (hud.m_gui.activeSelf) hud.m_gui.SetActive(false);
                    continue;
                }
                if (!hud.m_gui.activeSelf || hud.m_name == null || c.IsPlayer()) continue;
                var baseLabel = hud.m_name.text;
                // A label equal to what was last written here has not been reset by the game, so
                // rebuilding it would only add the same suffixes again.
                if (_written.TryGetValue(hud, out var written) && string.Equals(written, baseLabel))
                {
                    _source.TryGetValue(hud, out var src);
                    if (src.Base == null || src.Hovered == (c == hover))
                    {
                        // Already written; the hovered one keeps its badge.
                        if (c == hover) hoveredCaught = true;
                        // The hovered creature is counted here too, so the badge stays up on a label
                        // that is not rebuilt.
                        continue;
                    }
                    // The cursor moved onto or off this one: rebuild from the game's own label.
                    baseLabel = src.Base;
                }
                var zdo = Stats.ZdoOf(c);
                // Creatures that Compat marks as foreign keep the game's label.
                if (zdo == null || Compat.Foreign(zdo)) continue;
                {
                    var full = baseLabel;
                    int level = Stats.Level(zdo);
                    bool owned = Stats.IsCompanion(zdo) || Stats.IsChampion(zdo);
                    var sd = c.GetComponent<VccCreature>();
                    if (!owned && sd != null)
                    {
                        var named = CreatureNames.Override(CreatureCatalog.Get(sd.PrefabName)?.Key
                                                            ?? sd.PrefabName);
                        // Wild creatures alone take an overridden name; owned ones keep the label
                        // as it is.
                        if (named != null) full = named;
                    }
                    var sb = _sb;
                    sb.Clear();
                    sb.Append(full);
                    if (level > 0) sb.Append(Marker).Append(level).Append("</color>");
                    if (Stats.IsShiny(zdo)) sb.Append(" <color=").Append("#ff9ef5").Append(">Shiny</color>");
                    if (owned)
                    {
                        if (zdo.GetLong(ZdoKeys.Owner, 0) != me)
                            sb.Append(" <color=#9fe08f>(").Append(zdo.GetString(ZdoKeys.OwnerName, "")).Append(")</color>");
                    }
                    else if (orb != null && sd != null && !c.IsTamed())
                    {
                        // Either the rune it needs or the catch chance with the held orb.
                        var rune = CatchResolver.RuneNeeded(c, player);
                        // A creature that needs a rune shows the rune instead of a chance.
                        if (rune != null)
                            sb.Append(" <size=80%><color=#ffb36a>[needs the ")
                              .Append(Champions.RuneName(rune)).Append("]</color></size>");
                        else
                        {
                            var chance = CatchResolver.ChanceFor(c, orb, sd.PrefabName);
                            // RoundToInt rounds halves to even, so a chance of 0.125 shows as 12%.
                            sb.Append(" <size=80%><color=#9ad0ff>[")
                              .Append(Mathf.RoundToInt(chance * 100)).Append("%]</color></size>");
                        }
                    }
                    // The Seer's Lens: what this one is descended from. Wild
                    // ones only.
                    if (!owned && bloodlines && level > 0 && !c.IsTamed())
                    {
                        var bl = Bloodlines.Get(zdo.GetString(ZdoKeys.Bloodline, ""));
                        if (bl != null)
                        {
                            var blShort = Bloodlines.Short(bl);
                            sb.Append(" <size=80%><color=#ffcf7a>").Append(bl.name);
                            // An empty short form leaves out the parentheses.
                            if (blShort.Length > 0) sb.Append(" (").Append(blShort).Append(')');
                            sb.Append("</color></size>");
                        }
                    }
                    // The battle state or hint, only on the wild one under the cursor.
                    if (!owned && c == hover && sd != null && !c.IsTamed())
                    {
                        if (BattleRegistry.IsBattling(c))
                            sb.Append(" <size=75%><color=#ffb36a>(in a battle)</color></size>");
                        else if (BattleHintFor(c, sd.PrefabName))
                            sb.Append(" <size=75%><color=#ffd966>[")
                              .Append(Keybinds.SayTmp(VccConfig.BattleKey, VccConfig.PadBattle))
                              .Append("] Battle</color></size>");
                    }
                    var text = sb.ToString();
                    hud.m_name.text = text;
                    // The label is read back rather than stored from text, so the next frame's
                    // comparison matches exactly what the label holds and a rebuild happens only
                    // after the game rewrites it.
                    _written[hud] = hud.m_name.text;
                    _source[hud] = (baseLabel, c == hover);
                    // Seen — for wild ones only. A companion is nobody's catch.
                    if (!owned && sd != null && !c.IsTamed())
                    {
                        var s = CreatureCatalog.Get(sd.PrefabName);
                        // The toast fires only when MarkSeen returns true.
                        if (s != null && Compendium.MarkSeen(s.Key)) Toasts.Seen(s.Key);
                        if (c == hover && s != null && s.Catchable)
                        {
                            // The caught mark on the hovered creature.
                            CaughtBadge.Show(hud.m_name, s.Key);
                            hoveredCaught = true;
                        }
                    }
                }
            }
            // Nothing hovered carries a badge this frame: take it down.
            if (!hoveredCaught) CaughtBadge.Hide();
        }
    }
}
