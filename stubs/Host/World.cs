// The host's part: a stand-in for the game's and the loader's startup and the player's hands, written from this project's callers.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace VccHost
{
    /// <summary>
    /// The world and the plug-in, booted once per process as the game and BepInEx do, and the lines a
    /// player types: plain lines go to the game console, lines starting with '/' are the player's hands.
    /// </summary>
    public static class World
    {
        /// <summary>The folder of the config, the plug-in's data folder and the saved character.</summary>
        public static string DataDir { get; private set; }

        /// <summary>True once /quit has logged out.</summary>
        public static bool Quit { get; private set; }

        static Tee s_out;

        /// <summary>
        /// Builds the world, loads every plug-in of VCC.dll, raises OnVanillaPrefabsAvailable, runs
        /// Game.Start, spawns the locations, the saved world (unless joining another's) and the local
        /// player (loading the saved character of that name).
        /// </summary>
        public static void Boot(string dataDir, bool towerDefense = false, string name = null, bool joining = false)
        {
            if (s_out != null) throw new InvalidOperationException("The world boots once per process.");
            s_out = new Tee(System.Console.Out);
            System.Console.SetOut(s_out);
            DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(DataDir);
            Paths.ConfigPath = DataDir;

            Assembly vcc = Assembly.Load("VCC");
            Content.Build(vcc);
            if (towerDefense) LoadPlugins(typeof(VTD.TowerDefensePlugin).Assembly);
            LoadPlugins(vcc);
            Jotunn.Managers.PrefabManager.Instance.RaiseVanillaPrefabsAvailable();

            // One file per character, by its name; a new one takes the name given.
            var profile = new PlayerProfile(Path.Combine(DataDir, "characters", (name ?? "player").ToLowerInvariant() + ".fch"));
            if (!profile.Load() && name != null) profile.m_playerName = name;
            var game = new GameObject("_Game").AddComponent<Game>();
            game.m_playerProfile = profile;
            Frames(1);

            ZoneSystem.instance.PlaceLocations();
            ZoneSystem.instance.SpawnLocations();
            if (!joining) LoadWorld();
            Vector3 at = profile.m_logoutPoint != Vector3.zero ? profile.m_logoutPoint : new Vector3(0f, 0f, 4f);
            game.SpawnPlayer(at);
            Frames(1);
            System.Console.WriteLine($"[Host] World ready; data folder {DataDir}");
        }

        static string WorldFile => Path.Combine(DataDir, "worlds", "world.db");

        // The game's world save, the server's alone: the network time and every persistent ZDO, written as the link writes one.
        static void SaveWorld()
        {
            if (!ZNet.instance.IsServer()) return;
            var pkg = new ZPackage();
            pkg.Write(ZNet.instance.m_netTime);
            ZDO[] kept = ZDOMan.instance.m_objectsByID.Values.Where(z => z.Persistent).ToArray();
            pkg.Write(kept.Length);
            foreach (ZDO zdo in kept) zdo.Serialize(pkg);
            Directory.CreateDirectory(Path.GetDirectoryName(WorldFile));
            File.WriteAllBytes(WorldFile, pkg.GetArray());
        }

        // The saved world: its time, and its objects made from their prefabs where they were, owned by this peer.
        static void LoadWorld()
        {
            if (!File.Exists(WorldFile)) return;
            var pkg = new ZPackage(File.ReadAllBytes(WorldFile));
            ZNet.instance.m_netTime = pkg.ReadDouble();
            for (int n = pkg.ReadInt(); n > 0; n--)
            {
                var zdo = new ZDO();
                zdo.Deserialize(pkg);
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.m_objectsByID[zdo.m_uid] = zdo;
                ZNetScene.instance.CreateObject(zdo);
            }
        }

        // BepInEx: every BaseUnityPlugin type goes onto its own GameObject, recorded in Chainloader.PluginInfos.
        static void LoadPlugins(Assembly asm)
        {
            foreach (Type t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
                var go = new GameObject(meta.Name);
                Object.DontDestroyOnLoad(go);
                go.AddComponent(t);
            }
        }

        /// <summary>Runs n frames.</summary>
        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) EngineLoop.Frame();
        }

        /// <summary>Runs one line as the player types it; prints and returns everything shown meanwhile.</summary>
        public static string RunLine(string line)
        {
            s_out.Clear();
            try
            {
                line = (line ?? "").Trim();
                if (line.StartsWith("/")) Hands(line);
                else if (line.Length > 0)
                {
                    Console.instance.TryRunCommand(line, false, false);
                    Frames(1);
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("[Host] " + line + " failed: " + e);
            }
            return s_out.Kept;
        }

        // The player's hands: each line calls what the game itself would call.
        static void Hands(string line)
        {
            string[] w = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string arg = w.Length > 1 ? w[1].Trim() : "";
            switch (w[0].ToLowerInvariant())
            {
                case "/wait":
                    EngineLoop.Run(float.Parse(arg.Length > 0 ? arg : "1", CultureInfo.InvariantCulture));
                    break;
                case "/key":
                case "/hold":
                case "/release":
                    // One press, or the key kept down from /hold until /release.
                    if (arg.Length == 1 && char.IsDigit(arg[0])) arg = "Digit" + arg;
                    if (!Enum.TryParse(arg, true, out Key key))
                    {
                        System.Console.WriteLine("[Host] no key named '" + arg + "'");
                        break;
                    }
                    if (w[0] == "/hold") EngineLoop.Hold(key);
                    else if (w[0] == "/release") EngineLoop.Release(key);
                    else EngineLoop.Press(key);
                    Frames(2);
                    break;
                case "/click":
                case "/rclick":
                    // "@X,Y": a click at that screen point (a picture with no text, such as a lock).
                    string[] point = arg.StartsWith("@") ? arg.Substring(1).Split(',') : null;
                    if (point != null && point.Length == 2 && float.TryParse(point[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float cx)
                        && float.TryParse(point[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float cy))
                    {
                        EngineLoop.MousePosition = new Vector2(cx, cy);
                        EngineLoop.Click("", w[0] == "/rclick" ? 1 : 0);
                        Frames(2);
                        break;
                    }
                    // The exact text, else the first drawn text that starts with it ("Party" for "Party (0)").
                    DrawnText hit = EngineLoop.Screen.FirstOrDefault(d => d.Text == arg) ?? EngineLoop.Screen.FirstOrDefault(d => d.Text.StartsWith(arg));
                    if (hit == null) System.Console.WriteLine("[Host] nothing drawn reads '" + arg + "'");
                    EngineLoop.Click(hit?.Text ?? arg, w[0] == "/rclick" ? 1 : 0);
                    Frames(2);
                    break;
                case "/scroll":
                    // The mouse wheel, N notches (positive: toward the player, down a list, the camera out).
                    EngineLoop.Scroll(float.Parse(arg.Length > 0 ? arg : "1", CultureInfo.InvariantCulture));
                    Frames(2);
                    break;
                case "/type":
                    // The game's own text box takes the line as typed and entered; otherwise the keyboard's text stream gets it.
                    if (TextInput.IsVisible()) TextInput.instance.Submit(arg);
                    else EngineLoop.TypeText(arg);
                    Frames(2);
                    break;
                case "/pad":
                    // A gamepad is plugged in.
                    EngineLoop.PlugGamepad();
                    Frames(1);
                    break;
                case "/button":
                {
                    // Pad controls pressed together ("leftTrigger+buttonNorth"): for one frame, or held N seconds ("rightStick/down 1").
                    string[] bw = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    string[] names = bw.Length > 0 ? bw[0].Split('+') : new string[0];
                    float hold = bw.Length > 1 ? float.Parse(bw[1], CultureInfo.InvariantCulture) : 0f;
                    if (names.Length == 0 || !names.All(n => hold > 0f ? EngineLoop.HoldButton(n) : EngineLoop.PressButton(n)))
                        System.Console.WriteLine("[Host] no pad button '" + arg + "' (plug one in with /pad)");
                    if (hold > 0f)
                    {
                        EngineLoop.Run(hold);
                        foreach (string n in names) EngineLoop.ReleaseButton(n);
                    }
                    Frames(2);
                    break;
                }
                case "/screen":
                    foreach (DrawnText d in EngineLoop.Screen)
                    {
                        System.Console.WriteLine(FormattableString.Invariant($"  {d.Kind} ({d.Rect.x:0},{d.Rect.y:0},{d.Rect.width:0},{d.Rect.height:0}) {d.Text}"));
                    }
                    // The HUD's own texts and pictures (nameplates and what hangs on them), by their place in the hierarchy.
                    foreach (var g in Object.FindObjectsByType<UnityEngine.UI.Graphic>(FindObjectsSortMode.InstanceID))
                    {
                        string shown = g is TMPro.TMP_Text t ? System.Text.RegularExpressions.Regex.Replace(t.text, "<[^<>]*>", "")
                            : g is UnityEngine.UI.Image i && i.sprite != null ? "[" + i.sprite.name + "]" : "";
                        if (g.enabled && shown.Length > 0) System.Console.WriteLine("  Hud (" + HudPath(g.transform) + ") " + shown);
                    }
                    // The HUD's status effects with their time left; the inventory's armor and carry limit.
                    foreach (StatusEffect se in Player.m_localPlayer?.GetSEMan().GetStatusEffects() ?? new System.Collections.Generic.List<StatusEffect>())
                    {
                        System.Console.WriteLine("  Effect " + Localization.instance.Localize(se.m_name) + (se.m_ttl > 0f ? FormattableString.Invariant($" {se.m_ttl - se.m_time:0}s") : ""));
                    }
                    if (Player.m_localPlayer != null)
                        System.Console.WriteLine(FormattableString.Invariant($"  Inventory armor {Player.m_localPlayer.GetBodyArmor():0.#}, carry limit {Player.m_localPlayer.GetMaxCarryWeight():0}"));
                    break;
                case "/equip":
                    Equip(arg);
                    break;
                case "/build":
                {
                    // The hammer: its piece table's piece of that name, placed on the ground two metres ahead.
                    Player me = Player.m_localPlayer;
                    PieceTable table = ZNetScene.instance.GetPrefab("_HammerPieceTable")?.GetComponent<PieceTable>();
                    Piece piece = table?.m_pieces.FirstOrDefault(g => g != null && g.name == arg)?.GetComponent<Piece>();
                    if (me == null || piece == null)
                    {
                        System.Console.WriteLine("[Host] the hammer has no piece '" + arg + "'");
                        break;
                    }
                    Vector3 at = me.transform.position + me.transform.forward * 2f;
                    at.y = ZoneSystem.instance.GetGroundHeight(at);
                    System.Console.WriteLine(me.PlacePiece(piece, at, me.transform.rotation) ? "[Host] built " + arg : "[Host] can't build " + arg + " here");
                    Frames(1);
                    break;
                }
                case "/craft":
                {
                    // The crafting panel: it lists the item's recipes from ObjectDB while they are enabled (the one whose
                    // requirements are at hand first), and its craft button makes the one picked.
                    Player me = Player.m_localPlayer;
                    Recipe recipe = ObjectDB.instance.m_recipes.Where(r => r.m_enabled && r.m_item != null && r.m_item.gameObject.name == arg)
                        .OrderBy(r => me.HaveRequirements(r) ? 0 : 1).FirstOrDefault();
                    if (recipe == null) System.Console.WriteLine("[Host] the crafting panel lists no recipe for '" + arg + "'");
                    else InventoryGui.instance.DoCrafting(me, recipe);
                    Frames(1);
                    break;
                }
                case "/look":
                    Look(arg);
                    break;
                case "/attack":
                {
                    // The attack button: the wielded weapon's attack at what the crosshair names.
                    Player me = Player.m_localPlayer;
                    if (me == null || !me.StartAttack(me.GetHoverCreature(), arg == "alt"))
                    {
                        System.Console.WriteLine("[Host] no attack started");
                    }
                    Frames(1);
                    break;
                }
                case "/use":
                {
                    // The use key on what the crosshair names.
                    Player me = Player.m_localPlayer;
                    if (arg.Length > 0 && arg != "alt")
                    {
                        // "/use ITEM": the hotbar's use of an inventory item (Humanoid.UseItem), offered to what the crosshair names first.
                        ItemDrop.ItemData held = me?.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == arg);
                        if (held == null) System.Console.WriteLine("[Host] no '" + arg + "' in the inventory");
                        else me.UseItem(null, held, false);
                        Frames(1);
                        break;
                    }
                    if (me != null && me.GetDoodadController() != null)
                    {
                        // Riding or steering: the use key lets go of it.
                        me.StopDoodadControl();
                        Frames(1);
                        break;
                    }
                    GameObject at = me?.GetHoverObject();
                    if (at == null) System.Console.WriteLine("[Host] nothing to use here");
                    else if (!me.Interact(at, false, arg == "alt")) System.Console.WriteLine("[Host] " + Utils.GetPrefabName(at) + " did nothing");
                    Frames(1);
                    break;
                }
                case "/consume":
                {
                    // The hotbar's use of a consumable: Player.ConsumeItem with the inventory's item.
                    Player me = Player.m_localPlayer;
                    ItemDrop.ItemData item = me?.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == arg);
                    if (item == null) System.Console.WriteLine("[Host] no '" + arg + "' in the inventory");
                    else if (!me.ConsumeItem(me.GetInventory(), item)) System.Console.WriteLine("[Host] not used");
                    Frames(1);
                    break;
                }
                case "/sleep":
                    // A bed: lie down, the night passes, wake up.
                    Player.m_localPlayer?.SetSleeping(true);
                    Frames(1);
                    Player.m_localPlayer?.SetSleeping(false);
                    Frames(1);
                    break;
                case "/goto":
                {
                    // A distant teleport (a portal) to X Z on the ground.
                    string[] xz = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    Player me = Player.m_localPlayer;
                    if (xz.Length < 2 || me == null) break;
                    var to = new Vector3(float.Parse(xz[0], CultureInfo.InvariantCulture), 0f, float.Parse(xz[1], CultureInfo.InvariantCulture));
                    if (!me.TeleportTo(to, me.transform.rotation, true)) System.Console.WriteLine("[Host] can't teleport now");
                    Frames(1);
                    break;
                }
                case "/die":
                {
                    // A killing blow on the player, through the game's damage path.
                    Player me = Player.m_localPlayer;
                    var blow = new HitData();
                    blow.m_damage.m_damage = me != null ? me.GetMaxHealth() * 10f : 0f;
                    me?.Damage(blow);
                    Frames(1);
                    break;
                }
                case "/td" when arg.StartsWith("arena "):
                {
                    // The other plug-in's arena creature, three metres ahead, its ZDO marked with its role from the start.
                    Player me = Player.m_localPlayer;
                    GameObject prefab = ZNetScene.instance.GetPrefab(arg.Substring(6).Trim());
                    if (me == null || prefab?.GetComponent<Character>() == null)
                    {
                        System.Console.WriteLine("[Host] no creature '" + arg.Substring(6).Trim() + "'");
                        break;
                    }
                    Vector3 at = me.transform.position + me.transform.forward * 3f;
                    at.y = ZoneSystem.instance.GetGroundHeight(at);
                    Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<ZNetView>().GetZDO().Set("vtd_role".GetStableHashCode(), 1);
                    System.Console.WriteLine("[Host] arena " + prefab.name);
                    Frames(1);
                    break;
                }
                case "/td":
                    // The other plug-in's own switch into and out of its mode.
                    VTD.Mode.ModeController.Active = arg == "on";
                    System.Console.WriteLine("[Host] Tower Defense mode " + (VTD.Mode.ModeController.Active ? "on" : "off"));
                    Frames(1);
                    break;
                case "/save":
                    Game.instance.SavePlayerProfile(false);
                    SaveWorld();
                    System.Console.WriteLine("[Host] Saved");
                    break;
                case "/quit":
                    Game.instance.Logout();
                    Frames(1);
                    SaveWorld();
                    Quit = true;
                    break;
                default:
                    System.Console.WriteLine("[Host] unknown line: " + w[0]);
                    break;
            }
        }

        static string HudPath(Transform t) => t.parent == null || t.parent.parent == null ? t.name : HudPath(t.parent) + "/" + t.name;

        // Equips (or takes off) the inventory item with this prefab id (or shown name), as the inventory's use does.
        static void Equip(string id)
        {
            Player me = Player.m_localPlayer;
            ItemDrop.ItemData item = me?.GetInventory().GetAllItems().FirstOrDefault(i => (i.m_dropPrefab != null && i.m_dropPrefab.name == id)
                || Localization.instance.Localize(i.m_shared.m_name) == id);
            if (item == null)
            {
                System.Console.WriteLine("[Host] no '" + id + "' in the inventory");
                return;
            }
            // As the inventory's use does: a worn item comes off.
            string did = me.IsItemEquiped(item) ? "took off " : me.EquipItem(item) ? "equipped " : "can't equip ";
            if (did == "took off ") me.UnequipItem(item);
            System.Console.WriteLine("[Host] " + did + Localization.instance.Localize(item.m_shared.m_name));
            Frames(1);
        }

        // Turns the player to face the nearest living character (else the nearest other world object) with this
        // prefab or shown name; the crosshair then names it, as the game's hover does.
        static void Look(string name)
        {
            Player me = Player.m_localPlayer;
            Character target = Character.GetAllCharacters()
                .Where(c => c != null && c != me && !c.IsDead()
                    && (Utils.GetPrefabName(c.gameObject) == name || Localization.instance.Localize(c.m_name) == name))
                .OrderBy(c => Vector3.Distance(c.transform.position, me.transform.position)).FirstOrDefault();
            GameObject thing = target != null ? target.gameObject : Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Select(v => v.gameObject)
                .Where(g => g != me.gameObject && (Utils.GetPrefabName(g) == name
                    || g.GetComponents<MonoBehaviour>().OfType<Hoverable>().Any(h => Localization.instance.Localize(h.GetHoverName()) == name)))
                .OrderBy(g => Vector3.Distance(g.transform.position, me.transform.position)).FirstOrDefault();
            if (thing == null)
            {
                System.Console.WriteLine("[Host] no '" + name + "' around");
                return;
            }
            me.SetLookDir((target != null ? target.GetCenterPoint() : thing.transform.position) - me.GetEyePoint());
            Frames(1);
            Character aimed = me.GetHoverCreature();
            GameObject hover = me.GetHoverObject();
            string shown = target != null ? (aimed != null ? Localization.instance.Localize(aimed.m_name) : "nothing")
                : hover != null ? Utils.GetPrefabName(hover) : "nothing";
            System.Console.WriteLine(FormattableString.Invariant($"[Host] looking at {shown} ({Vector3.Distance(thing.transform.position, me.transform.position):0.0} m)"));
            // The crosshair's text: the hover text of what the player looks at.
            Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
            if (hoverable != null) System.Console.WriteLine("[Hover] " + hoverable.GetHoverText().Replace("\n", " | "));
        }

        /// <summary>Standard output, also kept so RunLine can return what a line printed.</summary>
        sealed class Tee : TextWriter
        {
            readonly TextWriter m_inner;
            readonly StringBuilder m_kept = new StringBuilder();

            public Tee(TextWriter inner)
            {
                m_inner = inner;
            }

            public override Encoding Encoding => m_inner.Encoding;
            public string Kept => m_kept.ToString();
            public void Clear() => m_kept.Clear();

            public override void Write(char value)
            {
                m_kept.Append(value);
                m_inner.Write(value);
            }

            public override void Write(string value)
            {
                m_kept.Append(value);
                m_inner.Write(value);
            }

            public override void Flush() => m_inner.Flush();
        }
    }
}
