/*
 * Lets an animal companion fight, hold its post or follow its owner. A Harmony postfix on
 * AnimalAI.UpdateAI runs Drive after the animal's own AI update, but only for animals registered
 * in ByAi and only on the peer that owns the network object. CompanionBrain picks the target and
 * the mode, and Drive acts on them. If the target is alive, the animal closes in and headbutts it
 * on a cooldown. Otherwise a staying animal walks back to its post, and any other follows its
 * owner.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VCC.Battle;
using VCC.Catching;
using VCC.Core;
using VCC.Net;

namespace VCC.Companions
{
    // Drives an animal companion: chases and rams its target, holds its post, or follows its owner.
    public class AnimalFighter : MonoBehaviour
    {
        /// <summary>
        /// Maps each AnimalAI to its fighter. Entries exist only while the component is enabled, so
        /// the patch skips disabled or destroyed animals.
        /// </summary>
        public static readonly Dictionary<AnimalAI, AnimalFighter> ByAi = new Dictionary<AnimalAI, AnimalFighter>();

        private Character _c;
        private AnimalAI _ai;
        private CompanionBrain _brain;
        private float _nextHit;

        private void Awake()
        {
            _c = GetComponent<Character>();
            _ai = GetComponent<AnimalAI>();
            _brain = GetComponent<CompanionBrain>();
        }
        private void OnEnable() { if (_ai != null) ByAi[_ai] = this; }
        private void OnDisable() { if (_ai != null) ByAi.Remove(_ai); }

        public void Drive(float dt)
        {
            if (_c == null || _c.IsDead() || _ai == null) return;
            if (_brain == null) _brain = GetComponent<CompanionBrain>();
            // The brain can be added after Awake, so it is looked up again here. The animal does
            // nothing while in a battle or hidden by capture.
            if (_brain == null || BattleRegistry.IsBattling(_c) || CaptureHide.IsHidden(_c)) return;
            Player owner = VccRpc.PlayerById(_brain.OwnerId);
            Character target = _brain.Target;

            if (target != null && !target.IsDead())
            {
                // Headbutt reach is both radii plus 0.9. With radii 0.5 and 0.6 that gives 2.0:
                // the animal runs to within 1.4, then stops and attacks once it is within 2.0.
                float dist = _c.GetRadius() + target.GetRadius() + 0.9f;
                if (Vector3.Distance(_c.transform.position, target.transform.position) > dist)
                {
                    _ai.MoveTo(dt, target.transform.position, dist * 0.7f, true);
                    return;
                }
                _ai.StopMoving();
                _ai.LookAt(target.GetCenterPoint());
                if (Time.time >= _nextHit) Headbutt(target);
            }
            else if (_brain.Mode == CompanionMode.Stay)
            {
                if (Vector3.Distance(_c.transform.position, _brain.Post) > 2f)
                    _ai.MoveTo(dt, _brain.Post, 1f, false);
                else
                    _ai.StopMoving();
            }
            else if (owner != null)
            {
                _ai.Follow(owner.gameObject, dt);
            }
        }

        private void Headbutt(Character t)
        {
            // Sets the next allowed hit 1.4 to 2.0 seconds from now.
            _nextHit = Time.time + 1.4f + Random.value * 0.6f;
            Vector3 dir = t.transform.position - _c.transform.position;
            dir.y = 0f; dir.Normalize();
            if (_c.IsOnGround()) _c.Jump(false);
            // Jumps if grounded and pushes this animal itself along the flattened direction toward
            // the target.
            _c.m_pushForce = dir * 6f;
            int stars = Stats.Stars(_c);
            HitData h = new HitData();
            // Blunt damage grows by half its base per star. With 2 stars the base is doubled.
            h.m_damage.m_blunt = Stats.AnimalHit(global::Utils.GetPrefabName(gameObject)) * (1f + 0.5f * stars);
            h.m_point = t.GetCenterPoint();
            h.m_dir = dir;
            h.m_pushForce = 20f;
            h.m_staggerMultiplier = 1f;
            h.m_hitType = HitData.HitType.EnemyHit;
            h.SetAttacker(_c);
            t.Damage(h);
        }
    }

    [HarmonyPatch(typeof(AnimalAI), nameof(AnimalAI.UpdateAI))]
    public static class Patch_AnimalCompanion
    {
        private static void Postfix(AnimalAI __instance, float dt)
        {
            // Returns early when no fighters exist, skipping the lookup for every ordinary animal.
            if (AnimalFighter.ByAi.Count == 0) return;
            if (!AnimalFighter.ByAi.TryGetValue(__instance, out AnimalFighter f)) return;
            ZNetView nv = __instance.m_nview;
            // Only the network owner drives the animal, so two peers never steer it at once.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            f.Drive(dt);
        }
    }
}
