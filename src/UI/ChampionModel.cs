/*
 * Produces the visible body for a champion under a given parent. It first tries a stripped and
 * dressed copy of the player prefab. If that attempt throws or returns null, it falls back to a
 * VisualCopy of another prefab. The player copy is built inside an inactive holder, so its scripts
 * never wake while they are being removed. The copy is then moved under the parent with ZNetView
 * initialisation held off. Gear names are looked up in ObjectDB, and each item goes to the
 * equipment slot that matches its item type.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using VCC.Breeding;
using VCC.Core;
using Object = UnityEngine.Object;
namespace VCC.UI
{
    // Builds the champion's model from the Viking player body: the player prefab carries its own animator, colliders and joint ropes, so it is stripped of everything but what makes it look dressed and posed.
    public static class ChampionModel
    {
        /// <summary>
        /// Exceptions from the Viking attempt are logged here rather than passed on, so a caller
        /// gets either the player look, the fallback copy, or null when neither could be made.
        /// </summary>
        public static Transform Build(ChampionDef d, Transform parent)
        {
            GameObject model = null;
            try
            {
                model = Viking(d, parent);
            }
            catch (Exception e)
            {
                VccLog.Warn("Champion " + d.id + ": the Viking look failed (" + e.Message + "); using " + (d.look?.copy ?? "Dverger") + " instead");
            }
            if (model == null)
            {
                // The fallback prefab is look.copy when it is set and "Dverger" otherwise. Outside
                // a loaded scene the prefab handed to VisualCopy is null.
                GameObject prefab = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(string.IsNullOrEmpty(d.look?.copy) ? "Dverger" : d.look.copy)
                    : null;
                model = VisualCopy.Make(prefab, parent, Vector3.zero, Quaternion.identity, 2.2f, false, null, true);
            }
            return model != null ? model.transform : null;
        }

        private static GameObject Viking(ChampionDef d, Transform parent)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
            if (prefab == null)
            {
                return null;
            }
            // Instantiating under an inactive parent leaves the copy inactive in the hierarchy, so
            // Awake and OnEnable of the player's scripts never run before they are destroyed
            // below.
            GameObject holder = new GameObject("vcc_champion_holder");
            holder.SetActive(false);
            GameObject body;
            try
            {
                body = Object.Instantiate(prefab, holder.transform, false);
                // Removal repeats for at most four passes and stops early once a pass finds
                // nothing left to remove. A component that another one still requires cannot be
                // destroyed until the dependent one is gone, so a later pass clears it.
                // VisEquipment and ZNetView are kept, as the dressing below depends on them.
                for (int pass = 0; pass < 4; pass++)
                {
                    bool removed = false;
                    MonoBehaviour[] behaviours = body.GetComponentsInChildren<MonoBehaviour>(true);
                    // Walking the array backwards tends to reach child-added dependents before the
                    // components they require.
                    for (int i = behaviours.Length - 1; i >= 0; i--)
                    {
                        MonoBehaviour behaviour = behaviours[i];
                        if (behaviour == null || behaviour is VisEquipment || behaviour is ZNetView)
                        {
                            continue;
                        }
                        Object.DestroyImmediate(behaviour);
                        removed = true;
                    }
                    if (!removed)
                    {
                        break;
                    }
                }
                // Joints go before rigidbodies because a Rigidbody cannot be destroyed while a
                // Joint still needs it. With colliders, bodies and audio gone, the copy neither
                // collides, swings its ropes nor plays sounds.
                foreach (Joint joint in body.GetComponentsInChildren<Joint>(true))
                {
                    Object.DestroyImmediate(joint);
                }
                foreach (Collider collider in body.GetComponentsInChildren<Collider>(true))
                {
                    Object.DestroyImmediate(collider);
                }
                foreach (Rigidbody rigidbody in body.GetComponentsInChildren<Rigidbody>(true))
                {
                    Object.DestroyImmediate(rigidbody);
                }
                foreach (AudioSource audio in body.GetComponentsInChildren<AudioSource>(true))
                {
                    Object.DestroyImmediate(audio);
                }
            }
            catch
            {
                // On failure the holder is destroyed together with the half-stripped body. The
                // exception is rethrown so that Build logs it and falls back.
                Object.Destroy(holder);
                throw;
            }
            body.name = d.name + " (VCC champion)";
            // Reparenting into an active parent activates the body and wakes the kept ZNetView.
            // With this flag set, that ZNetView does not initialise as a networked object. The old
            // value is restored even if reparenting throws.
            bool forceDisable = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                body.transform.SetParent(parent, false);
                body.transform.localPosition = Vector3.zero;
                body.transform.localRotation = Quaternion.identity;
            }
            finally
            {
                ZNetView.m_forceDisableInit = forceDisable;
            }
            // The holder is only destroyed after the body has left it; destroying it earlier would
            // take the body with it.
            Object.Destroy(holder);
            VisEquipment vis = body.GetComponent<VisEquipment>();
            // Without VisEquipment nothing can dress the body, so returning null makes Build use
            // the fallback look.
            if (vis == null)
            {
                Object.Destroy(body);
                return null;
            }
            // A champion with no look gets the defaults of a fresh ChampionLook. Model index 1 is
            // the female body and 0 the male.
            ChampionLook look = d.look ?? new ChampionLook();
            vis.SetModel(look.female ? 1 : 0);
            if (!string.IsNullOrEmpty(look.hair))
            {
                // VisEquipment takes items as the stable hash of the item's prefab name, not as
                // the name itself.
                vis.SetHairItem(look.hair.GetStableHashCode());
            }
            if (!look.female && !string.IsNullOrEmpty(look.beard))
            {
                vis.SetBeardItem(look.beard.GetStableHashCode());
            }
            // Colour arrays need at least three numbers; extra entries are ignored, and a shorter
            // array leaves the body's own colour.
            if (look.hairColor != null && look.hairColor.Length >= 3)
            {
                vis.SetHairColor(new Vector3(look.hairColor[0], look.hairColor[1], look.hairColor[2]));
            }
            if (look.skinColor != null && look.skinColor.Length >= 3)
            {
                vis.SetSkinColor(new Vector3(look.skinColor[0], look.skinColor[1], look.skinColor[2]));
            }
            foreach (string item in look.gear ?? new List<string>())
            {
                Wear(vis, item);
            }
            // Root motion is turned off so the body stays at local zero, and animation events are
            // silenced. The onGround bool is set only when the controller declares it, so the body
            // holds a grounded pose instead of a falling one.
            foreach (Animator animator in body.GetComponentsInChildren<Animator>(true))
            {
                animator.applyRootMotion = false;
                animator.fireEvents = false;
                animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                foreach (AnimatorControllerParameter parameter in animator.parameters)
                {
                    if (parameter.type == AnimatorControllerParameterType.Bool && parameter.name == "onGround")
                    {
                        animator.SetBool("onGround", true);
                    }
                }
            }
            return body;
        }

        /// <summary>
        /// Unknown item names are logged and skipped. The slot follows the item's type: bows,
        /// shields and left-hand two-handers go to the left hand, and every type not listed, such
        /// as a one-handed weapon, goes to the right hand.
        /// </summary>
        private static void Wear(VisEquipment vis, string name)
        {
            ItemDrop item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>() : null;
            if (item == null)
            {
                VccLog.Warn("Champion gear: no item " + name);
                return;
            }
            int hash = name.GetStableHashCode();
            switch (item.m_itemData.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                    vis.SetHelmetItem(hash);
                    return;
                case ItemDrop.ItemData.ItemType.Chest:
                    vis.SetChestItem(hash);
                    return;
                case ItemDrop.ItemData.ItemType.Legs:
                    vis.SetLegItem(hash);
                    return;
                case ItemDrop.ItemData.ItemType.Shoulder:
                    vis.SetShoulderItem(hash, 0, 1);
                    return;
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    vis.SetLeftItem(hash, 0, 1);
                    return;
                default:
                    vis.SetRightItem(hash, 1);
                    return;
            }
        }
    }
}
