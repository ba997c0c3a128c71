using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using VCC.Battle;
using VCC.Catching;
using VCC.Companions;
using VCC.Core;
using VCC.Data;
using VCC.UI;
using VccHost;

namespace VCC.Tests
{
    /// <summary>
    /// The world and the plug-in, booted once per test process through the host's own code, and the
    /// lines a player types into it.
    /// </summary>
    public static class Play
    {
        static readonly object Gate = new object();
        static bool s_booted;

        /// <summary>The host's data folder (config, plug-in data, saved character).</summary>
        public static string DataDir
        {
            get { Boot(); return World.DataDir; }
        }

        /// <summary>Boots the world once, with dev commands on.</summary>
        public static void Boot()
        {
            lock (Gate)
            {
                if (s_booted) return;
                s_booted = true;
                string dir = Path.Combine(Path.GetTempPath(), "vcc-tests-" + Guid.NewGuid().ToString("N"));
                World.Boot(dir);
                World.RunLine("devcommands");
            }
        }

        /// <summary>Runs each line as the player types it and returns everything shown.</summary>
        public static string Run(params string[] lines)
        {
            Boot();
            var all = new System.Text.StringBuilder();
            foreach (string line in lines) all.Append(World.RunLine(line));
            return all.ToString();
        }

        /// <summary>A creature spawned in front of the player and caught with the console's catch: its new Party entry.</summary>
        public static RosterEntry Catch(string prefab, int level)
        {
            var before = Roster.Entries.Select(e => e.id).ToHashSet();
            Run($"vcc spawn {prefab} {level}", "vcc catch", "/wait 6");
            RosterEntry got = Roster.Entries.FirstOrDefault(e => !before.Contains(e.id));
            Xunit.Assert.Equal(prefab, got?.prefab);
            return got;
        }

        /// <summary>Runs frames (a quarter second at a time) until the condition holds or the time is up.</summary>
        public static bool Until(Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds && !done(); t += 0.25f) Run("/wait 0.25");
            return done();
        }

        /// <summary>
        /// The world as a test may expect it, whatever the tests before it left: alive and landed at the start
        /// (0, 0, 4), facing north, whole, on foot, with empty bags and nothing equipped; no battle (and its calm
        /// waited out), no window, menu, text box, key binding or pad; an empty Party and battle team; no
        /// creature about but the champions, nothing lying on the ground; the world's spawns paused (a test that
        /// wants them turns them on with <see cref="Spawns"/>); every setting at its default; no forced catch
        /// roll, no data override; Hugin's tips and the toasts unseen.
        /// </summary>
        public static void Fresh()
        {
            Boot();
            Player me = Player.m_localPlayer;
            Until(() => !me.IsDead() && !me.IsTeleporting(), 10f);
            if (VTD.Mode.ModeController.Active) Run("/td off");
            if (BattleManager.Active) Run("vcc battle end");
            Until(() => !BattleManager.Active, 10f);
            Spawns(false);
            CatchResolver.NextForced = null;
            foreach (string table in new[] { "abilities", "bands", "champions", "creatures", "items", "mounts", "moves", "stats" })
            {
                string file = Path.Combine(VccLog.DataDir, table + ".json");
                if (!File.Exists(file)) continue;
                File.Delete(file);
                Run("vcc reload");
            }
            foreach (var kv in Plugin.Instance.Config.ToList())
            {
                if (!Equals(kv.Value.BoxedValue, kv.Value.DefaultValue)) kv.Value.BoxedValue = kv.Value.DefaultValue;
            }

            // Windows: a key being named, the den and the wares, the Collector's searches, picks and tab, the menu.
            if (Keybinds.Active) Keybinds.Cancel();
            WaresPanel.Close();
            Run("vcc ui guide", "vcc ui search", "vcc ui options all", "vcc ui search", "vcc ui party", "vcc ui search", "vcc ui pick", "vcc ui close");
            if (TextInput.IsVisible()) TextInput.instance.Hide();
            if (Menu.IsVisible()) Menu.instance.Hide();
            if (global::Console.IsVisible()) global::Console.instance.m_visible = false;
            if (Minimap.instance != null) Minimap.instance.m_inTextInput = false;
            if (Chat.instance != null) Chat.instance.m_focused = false;
            EngineLoop.UnplugGamepad();

            // On foot, nobody out, an empty Party and team.
            if (me.GetDoodadController() != null) me.StopDoodadControl();
            if (me.IsAttached()) me.AttachStop();
            Run("vcc roster clear");
            foreach (string id in BattleTeam.Ids.ToList()) BattleTeam.Remove(id);
            Until(() => CompanionManager.OutCount == 0, 5f);

            // Nobody about but the champions, nothing on the ground.
            foreach (Character c in Character.GetAllCharacters().Where(c => c != null && !c.IsPlayer() && c.GetComponent<ChampionNpc>() == null).ToList())
            {
                ZNetScene.instance.Destroy(c.gameObject);
            }
            foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.transform.parent == null && d.m_nview != null && d.m_nview.IsValid()))
            {
                ZNetScene.instance.Destroy(d.gameObject);
            }

            // Whole, bare-handed, empty bags, at the start, facing north.
            me.UnequipAllItems();
            Inventory bag = me.GetInventory();
            foreach (ItemDrop.ItemData item in bag.GetAllItems().ToList()) bag.RemoveItem(item);
            me.GetSEMan().RemoveAllStatusEffects(true);
            me.SetHealth(me.GetMaxHealth());
            me.m_pushForce = Vector3.zero;
            me.transform.position = new Vector3(0f, 0f, 4f);
            me.transform.rotation = Quaternion.identity;
            me.SetLookDir(Vector3.forward);

            // Tips and toasts as a new character has them.
            HuginTips.Reset();
            const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Static;
            object queued = typeof(Toasts).GetField("_queue", hidden)?.GetValue(null);
            queued?.GetType().GetMethod("Clear")?.Invoke(queued, null);
            typeof(Toasts).GetField("_now", hidden)?.SetValue(null, null);
            Run("/wait 0.1");
            // The calm after a battle, in which no battle starts on its own.
            if (BattleManager.CalmUntil > Time.time) Run(FormattableString.Invariant($"/wait {BattleManager.CalmUntil - Time.time + 0.05f:0.00}"));
        }

        /// <summary>Runs or pauses the world's spawn systems.</summary>
        public static void Spawns(bool on)
        {
            foreach (SpawnSystem s in SpawnSystem.m_instances) s.enabled = on;
        }
    }
}
