/*
 * Runs at most one turn-based battle for the local client, against either a wild creature or a
 * champion's team. Challenge and ChallengeChampion first ask CantChallenge or CantChampion for a
 * reason to refuse, then pick the player's companion and create a BattleSession. The session runs
 * as a coroutine on a new GameObject that carries a BattleRunner. Tick is called each frame and
 * ends the session when it can no longer continue, and it sends heartbeats on a timer. The session
 * calls Ended to release Current and the runner. Reset drops all battle state when the scene
 * changes.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VCC.Catching;
using VCC.Companions;
using VCC.Core;
using VCC.Data;
using VCC.Net;
using VCC.UI;

namespace VCC.Battle
{
    public static class BattleManager
    {
        /// <summary>
        /// Set only by the two start methods and cleared by Ended or Reset, so Active is just a
        /// null check on the one session.
        /// </summary>
        public static BattleSession Current { get; private set; }
        public static bool Active => Current != null;

        /// <summary>
        /// Its GameObject hosts the session coroutine. Tick aborts the battle if this is lost, and
        /// Ended destroys it.
        /// </summary>
        private static BattleRunner _runner;
        /// <summary>
        /// The Time.time at which Tick next calls Heartbeat. Each start sets it one
        /// BattleRegistry.Heartbeat interval ahead.
        /// </summary>
        private static float _nextHeartbeat;
        // A short calm after a battle ends.
        public static float CalmUntil { get; private set; }

        // True when this creature is in the battle on this client.
        public static bool IsLocalBattler(Character c)
        {
            return Current != null && Current.Involves(c);
        }

        // Same rule for cursor and keys. auto true during a forced battle.
        // Reason to refuse.
        public static string CantChallenge(Player p, Character wild, bool auto = false)
        {
            // Checks run in order and the first one that fails gives the message, so the player's
            // own state is reported before anything about the target.
            if (p == null) return "Not in a world.";
            if (!VccConfig.AllowBattles.Value) return "Battles are off on this world.";
            if (Active) return "You're already in a battle.";
            if (Compat.TowerDefenseMode) return "Not in Tower Defense mode.";
            if (p.IsDead() || p.IsTeleporting()) return "Not now.";
            if (p.IsSwimming() || p.GetControlledShip() != null) return "Not while you're swimming or sailing.";
            if (Mounts.Riding) return "Get off first.";

            if (wild == null || wild.IsDead() || wild.IsPlayer()) return "Point at a wild creature to challenge it.";
            ZDO z = Stats.ZdoOf(wild);
            // Being wild is read from the creature's network record, and a tamed creature is
            // refused even if that record says wild.
            if (z == null || !Stats.IsWild(z) || wild.IsTamed()) return "Only wild creatures can be battled.";
            if (CaptureHide.IsHidden(wild)) return "It's inside an orb.";

            if (CompanionManager.OutCount == 0)
                return "Bring out a companion first (" + Keybinds.SayTmp(VccConfig.SummonKey, VccConfig.PadSummon) + ").";

            Species sp = CreatureCatalog.Get(Utils.GetPrefabName(wild.gameObject));
            if (sp == null) return CreatureNames.StripTags(Localization.instance.Localize(wild.m_name)) + " won't battle.";
            if (sp.Boss && !VccConfig.BossBattles.Value)
                return "Bosses are fought in real time on this world (Options > Battles).";

            // Not one already set up for someone else.
            long by = BattleRegistry.ClaimedBy(wild);
            // ClaimedBy returns 0 when no one holds the creature, and this player's own claim also
            // passes.
            if (by != 0 && by != p.GetPlayerID()) return "Someone else is already battling it.";

            // Too far away to call.
            if (Vector3.Distance(p.transform.position, wild.transform.position) > 30f) return "It's too far away.";

            // Not while something else is after you; a forced start allows one.
            int hostiles = Hostiles(p, wild, 15f);
            // Hostiles skips the target itself. A manual challenge needs no other attacker in 15
            // units, while a forced start allows one: with one other hostile, auto passes, and
            // with two it is refused.
            if (!auto && hostiles > 0) return "Not while something else is after you.";
            if (auto && hostiles >= 2) return "Too many at once: fight them in real time.";
            // A null result means the battle may start.
            return null;
        }

        public static string CantChampion(Player p, ChampionDef d, bool rematch)
        {
            if (p == null) return "Not in a world.";
            if (!VccConfig.ChampionsOn.Value) return "Champions are off on this world.";
            if (!VccConfig.AllowBattles.Value) return "Battles are off on this world.";
            if (Active) return "You're already in a battle.";
            if (Compat.TowerDefenseMode) return "Not in Tower Defense mode.";
            if (p.IsDead() || p.IsTeleporting() || p.IsSwimming()) return "Not now.";
            if (Mounts.Riding) return "Get off first.";
            if (d == null || d.team == null || d.team.Count == 0) return "They have no team to battle with.";

            if (rematch)
            {
                if (!Champions.HasRune(d)) return "Beat " + d.name + " first.";
                if (!VccConfig.ChampionRematches.Value) return "There are no rematches on this world.";
                long wait = Champions.RematchIn(d);
                // RematchIn gives the remaining wait, and any positive value refuses with that
                // wait in brief form.
                if (wait > 0) return d.name + " wants a rest first: come back in " + Text.Brief(wait) + ".";
            }

            // Passing null as the exception counts every hostile, since there is no target
            // creature to leave out.
            if (Hostiles(p, null, 15f) > 0) return "Not while something else is after you.";

            // With no companion out this still passes if any lineup entry can be summoned, because
            // ChallengeChampion summons one itself.
            if (CompanionManager.OutCount == 0 && !CompanionManager.Lineup().Any(e => CompanionManager.CantSummon(e) == null))
                return "None of your creatures can fight right now (fainted, or at a den).";
            return null;
        }

        public static bool ChallengeChampion(ChampionDef d, Vector3 at, bool rematch = false)
        {
            Player p = Player.m_localPlayer;
            string why = CantChampion(p, d, rematch);
            if (why != null) { if (p != null) p.Message(MessageHud.MessageType.Center, why); return false; }

            // Picks the out companion nearest the stand point, skipping missing or dead ones.
            Character c = null;
            float best = float.MaxValue;
            foreach (string id in CompanionManager.OutIds)
            {
                Character co = CompanionManager.Instance(id);
                if (co == null || co.IsDead()) continue;
                float dd = Vector3.Distance(co.transform.position, at);
                if (dd < best) { best = dd; c = co; }
            }
            if (c == null)
            {
                // Summons the first lineup entry that CantSummon clears. If no instance appears, c
                // stays null and the next check refuses.
                RosterEntry first = CompanionManager.Lineup().FirstOrDefault(e => CompanionManager.CantSummon(e) == null);
                if (first != null) CompanionManager.Summon(first);
                c = first != null ? CompanionManager.Instance(first.id) : null;
            }
            RosterEntry me = c != null ? Roster.Get(CompanionManager.RidOf(c)) : null;
            if (c == null || me == null)
            {
                p.Message(MessageHud.MessageType.Center, "None of your creatures could come out.");
                return false;
            }

            // Uses the stored rematch win count, or 0 when there is no record yet.
            Foe foe = Foe.OfChampion(d, Champions.Record(d)?.rematchWins ?? 0, rematch);
            if (foe.Team.Count == 0)
            {
                p.Message(MessageHud.MessageType.Center, d.name + "'s creatures aren't in this game.");
                return false;
            }

            // The champion's creature stands on the player's side of the stand, facing the player.
            Vector3 outward = Vector3.ProjectOnPlane(p.transform.position - at, Vector3.up);
            // If the player is within 0.1 units of the stand horizontally (sqrMagnitude 0.01),
            // world forward is used so a near-zero vector is never normalized.
            outward = outward.sqrMagnitude > 0.01f ? outward.normalized : Vector3.forward;
            foe.Spot = SpotNear(at, outward, p);
            foe.Face = p.transform.position;
            // The first non-ace member leads, and if every member is an ace, index 0 leads.
            foe.Index = foe.Team.FindIndex(m => !m.Ace);
            if (foe.Index < 0) foe.Index = 0;

            // The spawn comes before any session state is created, so a failure here needs no
            // cleanup. Met and Say only run after it succeeds.
            Character theirs = ChampionSpawn.Spawn(foe, foe.Out, p);
            if (theirs == null)
            {
                p.Message(MessageHud.MessageType.Center, d.name + "'s creature couldn't come out.");
                return false;
            }

            Champions.Met(d);
            Champions.Say(d, rematch ? d.lines?.rematch : d.lines?.challenge);

            Current = new BattleSession(p, foe, theirs, c, me);
            GameObject go = new GameObject("VCC battle");
            _runner = go.AddComponent<BattleRunner>();
            _runner.StartCoroutine(Run(Current));
            // The first heartbeat is a full interval after the start.
            _nextHeartbeat = Time.time + BattleRegistry.Heartbeat;
            VccLog.Debug($"Champion battle: {me.prefab} Lv {me.lvl} vs {d.id} ({foe.Team.Count} creatures{(rematch ? ", rematch" : "")})");
            return true;
        }

        // A spot near the stand, snapped to the ground, turned a little either way if it is crowded.
        // Nothing is put near a creature someone else is battling.
        private static Vector3 SpotNear(Vector3 at, Vector3 dir, Player p)
        {
            // Tries 3.5 units straight out, then 40 and 80 degrees to either side. A spot is
            // crowded if any living creature claimed by another player is within 6 units of it.
            foreach (float ang in new[] { 0f, 40f, -40f, 80f, -80f })
            {
                Vector3 d = Quaternion.Euler(0f, ang, 0f) * dir;
                Vector3 spot = at + d * 3.5f;
                // Ground sets the height when it finds ground. Otherwise the spot keeps the
                // stand's height.
                if (ChampionNpc.Ground(spot, out float ground)) spot.y = ground;
                bool crowded = Character.GetAllCharacters().Any(c => c != null && !c.IsDead()
                    && BattleRegistry.ClaimedBy(c) != 0 && BattleRegistry.ClaimedBy(c) != p.GetPlayerID()
                    && Vector3.Distance(c.transform.position, spot) < 6f);
                if (!crowded) return spot;
            }
            // If all five spots are crowded, it falls back to the straight-out spot without the
            // ground snap.
            return at + dir * 3.5f;
        }

        // This client's hostiles within range. Creatures alerted but not locked onto it are not counted.
        // One locked onto the player's own companion counts too.
        public static int Hostiles(Player p, Character except, float range)
        {
            int n = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == except) continue;
                if (c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                if (Vector3.Distance(c.transform.position, p.transform.position) > range) continue;
                MonsterAI ai = c.GetBaseAI() as MonsterAI;
                // Only a MonsterAI that is alerted and has a target creature can count.
                if (ai == null || ai.m_targetCreature == null || !ai.IsAlerted()) continue;
                Character t = ai.m_targetCreature;
                if (t == p) { n++; continue; }
                // A target counts if it is a companion whose owner key matches this player's ID.
                if (Stats.IsCompanion(Stats.ZdoOf(t)) && Stats.ZdoOf(t).GetLong(ZdoKeys.Owner, 0L) == p.GetPlayerID()) n++;
            }
            return n;
        }

        public static void ChallengeHovered()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            Challenge(p.GetHoverCreature(), false);
        }

        // True if the battle started. A forced start does not show a message when it cannot run.
        public static bool Challenge(Character wild, bool auto = false)
        {
            // With auto set, every refusal is silent and only the return value tells the caller.
            Player p = Player.m_localPlayer;
            string why = CantChallenge(p, wild, auto);
            if (why != null)
            {
                if (!auto && p != null) p.Message(MessageHud.MessageType.Center, why);
                return false;
            }

            // The one nearest the wild creature.
            Character c = null;
            float best = float.MaxValue;
            foreach (string id in CompanionManager.OutIds)
            {
                Character co = CompanionManager.Instance(id);
                if (co == null || co.IsDead()) continue;
                float d = Vector3.Distance(co.transform.position, wild.transform.position);
                if (d < best) { best = d; c = co; }
            }
            // A companion without a roster entry cannot battle, and it gets the same message as
            // having none out.
            RosterEntry me = c != null ? Roster.Get(CompanionManager.RidOf(c)) : null;
            if (c == null || me == null)
            {
                if (!auto) p.Message(MessageHud.MessageType.Center, "Bring out a companion first (" + Keybinds.SayTmp(VccConfig.SummonKey, VccConfig.PadSummon) + ").");
                return false;
            }

            // The forced flag is passed on to the session.
            Current = new BattleSession(p, wild, c, me, auto);
            GameObject go = new GameObject("VCC battle");
            _runner = go.AddComponent<BattleRunner>();
            _runner.StartCoroutine(Run(Current));
            _nextHeartbeat = Time.time + BattleRegistry.Heartbeat;
            VccLog.Debug($"Battle: {me.prefab} Lv {me.lvl} vs {Utils.GetPrefabName(wild.gameObject)} ({(auto ? "auto" : "challenge")})");
            return true;
        }

        /// <summary>
        /// Wraps the session's enumerator so it runs on the runner's MonoBehaviour.
        /// </summary>
        private static IEnumerator Run(BattleSession s)
        {
            yield return s.Run();
        }

        // immediate skips the fade-out.
        public static void Abort(string why, bool immediate = true) => Current?.Abort(why, immediate);

        internal static void Ended(BattleSession s)
        {
            // A session that has already been replaced cannot clear the current one.
            if (Current != s) return;
            Current = null;
            HuginTips.Show("battle");
            // CalmUntil opens a 4-second calm window from this moment.
            CalmUntil = Time.time + 4f;
            // Destroying the GameObject also stops the coroutine it hosts.
            if (_runner != null) UnityEngine.Object.Destroy(_runner.gameObject);
            _runner = null;
        }

        // Called when a creature's attack animation reaches its hit.
        public static void OnAnimImpact(Character c)
        {
            Current?.OnImpact(c);
        }

        // Per frame: give up when the battle can no longer go on, and send a heartbeat now and then.
        public static void Tick()
        {
            // The registry ticks every frame, in battle or not.
            BattleRegistry.Tick();
            BattleSession s = Current;
            // With no battle running, only the starter and the champion spawn sweep run.
            if (s == null) { BattleStarter.Tick(); ChampionSpawn.Sweep(); return; }
            // The runner was destroyed from outside, so the battle aborts at once with no message.
            if (_runner == null) { s.Abort("", true); return; }
            if (s.Finished) return;

            Player p = Player.m_localPlayer;
            // If the player is missing, replaced or dead, the battle aborts silently and
            // immediately.
            if (p == null || p != s.Player || p.IsDead()) { s.Abort("", true); return; }
            if (p.IsTeleporting()) { s.Abort("The battle ended when you left.", true); return; }
            Character wild = s.Wild?.C;
            // A vanished wild creature goes to OnWildGone, not to an abort.
            if (wild == null) { s.OnWildGone(); return; }
            // A champion creature that has fallen stops this tick here, skipping the ownership and
            // distance checks.
            if (s.Foe.Kind == FoeKind.Champion && wild.IsDead()) return;

            // Another client has taken ownership of the wild one.
            ZNetView nv = wild.m_nview;
            // A change of ownership is tolerated while the claim is under way.
            if (s.Now != BattleSession.Phase.Claim && nv != null && nv.IsValid() && !nv.IsOwner())
            { s.Abort("You lost track of the wild creature.", false); return; }

            // The 40-unit limit leaves 10 units of slack over the 30-unit range needed to start.
            if (Vector3.Distance(p.transform.position, wild.transform.position) > 40f)
            { s.Abort("You walked away from the battle.", false); return; }
            // While choosing, losing your own creature ends it.
            if (s.Now == BattleSession.Phase.Choose && (s.Mine.C == null || s.Mine.C.IsDead()))
            { s.Abort("Your companion is gone.", false); return; }

            // The next heartbeat is timed from now, not from the previous deadline, so a late
            // frame never causes two heartbeats in a row.
            if (Time.time >= _nextHeartbeat) { _nextHeartbeat = Time.time + BattleRegistry.Heartbeat; s.Heartbeat(); }
        }

        // Onto the menu or out of the world: none of this survives a scene change.
        public static void Reset()
        {
            if (Current != null) Current.Abort("", true);
            // Current is cleared here too, so the state is empty whether or not the abort reached
            // Ended.
            Current = null;
            // The registry, clock, camera and battle screen are each reset so nothing carries over
            // into the next world.
            BattleRegistry.Clear();
            BattleClock.Clear();
            BattleCamera.End();
            BattleScreen.Leave();
        }
    }

    // Mono to hold the coroutine. Nothing else lives here.
    public class BattleRunner : MonoBehaviour
    {
    }
}
