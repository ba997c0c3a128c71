using HarmonyLib;
using VCC.Core;

namespace VCC.Companions
{
    // Creatures spawned by a companion become temporary companion spawns.
    public static class CompanionSpawns
    {
        public const float Lifetime = 60f;

        /// <summary>
        /// Only a live non-player character owned by this client is taken, and only when the parent
        /// is a companion. The spawn's owner is the parent's owner, not the parent itself.
        /// </summary>
        public static void Adopt(Character spawned, Character parent)
        {
            if (spawned == null || parent == null || spawned == parent || spawned.IsPlayer()) return;
            var parentZdo = Stats.ZdoOf(parent);
            if (!Stats.IsCompanion(parentZdo)) return;

            var nview = spawned.m_nview;
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            var zdo = nview.GetZDO();
            // A creature that already has a role, such as a companion or an earlier adopted spawn,
            // is left as it is. Adoption therefore never overwrites a role or runs twice.
            if (zdo.GetInt(ZdoKeys.Role, Roles.Wild) != Roles.Wild) return;

            // Not saved with the world.
            zdo.Persistent = false;
            zdo.Set(ZdoKeys.Role, Roles.Summon, false);
            zdo.Set(ZdoKeys.Owner, parentZdo.GetLong(ZdoKeys.Owner, 0L));

            // Tamed: the game's own rules keep it passive towards you.
            spawned.SetTamed(true);

            // No loot drops.
            var drop = spawned.GetComponent<CharacterDrop>();
            if (drop != null) UnityEngine.Object.Destroy(drop);

            // Calm AI: never attack players.
            var ai = spawned.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_attackPlayerObjects = false;
                ai.m_enableHuntPlayer = false;
            }

            // After 60 seconds it goes of its own accord.
            var timer = spawned.GetComponent<CharacterTimedDestruction>();
            // An existing timer that fires on awake already has its own lifetime and is left
            // alone. Otherwise the 60-second lifetime is started.
            if (timer == null)
                spawned.gameObject.AddComponent<CharacterTimedDestruction>().Trigger(Lifetime);
            else if (!timer.m_triggerOnAwake) timer.Trigger(Lifetime);

            VccLog.Debug("Companion spawn: " + Utils.GetPrefabName(spawned.gameObject)
                + " from " + Utils.GetPrefabName(parent.gameObject));
        }

        // Creatures summoned through a SpawnAbility are adopted when the ability sets up: every
        // character added while it does. Its owner argument is the summoner, not a summoned one.
        [HarmonyPatch(typeof(SpawnAbility), nameof(SpawnAbility.SetupAoe))]
        public static class Patch_SpawnAbility
        {
            static void Prefix(out int __state) => __state = Character.GetAllCharacters().Count;

            static void Postfix(SpawnAbility __instance, int __state)
            {
                // Adopt checks both sides itself, so this only acts when the ability's m_owner is
                // a companion.
                try
                {
                    var all = Character.GetAllCharacters();
                    for (int i = __state; i < all.Count; i++)
                        Adopt(all[i], __instance.m_owner);
                }
                catch (System.Exception e) { Safe.Report("Companion spawn (ability)", e); }
            }
        }

        // A companion's projectile that spawns creatures on hit: every character added while it resolves is adopted.
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.SpawnOnHit))]
        public static class Patch_ProjectileSpawn
        {
            /// <summary>
            /// The character count before the hit is saved. -1 marks a projectile not fired by a
            /// companion, and the postfix then does nothing.
            /// </summary>
            static void Prefix(Projectile __instance, out int __state)
                => __state = __instance.m_owner != null
                             && Stats.IsCompanion(Stats.ZdoOf(__instance.m_owner))
                    ? Character.GetAllCharacters().Count : -1;

            static void Postfix(Projectile __instance, int __state)
            {
                if (__state < 0) return;
                try
                {
                    var all = Character.GetAllCharacters();
                    // Characters added during SpawnOnHit are taken to be those from the saved
                    // count onward. For example, 40 before and 42 after adopts indices 40 and 41.
                    for (int i = __state; i < all.Count; i++)
                        Adopt(all[i], __instance.m_owner);
                }
                catch (System.Exception e) { Safe.Report("Companion spawn (projectile)", e); }
            }
        }
    }
}
