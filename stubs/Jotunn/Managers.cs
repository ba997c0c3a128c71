// Stand-in for the Jotunn library's managers (prefabs, items, pieces, skills, commands, fonts, icons, config sync), written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    /// <summary>
    /// Prefab clones and lookups. The host calls RaiseVanillaPrefabsAvailable once the world's
    /// prefabs exist, and RegisterWithGame whenever it makes a new ObjectDB or ZNetScene.
    /// </summary>
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised once the game's own prefabs can be cloned.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _container;

        internal IEnumerable<GameObject> Prefabs => _prefabs.Values;

        /// <summary>Host: registers pending content, raises OnVanillaPrefabsAvailable, registers what the handlers added.</summary>
        public void RaiseVanillaPrefabsAvailable()
        {
            RegisterWithGame();
            foreach (Action handler in OnVanillaPrefabsAvailable?.GetInvocationList() ?? new Delegate[0])
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Main.Log.LogError("OnVanillaPrefabsAvailable handler failed: " + e);
                }
            }
            RegisterWithGame();
        }

        /// <summary>
        /// Host: puts every prefab, item, status effect, recipe and piece added so far into
        /// ObjectDB.instance and ZNetScene.instance (those already there are skipped), and the
        /// console commands into the game's console.
        /// </summary>
        public void RegisterWithGame()
        {
            var zns = ZNetScene.instance;
            if (zns != null)
            {
                foreach (var prefab in Prefabs)
                {
                    AddToScene(zns, prefab);
                }
            }
            ItemManager.Instance.Register(ObjectDB.instance, zns);
            PieceManager.Instance.Register(zns);
            ItemManager.Instance.RegisterRecipes(ObjectDB.instance);
            CommandManager.Instance.Register();
            SynchronizationManager.Instance.Register();
        }

        internal static void AddToScene(ZNetScene zns, GameObject prefab)
        {
            if (zns != null && prefab != null && zns.GetPrefab(prefab.name) == null)
            {
                zns.AddPrefab(prefab);
            }
        }

        /// <summary>A copy of the base prefab, named, parented under an inactive holder out of the world.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var source = GetPrefab(baseName);
            return source == null ? null : CreateClonedPrefab(name, source);
        }

        /// <summary>A copy of the prefab, named, parented under an inactive holder out of the world.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (string.IsNullOrEmpty(name) || prefab == null)
            {
                throw new ArgumentException("CreateClonedPrefab needs a name and a prefab");
            }
            if (_container == null)
            {
                _container = new GameObject("JotunnPrefabs");
                _container.SetActive(false);
                Object.DontDestroyOnLoad(_container);
            }
            var clone = Object.Instantiate(prefab, _container.transform);
            clone.name = name;
            return clone;
        }

        /// <summary>Keeps a prefab for the game's scene (now or when it appears).</summary>
        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                throw new ArgumentNullException(nameof(prefab));
            }
            if (_prefabs.TryGetValue(prefab.name, out var known) && known != null)
            {
                Main.Log.LogWarning($"Prefab '{prefab.name}' was already added");
                return;
            }
            _prefabs[prefab.name] = prefab;
            AddToScene(ZNetScene.instance, prefab);
        }

        /// <summary>An added prefab by name, else a loaded one.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            return _prefabs.TryGetValue(name, out var p) && p != null ? p : Cache.GetPrefab<GameObject>(name);
        }

        /// <summary>Finds loaded prefabs and assets by name.</summary>
        public static class Cache
        {
            /// <summary>The ZNetScene prefab, ObjectDB item or Jotunn clone of that name (or its component), else any loaded object of that type and name.</summary>
            public static T GetPrefab<T>(string name) where T : Object
            {
                if (string.IsNullOrEmpty(name))
                {
                    return null;
                }
                if (typeof(T) == typeof(GameObject) || typeof(Component).IsAssignableFrom(typeof(T)))
                {
                    GameObject go = ZNetScene.instance.OrNull()?.GetPrefab(name).OrNull()
                        ?? ObjectDB.instance.OrNull()?.GetItemPrefab(name).OrNull()
                        ?? ItemManager.Instance.Find(name)
                        ?? PieceManager.Instance.Find(name);
                    if (go != null)
                    {
                        var found = typeof(T) == typeof(GameObject) ? go as T : go.GetComponent(typeof(T)) as T;
                        if (found != null)
                        {
                            return found;
                        }
                    }
                }
                return Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o != null && o.name == name);
            }
        }
    }

    /// <summary>Custom items, recipes and status effects, made known to ObjectDB and ZNetScene.</summary>
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<CustomRecipe> _recipes = new List<CustomRecipe>();
        private readonly List<CustomStatusEffect> _effects = new List<CustomStatusEffect>();

        internal GameObject Find(string name) => _items.FirstOrDefault(i => i.ItemPrefab != null && i.ItemPrefab.name == name)?.ItemPrefab;

        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null || customItem.ItemDrop == null)
            {
                Main.Log.LogError("AddItem: the item has no prefab");
                return false;
            }
            if (Find(customItem.ItemPrefab.name) != null)
            {
                Main.Log.LogWarning($"Item '{customItem.ItemPrefab.name}' was already added");
                return false;
            }
            _items.Add(customItem);
            if (customItem.Recipe != null)
            {
                AddRecipe(customItem.Recipe);
            }
            PrefabManager.Instance.RegisterWithGame();
            return true;
        }

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe == null || _recipes.Any(r => r.Recipe.name == customRecipe.Recipe.name))
            {
                Main.Log.LogWarning($"Recipe '{customRecipe?.Recipe.name}' was already added");
                return false;
            }
            _recipes.Add(customRecipe);
            RegisterRecipes(ObjectDB.instance);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect == null || _effects.Any(e => e.StatusEffect.name == customStatusEffect.StatusEffect.name))
            {
                Main.Log.LogWarning($"Status effect '{customStatusEffect?.StatusEffect.name}' was already added");
                return false;
            }
            _effects.Add(customStatusEffect);
            Register(ObjectDB.instance, ZNetScene.instance);
            return true;
        }

        internal void Register(ObjectDB odb, ZNetScene zns)
        {
            foreach (var item in _items)
            {
                if (odb != null && odb.GetItemPrefab(item.ItemPrefab.name) == null)
                {
                    odb.m_items.Add(item.ItemPrefab);
                }
                PrefabManager.AddToScene(zns, item.ItemPrefab);
            }
            if (odb == null)
            {
                return;
            }
            foreach (var se in _effects)
            {
                if (!odb.m_StatusEffects.Contains(se.StatusEffect))
                {
                    odb.m_StatusEffects.Add(se.StatusEffect);
                }
            }
        }

        internal void RegisterRecipes(ObjectDB odb)
        {
            if (odb == null)
            {
                return;
            }
            foreach (var r in _recipes)
            {
                if (!odb.m_recipes.Contains(r.Recipe) && r.Resolve())
                {
                    odb.m_recipes.Add(r.Recipe);
                }
            }
        }
    }

    /// <summary>Custom build pieces: into ZNetScene and their piece table.</summary>
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        internal GameObject Find(string name) => _pieces.FirstOrDefault(p => p.PiecePrefab != null && p.PiecePrefab.name == name)?.PiecePrefab;

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null)
            {
                Main.Log.LogError("AddPiece: the piece has no prefab");
                return false;
            }
            if (Find(customPiece.PiecePrefab.name) != null)
            {
                Main.Log.LogWarning($"Piece '{customPiece.PiecePrefab.name}' was already added");
                return false;
            }
            _pieces.Add(customPiece);
            Register(ZNetScene.instance);
            return true;
        }

        /// <summary>The piece table prefab of that name.</summary>
        public PieceTable GetPieceTable(string name) => PrefabManager.Cache.GetPrefab<PieceTable>(name);

        internal void Register(ZNetScene zns)
        {
            foreach (var p in _pieces)
            {
                PrefabManager.AddToScene(zns, p.PiecePrefab);
                if (!p.Resolved && ObjectDB.instance != null)
                {
                    p.Piece.m_craftingStation = Lookup.Station(p.Config.CraftingStation, p.PiecePrefab.name);
                    p.Piece.m_resources = Lookup.Requirements(p.Config.Requirements, p.PiecePrefab.name);
                    p.Resolved = true;
                }
                var table = string.IsNullOrEmpty(p.PieceTable) ? null : GetPieceTable(p.PieceTable);
                if (table != null && !table.m_pieces.Contains(p.PiecePrefab))
                {
                    table.m_pieces.Add(p.PiecePrefab);
                }
            }
        }
    }

    /// <summary>Custom skills: a new skill type each, known to every player's Skills.</summary>
    public class SkillManager
    {
        public static SkillManager Instance { get; } = new SkillManager();

        private readonly Dictionary<Skills.SkillType, Skills.SkillDef> _skills = new Dictionary<Skills.SkillType, Skills.SkillDef>();
        private bool _patched;

        /// <summary>Adds the skill (once per identifier) and returns its type.</summary>
        public Skills.SkillType AddSkill(SkillConfig skillConfig)
        {
            if (string.IsNullOrEmpty(skillConfig?.Identifier))
            {
                throw new ArgumentException("A skill needs an identifier");
            }
            int id = skillConfig.Identifier.GetStableHashCode() & int.MaxValue;
            var type = (Skills.SkillType)(id < 1000 ? id + 1000 : id);
            if (!_skills.ContainsKey(type))
            {
                _skills[type] = new Skills.SkillDef
                {
                    m_skill = type,
                    m_description = skillConfig.Description ?? "",
                    m_increseStep = skillConfig.IncreaseStep,
                };
                Localization.instance.AddWord("skill_" + (int)type, skillConfig.Name ?? skillConfig.Identifier);
            }
            if (!_patched)
            {
                _patched = true;
                new Harmony(Main.ModGuid + ".skills").Patch(AccessTools.Method(typeof(Skills), "Awake"),
                    postfix: new HarmonyMethod(typeof(SkillManager), nameof(AddDefs)));
            }
            foreach (var s in Object.FindObjectsByType<Skills>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                AddDefs(s);
            }
            return type;
        }

        /// <summary>The skill's definition (shared by every player), or null.</summary>
        public Skills.SkillDef GetSkill(Skills.SkillType skillType) => _skills.TryGetValue(skillType, out var def) ? def : null;

        private static void AddDefs(Skills __instance)
        {
            foreach (var def in Instance._skills.Values)
            {
                if (!__instance.m_skills.Contains(def))
                {
                    __instance.m_skills.RemoveAll(d => d.m_skill == def.m_skill);
                    __instance.m_skills.Add(def);
                }
            }
        }
    }

    /// <summary>Console commands, run through the game's console.</summary>
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrEmpty(cmd.Name))
            {
                throw new ArgumentException("A console command needs a name");
            }
            if (_commands.Any(c => string.Equals(c.Name, cmd.Name, StringComparison.OrdinalIgnoreCase)))
            {
                Main.Log.LogWarning($"Console command '{cmd.Name}' was already added");
                return;
            }
            _commands.Add(cmd);
            Register();
        }

        internal void Register()
        {
            foreach (var cmd in _commands)
            {
                if (!Terminal.commands.ContainsKey(cmd.Name.ToLowerInvariant()))
                {
                    var c = cmd;
                    new Terminal.ConsoleCommand(c.Name, c.Help, args => c.Run(args.Args.Skip(1).ToArray()), c.IsCheat);
                }
            }
        }
    }

    /// <summary>The game's fonts, looked up by asset name.</summary>
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        private Font _averia, _averiaBold, _norse, _norseBold;

        public Font AveriaSerif => _averia = Known(_averia, "AveriaSerifLibre-Regular");
        public Font AveriaSerifBold => _averiaBold = Known(_averiaBold, "AveriaSerifLibre-Bold");
        public Font Norse => _norse = Known(_norse, "Norse");
        public Font NorseBold => _norseBold = Known(_norseBold, "Norsebold");

        private static Font Known(Font font, string name) => font != null ? font : PrefabManager.Cache.GetPrefab<Font>(name);
    }

    /// <summary>Icon renders. Nothing is rendered here: every request gives a blank sprite of the asked size.</summary>
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        /// <summary>What to render and how big.</summary>
        public class RenderRequest
        {
            public GameObject Target { get; }
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public Quaternion Rotation { get; set; } = Quaternion.identity;

            public RenderRequest(GameObject target)
            {
                Target = target;
            }
        }

        public Sprite Render(GameObject target, Quaternion rotation) => Render(new RenderRequest(target) { Rotation = rotation });

        public Sprite Render(RenderRequest renderRequest)
        {
            if (renderRequest?.Target == null)
            {
                throw new ArgumentException("Render needs a target");
            }
            // Only an empty texture of the asked size is made and nothing is ever drawn to it, so
            // the sprite carries no picture of the target. Jotunn instead renders the target
            // prefab with a camera into the sprite's texture.
            var tex = new Texture2D(renderRequest.Width, renderRequest.Height, TextureFormat.RGBA32, false);
            var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            sprite.name = renderRequest.Target.name;
            return sprite;
        }
    }

    /// <summary>
    /// Config sync: admin-only settings of managed plug-ins go to every peer through a routed RPC.
    /// The host may set PlayerIsAdmin for a client.
    /// </summary>
    public class SynchronizationManager
    {
        private const string Rpc = "JotunnConfigSync";

        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        private readonly Dictionary<ConfigEntryBase, string> _sent = new Dictionary<ConfigEntryBase, string>();
        private ZRoutedRpc _registeredOn;
        private bool _admin;

        /// <summary>True on the server (and in a local game), or when the host made this player an admin.</summary>
        public bool PlayerIsAdmin
        {
            get => _admin || ZNet.instance == null || ZNet.instance.IsServer();
            set => _admin = value;
        }

        internal void Register()
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc != null && rpc != _registeredOn)
            {
                _registeredOn = rpc;
                rpc.Register<ZPackage>(Rpc, Receive);
            }
        }

        private static bool IsAdminOnly(ConfigEntryBase e)
            => e.Description?.Tags?.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly) == true;

        /// <summary>Whether this plug-in's config has server-owned (admin-only) settings.</summary>
        private bool ShouldManageConfig(BaseUnityPlugin plugin) => plugin != null && plugin.Config.Any(kv => IsAdminOnly(kv.Value));

        private IEnumerable<BaseUnityPlugin> Managed()
            => Chainloader.PluginInfos.Values.Select(i => i?.Instance).Where(p => p != null && ShouldManageConfig(p));

        /// <summary>Sends the admin-only settings changed since the last send to every peer.</summary>
        private void SynchronizeChangedConfig()
        {
            Register();
            foreach (var plugin in Managed())
            {
                var changed = plugin.Config.Where(kv => IsAdminOnly(kv.Value))
                    .Where(kv => !_sent.TryGetValue(kv.Value, out var s) || s != kv.Value.GetSerializedValue())
                    .ToList();
                if (changed.Count == 0 || ZRoutedRpc.instance == null)
                {
                    continue;
                }
                var pkg = new ZPackage();
                pkg.Write(plugin.Info.Metadata.GUID);
                pkg.Write(changed.Count);
                foreach (var kv in changed)
                {
                    string value = kv.Value.GetSerializedValue();
                    _sent[kv.Value] = value;
                    pkg.Write(kv.Key.Section);
                    pkg.Write(kv.Key.Key);
                    pkg.Write(value);
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, pkg);
            }
        }

        private void Receive(long sender, ZPackage pkg)
        {
            string guid = pkg.ReadString();
            int n = pkg.ReadInt();
            Chainloader.PluginInfos.TryGetValue(guid, out var info);
            for (int i = 0; i < n; i++)
            {
                var def = new ConfigDefinition(pkg.ReadString(), pkg.ReadString());
                string value = pkg.ReadString();
                var entry = info?.Instance?.Config.FirstOrDefault(kv => kv.Key.Equals(def)).Value;
                if (entry != null && IsAdminOnly(entry))
                {
                    _sent[entry] = value;
                    entry.SetSerializedValue(value);
                }
            }
        }
    }
}
