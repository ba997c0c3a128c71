/*
 * Entry point for the mod. On load it binds config, links setting changes to the subsystems that
 * depend on them, applies Harmony patches, and registers a console command and a skill.
 * Registration that needs game prefabs waits for Jotunn's vanilla-prefabs event. Each frame,
 * Update passes a fixed, ordered list of subsystem ticks to Safe.Run, each under a phase name.
 * Keys is one of those ticks and maps keyboard and gamepad input to panels, companions and
 * battles. OnGUI draws the HUD, and OnDestroy removes the patches.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using VCC.Battle;
using VCC.Catching;
using VCC.Care;
using VCC.Companions;
using VCC.Core;
using VCC.Data;
using VCC.Dev;
using VCC.UI;

namespace VCC
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes only the patches made
        /// under this id.
        /// </summary>
        public const string PluginGuid = "com.modmaker.valheimcreaturecollector";
        public const string PluginName = "ValheimCreatureCollector";
        public const string PluginVersion = "1.0.0";

        private Harmony _harmony;
        public static Plugin Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
            VccLog.Init(Logger);
            VccConfig.Bind(Config);
            // Binding can create many entries, so per-set saving is turned off and the file is
            // written once after Bind, including any defaults just added.
            Config.SaveOnConfigSet = false;
            Config.Save();

            // A setting changed in BepInEx's own menu, not through the options tab.
            Config.SettingChanged += (_, __) => OptionsTab.MarkChanged();

            // The HUD range patch depends on both ShowAllHuds and HudRange, so a change to either
            // one reapplies it.
            VccConfig.ShowAllHuds.SettingChanged += (_, __) => Patches.Patch_EnemyHudRange.Apply();
            VccConfig.HudRange.SettingChanged += (_, __) => Patches.Patch_EnemyHudRange.Apply();
            // Champion placement is rebuilt when either the placement setting or the on/off switch
            // changes.
            VccConfig.ChampionPlacement.SettingChanged += (_, __) => ChampionPlaces.Replace();
            VccConfig.ChampionsOn.SettingChanged += (_, __) => ChampionPlaces.Replace();

            _harmony = new Harmony(PluginGuid);
            // PatchAll scans this assembly for Harmony patch classes.
            _harmony.PatchAll(typeof(Plugin).Assembly);

            CommandManager.Instance.AddConsoleCommand(new VccCommand());
            CatchSkill.Register();
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;

            // The bridge setting is read only here, so the component exists only if the setting
            // was on at load.
            if (VccConfig.EnableBridge.Value)
            {
                gameObject.AddComponent<DevBridge>();
            }

            VccLog.Info($"{PluginName} {PluginVersion} awake. Collector: {VccConfig.MenuKey.Value}, summon: {VccConfig.SummonKey.Value}, command: {VccConfig.CommandKey.Value}");
        }

        private static void OnVanillaPrefabsAvailable()
        {
            // The handler unsubscribes before doing anything else, so the item and piece
            // registrations below run at most once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            VCC.Catching.Orbs.Register();
            CareItems.Register();
            Essence.Register();
            MercyCharm.Register();
            ShinyCharm.Register();
            StunArrow.Register();
            SeersLens.Register();
            Mounts.Register();
            VCC.Breeding.DenPiece.Register();
        }

        /// <summary>
        /// Array order is the per-frame execution order: deferred work runs first and controller
        /// navigation last. The Stats entry reads Time.deltaTime when it runs, not when the array
        /// is built.
        /// </summary>
        private static readonly (string, Action)[] Ticks = new (string, Action)[]
        {
            ("Deferred work", Defer.Run),
            ("Companions", CompanionManager.Tick),
            ("Battles", BattleManager.Tick),
            ("Roster", Roster.Tick),
            ("Stats", () => PlayerStats.Tick(Time.deltaTime)),
            ("Mercy Charm", MercyCharm.Tick),
            ("Shiny Charm", ShinyCharm.Tick),
            ("Passives", Passives.Tick),
            ("Growing up", Growth.Tick),
            ("Hugin", HuginTips.Tick),
            ("Shiny pins", ShinyPins.Tick),
            ("Tower Defense", Compat.Tick),
            ("Champions", Champions.Tick),
            ("Trading", Trading.Tick),
            ("Options", OptionsTab.Tick),
            ("Typing", TextEntry.Tick),
            ("Keys", Keys),
            ("Controller", PadNav.Tick),
        };

        private void Update()
        {
            foreach ((string phase, Action act) in Ticks)
            {
                Safe.Run(phase, act);
            }
        }

        private static void Keys()
        {
            Keyboard kb = Keyboard.current;
            // Hit returns false when no keyboard is present, so gamepad bindings still work on
            // their own.
            bool Hit(ConfigEntry<Key> k) => kb != null && Keybinds.Pressed(kb, k);
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return;
            }

            // Assigning a key never fires that key too.
            if (Keybinds.Active)
            {
                Keybinds.Update();
                // Active turning false during Update means a key capture has just finished, so the
                // options tab is flagged as changed.
                if (!Keybinds.Active)
                {
                    OptionsTab.MarkChanged();
                }

                return;
            }

            // Any open text field, console or game menu stops every mod key, so typing never
            // triggers actions.
            if (Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput() || UI.Hud.Typing || Menu.IsVisible())
            {
                return;
            }

            if (Compat.TowerDefenseMode)
            {
                return;
            }

            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return;
            }

            // These three inputs are read before the battle check so that pressing any of them
            // during a battle produces the refusal message.
            bool open = Hit(VccConfig.MenuKey) || PadBinds.Pressed(VccConfig.PadMenu);
            bool comp = Hit(VccConfig.CompendiumKey) || PadBinds.Pressed(VccConfig.PadCompendium);
            bool summonRequested = Hit(VccConfig.SummonKey) || PadBinds.Pressed(VccConfig.PadSummon);
            if (BattleManager.Active)
            {
                if (open || summonRequested || comp) p.Message(MessageHud.MessageType.Center, "Not during a battle.");
                // This return also skips the command, ability, battle and member keys for the
                // whole battle.
                return;
            }
            else
            {
                if (open) CollectorPanel.Toggle();
                else if (comp)
                {
                    // Pressing the compendium key closes the panel only when it is already showing
                    // that tab. From another tab, or from closed, it opens the panel on the
                    // compendium.
                    if (CollectorPanel.Open && CollectorPanel.Tab == CollectorPanel.CompendiumTabIndex) CollectorPanel.Close();
                    else CollectorPanel.Show(CollectorPanel.CompendiumTabIndex);
                }
            }

            // Not over our own windows or theirs, which own the same keys.
            if (UI.Hud.Modal || InventoryGui.IsVisible() || StoreGui.IsVisible()) return;

            if (summonRequested) CompanionManager.Toggle();
            if (Hit(VccConfig.CommandKey) || PadBinds.Pressed(VccConfig.PadCommand)) CompanionManager.CycleMode();
            if (Hit(VccConfig.AbilityKey) || PadBinds.Pressed(VccConfig.PadAbility)) Abilities.UseNext();
            if (Hit(VccConfig.BattleKey) || PadBinds.Pressed(VccConfig.PadBattle)) BattleManager.ChallengeHovered();
            if (Hit(VccConfig.NextMemberKey) || PadBinds.Pressed(VccConfig.PadNextMember)) CompanionManager.CycleMember(1);
            // Previous member has no gamepad binding, only a key.
            if (Hit(VccConfig.PrevMemberKey)) CompanionManager.CycleMember(-1);
        }

        private void OnGUI()
        {
            try
            {
                UI.Hud.Draw();
            }
            catch (Exception ex)
            {
                Safe.Report("Drawing the mod's windows", ex);
                // A draw that fails partway can leave the GUI matrix, color or enabled flag
                // changed. They are reset so later GUI drawing is not skewed.
                GUI.matrix = Matrix4x4.identity;
                GUI.color = Color.white;
                GUI.enabled = true;
            }
        }

        private void OnDestroy()
        {
            // Null-conditional because Awake may have stopped before the Harmony instance was
            // created.
            _harmony?.UnpatchSelf();
        }
    }
}
