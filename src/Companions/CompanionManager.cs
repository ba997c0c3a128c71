using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VCC.Core;
using VCC.Data;
using VCC.Net;
using VCC.UI;
using VCC.Wild;

namespace VCC.Companions
{
    /// <summary>
    /// Owns the companion Characters active in the world. The roster entry is the save;
    /// a summoned creature only lives while it is out.
    ///
    /// Lifecycle of one companion:
    ///   Selected ──Summon──▶ spawned ⇒ (fight) ⇒ Recall ⇒ hp on the roster entry
    ///                                   └──faint / despawned / teleported──▶ same thing
    ///
    /// One dictionary keyed by roster Id holds the lot — there are no parallel id/rid maps to drift.
    /// </summary>
    public static class CompanionManager
    {
        /// <summary>rid → companion. The single source of truth for who is out.</summary>
        private class Out
        {
            public Character Character;
            public float LastHp = 1f;
        }

        private static readonly Dictionary<string, Out> _out = new Dictionary<string, Out>();
        private static readonly List<string>            _resummon = new List<string>();
        private static readonly List<string>            _ashore   = new List<string>();

        /// <summary>The last command given. A new summon follows it, except Stay, which becomes Defend.</summary>
        public static CompanionMode LastCommand { get; private set; } = CompanionMode.Defend;
        private static float _resummonAfter;
        private static float _nextTick;
        /// <summary>
        /// Negative means no landing is being timed; Sailing sets it on the first grounded tick and
        /// resets it whenever the player is aboard, airborne, swimming, teleporting or dead.
        /// </summary>
        private static float _landedAt = -1f;
        private static float _nextCycle;

        // ---------------------------------------------------------------- inspection

        public static int OutCount => _out.Count;
        public static bool IsOut(string rid) => rid != null && _out.ContainsKey(rid);
        public static IEnumerable<string> OutIds => _out.Keys.ToList();

        public static Character Instance(string rid)
            => rid != null && _out.TryGetValue(rid, out var o) && o.Character != null ? o.Character : null;

        /// <summary>The nearest companion of ours within 'within' metres of p, or null.</summary>
        public static Character Nearest(Player p, float within)
        {
            Character best = null;
            var bd = within;
            foreach (var o in _out.Values)
            {
                var c = o.Character;
                if (c == null || c.IsDead()) continue;
                var d = Vector3.Distance(p.transform.position, c.transform.position);
                // bd shrinks to each hit, so the search narrows to the closest. On equal distances
                // the later one wins.
                if (d > bd) continue;
                best = c; bd = d;
            }
            return best;
        }

        /// <summary>
        /// Returns an empty string for a character with no roster id, and null when it has no ZDO.
        /// </summary>
        public static string RidOf(Character c)
            => Stats.ZdoOf(c)?.GetString(ZdoKeys.Rid, "");

        /// <summary>Why this roster entry can't be summoned right now, or null when it can.</summary>
        public static string CantSummon(RosterEntry e)
        {
            var p = Player.m_localPlayer;
            if (p == null || ZNetScene.instance == null) return "Not in a world.";
            if (e == null) return "Pick a creature first.";
            // Already out counts as allowed. Summon then returns without spawning a second copy,
            // and the active-count limit below is never applied to it.
            if (IsOut(e.id)) return null;                              // calling out again is allowed
            if (p.IsDead() || p.IsTeleporting()) return "Not now.";

            var sp = CreatureCatalog.Get(e.prefab);
            if (ZNetScene.instance.GetPrefab(e.prefab) == null)
                return e.prefab + " isn't in this game (a mod missing?).";
            if (sp != null && !sp.Summonable)
                return CreatureNames.Name(e.prefab) + " can't fight beside you. It stays in your Compendium.";
            if (sp != null && sp.Boss && !VccConfig.AllowBossCompanions.Value)
                return "Bosses can't be summoned on this world.";

            var now = Codec.Now();
            if (e.AtDen)
                return DisplayName(e) + " is resting at a Breeding Den. Collect its egg, or bring it home from the Party tab.";
            if (Trading.IsPending(e.id))
                return DisplayName(e) + " is on offer to " + Trading.Outgoing?.ToName + ".";
            if (e.IsFainted(now))
                return DisplayName(e) + " has fainted. It can come out in " + Core.Text.Duration(e.faintUntil - now) + ", or sooner with a Revival Draught.";
            // The limit is checked only for ones not yet out.
            if (_out.Count >= VccConfig.MaxActiveCompanions.Value)
                return VccConfig.MaxActiveCompanions.Value == 1
                    ? "Recall your companion first."
                    : $"You already have {_out.Count} companions out.";
            return null;
        }

        public static string DisplayName(RosterEntry e)
            => string.IsNullOrEmpty(e?.nick) ? CreatureNames.Name(e?.prefab) : e.nick;

        // ---------------------------------------------------------------- summoning

        /// <summary>'quiet' suppresses the message and the tip shown on a summon.</summary>
        /// <param name="at">Where to stand; null picks a spot beside the player.</param>
        /// <param name="face">Which way to look; null/no horizontal distance keeps the player's own heading.</param>
        public static string Summon(RosterEntry e, bool quiet = false,
            Vector3? at = null, Vector3? face = null)
        {
            var why = CantSummon(e);
            if (why != null) return why;
            if (IsOut(e.id)) return null;

            var p = Player.m_localPlayer;
            var prefab = ZNetScene.instance.GetPrefab(e.prefab);
            var flying = prefab.GetComponent<Character>()?.m_flying ?? false;
            var pos = at ?? SpotBeside(p, flying);
            var look = face.HasValue ? Vector3.ProjectOnPlane(face.Value - pos, Vector3.up) : p.transform.forward;
            // A face point straight above or below pos projects to near zero, and LookRotation
            // needs a direction, so the player's heading is used instead.
            if (look.sqrMagnitude < 0.01f) look = p.transform.forward;
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(look.normalized));
            var ch = go.GetComponent<Character>();
            var nv = go.GetComponent<ZNetView>();
            if (ch == null || nv == null || !nv.IsValid())
            {
                // A prefab without Character or a valid ZNetView is destroyed right away so no
                // half-set-up object is left behind.
                if (go != null) UnityEngine.Object.Destroy(go);
                return "That creature couldn't be summoned.";
            }

            var z = nv.GetZDO();
            // Not persistent, so a companion that stays in the world across a save/load can't come
            // back as a second copy. The roster entry is what is saved.
            z.Persistent = false;                       // a companion is not saved with the world
            z.Set(ZdoKeys.Role, Roles.Companion);
            z.Set(ZdoKeys.Owner, p.GetPlayerID());
            z.Set(ZdoKeys.OwnerName, p.GetPlayerName());
            z.Set(ZdoKeys.Rid, e.id);
            z.Set(ZdoKeys.Level, e.lvl);
            z.Set(ZdoKeys.Floor, e.floor);
            z.Set(ZdoKeys.Shiny, e.shiny);              // companions stay shiny too
            Bloodlines.Ensure(e);                       // one is never used without a bloodline
            z.Set(ZdoKeys.Bloodline, e.bloodline ?? "");
            z.Set(ZdoKeys.Variation, e.vars);
            z.Set(ZdoKeys.Saddle, e.saddle);
            // Stay is a command for ones already out. A freshly summoned one defends instead, so
            // it doesn't stand still where it spawned.
            z.Set(ZdoKeys.Mode, (int)(LastCommand == CompanionMode.Stay ? CompanionMode.Defend : LastCommand));
            z.Set(ZDOVars.s_tamed, true);
            z.Set(ZDOVars.s_overrideHoverName, DisplayName(e));

            ch.m_tamed = true;                          // the game's own flag
            ch.SetLevel(Mathf.Max(1, e.stars + 1));
            ch.SetMaxHealth(Stats.MaxHealth(ch, z));
            // Never spawns at under 5% health: a roster value of 0.02 comes out as 0.05 of max
            // health.
            var hpFrac = Mathf.Max(0.05f, e.HealthNow(Codec.Now(), VccConfig.RosterHealSeconds.Value));
            ch.SetHealth(ch.GetMaxHealth() * hpFrac);

            var vc = go.GetComponent<VccCreature>();
            // Must run before MakeTame below, which reads the tame state this sets up.
            if (vc != null) CompanionPrep.Apply(vc);    // faction + threat, before AI init reads .tame
            vc?.ApplySpeed();                           // pace it to the species

            var ai = go.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.SetFollowTarget(p.gameObject);
                ai.MakeTame();                          // picks up MarkedForTaming/IsTamed and protects the owner
            }

            _out[e.id] = new Out { Character = ch, LastHp = hpFrac };
            Roster.Selected = e;
            Fx.All(Tables.Items.fx.summon, pos);
            if (e.shiny)
            {
                // a sparkle where it appears, seen by everyone
                var size = Mathf.Clamp(ch.GetRadius() * 2f, 0.8f, 4f);
                var spot = pos + Vector3.up * Mathf.Max(0.6f, ch.GetHeight() * 0.5f);
                // Routed so every client sees the sparkle. Without the RPC system it plays only
                // here.
                if (ZRoutedRpc.instance != null)
                     ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "VCC_Sparkle", spot, size);
                else Wild.ShinyBurst.Play(spot, size);  // no RPC yet / solo
            }
            if (!quiet)
                p.Message(MessageHud.MessageType.TopLeft,
                    "Go, " + (e.shiny ? "<color=#ff9ef5>shiny</color> " : "") + DisplayName(e) + "!");
            VccLog.Debug($"Summoned {e.prefab} Lv {e.lvl} ({e.id}) hp {ch.GetHealth():0}/{ch.GetMaxHealth():0}");
            if (!quiet)
                HuginTips.Show("summon");
            return null;
        }

        /// <summary>Recall one companion: its health goes back onto its roster entry.</summary>
        public static void Recall(string rid, bool quiet = false)
        {
            if (rid == null || !_out.TryGetValue(rid, out var o)) return;
            // Removed before destroying, so OnGone for this same character finds no entry and
            // doesn't rest it a second time or send the "went home" message.
            _out.Remove(rid);

            var entry = Roster.Get(rid);
            var c = o.Character;
            if (c != null)
            {
                o.LastHp = c.GetHealthPercentage();
                Fx.All(Tables.Items.fx.recall, c.GetCenterPoint());
                var nv = c.m_nview;
                if (nv != null && nv.IsValid())
                {
                    // Ownership is taken before the destroy so this client performs the removal of
                    // the networked object, not just its local copy.
                    if (!nv.IsOwner()) nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(c.gameObject);
                }
            }
            if (entry != null)
            {
                Rest(entry, o.LastHp);
                if (!quiet) Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                    DisplayName(entry) + ", come back!");
            }
        }

        public static void RecallAll(bool quiet = true)
        {
            // ToList copies the keys because Recall removes from _out while the loop runs.
            foreach (var rid in _out.Keys.ToList()) Recall(rid, quiet);
        }

        // ---------------------------------------------------------------- the one-key + HUD cycle

        /// <summary>The names the cycle strip shows, in the order the cycle walks them: the explicit
        /// battle team when one is set, otherwise everyone you could send out.</summary>
        public static List<RosterEntry> Lineup()
        {
            var team = BattleTeam.Members();
            if (team.Count > 0) return team;
            return Roster.Entries
                .Where(e => CreatureCatalog.Get(e.prefab)?.Summonable ?? true)
                .OrderByDescending(e => e.lvl)
                .ThenByDescending(e => e.xp)
                .ToList();
        }

        /// <summary>Who comes after the current one in the lineup, in the given direction, skipping
        /// anyone who can't come out. The one out counts as current, else the Party's selection.</summary>
        public static RosterEntry NextInLineup(int dir)
        {
            var lineup = Lineup();
            if (lineup.Count == 0) return null;

            // the one out, else the Party's selection, else nothing
            var current = OutIds.FirstOrDefault() ?? Roster.Selected?.id;
            var i = lineup.FindIndex(e => e.id == current);
            var now = Codec.Now();
            for (var step = 1; step <= lineup.Count; step++)
            {
                // Wraps the index both ways. The inner % can go negative, so adding Count and
                // taking % again keeps it in range: with 4 names, start 0 and dir -1, step 1 gives
                // (-1 % 4 + 4) % 4 = 3. With no current name (i = -1), forward starts from -1 so
                // step 1 lands on 0, and backward starts from 0 so step 1 lands on the last name.
                var j = (((i < 0 ? (dir > 0 ? -1 : 0) : i) + dir * step) % lineup.Count + lineup.Count) % lineup.Count;
                var next = lineup[j];
                // With one name in the lineup, that name is the current one, so the loop finds
                // nothing new and returns null.
                if (next.id == current || IsOut(next.id)) continue;     // already on it, or out beside it
                if (next.IsFainted(now) || next.AtDen) continue;        // resting
                var sp = CreatureCatalog.Get(next.prefab);
                if (sp != null && (!sp.Summonable || (sp.Boss && !VccConfig.AllowBossCompanions.Value))) continue;
                return next;
            }
            return null;
        }

        /// <summary>One key steps through your team: with one out it swaps the first one out for the
        /// next name, with none out it makes the next name the one to summon.</summary>
        public static void CycleMember(int dir)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            // a battle handles its own team; swapping out here would summon a creature the battle has no entry for
            if (Battle.BattleManager.Active)
            {
                p.Message(MessageHud.MessageType.Center, "Use Team in the battle.");
                return;
            }
            // The next step is accepted only 0.6 s after the last one.
            if (Time.time < _nextCycle) return;                           // mouse wheel can spin a lot
            _nextCycle = Time.time + 0.6f;

            var next = NextInLineup(dir);
            if (next == null)
            {
                p.Message(MessageHud.MessageType.TopLeft, Roster.Entries.Count == 0
                    ? "You haven't caught anything yet."
                    : "Nobody else is ready to come out.");
                return;
            }
            var current = OutIds.FirstOrDefault();
            if (current == null)
            {
                Roster.Selected = next;
                p.Message(MessageHud.MessageType.TopLeft,
                    $"Ready: <b>{DisplayName(next)}</b> Lv {next.lvl} " +
                    $"({Keybinds.SayTmp(VccConfig.SummonKey, VccConfig.PadSummon)} to summon).");
                return;
            }
            // Recall first so this slot is free. With MaxActiveCompanions at 1, CantSummon would
            // otherwise refuse the next one as over the limit.
            Recall(current, quiet: true);
            var why = Summon(next);
            if (why != null)
            {
                p.Message(MessageHud.MessageType.Center, why);
                // that one can't come out; bring the old one back
                var old = Roster.Get(current);
                // The swap failed after the old one was already recalled, so it is sent out again
                // quietly. If that also fails, nobody is out.
                if (old != null) Summon(old, quiet: true);
            }
        }

        /// <summary>One key: recall everyone out, or send the selected one out.</summary>
        public static void Toggle()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            if (_out.Count > 0) { RecallAll(quiet: false); return; }

            var sel = Roster.Selected;
            if (sel == null)
            {
                p.Message(MessageHud.MessageType.Center,
                    "You haven't caught anything yet. Craft capture orbs at a workbench!");
                return;
            }
            var why = Summon(sel);
            if (why != null) p.Message(MessageHud.MessageType.Center, why);
        }

        /// <summary>A night's rest restores the whole roster.</summary>
        public static void RestedInBed()
        {
            var p = Player.m_localPlayer;
            if (p == null || !VccConfig.BedHealsCompanions.Value || Roster.Entries.Count == 0) return;

            var now = Codec.Now();
            int woke = 0, healed = 0;
            var healSeconds = VccConfig.RosterHealSeconds.Value;
            foreach (var e in Roster.Entries)
            {
                if (e.AtDen) continue;                                 // resting at a den instead
                if (e.IsFainted(now)) { e.faintUntil = 0; woke++; }
                if (e.HealthNow(now, healSeconds) < 1f) healed++;
                // Every entry not at a den ends at full health with its rest clock restarted,
                // fainted or not.
                e.hp = 1f;                                              // full, and the clock restarts
                e.restSince = now;
            }

            // Companions out are healed too, since the roster values above apply only when they
            // next come out.
            foreach (var rid in OutIds)
            {
                var c = Instance(rid);
                if (c == null || c.m_nview == null || !c.m_nview.IsValid()) continue;
                if (c.GetHealth() < c.GetMaxHealth()) healed++;
                if (!c.m_nview.IsOwner()) c.m_nview.ClaimOwnership();
                c.SetHealth(c.GetMaxHealth());
            }
            // Saved even when nothing changed and no message is shown.
            Roster.Save();
            if (woke + healed == 0) return;

            var summary = woke > 0 ? $"{woke} fainted woke up" + (healed > 0 ? ", and everyone is healed." : ".") : "Your companions are fully healed.";
            p.Message(MessageHud.MessageType.TopLeft, "A good night's rest: " + summary);
        }

        // ---------------------------------------------------------------- end of a companion's time
        // The roster entry keeps everything (xp, equipment, hp, rename) because it is the save record,
        // not an in-memory object.

        private static void Rest(RosterEntry e, float hp)
        {
            e.hp = Mathf.Clamp01(hp);
            e.restSince = Codec.Now();
            Roster.Save();
        }

        /// <summary>A companion despawned on its own: keep its last health on the roster entry and
        /// tell the player it went back to the Party.</summary>
        public static void OnGone(CompanionBrain brain)
        {
            var rid = brain.Rid;
            if (string.IsNullOrEmpty(rid) || !_out.TryGetValue(rid, out var o)) return;
            // A stale brain from an earlier summon of the same entry must not remove the one that
            // replaced it.
            if (o.Character != brain.Character) return;              // a new one took this slot in the meantime
            _out.Remove(rid);

            var e = Roster.Get(rid);
            // A fainted entry was already written with hp 0 by OnFaint. Resting it here would
            // overwrite that with its last live health.
            if (e == null || e.IsFainted(Codec.Now())) return;       // the faint path already took it off
            Rest(e, o.LastHp);
            WentHome(e);
        }

        public static void Faint(Character c)
        {
            var z = Stats.ZdoOf(c);
            if (z == null) return;
            // Marked dead at once so Tick and Sailing skip it this frame. The object itself is
            // only destroyed on the next frame, after the broadcast has gone out.
            c.m_isDead = true;
            var pkg = new ZPackage();
            pkg.Write(z.GetLong(ZdoKeys.Owner));
            pkg.Write(z.GetString(ZdoKeys.Rid));
            pkg.Write(c.GetCenterPoint());
            // Every client plays the faint effect, but only the owner's client updates the roster
            // (see OnFaint).
            Net.VccRpc.Broadcast("VCC_Faint", pkg);
            var go = c.gameObject;
            Core.Defer.Next(() =>
            {
                if (go != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
            });
        }

        public static void OnFaint(ZPackage pkg)
        {
            long owner = pkg.ReadLong();
            string rid = pkg.ReadString();
            Vector3 at = pkg.ReadVector3();
            Fx.Local(Tables.Items.fx.faint, at);

            var p = Player.m_localPlayer;
            if (p == null || p.GetPlayerID() != owner) return;
            // Taken out of the map before the deferred destroy, so OnGone finds nothing to rest
            // and the zero hp written below stays.
            _out.Remove(rid);
            var e = Roster.Get(rid); if (e == null) return;
            var now = Codec.Now();
            e.hp = 0f;
            e.restSince = now;
            // Cooldown is in the same units as Codec.Now. With a 300 cooldown, faintUntil is now +
            // 300 and IsFainted stays true until then.
            e.faintUntil = now + (long)VccConfig.FaintCooldownSeconds.Value;
            e.faints++;
            Roster.Save();
            PlayerStats.Add(s => s.faints++);
            p.Message(MessageHud.MessageType.Center,
                $"<color=#ff8a7a>{DisplayName(e)} fainted!</color> It needs {Core.Text.Duration(e.faintUntil - now)} of rest, or a Revival Draught.");
            Toasts.Fainted(e);
            HuginTips.Show("faint");
        }

        // ---------------------------------------------------------------- tick

        public static void Tick()
        {
            var p = Player.m_localPlayer;
            if (p == null)
            {
                // logged out / left the world while a companion stood there
                if (_out.Count > 0) _out.Clear();
                _resummon.Clear();
                _ashore.Clear();
                return;
            }

            // Runs every frame, before the half-second gate, once the teleport has ended and the
            // 1.5 s delay set in BeforeTeleport has passed.
            if (_resummon.Count > 0 && !p.IsTeleporting() && Time.time > _resummonAfter)
            {
                SummonAgain(p, _resummon);
                _resummon.Clear();
            }

            if (Time.time < _nextTick) return;
            _nextTick = Time.time + 0.5f;

            // Iterates a copy because OnLost removes entries.
            foreach (var kv in _out.ToList())
            {
                var rid = kv.Key;
                var o = kv.Value;
                var c = o.Character;
                // A destroyed Unity object compares equal to null, so this catches one unloaded by
                // the game.
                if (c == null) { OnLost(rid, o); continue; }             // despawned on its own
                // Fainted ones keep their previous LastHp. OnFaint records them with hp 0.
                if (c.IsDead()) continue;                               // the faint path handles it
                o.LastHp = c.GetHealthPercentage();
            }

            Sailing(p);
        }

        /// <summary>The despawn wasn't us: the owner was too far away for it to stay loaded, or the cell
        /// unloaded. Keep its last health on the roster entry.</summary>
        private static void OnLost(string rid, Out o)
        {
            _out.Remove(rid);
            var e = Roster.Get(rid);
            if (e != null && !e.IsFainted(Codec.Now())) { Rest(e, o.LastHp); WentHome(e); }
        }

        /// <summary>Tells the player a companion went back to the Party on its own.</summary>
        private static void WentHome(RosterEntry e)
        {
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() || Game.instance == null || Game.instance.IsShuttingDown()) return;
            p.Message(MessageHud.MessageType.TopLeft,
                $"{DisplayName(e)} went back to your Party (it was too far away).");
        }

        /// <summary>Brings back the ones that were out before a teleport or a voyage. Skipped if the
        /// entry is gone now; one that can't come out stays in the Party and the player is told why.</summary>
        private static void SummonAgain(Player p, List<string> rids)
        {
            foreach (var rid in rids.ToList())
            {
                var e = Roster.Get(rid);
                if (e == null) continue;
                var why = Summon(e, quiet: true);
                if (why != null) p.Message(MessageHud.MessageType.TopLeft, DisplayName(e) + " stayed in your Party: " + why);
            }
        }

        /// <summary>The one test for "this companion was left ashore": the local player is on a ship and
        /// the companion, not flying, isn't standing on it.</summary>
        public static bool LeftAshore(Player owner, Character c)
        {
            // Only the local player's own companions are checked, and flying ones never count as
            // left ashore.
            if (owner == null || owner != Player.m_localPlayer || c == null || c.m_flying) return false;
            var ship = Ship.GetLocalShip();
            return ship != null && c.GetStandingOnShip() != ship;
        }

        /// <summary>While you sail, a companion left ashore more than 15 m away goes back to your Party;
        /// it comes out again once you have stood on the ground for two seconds. Ones in a battle and
        /// ones told to stay are left where they are.</summary>
        private static void Sailing(Player p)
        {
            if (Ship.GetLocalShip() != null)
            {
                _landedAt = -1f;
                foreach (var kv in _out.ToList())
                {
                    var c = kv.Value.Character;
                    if (c == null || c.IsDead() || !LeftAshore(p, c)) continue;
                    if (Battle.BattleRegistry.IsBattling(c)) continue;              // one in a battle stands there
                    if (c.GetComponent<CompanionBrain>()?.Mode == CompanionMode.Stay) continue; // it was left there; standing there is its job
                    if (Vector3.Distance(c.transform.position, p.transform.position) < 15) continue;
                    var e = Roster.Get(kv.Key);
                    // Kept unique so one companion can't be summoned twice on landing.
                    if (!_ashore.Contains(kv.Key)) _ashore.Add(kv.Key);
                    Recall(kv.Key, quiet: true);
                    if (e != null) p.Message(MessageHud.MessageType.TopLeft,
                        DisplayName(e) + " went back to your Party while you sail. It comes out again when you land.");
                }
                return;
            }
            if (_ashore.Count == 0) return;
            if (!p.IsOnGround() || p.IsSwimming() || p.IsTeleporting() || p.IsDead()) { _landedAt = -1f; return; }
            if (_landedAt < 0) { _landedAt = Time.time; return; }
            // Needs two unbroken seconds on the ground; any break resets the timer above.
            if (Time.time - _landedAt < 2f) return;          // both feet down, not just stepping ashore

            SummonAgain(p, _ashore);
            _ashore.Clear();
        }

        // ---------------------------------------------------------------- world-change handling

        /// <summary>Persist the hp of the companions out onto their roster entries now.</summary>
        public static void Snapshot()
        {
            if (_out.Count == 0) return;
            var now = Codec.Now();
            var any = false;
            foreach (var kv in _out)
            {
                var e = Roster.Get(kv.Key); if (e == null) continue;
                var c = kv.Value.Character;
                if (e.IsFainted(now)) continue;                          // the faint path already recorded it
                // Falls back to the last hp sampled by Tick when the character is gone or dead.
                e.hp = Mathf.Clamp01(c != null && !c.IsDead() ? c.GetHealthPercentage() : kv.Value.LastHp);
                e.restSince = now;                                      // healing resumes from here
                any = true;
            }
            if (any) Roster.Save();
        }

        /// <summary>Player is about to travel. Park the companions; they come back on the other side.</summary>
        public static void BeforeTeleport()
        {
            if (_out.Count == 0) return;
            _resummon.Clear();
            // Keys are copied before RecallAll empties _out.
            _resummon.AddRange(_out.Keys);                              // these come back after the teleport
            RecallAll(quiet: true);
            _resummonAfter = Time.time + 1.5f;
        }

        public static void OnPlayerDeath()
        {
            // Pending returns are cleared first so nothing comes back after the player's death.
            _resummon.Clear();
            _ashore.Clear();
            RecallAll(quiet: true);
        }

        // ---------------------------------------------------------------- combat routing

        /// <summary>Our player just hit (or hurt) something. Every companion out joins in.</summary>
        public static void OnPlayerHit(Character target)
        {
            if (target == null || target.IsPlayer()) return;
            var tz = Stats.ZdoOf(target);
            // Other players' companions and tamed creatures are never treated as prey.
            if (Stats.IsCompanion(tz) || target.IsTamed()) return;   // theirs, not prey
            foreach (var o in _out.Values)
            {
                var brain = o.Character != null ? o.Character.GetComponent<CompanionBrain>() : null;
                brain?.Assist(target);
            }
        }

        /// <summary>The cycle key steps through the modes. A command every out companion obeys.</summary>
        public static void CycleMode()
        {
            var p = Player.m_localPlayer;
            if (p == null || _out.Count == 0) { p?.Message(MessageHud.MessageType.TopLeft, "No companion is out."); return; }
            // Reads the mode from the first companion that has a ZDO. If none has one, it starts
            // from mode 0.
            var current = CompanionModes.Of(_out.Values.Select(o => Stats.ZdoOf(o.Character))
                .FirstOrDefault(z => z != null)?.GetInt(ZdoKeys.Mode, 0) ?? 0);
            SetMode(CompanionModes.Next(current));
        }

        public static void SetMode(CompanionMode mode)
        {
            var p = Player.m_localPlayer;
            if (p == null || _out.Count == 0) return;
            foreach (var o in _out.Values)
            {
                var z = Stats.ZdoOf(o.Character); if (z == null) continue;
                var nv = o.Character.m_nview;
                if (!nv.IsOwner()) nv.ClaimOwnership();
                z.Set(ZdoKeys.Mode, (int)mode);
            }
            LastCommand = mode;
            var who = _out.Count == 1
                ? DisplayName(Roster.Get(_out.Keys.First()))
                : "Your companions";
            p.Message(MessageHud.MessageType.TopLeft,
                $"<b>{CompanionModes.Label(mode)}</b>: {who} {CompanionModes.Explain(mode)}.");
        }

        public static void OnOwnerAttacked(Character attacker)
        {
            if (attacker == null || attacker.IsPlayer() || _out.Count == 0) return;
            if (Stats.IsCompanion(Stats.ZdoOf(attacker)) || attacker.IsTamed()) return;
            foreach (var o in _out.Values)
            {
                var brain = o.Character != null ? o.Character.GetComponent<CompanionBrain>() : null;
                brain?.Threat(attacker);
            }
        }

        // ---------------------------------------------------------------- rename

        public static void Rename(RosterEntry e, string name)
        {
            if (e == null) return;
            e.nick = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            // Names are capped at 24 characters after trimming, and blank names clear the nick.
            if (e.nick != null && e.nick.Length > 24) e.nick = e.nick.Substring(0, 24);
            Roster.Save();

            // When this one isn't out, z is null and only the saved nick changes.
            var c = Instance(e.id);
            var z = Stats.ZdoOf(c);
            if (z == null) return;
            if (!c.m_nview.IsOwner()) c.m_nview.ClaimOwnership();
            z.Set(ZDOVars.s_overrideHoverName, DisplayName(e));
        }

        // ---------------------------------------------------------------- placement

        public static Vector3 SpotBeside(Player p, bool flying)
        {
            // The spot is 2.5 m ahead of the player and 1.2 m to the right.
            var pos = p.transform.position + p.transform.forward * 2.5f + p.transform.right * 1.2f;
            // Ground height is used only within 6 m of the player's height. Otherwise, for example
            // when the ground is far below a deck or cliff, the spot stays level with the player.
            if (ZoneSystem.instance != null &&
                ZoneSystem.instance.GetSolidHeight(pos, out float gh, 1000) &&
                Mathf.Abs(gh - p.transform.position.y) < 6f)
                pos.y = gh;
            else
                pos.y = p.transform.position.y;
            if (flying) pos.y += 1.5f;
            // Lifted 0.1 m so the creature doesn't spawn clipped into the ground.
            return pos + Vector3.up * 0.1f;
        }
    }
}
