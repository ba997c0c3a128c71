using UnityEngine;

namespace VCC.Companions
{
    /// <summary>
    /// Turns a caught creature into a companion. Apply can run again on a companion that is already
    /// prepared: each component is added only when absent, so none is ever doubled.
    /// </summary>
    public static class CompanionPrep
    {

        public static void Apply(Wild.VccCreature vc)
        {
            var go = vc.gameObject;
            // Strip runs first, so the wild components are queued for removal before the companion
            // ones are added. Unity destroys them only at the end of the frame, and GetComponent
            // can still find them until then.
            Strip(vc);

            // Tamed: the game's own protections (peaceful, doesn't despawn, "Come/Stay/Follow")
            var c = vc.Character;
            if (c != null) { c.m_tamed = true; c.m_group = ""; }

            // Calm AI: never attack players.
            var ai = go.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_attackPlayerObjects = false;
                ai.m_enableHuntPlayer = false;
                ai.m_fleeIfLowHealth = 0f;
                ai.m_fleeIfHurtWhenTargetCantBeReached = false;
                ai.m_fleeIfNotAlerted = false;      // tamed wolves/deer do this when the owner walks away
                // Fire must not scare a companion away from its owner's base.
                ai.m_afraidOfFire = false;
                ai.m_avoidFire = false;
                ai.m_sleeping = false;
                if (ai.m_animator != null) ai.m_animator.SetBool("sleeping", false);
                // ZDO-backed state is written only by the owner of the network object. Other
                // clients only set the local fields above.
                if (vc.View != null && vc.View.IsOwner())
                {
                    ai.SetDespawnInDay(false);
                    ai.SetEventCreature(false);
                    vc.Zdo?.Set(ZDOVars.s_sleeping, false);
                }
            }

            // Brain + pet interactions
            if (go.GetComponent<CompanionBrain>() == null)
                go.AddComponent<CompanionBrain>();
            if (go.GetComponent<CompanionInteract>() == null)
                go.AddComponent<CompanionInteract>();

            // Animals with an AnimalAI get an AnimalFighter so they fight alongside the player.
            if (go.GetComponent<AnimalAI>() != null && go.GetComponent<AnimalFighter>() == null)
                go.AddComponent<AnimalFighter>();

            // Mounts: a companion of a rideable kind can be saddled (see VccMount).
            if (Mounts.For(Core.CreatureCatalog.Get(vc.PrefabName)?.Key ?? vc.PrefabName) != null
                && go.GetComponent<VccMount>() == null)
                go.AddComponent<VccMount>();
        }

        // Removes the wild-creature components and behaviour from a creature
        // that is becoming a companion: no loot, no taming timers, no breeding,
        // no growing up on its own, no timed despawn, no boss flags.
        public static void Strip(Wild.VccCreature vc)
        {
            var go = vc.gameObject;

            // Wild-only behaviours.
            DestroyIf(go.GetComponent<CharacterDrop>());
            DestroyIf(go.GetComponent<Tameable>());          // its own timers + name-plate taming interaction
            DestroyIf(go.GetComponent<Procreation>());
            DestroyIf(go.GetComponent<Growup>());
            DestroyIf(go.GetComponentInChildren<NpcTalk>(true));
            DestroyIf(go.GetComponent<CharacterTimedDestruction>()); // wisps dissolve after a while

            // A boss flag would bring back the defeat message and global key.
            var character = vc.Character;
            if (character != null)
            {
                // These are set on the character itself, so they hold even for a creature with no
                // MonsterAI.
                character.m_boss = false;
                character.m_defeatSetGlobalKey = "";
            }

            // No fleeing, no sleeping.
            var ai = go.GetComponent<MonsterAI>();
            // A creature without a MonsterAI keeps only the component and boss changes above.
            if (ai == null) return;

            ai.m_fleeIfLowHealth = 0f;                       // default 20%
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            ai.m_fleeIfNotAlerted = false;
            ai.m_sleeping = false;
            if (ai.m_animator != null) ai.m_animator.SetBool("sleeping", false);
            // Same owner-only rule as in Apply.
            if (vc.View != null && vc.View.IsOwner())
            {
                ai.SetDespawnInDay(false);
                ai.SetEventCreature(false);
                vc.Zdo?.Set(ZDOVars.s_sleeping, false);
            }
        }

        /// <summary>
        /// Unity's overloaded null test also catches components that are already destroyed, and a
        /// missing component is skipped.
        /// </summary>
        private static void DestroyIf(Object o)
        {
            if (o != null) Object.Destroy(o);
        }
    }
}
