using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VCC.Battle;
using VCC.Core;
using VCC.Data;
using VCC.Net;
using VCC.UI;

namespace VCC.Companions
{
    public static class CompanionXp
    {
        // --- Victory: defeated hostile creature -> XP to the killer's companions --

        // Called when a creature dies: works out the XP and who earned it, then broadcasts it.
        public static void OnKill(Character victim)
        {
            if (victim == null || victim.IsPlayer()) return;
            var zdo = Stats.ZdoOf(victim);
            if (zdo == null || Stats.IsCompanion(zdo) || Stats.IsChampion(zdo) || Compat.Foreign(zdo)) return;   // pets give no XP
            if (zdo.GetBool(ZdoKeys.Caught)) return;                 // caught creatures give no XP
                                                                    // Who did it
            var attacker = victim.m_lastHit?.GetAttacker();
            if (attacker == null) return;
            string targetPrefab = Utils.GetPrefabName(victim.gameObject);
            var victimSpecies = CreatureCatalog.Get(targetPrefab);
            int targetLevel = Stats.Level(zdo);
            // A level of 0 falls back to the species' BandMin, then to 1. When the species is
            // listed, the catalog's boss flag is used instead of the game's.
            long xp = Leveling.KillXp(targetLevel > 0 ? targetLevel : victimSpecies?.BandMin ?? 1,
                                      Stats.Stars(victim),
                                      victimSpecies != null ? victimSpecies.Boss : victim.IsBoss(),
                                      victimSpecies?.XpMul ?? 1f);

            // Who "gets" the relay: owner's ID (and the companion's roster id
            // if a companion made the kill)
            ZDO ownerZdo = Stats.ZdoOf(attacker);
            long ownerId; string rid;
            // A companion's kill carries its roster id. A player's kill carries an empty one,
            // which the receiver treats as a shared kill.
            if (Stats.IsCompanion(ownerZdo))
            {
                ownerId = ownerZdo.GetLong(ZdoKeys.Owner);
                rid = ownerZdo.GetString(ZdoKeys.Rid);
            }
            else if (attacker is Player player)
            {
                ownerId = player.GetPlayerID();
                rid = "";
            }
            else return; // tame skeleton / summon etc.: nothing to "give" to

            // The write order is long, string, long, string. OnXp reads in the same order, so both
            // must change together.
            var pkg = new ZPackage();
            pkg.Write(ownerId);
            pkg.Write(rid);
            pkg.Write(xp);
            pkg.Write(victimSpecies?.Key ?? targetPrefab);
            VccRpc.Broadcast("VCC_Xp", pkg);
        }

        // Relay arrives; only the owning player applies it.
        public static void OnXp(ZPackage pkg)
        {
            long ownerId = pkg.ReadLong();
            string rid = pkg.ReadString();
            long xp = pkg.ReadLong();
            // The species key is read only to keep the package in step and is not used.
            pkg.ReadString();
            var me = Player.m_localPlayer;
            if (me == null || me.GetPlayerID() != ownerId) return;
            // The multiplier comes from the receiver's own config. For example, 100 XP at
            // XpMultiplier 1.5 gives 150. A result that rounds to 0 or less is dropped.
            xp = (long)Mathf.Round(xp * VccConfig.XpMultiplier.Value);
            if (xp <= 0) return;
            if (string.IsNullOrEmpty(rid))
            {
                // SHARE XP: the player's own kill gives each companion that is out a share (ShareXp).
                long shared = (long)Mathf.Round(xp * VccConfig.ShareXp.Value);
                if (shared <= 0) return;
                foreach (string id in CompanionManager.OutIds) Grant(Roster.Get(id), shared, false);
                return;
            }

            Grant(Roster.Get(rid), xp, kill: true);
        }

        // --- The heart, applied locally ------------------------------------
        // Adds XP, saves the entry and reacts to level-ups (toast, tips, growing up, newly learned moves).
        public static void Grant(RosterEntry e, long xp, bool kill = false, bool showNumber = true)
        {
            if (e == null || xp <= 0) return;
            int level = e.lvl;
            long cur = e.xp;
            // The old level is kept so the moves usable before and after can be compared.
            int before = e.lvl;
            int gained = Leveling.AddXp(ref level, ref cur, xp, VccConfig.MaxCompanionLevel.Value);
            e.lvl = level; e.xp = cur;
            if (kill) e.kills++;
            // The entry is saved before any reaction, so a failure further down never loses the
            // XP.
            Roster.Save();

            if (showNumber) CompanionHud.OnXp(e.id, xp);
            // Totals are updated even when no level was gained.
            PlayerStats.Add(s =>
            {
                if (kill) s.companionKills++;
                s.levelUps += gained;
                if (e.lvl > s.highestLevel) s.highestLevel = e.lvl;
            });
            if (gained <= 0) return;        // no level gained: HUD shows the new xp

            var live = CompanionManager.Instance(e.id);
            if (live != null) ApplyLevel(live, e.lvl);
            string nick = CompanionManager.DisplayName(e);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                $"{nick} grew to <color=#ffd966>Lv {e.lvl}</color>!", 0, null);
            Toasts.LevelUp(e);
            HuginTips.Show("levelup");
            // Growing up is deferred so that it follows the level-up messages.
            Defer.Next(() => Growth.OnLevelUp(e));
            // New moves
            try
            {
                // A move is announced only if it is usable at the new level but not at the old
                // one.
                var movesBefore = new System.Collections.Generic.HashSet<string>();
                foreach (var m in MoveBook.Usable(e.prefab, before, e.floor)) movesBefore.Add(m.Key);
                foreach (var m in MoveBook.Usable(e.prefab, e.lvl, e.floor))
                    if (!movesBefore.Contains(m.Key))
                        Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                            $"{nick} learned <b>{m.Name}</b>!", 0);
                // In battle: refresh the selected creature's move buttons.
                var session = BattleManager.Current;
                if (session != null && session.Mine?.Entry == e) session.Mine.RefreshMoves();
            }
            catch (System.Exception ex) { VccLog.Debug("New moves: " + ex.Message); }
        }

        // Applies a new level to a live companion: level on its ZDO, full health, speed, level-up effect.
        public static void ApplyLevel(Character c, int level)
        {
            var nview = c.m_nview;
            if (nview == null || !nview.IsValid()) return;
            // Ownership is claimed so the level and health writes below take effect from this
            // client.
            if (!nview.IsOwner()) nview.ClaimOwnership();
            var zdo = nview.GetZDO();
            zdo.Set(ZdoKeys.Level, level);
            // Max health is recomputed for the new level, then health is refilled to it.
            c.SetMaxHealth(Stats.MaxHealth(c, zdo));
            c.SetHealth(c.GetMaxHealth());
            c.GetComponent<Wild.VccCreature>()?.ApplySpeed();

            Fx.All(Tables.Items.fx.levelUp, c.GetCenterPoint());
        }
    }
}
