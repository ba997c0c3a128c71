// The host's part: the small world it builds from the stand-ins (the game's scene and content), written from this project's callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Biome = Heightmap.Biome;
using ItemType = ItemDrop.ItemData.ItemType;

namespace VccHost
{
    /// <summary>The game's scene objects and prefabs: creatures, items, pieces, effects, locations, the spawn system.</summary>
    static class Content
    {
        static Transform s_prefabs;
        static Sprite s_icon;

        // Wild creatures: prefab, the band they spawn in (by order in bands.json), base health, faction, attack items, an animal's AI.
        static readonly (string prefab, int band, float hp, Character.Faction faction, string[] items, bool animal)[] Wild =
        {
            ("Boar", 0, 10f, Character.Faction.AnimalsVeg, new[] { "boar_base_attack" }, false),
            ("Neck", 0, 5f, Character.Faction.AnimalsVeg, new string[0], false),
            ("Deer", 0, 10f, Character.Faction.AnimalsVeg, new string[0], true),
            ("Greydwarf", 1, 40f, Character.Faction.ForestMonsters, new[] { "Greydwarf_throw" }, false),
            ("Greyling", 1, 20f, Character.Faction.ForestMonsters, new string[0], false),
            ("Lox", 2, 1000f, Character.Faction.PlainsMonsters, new string[0], false),
            ("Goblin", 2, 150f, Character.Faction.PlainsMonsters, new[] { "GoblinTorch" }, false),
        };

        static readonly string[] Materials =
        {
            "Wood", "Resin", "LeatherScraps", "Amber", "Crystal", "Dandelion", "Feathers", "Ruby", "AmberPearl",
            "SilverNecklace", "Barley", "Wisp", "SaddleLox", "ChickenEgg",
        };

        static readonly string[] Effects =
        {
            "vfx_lootspawn", "fx_StaffShield_Hit", "fx_creature_tamed", "fx_guardstone_permitted_removed", "fx_guardstone_activate",
            "fx_guardstone_permitted_add", "vfx_Potion_health_medium", "sfx_bombdynamite_drop", "sfx_build_hammer_crystal",
            "sfx_chest_close", "sfx_staff_elder_burst", "sfx_WishbonePing_closer",
        };

        public static void Build(Assembly vcc)
        {
            Game.CreateScene();
            if (ObjectDB.instance == null) new GameObject("_ObjectDB").AddComponent<ObjectDB>();
            var root = new GameObject("_Prefabs");
            root.SetActive(false);
            s_prefabs = root.transform;
            s_icon = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));

            // One biome ring per band, from the origin out.
            JArray bands = (JArray)JObject.Parse(Embedded(vcc, "bands.json"))["biomes"];
            Biome[] biomes = bands.Select(b => Enum.Parse<Biome>((string)b["biome"], true)).ToArray();
            // The game picks biomes from its world generator's noise and the distance from the
            // centre, not from a list. Here bands.json alone decides them, and the Math.Min calls
            // below put any band past the end of the list into its last ring.
            Heightmap.s_biomeRings = biomes.ToList();

            Items();
            Pieces();
            // Each effect here is a bare object with no particles or sound, while the game's
            // prefabs of these names carry them.
            foreach (string fx in Effects) Register(Prefab(fx, false));
            Word("$hud_rename", "Rename");

            var spawns = new List<SpawnSystem.SpawnData>();
            foreach (var w in Wild)
            {
                GameObject go = Creature(w.prefab, w.hp, w.faction, w.items, w.animal);
                Biome biome = biomes[Math.Min(w.band, biomes.Length - 1)];
                // Every wild creature gets the same spawn settings here: at most 2, every 30
                // seconds, a 50 percent chance and up to level 3. The game's spawn lists set these
                // per creature and biome.
                spawns.Add(new SpawnSystem.SpawnData { m_name = w.prefab, m_prefab = go, m_biome = biome, m_maxSpawned = 2, m_spawnInterval = 30f, m_spawnChance = 50f, m_maxLevel = 3 });
            }
            Character eikthyr = Creature("Eikthyr", 500f, Character.Faction.Boss).GetComponent<Character>();
            eikthyr.m_boss = true;
            GameObject ragdoll = Prefab("Eikthyr_ragdoll", false);
            ragdoll.AddComponent<Ragdoll>();
            eikthyr.m_deathEffects.m_effectPrefabs = new[]
            {
                new EffectList.EffectData { m_prefab = Register(Prefab("vfx_eikthyr_death", false)) },
                new EffectList.EffectData { m_prefab = Register(ragdoll) },
            };
            // The forest's boss: its attack raises roots around it, creatures of their own.
            GameObject roots = Register(Prefab("gd_king_root_spawn"));
            SpawnAbility raise = roots.AddComponent<SpawnAbility>();
            raise.m_spawnPrefab = new[] { Creature("TentaRoot", 20f, Character.Faction.ForestMonsters) };
            raise.m_minToSpawn = 2;
            raise.m_maxToSpawn = 3;
            ItemDrop.ItemData.SharedData rootSpawn = Item("gd_king_rootspawn", ItemType.OneHandedWeapon);
            rootSpawn.m_attack.m_attackAnimation = "spawn";
            rootSpawn.m_attack.m_spawnOnTrigger = roots;
            // The Elder gets only its root attack here, while the game's Elder has other attacks
            // as well.
            Creature("GDKing", 2500f, Character.Faction.Boss, new[] { "gd_king_rootspawn" }).GetComponent<Character>().m_boss = true;
            Word("$enemy_gdking", "The Elder");
            // The wood folk burn: fire does them half again. The plains' fuling sleeps where it spawns until woken.
            HitData.DamageModifiers wood = new HitData.DamageModifiers { m_fire = HitData.DamageModifier.Weak };
            ZNetScene.instance.GetPrefab("Greydwarf").GetComponent<Character>().m_damageModifiers = wood;
            Word("$enemy_goblin", "Fuling");
            ZNetScene.instance.GetPrefab("Goblin").GetComponent<MonsterAI>().m_sleeping = true;
            Grows(Creature("Boar_piggy", 5f, Character.Faction.AnimalsVeg), "Boar");
            Grows(Creature("Lox_Calf", 200f, Character.Faction.PlainsMonsters), "Lox");
            Creature("Dverger", 100f, Character.Faction.Dverger).AddComponent<VisEquipment>();
            ZNetScene.instance.GetPrefab("Boar").AddComponent<Tameable>();
            // Boars drop only up to two leather scraps here, while the game's boars also drop raw
            // meat.
            ZNetScene.instance.GetPrefab("Boar").AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab("LeatherScraps"), m_amountMax = 2 });
            Saddle(ZNetScene.instance.GetPrefab("Lox"));
            // The lox's hide: blows barely tell on it.
            ZNetScene.instance.GetPrefab("Lox").GetComponent<Character>().m_damageModifiers.m_blunt = HitData.DamageModifier.VeryResistant;
            // The neck's spine bone, which a seat built on it hangs from.
            Child(ZNetScene.instance.GetPrefab("Neck").transform.Find("Visual").gameObject, "Spine1", new Vector3(0f, 0.8f, 0f));

            GameObject player = Prefab("Player");
            player.layer = LayerMask.NameToLayer("character");
            player.AddComponent<Rigidbody>().mass = 50f;
            player.AddComponent<CapsuleCollider>();
            Player body = player.AddComponent<Player>();
            body.m_name = Word("$player", "Human");
            body.m_unarmedWeapon = ObjectDB.instance.GetItemPrefab("PlayerUnarmed").GetComponent<ItemDrop>();
            player.AddComponent<PlayerController>();
            player.AddComponent<VisEquipment>();
            Register(player);

            GameObject ctrl = Prefab("_ZoneCtrl");
            SpawnSystem spawner = ctrl.AddComponent<SpawnSystem>();
            SpawnSystemList list = ctrl.AddComponent<SpawnSystemList>();
            list.m_spawners = spawns;
            spawner.m_spawnLists.Add(list);
            ZoneSystem.instance.m_zoneCtrlPrefab = ctrl;

            // A greydwarf nest: a spawn area that keeps a few greydwarfs about it, placed in the forest.
            GameObject nest = Register(Prefab("Spawner_GreydwarfNest"));
            nest.AddComponent<SpawnArea>().m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = ZNetScene.instance.GetPrefab("Greydwarf"), m_maxLevel = 3 });
            ZoneSystem.instance.RegisterLocation(nest, biomes[Math.Min(1, biomes.Length - 1)]);

            // Locations: the start at the origin, each champion's altar in its biome.
            ZoneSystem.instance.RegisterLocation(Prefab("StartTemple", false), biomes[0], true, 1, true);
            string[] altars = { "Eikthyrnir", "GDKing", "GoblinKing" };
            for (int i = 0; i < altars.Length; i++)
            {
                // A boss altar: its offering bowl at the middle.
                GameObject altar = Prefab(altars[i], false);
                Child(altar, "offeraltar", Vector3.zero).AddComponent<OfferingBowl>();
                ZoneSystem.instance.RegisterLocation(altar, biomes[Math.Min(i, biomes.Length - 1)]);
            }
        }

        static string Embedded(Assembly asm, string file)
        {
            using var s = asm.GetManifestResourceStream("VCC.data." + file);
            using var r = new StreamReader(s);
            return r.ReadToEnd();
        }

        static void Items()
        {
            foreach (string m in Materials) Item(m, ItemType.Material, 50);
            Item("Raspberry", ItemType.Consumable, 50);
            Item("MeadHealthMinor", ItemType.Consumable, 10);
            Item("TrinketBronzeHealth", ItemType.Trinket);
            ItemDrop.ItemData.SharedData arrow = Item("ArrowWood", ItemType.Ammo, 100);
            arrow.m_ammoType = "$ammo_arrows";
            arrow.m_damages.m_pierce = 22f;
            arrow.m_attack.m_attackProjectile = Projectile("arrow_wood_projectile");
            ItemDrop.ItemData.SharedData bow = Item("Bow", ItemType.Bow);
            bow.m_ammoType = "$ammo_arrows";
            bow.m_skillType = Skills.SkillType.Bows;
            bow.m_attack.m_attackType = Attack.AttackType.Projectile;
            bow.m_attack.m_projectileVel = 30f;
            Item("Wishbone", ItemType.Utility);
            foreach (string h in new[] { "Hair1", "Hair2", "Beard1" }) Item(h, ItemType.Customization);
            Item("ArmorLeatherChest", ItemType.Chest).m_armor = 4f;
            Item("ArmorLeatherLegs", ItemType.Legs).m_armor = 4f;
            Item("HelmetLeather", ItemType.Helmet).m_armor = 2f;
            Item("ShieldWood", ItemType.Shield);
            Item("Club", ItemType.OneHandedWeapon).m_damages.m_blunt = 12f;
            ItemDrop.ItemData.SharedData fists = Item("PlayerUnarmed", ItemType.OneHandedWeapon);
            fists.m_attack.m_attackType = Attack.AttackType.Horizontal;
            fists.m_damages.m_blunt = 6f;
            fists.m_skillType = Skills.SkillType.Unarmed;

            ItemDrop.ItemData.SharedData bomb = Item("BombOoze", ItemType.OneHandedWeapon, 20);
            bomb.m_attack.m_attackType = Attack.AttackType.Projectile;
            bomb.m_attack.m_attackProjectile = Projectile("bombooze_projectile");
            bomb.m_attack.m_consumeItem = true;
            bomb.m_damages.m_poison = 20f;

            ItemDrop.ItemData.SharedData bite = Item("boar_base_attack", ItemType.OneHandedWeapon);
            bite.m_attack.m_attackType = Attack.AttackType.Horizontal;
            bite.m_attack.m_attackAnimation = "attack";
            bite.m_damages.m_slash = 8f;
            ItemDrop.ItemData.SharedData throwing = Item("Greydwarf_throw", ItemType.OneHandedWeapon);
            throwing.m_attack.m_attackType = Attack.AttackType.Projectile;
            throwing.m_attack.m_attackAnimation = "throw";
            throwing.m_attack.m_attackProjectile = Projectile("Greydwarf_throw_projectile");
            throwing.m_damages.m_blunt = 10f;
            ItemDrop.ItemData.SharedData torch = Item("GoblinTorch", ItemType.OneHandedWeapon);
            torch.m_attack.m_attackType = Attack.AttackType.Horizontal;
            torch.m_attack.m_attackAnimation = "attack";
            torch.m_damages.m_blunt = 5f;
            torch.m_damages.m_fire = 25f;
        }

        static void Pieces()
        {
            Piece("rug_straw", "Straw rug");
            GameObject fire = Piece("fire_pit", "Campfire");
            Child(fire, "fire", Vector3.zero).AddComponent<Fireplace>();
            Piece("piece_workbench", "Workbench").AddComponent<CraftingStation>().m_name = Word("$piece_workbench", "Workbench");
            GameObject table = Prefab("_HammerPieceTable", false);
            // The hammer offers only these three pieces here, while in the game it builds many
            // more.
            table.AddComponent<PieceTable>().m_pieces = new List<GameObject> { ZNetScene.instance.GetPrefab("rug_straw"), fire, ZNetScene.instance.GetPrefab("piece_workbench") };
            Register(table);
        }

        static GameObject Piece(string name, string shown)
        {
            GameObject go = Prefab(name);
            go.AddComponent<BoxCollider>();
            go.AddComponent<Piece>().m_name = Word("$piece_" + name, shown);
            go.AddComponent<WearNTear>();
            // Built pieces are kept with the world, as the game's are.
            go.GetComponent<ZNetView>().m_persistent = true;
            return Register(go);
        }

        static ItemDrop.ItemData.SharedData Item(string name, ItemType type, int stack = 1)
        {
            GameObject go = Prefab(name);
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>();
            // Every item looks alike here: an empty model child with a plain material named after
            // the item, plus the one blank 32 by 32 icon that all items share. The game's items
            // have their own meshes and icons.
            Child(go, "model", Vector3.zero).AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
            ItemDrop drop = go.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
            sh.m_name = Word("$item_" + name.ToLowerInvariant(), Shown(name));
            sh.m_description = sh.m_name + "_description";
            sh.m_itemType = type;
            sh.m_maxStackSize = stack;
            sh.m_icons = new[] { s_icon };
            drop.m_itemData.m_dropPrefab = go;
            ObjectDB.instance.m_items.Add(go);
            Register(go);
            return sh;
        }

        static GameObject Projectile(string name)
        {
            GameObject go = Prefab(name);
            go.AddComponent<global::Projectile>();
            return Register(go);
        }

        static GameObject Creature(string name, float hp, Character.Faction faction, string[] items = null, bool animal = false)
        {
            GameObject go = Prefab(name);
            go.layer = LayerMask.NameToLayer("character");
            go.AddComponent<Rigidbody>().mass = 50f;
            go.AddComponent<CapsuleCollider>();
            go.AddComponent<ZSyncAnimation>();
            GameObject visual = Child(go, "Visual", Vector3.zero);
            // Its animations: a trigger per attack, whose clip raises the body's attack event.
            var controller = new RuntimeAnimatorController { name = name, m_event = "OnAttackTrigger" };
            foreach (string item in items ?? new string[0])
            {
                ItemDrop.ItemData.SharedData sh = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared;
                foreach (Attack a in new[] { sh.m_attack, sh.m_secondaryAttack })
                {
                    if (!string.IsNullOrEmpty(a.m_attackAnimation)) controller.m_parameters.Add(new AnimatorControllerParameter { name = a.m_attackAnimation, type = AnimatorControllerParameterType.Trigger });
                }
            }
            visual.AddComponent<Animator>().runtimeAnimatorController = controller;
            visual.AddComponent<CharacterAnimEvent>();
            Child(visual, "body", Vector3.zero).AddComponent<SkinnedMeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
            Humanoid h = go.AddComponent<Humanoid>();
            h.m_name = Word("$enemy_" + name.ToLowerInvariant(), Shown(name));
            h.m_health = hp;
            h.m_faction = faction;
            h.m_visual = visual;
            h.m_defaultItems = (items ?? new string[0]).Select(i => ObjectDB.instance.GetItemPrefab(i)).ToArray();
            if (animal) go.AddComponent<AnimalAI>();
            else go.AddComponent<MonsterAI>();
            return Register(go);
        }

        static void Grows(GameObject young, string adult)
        {
            young.AddComponent<Growup>().m_grownPrefab = ZNetScene.instance.GetPrefab(adult);
        }

        // The lox's saddle: an inactive child with its Sadle, attach point and look, over a spine bone.
        static void Saddle(GameObject lox)
        {
            lox.GetComponent<CapsuleCollider>().height = 3f;
            Child(lox.transform.Find("Visual").gameObject, "Spine1", new Vector3(0f, 2f, 0f));
            GameObject saddle = Child(lox, "saddle", Vector3.zero);
            saddle.SetActive(false);
            Sadle s = saddle.AddComponent<Sadle>();
            s.m_attachPoint = Child(saddle, "attach", new Vector3(0f, 2.2f, 0f)).transform;
            s.m_attachAnimation = "attach_lox";
            lox.AddComponent<Tameable>().m_saddle = s;
            GameObject look = Child(saddle, "saddle_mesh", new Vector3(0f, 2f, 0f));
            look.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "saddle" };
            look.AddComponent<MeshRenderer>();
        }

        static GameObject Prefab(string name, bool net = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(s_prefabs, false);
            if (net) go.AddComponent<ZNetView>();
            return go;
        }

        static GameObject Child(GameObject parent, string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = at;
            return go;
        }

        static GameObject Register(GameObject go)
        {
            ZNetScene.instance.AddPrefab(go);
            return go;
        }

        static string Word(string token, string text)
        {
            Localization.instance.AddWord(token, text);
            return token;
        }

        // "LeatherScraps" and "Boar_piggy" read "Leather scraps" and "Boar piggy".
        static string Shown(string name)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in name.Replace('_', ' '))
            {
                if (char.IsUpper(c) && sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ').Append(char.ToLowerInvariant(c));
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
