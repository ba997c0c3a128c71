using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using VCC.Core;

namespace VCC.Catching
{
    /// <summary>
    /// Registers the capture orbs: custom items cloned from the orb base item, each with its own capture
    /// status effect, tint and icon, plus a cloned projectile per orb with a colored trail and glow.
    /// </summary>
    public static class Orbs
    {
        private static bool _registered;
        /// <summary>
        /// Keyed by item id. An orb is added only after its item registered without throwing.
        /// </summary>
        public static IReadOnlyDictionary<string, OrbDef> ByItem => _byItem;
        private static readonly Dictionary<string, OrbDef> _byItem = new Dictionary<string, OrbDef>();

        public static OrbDef For(ItemDrop.ItemData item)
        {
            // A null item, or one without a drop prefab, is never an orb.
            var n = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            return n != null && _byItem.TryGetValue(n, out var d) ? d : null;
        }

        /// <summary>
        /// The first orb with that tier wins. Returns null when no orb has it.
        /// </summary>
        public static OrbDef ForTier(int tier) => Tables.Items.orbs.FirstOrDefault(o => o.tier == tier);

        /// <summary>Orb in your right hand, or null.</summary>
        public static OrbDef Held(Player p) => p == null ? null : For(p.RightItem);

        public static void Register()
        {
            // Set before the base lookup, so a missing base is logged once and never retried.
            if (_registered) { return; }
            _registered = true;

            var items = Tables.Items;
            var baseGo = PrefabManager.Instance.GetPrefab(items.orbBase);
            // The base must carry an ItemDrop with shared data; without one, no orb is registered.
            var baseShared = baseGo != null ? baseGo.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (baseShared == null)
            {
                VccLog.Error($"Orbs: base item '{items.orbBase}' not found; no capture orbs this session.");
                return;
            }
            var baseProjectile = baseShared.m_attack?.m_attackProjectile;
            if (baseProjectile == null)
            {
                // Registration continues, and orbs keep the base item's own attack.
                VccLog.Warn($"Orbs: '{items.orbBase}' throws no projectile; orbs will use its default attack.");
            }

            foreach (var def in items.orbs)
            {
                // Each orb has its own try, so one bad entry doesn't stop the rest.
                try { Add(def, items.orbBase, baseProjectile); }
                catch (Exception e) { VccLog.Error($"Orbs: couldn't add {def.id}: {e}"); }
            }
            VccLog.Info($"Orbs: {_byItem.Count} capture orbs registered (base {items.orbBase}, projectile {(baseProjectile != null ? baseProjectile.name : "none")})");
        }

        private static void Add(OrbDef def, string basePrefab, GameObject baseProjectile)
        {
            var se = ScriptableObject.CreateInstance<SE_Capture>();
            // Status names differ only by tier, so two orbs with the same tier register under the
            // same name.
            se.name = "SE_VCC_Capture_T" + def.tier;       // one type for every tier; the tier lives in m_vccTier
            se.m_name = def.name;
            se.m_vccTier = def.tier;
            // Also set again in Setup, so every applied instance runs the full Lifetime.
            se.m_ttl = SE_Capture.Lifetime;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));

            var config = new ItemConfig
            {
                Name = def.name,
                Description = $"{def.description}\n\n<color=orange>Tier {def.tier}</color> capture orb (catch chance x{def.catchMul:0.#}). Weaken the creature first.",
                CraftingStation = def.station,
                MinStationLevel = Mathf.Max(1, def.stationLevel),
                Amount = Mathf.Max(1, def.amount),
                Requirements = def.requirements.Select(r => new RequirementConfig(r.item, r.amount)).ToArray()
            };

            var custom = new CustomItem(def.id, basePrefab, config);
            var sh = custom.ItemDrop.m_itemData.m_shared;
            var color = Colors.Parse(def.color, Color.white);

            // No damage, force or backstab multiplier. The hit carries only the capture status.
            sh.m_damages = default;
            sh.m_damagesPerLevel = default;
            sh.m_attackForce = 0f;
            sh.m_backstabBonus = 1f;
            sh.m_spawnOnHit = null;                         // nothing spawns on our targets
            sh.m_spawnOnHitTerrain = null;
            sh.m_attackStatusEffect = se;                    // the value that rides the hit
            // Chance 1, so every hit applies the capture.
            sh.m_attackStatusEffectChance = 1f;
            // Without the skill, the base item's skill type stays.
            if (CatchSkill.Ready) { sh.m_skillType = CatchSkill.Type; }     // throwing trains Catching
            if (sh.m_attack != null)
            {
                sh.m_attack.m_attackHitNoise = 0f;
                sh.m_attack.m_spawnOnHit = null;
                sh.m_attack.m_spawnOnHitChance = 0f;
                if (baseProjectile != null) { sh.m_attack.m_attackProjectile = MakeProjectile(def, baseProjectile, color); }
            }
            if (sh.m_secondaryAttack != null) { sh.m_secondaryAttack.m_attackAnimation = ""; }

            Colors.Tint(custom.ItemPrefab, color);
            ItemManager.Instance.AddItem(custom);
            // Recorded only after AddItem. An exception earlier leaves the orb out of ByItem, so
            // For won't treat it as an orb.
            _byItem[def.id] = def;

            var icon = Colors.RenderIcon(custom.ItemPrefab);
            if (icon != null) { sh.m_icons = new[] { icon }; }
            // Only the tier-1 orb's icon goes to the skill. A null icon is ignored there.
            if (def.tier == 1) { CatchSkill.SetIcon(icon); }     // the skill's icon, for the Skills panel
        }

        /// <summary>
        /// Clones the base projectile into an inert, tinted projectile for one orb, spinning in flight
        /// and with the orb's own hit effect.
        /// </summary>
        private static GameObject MakeProjectile(OrbDef def, GameObject baseProjectile, Color color)
        {
            // Named from def.id, so each orb gets its own projectile prefab.
            var go = PrefabManager.Instance.CreateClonedPrefab(def.id + "_projectile", baseProjectile);
            var p = go.GetComponent<Projectile>();
            if (p != null)
            {
                p.m_aoe = 0f;
                p.m_damage = default;
                p.m_attackForce = 0f;
                p.m_spawnOnHit = null;
                p.m_randomSpawnOnHit = new List<GameObject>();
                p.m_spawnOnTtl = false;
                p.m_spawnOnHitEffects = new EffectList();
                p.m_respawnItemOnHit = false;
                p.m_bounce = false;
                p.m_staticHitOnly = false;
                p.m_groundHitOnly = false;
                p.m_hitNoise = 0f;
                // Widens the hit ray to at least 0.35. A wider base ray is kept.
                p.m_rayRadius = Mathf.Max(p.m_rayRadius, 0.35f);
                // The capture rides the item's attack status, not the projectile's.
                p.m_statusEffect = "";                           // never let the projectile carry one
                // the orb's own hit effect, on land and on water
                p.m_hitEffects = Colors.EffectList(new[] { Tables.Items.fx.throwHit });
                p.m_hitWaterEffects = Colors.EffectList(new[] { Tables.Items.fx.throwHit });
                // Spins only when the projectile has a visual to rotate.
                if (p.m_visual != null) { p.m_rotateVisual = 720f; }  // mid-air tumble
            }
            Colors.Tint(go, color);
            AddFlightLook(go, color);
            PrefabManager.Instance.AddPrefab(go);
            return go;
        }

        /// <summary>Whether the trail shader was looked up; the shader itself is null if none was found.</summary>
        private static bool _trailShaderLooked;
        private static Shader _trailShader;

        /// <summary>
        /// Colored glow on a cloned projectile: a TrailRenderer colored with the orb's color,
        /// plus a point light. Only the clone is touched; the base projectile is never changed.
        /// </summary>
        private static void AddFlightLook(GameObject go, Color color)
        {
            // Looked up once per session, even when nothing was found, so Shader.Find isn't
            // repeated per orb.
            if (!_trailShaderLooked)
            {
                _trailShaderLooked = true;
                // Falls back to the sprite shader when the particle shader is absent.
                _trailShader = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default");
                if (_trailShader == null) { VccLog.Warn("Orbs: no trail shader found; orbs fly without a trail."); }
            }
            if (_trailShader != null)
            {
                var trail = go.AddComponent<TrailRenderer>();
                trail.time = 0.3f;
                trail.minVertexDistance = 0.05f;
                trail.startWidth = 0.16f;
                trail.endWidth = 0f;
                // Each orb's trail gets its own material.
                trail.material = new Material(_trailShader) { name = "VCC orb trail" };
                // Alpha fades from 0.85 at the head to 0 at the tail over 0.3s.
                trail.startColor = new Color(color.r, color.g, color.b, 0.85f);
                trail.endColor = new Color(color.r, color.g, color.b, 0f);
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                trail.receiveShadows = false;
            }

            var lightGo = new GameObject("VCC glow");
            // worldPositionStays false keeps the light at the projectile's local origin.
            lightGo.transform.SetParent(go.transform, false);
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = 2.5f;
            light.intensity = 1.4f;
            light.shadows = LightShadows.None;
        }
    }
}
