using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using VCC.Core;

namespace VCC.UI
{
    /// <summary>
    /// Item and creature icons: the game's sprite for drops, and a render of the creature itself for
    /// live companions and wild ones. Renders are expensive, so results are cached, including the
    /// finding out that there is no icon (null is remembered, not re-searched every frame).
    /// </summary>
    public static class Icons
    {

        /// <summary>An item's icon by prefab name; only an icon that was found is cached.</summary>
        public static Sprite Item(string prefab)
        {
            // Null or empty returns null and caches nothing.
            if (string.IsNullOrEmpty(prefab)) return null;
            // Only found icons are stored, so a miss is looked up again on the next call. An item
            // asked for before ObjectDB exists is found once it does.
            if (_cache.TryGetValue(prefab, out Sprite cached) && cached != null) return cached;
            GameObject itemPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            // The first of the item's icons; an item with none gives null.
            Sprite sprite = drop != null && drop.m_itemData.m_shared.m_icons.Length > 0 ? drop.m_itemData.m_shared.m_icons[0] : null;
            if (sprite != null) _cache[prefab] = sprite;
            return sprite;
        }

        /// <summary>
        /// The trophy prefab for a creature, tried three ways in order: its drop table, the naming
        /// convention, then the Family table. Null without ZNetScene.
        /// </summary>
        public static string TrophyOf(string creaturePrefab)
        {
            if (string.IsNullOrEmpty(creaturePrefab) || ZNetScene.instance == null) return null;
            GameObject creature = ZNetScene.instance.GetPrefab(creaturePrefab);
            CharacterDrop drop = creature != null ? creature.GetComponent<CharacterDrop>() : null;
            // The first drop whose prefab name starts with Trophy wins.
            if (drop != null) foreach (CharacterDrop.Drop entry in drop.m_drops) if (entry.m_prefab != null && entry.m_prefab.name.StartsWith("Trophy")) return entry.m_prefab.name;
            // No drop table to read, so try the game's own naming: a creature's trophy is its name
            // with the underscores taken out under a "Trophy" prefix ("Greydwarf_Elite" is
            // "TrophyGreydwarfElite").
            string convention = "Trophy" + creaturePrefab.Replace("_", "");
            if (ZNetScene.instance.GetPrefab(convention) != null) return convention;
            return Family.TryGetValue(creaturePrefab, out string parent) ? parent : null;
        }

        /// <summary>
        /// A creature's icon: its trophy's item icon, else a render. Unlike Item, a miss is cached
        /// once ZNetScene exists.
        /// </summary>
        public static Sprite Creature(string creaturePrefab)
        {
            if (string.IsNullOrEmpty(creaturePrefab)) return null;
            // Prefixed so a creature and an item with the same prefab name keep separate entries
            // in the shared cache.
            string key = "creature:" + creaturePrefab;
            // A cached null returns here too, so a creature with no icon isn't searched or
            // rendered again.
            if (_cache.TryGetValue(key, out Sprite cached)) return cached;
            GameObject creature = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(creaturePrefab) : null;
            // The creature's trophy icon is its face; a render of the creature is the fallback.
            string trophy = TrophyOf(creaturePrefab);
            // Item takes any item prefab, so a Family entry that isn't a trophy, like ChickenEgg,
            // works the same way.
            Sprite sprite = trophy != null ? Item(trophy) : null;
            if (sprite == null && creature != null)
            {
                // A failed render is logged at debug level and leaves the sprite null, which is
                // then cached like any other miss.
                try { sprite = RenderManager.Instance.Render(creature, RenderManager.IsometricRotation); }
                catch (System.Exception e) { VccLog.Debug($"Portrait for {creaturePrefab}: {e.Message}"); }
            }
            // Cache only when a miss was worth finding out: without ZNetScene the trophy wasn't
            // looked for (it isn't there until a world loads), and a null remembered now would stand
            // for the rest of the session even after it is.
            if (sprite != null || ZNetScene.instance != null) _cache[key] = sprite;
            return sprite;
        }

        /// <summary>
        /// A battle portrait: the creature rendered at 512x512, turned to face right or left. When the
        /// render fails, the plain icon from <see cref="Creature"/> stands in.
        /// </summary>
        public static Sprite Portrait(string creaturePrefab, bool facingRight)
        {
            if (string.IsNullOrEmpty(creaturePrefab)) return null;
            // One entry per facing, so each creature can hold two renders.
            string key = "portrait:" + creaturePrefab + ":" + (facingRight ? "r" : "l");
            if (_cache.TryGetValue(key, out Sprite cached)) return cached;
            GameObject creature = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(creaturePrefab) : null;
            Sprite sprite = null;
            if (creature != null)
            {
                try
                {
                    // A yaw of 120 or 240 degrees, mirror images of each other about 180.
                    sprite = RenderManager.Instance.Render(new RenderManager.RenderRequest(creature)
                    {
                        Width = 512,
                        Height = 512,
                        Rotation = UnityEngine.Quaternion.Euler(0f, facingRight ? 120f : 240f, 0f)
                    });
                }
                catch (System.Exception e) { VccLog.Debug($"Battle portrait for {creaturePrefab}: {e.Message}"); }
            }
            // The render failing leaves the straight face rather than nothing: a plain face both
            // ways, but not a missing creature.
            if (sprite == null) sprite = Creature(creaturePrefab);
            // Cache only when a miss was worth finding out, as above: without ZNetScene the creature
            // and its trophy weren't looked for, and a remembered null would stand for good.
            if (sprite != null || ZNetScene.instance != null) _cache[key] = sprite;
            return sprite;
        }

        /// <summary>
        /// Draw a sprite fitted inside the rect, keeping its proportions, tinted and faded, and
        /// dimmed while the GUI is disabled. False when there's no sprite to draw.
        /// </summary>
        public static bool Draw(Rect r, Sprite s, float alpha = 1f) => Draw(r, s, alpha, Color.white);
        public static bool Draw(Rect r, Sprite s, float alpha, Color tint)
        {
            if (s == null || s.texture == null) return false;
            // Outside repaint nothing is drawn, yet true is returned, so a caller laying out
            // around the icon gets the same answer in every event.
            if (Event.current.type != EventType.Repaint) return true; // skip layout work; repaint draws
            Texture2D texture = s.texture;
            if (!UvOf(s, out Rect uv)) return false;
            // Height is floored at 1 so the division can't be by zero. A 128x64 sprite in a
            // 100x100 rect has aspect 2, width min(100, 200) = 100 and height 50, and is centred
            // 25 down.
            float aspect = s.rect.width / Mathf.Max(1f, s.rect.height);
            float wide = Mathf.Min(r.width, r.height * aspect), high = wide / aspect;
            var drawn = new Rect(r.x + (r.width - wide) / 2, r.y + (r.height - high) / 2, wide, high);
            Color prev = GUI.color;
            // Multiplies into the current GUI colour rather than replacing it; a disabled GUI cuts
            // alpha to 45%.
            GUI.color = new Color(prev.r * tint.r, prev.g * tint.g, prev.b * tint.b, prev.a * alpha * (GUI.enabled ? 1f : 0.45f));
            GUI.DrawTextureWithTexCoords(drawn, texture, uv);
            // Restored so the tint doesn't carry into whatever draws next.
            GUI.color = prev;
            return true;
        }

        public static bool Draw(Rect r, string itemPrefab, float alpha = 1f) => Draw(r, Item(itemPrefab), alpha);

        /// <summary>The sprite's portion of its texture: the atlas's own rect, normalised.</summary>
        private static bool UvOf(Sprite s, out Rect uv)
        {
            if (_uv.TryGetValue(s, out uv)) return true;
            // The bounding box of the sprite's mesh UVs, already normalised to 0..1; a sprite with
            // no UVs can't be drawn.
            Vector2[] uvs = s.uv;
            if (uvs == null || uvs.Length == 0) return false;
            Vector2 min = uvs[0], max = uvs[0];
            foreach (Vector2 p in uvs) { min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
            uv = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            _uv[s] = uv;
            return true;
        }

        // Item icons by prefab name, creature icons and portraits under their prefixed keys.
        private static readonly Dictionary<string, Sprite> _cache = new Dictionary<string, Sprite>();

        /// <summary>
        /// Variants whose trophy is found by neither the drop table nor the naming convention, and
        /// the icon to use for them. <see cref="TrophyOf"/> falls back to this last.
        /// </summary>
        private static readonly Dictionary<string, string> Family = new Dictionary<string, string>
        {
            ["Greyling"] = "TrophyGreydwarf",
            ["Ghost"] = "TrophyWraith",
            ["Draugr_Ranged"] = "TrophyDraugr",
            ["BlobElite"] = "TrophyBlob",
            ["GoblinArcher"] = "TrophyGoblin",
            ["Fenring_Cultist"] = "TrophyCultist",
            ["DvergerMage"] = "TrophyDvergr",
            ["DvergerMageFire"] = "TrophyDvergr",
            ["DvergerMageIce"] = "TrophyDvergr",
            ["DvergerMageSupport"] = "TrophyDvergr",
            ["Dverger"] = "TrophyDvergr",
            ["Boar_piggy"] = "TrophyBoar",
            ["Wolf_cub"] = "TrophyWolf",
            ["Lox_Calf"] = "TrophyLox",
            ["Seal_Pup"] = "TrophySeal",
            ["Moose_calf"] = "TrophyMoose",
            ["Asksvin_hatchling"] = "TrophyAsksvin",
            ["Greydwarf_Frozen"] = "TrophyGreydwarf",
            ["Greydwarf_Shaman_Frozen"] = "TrophyGreydwarfShaman",
            ["Skeleton_DeepNorth"] = "TrophySkeleton",
            // Hens and chickens drop no trophy; their egg stands in.
            ["Hen"] = "ChickenEgg",
            ["Chicken"] = "ChickenEgg",
        };

        private static readonly Dictionary<Sprite, Rect> _uv = new Dictionary<Sprite, Rect>();
    }
}
