using System.Collections;
using System.Collections.Generic;
using System.Linq;
using VCC.Care;
using VCC.Catching;
using VCC.Companions;
using VCC.Core;
using VCC.Data;
using VCC.UI;
using UnityEngine;

namespace VCC.Battle
{
    /// <summary>
    /// One fight. A coroutine that runs the whole battle, and the only thing that decides
    /// who attacks, who is hit and who has won.
    ///
    /// There is no shared base class. What each side can do is the whole difference
    /// between a wild creature, a companion and an NPC champion, so it runs play by play
    /// (<see cref="Act"/>), one call per thing that side can do: attack, switch, heal,
    /// throw an orb, run.
    ///
    /// Adding a champion party is one <see cref="Foe"/> factory. Nothing in this file
    /// changes, because the rules don't know what the foe is: they ask the foe's mind.
    /// </summary>
    public class BattleSession
    {
        public Player Player { get; }
        public long PlayerId { get; }
        public bool Auto { get; }

        /// <summary>Who the player is fighting, and what their team is.</summary>
        public Foe Foe { get; }

        /// <summary>The creature out for the other side RIGHT NOW.</summary>
        public Battler Wild { get; private set; }
        /// <summary>
        /// -10 puts every one of these moments at least ten seconds before the game clock's zero,
        /// so nothing counts as recent when a battle starts.
        /// </summary>
        public float FoeSwitchAt = -10f;
        public Battler Mine { get; private set; }

        public float StartedAt;
        public bool FoeSwitching { get; private set; }

        public bool GaveUp { get; private set; }

        public Phase Now { get; private set; }
        public Outcome Result { get; private set; }
        public bool Finished { get; private set; }
        public bool WildFled { get; private set; }
        public int Turn { get; private set; }

        /// <summary>The latest line of battle text, and when it was said.</summary>
        public string Line { get; private set; } = "";
        public float LineAt { get; private set; }
        public readonly List<string> Log = new List<string>();

        public float MineHitAt = -10f;
        public float WildHitAt = -10f;
        public float SwitchAt = -10f;
        public float MineFaintAt = -10f;
        public float WildFaintAt = -10f;

        public BattleAction? Pending { get; private set; }

        private readonly System.Random _rng = new System.Random();
        private readonly HashSet<string> _fought = new HashSet<string>();
        private readonly HashSet<string> _fainted = new HashSet<string>();
        private readonly List<string> _benched = new List<string>();
        /// <summary>
        /// -1 while an orb's result is pending, 0 for broke free, 1 for caught (set in OnResolved).
        /// </summary>
        private int _orbResult = -1;
        private bool _forcedSwitch;
        private bool _foeDown;
        private long _foeXp;

        private bool _orbWaiting;
        private ZDOID _orbFor;
        private int _runs;
        private Character _impactFrom;
        private bool _impact;
        // The whole attack scene: read from the config on every use, so the settings
        // window moves the speed of the battle that is in progress.
        private static float Speed => Mathf.Max(0.5f, VccConfig.BattleSpeed.Value);
        private bool _cleaned;
        private bool _haveSpot;
        private Vector3 _spot;
        /// <summary>
        /// The foe's health fraction as of its last hit or heal. OnWildGone reads it to decide
        /// between a win and an abort.
        /// </summary>
        private float _wildHp = 1f;
        private readonly Dictionary<string, long> _gotXp = new Dictionary<string, long>();

        /// <summary>A battle against a wild creature (or, when <paramref name="auto"/>, an enemy).</summary>
        public BattleSession(Player p, Character wild, Character mine, RosterEntry mineEntry, bool auto)
        {
            // Only the wild battle sets Auto; the other constructor leaves it false.
            Player = p; PlayerId = p.GetPlayerID(); Auto = auto;
            Foe = Foe.OfWild();
            Wild = Battler.Of(wild, null);
            Mine = Battler.Of(mine, mineEntry);
            StartedAt = Time.time;
        }

        /// <summary>A battle against another player's creature, or against one of their own.</summary>
        public BattleSession(Player p, Foe foe, Character foeOut, Character mine, RosterEntry mineEntry)
        {
            Player = p; PlayerId = p.GetPlayerID();
            Foe = foe;
            Wild = FoeBattler(foeOut);
            Mine = Battler.Of(mine, mineEntry);
            StartedAt = Time.time;
        }

        private Battler FoeBattler(Character c)
        {
            Battler b = Battler.Of(c, null);
            // Named by the foe's current team member, or left without a nick when there is none.
            b.Nick = Foe.Out?.Nick;
            return b;
        }

        /// <summary>True if this character is anyone's in this battle.</summary>
        public bool Involves(Character c) => c != null && (c == Wild?.C || c == Mine?.C || c == Player);

        /// <summary>True while the coroutine is waiting for the player to choose.</summary>
        public bool WaitingForPlayer => !Finished && (Now == Phase.Choose || Now == Phase.ForcedSwitch);

        /// <summary>The companions you can call out, from the battle team.</summary>
        public List<RosterEntry> Bench()
            => BattleTeam.Members().Where(e => e.id != Mine?.Entry?.id).ToList();

        /// <summary>
        /// Why <paramref name="e"/> can't be sent out, or null if it can.
        /// This is the ONLY place that decides it: the command, the menu and the
        /// coroutine all ask here, so none of them can come to a different answer.
        /// </summary>
        public string CantSendOut(RosterEntry e)
        {
            if (e == null) return "Pick one.";
            // A fainted creature that is still out falls through to the checks below.
            if (e.id == Mine?.Entry?.id && Mine.Alive) return "It's already out.";
            if (e.IsFainted(Codec.Now())) return CompanionManager.DisplayName(e) + " has fainted.";
            if (e.AtDen) return CompanionManager.DisplayName(e) + " is at a Breeding Den.";
            if (ZNetScene.instance == null || ZNetScene.instance.GetPrefab(e.prefab) == null)
                return "It isn't in this game.";
            Species sp = CreatureCatalog.Get(e.prefab);
            if (sp != null && !sp.Summonable) return CreatureNames.Name(e.prefab) + " can't fight.";
            if (sp != null && sp.Boss && !VccConfig.AllowBossCompanions.Value)
                return "Bosses can't be summoned on this world.";
            return null;
        }

        public int Sendable() => Bench().Count(e => CantSendOut(e) == null);

        /// <summary>Called by the screen when the player presses a button. Returns a reason if refused.</summary>
        public string Choose(BattleAction a)
        {
            if (!WaitingForPlayer) return "Not now.";
            // During a forced switch only sending out or running is allowed.
            if (Now == Phase.ForcedSwitch && a.Kind != ActionKind.Switch && a.Kind != ActionKind.Run)
                return "Send someone out first.";

            switch (a.Kind)
            {
                case ActionKind.Move:
                    if (a.Index < 0 || a.Index >= Mine.Moves.Count) return "Pick a move.";
                    if (!Mine.Ready(Mine.Moves[a.Index]))
                        return $"{Mine.Moves[a.Index].Name} needs {Mine.RestOf(Mine.Moves[a.Index])} more turn(s) of rest.";
                    break;

                case ActionKind.Switch: {
                    var e = Roster.Get(a.Target);
                    string why = CantSendOut(e);                       // the one place
                    if (why != null) return why;
                    break;
                }

                case ActionKind.Salve:
                case ActionKind.Revive: {
                    if (a.Index < 0 || a.Index >= Tables.Items.care.Count) return "Pick an item.";
                    CareDef def = Tables.Items.care[a.Index];
                    if (CareItems.Count(Player, def) <= 0) return "You have no " + def.name + ".";
                    if (Roster.Get(a.Target) == null) return "Pick who it's for.";
                    break;
                }

                case ActionKind.Orb: {
                    if (!Foe.CanCatch) return Foe.Owner + "'s creatures can't be caught.";
                    OrbDef orb = Orbs.ForTier(a.Index);
                    if (orb == null) return "Pick an orb.";
                    if (CountItem(orb.id) <= 0) return "You have no " + orb.name + ".";
                    string why = CatchResolver.Refusal(Wild.C);
                    if (why != null) return why;
                    break;
                }
            }
            Pending = a;
            return null;
        }

        /// <summary>How many of this item the player is carrying, in however many stacks.</summary>
        public int CountItem(string prefab)
        {
            int n = 0;
            foreach (ItemDrop.ItemData it in Player.GetInventory().GetAllItems())
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == prefab) n += it.m_stack;
            return n;
        }

        // ===== the battle =====

        public IEnumerator Run()
        {
            // Claim can end the battle at once. Intro is then skipped, but Outro and Cleanup
            // always run.
            yield return Claim();
            if (!Finished) yield return Intro();
            while (!Finished) yield return TurnLoop();
            yield return Outro();
            Cleanup();
        }

        private IEnumerator Claim()
        {
            Now = Phase.Claim;
            ZNetView nv = Wild.C.m_nview;
            // Ownership is taken first, then given time to settle before the check below. If
            // another player holds it, the battle is a draw.
            if (!nv.IsOwner()) nv.ClaimOwnership();
            Heartbeat();
            yield return Wait(BattleTimeline.Claim, ignoreSpeed: false);
            if (Finished) yield break;
            if (Wild.C == null || !nv.IsValid() || !nv.IsOwner() || BattleRegistry.ClaimedBy(Wild.C) != PlayerId)
                Finish(Outcome.Draw, "Someone else is already battling it.");
        }

        private IEnumerator Intro()
        {
            Now = Phase.Intro;

            // It can't be fought asleep.
            if (Foe.Kind == FoeKind.Wild) WakeUp(Wild.C);

            // Your other companions are called back while the one that's out fights.
            foreach (string id in CompanionManager.OutIds.Where(r => r != Mine.Entry?.id).ToList())
            {
                _benched.Add(id);
                CompanionManager.Recall(id);
            }

            // Get close enough to fight, but keep a stand-off between the two.
            _haveSpot = BattleStage.FindStandOff(Wild.C, Mine.C, Player, out _spot);
            // Without a stand-off spot the battle still happens where things stand, as long as the
            // two are within 12 units.
            if (_haveSpot) BattleStage.Place(Mine.C, _spot, Wild.C);
            else if (Vector3.Distance(Mine.C.transform.position, Wild.C.transform.position) > 12f)
            {
                Finish(Outcome.Draw, "There's no room to battle here.");
                yield break;
            }

            BattleHold.Begin(Wild.C, Mine.C);
            BattleHold.Begin(Mine.C, Wild.C);
            BattleClock.Pause(Wild.C);
            BattleClock.Pause(Mine.C);

            // Who has been sent out, for the share of XP at the end.
            if (Mine.Entry != null) _fought.Add(Mine.Entry.id);

            _wildHp = Wild.HpFrac;
            // Counted only from here, so a failed claim or a lack of room never adds a battle.
            PlayerStats.Add(s => s.battles++);
            BattleCamera.Begin(this);
            BattleScreen.Enter();

            string title = $"{(Wild.Shiny ? "<color=#ff9ef5>shiny</color> " : "")}{Wild.Name} <color=#ffd966>Lv {Wild.Level}</color>{Text.Stars(Wild.Stars)}";
            if (Foe.Kind == FoeKind.Champion)
            {
                PlayerStats.Add(s => s.championBattles++);
                int n = Foe.Team.Count;
                yield return SayAndRead(n > 1 ? $"{Foe.Owner} wants to battle with {n} creatures!" : $"{Foe.Owner} wants to battle!");
                yield return SayAndRead($"{Foe.Owner} sends out {title}!");
            }
            else
            {
                yield return SayAndRead(Auto ? $"A wild {title} attacks!" : $"You challenge the wild {title}!");
            }
            yield return SayAndRead($"Go, {Mine.Name}!");
        }

        private IEnumerator TurnLoop()
        {
            Turn++;
            Now = Phase.Choose;
            Pending = null;
            Say($"What will {Mine.Name} do?");
            yield return WaitForChoice();
            if (Finished) yield break;

            // Non-null here: WaitForChoice returns without Finished only once Pending has a value.
            BattleAction mine = Pending.Value;
            Pending = null;

            Now = Phase.Resolve;
            BattleAction wild = WildPick();
            bool mineFirst = BattleRules.AFirst(mine.Kind, wild.Kind, Mine.Speed(), Wild.Speed(), _rng.NextDouble());

            _forcedSwitch = false;
            _foeDown = false;
            // At most two actions a turn. The loop stops as soon as the battle ends, yours must be
            // replaced or the foe's is down, so the second actor never acts on a creature that has
            // just left.
            for (int i = 0; i < 2 && !Finished && !_forcedSwitch && !_foeDown; i++)
            {
                // A worked case of the turn order: with mineFirst true, i = 0 gives (true == true)
                // and picks Mine, and i = 1 gives (false == true) and picks Wild. With mineFirst
                // false the two swap.
                Side side = (i == 0) == mineFirst ? Side.Mine : Side.Wild;
                if (side == Side.Wild && !Wild.Alive) continue;

                yield return Act(side, side == Side.Mine ? mine : wild);
                if (Finished) yield break;

                yield return CheckFaints();
            }
            if (Finished) yield break;

            // The foe sends the next one out the moment theirs goes down.
            if (_foeDown)
            {
                yield return FoeReplace();
                if (Finished) yield break;
            }

            // Yours replaces its own later, so the turn's roll order isn't disturbed.
            if (_forcedSwitch)
            {
                yield return ForcedSwitch();
                if (Finished) yield break;
            }

            yield return EndTurn();
        }

        private IEnumerator WaitForChoice()
        {
            float since = Time.time;
            while (!Finished && !Pending.HasValue)
            {
                // Read each frame, so a settings change applies to a wait already running. A value
                // of 0 or below turns the timeout off; 5 minutes gives 300 s.
                float idle = VccConfig.BattleIdleMinutes.Value;
                if (idle > 0 && Time.time - since > idle * 60f)
                {
                    Finish(Outcome.Draw, "Nothing happens for a long while... the battle is over.");
                    yield break;
                }
                yield return null;
            }
        }
        private BattleAction WildPick()
        {
            if (Foe.Kind == FoeKind.Champion)
                return ChampionMind.Choose(this, BestMove);
            // A passive animal can only run, so it does sometimes.
            if (Wild.C.GetBaseAI() is AnimalAI && _rng.NextDouble() < 0.3)
                return BattleAction.Of(ActionKind.Run);
            // A boss picks with skill 1. Any other wild creature picks with 0.7.
            return BestMove(Wild.Boss ? 1f : 0.7f);
        }

        /// <summary>The foe's move, scored against the creature it is facing.</summary>
        private BattleAction BestMove(float skill)
        {
            List<Move> moves = Wild.Moves;
            var scores = new MoveScore[moves.Count];
            int[] mods = Mine.Mods();
            for (int i = 0; i < moves.Count; i++)
            {
                Move m = moves[i];
                float mult = BattleMath.StarFactor(Wild.Stars) * Stats.AttackMult(Stats.ZdoOf(Wild.C));
                float power = m.Power * mult;
                scores[i] = new MoveScore
                {
                    Usable = Wild.Ready(m),
                    Heal = m.Heal,
                    Prioritized = m.Prioritized,
                    Expected = m.Damaging
                        ? BattleMath.MoveFraction(power, Wild.BestPower * mult, Mine.C != null ? Mine.C.GetMaxHealth() : 1f,
                            VccConfig.BattleDamageScale.Value, VccConfig.BattleMinHit.Value, VccConfig.BattleMaxHit.Value)
                        : 0f,
                    Effectiveness = m.Damaging ? BattleMath.Effectiveness(m.Damages, mods) : 1f
                };
            }
            int pick = BattleRules.WildChoose(scores, Wild.HpFrac, skill, _rng.NextDouble);
            // A negative pick means no usable move, and the foe only watches.
            return pick < 0 ? BattleAction.Of(ActionKind.Wait, 0, null) : BattleAction.Of(ActionKind.Move, pick, null);
        }

        // ===== one actor's turn: a method per thing done =====

        private IEnumerator Act(Side side, BattleAction a)
        {
            Battler user = side == Side.Mine ? Mine : Wild;
            Battler other = side == Side.Mine ? Wild : Mine;
            switch (a.Kind)
            {
                // An out-of-range move index does nothing and still uses the turn.
                case ActionKind.Move: if (a.Index >= 0 && a.Index < user.Moves.Count) yield return DoMove(side, user, other, user.Moves[a.Index]); break;
                // When the foe doesn't let you run, running is giving up, which loses the battle.
                case ActionKind.Run: if (side == Side.Wild) yield return WildRun(); else if (Foe.CanRun) yield return DoRun(); else GiveUp(); break;
                case ActionKind.Switch: if (side == Side.Mine) yield return DoSwitch(Roster.Get(a.Target)); else yield return DoFoeSwitch(a.Index); break;
                case ActionKind.Salve:
                case ActionKind.Revive: if (side == Side.Mine) yield return DoCare(a); else yield return DoFoeHeal(); break;
                case ActionKind.Orb: if (side == Side.Mine) yield return DoOrb(a.Index); break;
                case ActionKind.Wait: Say($"{Who(Side.Wild)} is watching {Mine.Name} closely."); yield return Wait(0.9f); break;
            }
        }

        /// <summary>The name of whoever acts; the foe's creature is named the way its
        /// foe titles it.</summary>
        private string Who(Side side) => side == Side.Mine ? Mine.Name : Capital(Foe.Title(Wild.Name));
        private string Whom(Side side) => side == Side.Mine ? Foe.Title(Wild.Name) : Mine.Name;

        /// <summary>The player stopped. Which, to an owner, is to lose.</summary>
        private void GiveUp()
        {
            GaveUp = true;
            Finish(Outcome.Lost, "You gave up. " + Foe.Owner + " wins this one.");
        }

        /// <summary>The owner calls one back and sends out the next: the point of a team.</summary>
        private IEnumerator DoFoeSwitch(int index)
        {
            if (index < 0 || index >= Foe.Team.Count || index == Foe.Index || Foe.Team[index].Fainted) yield break;
            FoeMember was = Foe.Out;
            // The outgoing creature's health is stored before it is despawned.
            if (was != null) was.Hp = Wild.HpFrac;
            Say(Foe.Owner + " calls back " + Wild.Name + "!");
            yield return Wait(0.55f);
            Foe.Switches--;
            // Stays set through the despawn and the spawn. BringOutFoe clears it when it finishes.
            FoeSwitching = true;
            PutAway(Wild);
            ChampionSpawn.Despawn(Wild.C);
            yield return Wait(BattleTimeline.SwitchOut);
            FoeMember next = Foe.Team[index];
            yield return BringOutFoe(index, $"{Foe.Owner} sends out {next.Name} <color=#ffd966>Lv {next.Level}</color>!");
        }

        /// <summary>The foe's out one fainted and it has more: the next one comes.</summary>
        private IEnumerator FoeReplace()
        {
            _foeDown = false;
            int next = ChampionMind.Next(this);
            if (next < 0)
            {
                Finish(Outcome.Won, Foe.Owner + " has no one left to send out!");
                yield break;
            }
            FoeMember m = Foe.Team[next];
            yield return BringOutFoe(next, $"{Foe.Owner} sends out {(m.Ace ? "their best, " : "")}{m.Name} <color=#ffd966>Lv {m.Level}</color>!");
        }

        private IEnumerator BringOutFoe(int index, string line)
        {
            FoeSwitching = true;
            // The finally block clears FoeSwitching on every way out, including the early exit
            // when the spawn fails.
            try
            {
                Foe.Index = index;
                Character spawned = ChampionSpawn.Spawn(Foe, Foe.Out, Player);
                if (spawned == null) { Finish(Outcome.Draw, Foe.Owner + "'s creature couldn't come out."); yield break; }
                Wild = FoeBattler(spawned);
                BattleHold.Begin(spawned, Mine.C);
                // Your creature's hold now points at the new foe, as the new foe's hold points at
                // yours.
                var hold = Mine.C != null ? Mine.C.GetComponent<BattleHold>() : null;
                if (hold != null) hold.SetFoe(spawned);
                BattleClock.Pause(spawned);
                BattleRegistry.Claim(spawned, PlayerId);
                // OnWildGone judges the new creature, not the one before.
                _wildHp = Wild.HpFrac;
                FoeSwitchAt = Time.time;
                yield return SayAndRead(line, 0.9f);
            }
            finally { FoeSwitching = false; }
        }

        /// <summary>The foe uses one of its salves on its own creature.</summary>
        private IEnumerator DoFoeHeal()
        {
            if (Foe.Potions <= 0 || Wild.C == null) yield break;
            Foe.Potions--;
            Say(Foe.Owner + " uses a Mending Salve on " + Wild.Name + "!");
            yield return Wait(0.55f);
            BattleFx.Send(BattleFx.Kind.Heal, Wild.C, null, Wild.Prefab, "");
            float got = BattleHit.Heal(Wild, 0.5f);
            _wildHp = Wild.HpFrac;
            Say(got > 0 ? $"{Capital(Foe.Title(Wild.Name))} recovered {got:0} health." : "But it had no effect.");
            yield return Wait(0.9f);
        }

        /// <summary>What beating one of another owner's creatures is worth, as for a wild one.</summary>
        private void PayFoeXp(FoeMember m)
        {
            if (m == null) return;
            Species sp = CreatureCatalog.Get(m.Prefab);
            // Champions' creatures are always paid as non-bosses here. The whole amount goes into
            // _foeXp, even when the creature out gets nothing at once.
            long full = (long)Mathf.Round(Leveling.KillXp(m.Level, m.Stars, false,
                sp != null ? sp.XpMul : 1f) * VccConfig.ChampionXp.Value);
            _foeXp += full;
            RosterEntry e = Mine?.Entry;
            if (e == null || Mine.C == null || Mine.C.IsDead()) return;
            long got = (long)Mathf.Round(full * VccConfig.XpMultiplier.Value);
            if (got <= 0) return;
            // It's out battling, so it gets its share at once.
            CompanionXp.Grant(e, got, showNumber: true);
            // The amount each companion has already received, subtracted from its share at the
            // end. For example, with full = 100, XpMultiplier 1 and a team share of 0.5, the
            // creature out gets 100 now and nothing more later, while another that fought gets 50
            // at the end.
            _gotXp[e.id] = _gotXp.TryGetValue(e.id, out long had) ? had + got : got;
        }

        private IEnumerator DoMove(Side side, Battler user, Battler foe, Move move)
        {
            if (user?.C == null || foe?.C == null) yield break;
            Say($"{Who(side)} used <b>{move.Name}</b>!");
            user.Used(move);
            yield return Wait(0.55f);
            if (Finished) yield break;

            if (move.Heal)
            {
                string trig = move.TriggerFor(_rng);
                if (trig != null && user.HasTrigger(trig)) user.C.m_zanim.SetTrigger(trig);
                BattleFx.Send(BattleFx.Kind.Heal, user.C, null, user.Prefab, move.Key);
                float got = BattleHit.Heal(user, move.HealFrac);
                Say(got > 0 ? $"{Who(side)} recovered {got:0} health." : "But it had no effect.");
                yield return Wait(0.9f);
                yield break;
            }

            BattleFx.Send(BattleFx.Kind.Start, user.C, foe.C, user.Prefab, move.Key);

            // The creature's own attack animation, held until the blow. A fallback means the
            // animation isn't the move's own, so any attack it has is used instead; without
            // one, a lunge stands in for it.
            string anim = move.Fallback ? (move.Trigger ?? user.AnyAttackTrigger()) : move.TriggerFor(_rng);
            bool animated = anim != null && user.HasTrigger(anim);
            if (animated) user.C.m_zanim.SetTrigger(anim);
            else BattleFx.Send(BattleFx.Kind.Lunge, user.C, foe.C, user.Prefab, move.Key, BattleTimeline.Scaled(0.5f, Speed));

            // The move's own hit delay if it has one, otherwise 1.3 s for ranged moves and 1.1 s
            // for melee moves.
            float hold = move.HitDelay > 0 ? move.HitDelay : (move.Ranged ? BattleTimeline.RangedHit : BattleTimeline.MeleeHit);
            if (!animated) hold = 0.3f;       // the lunge is the whole of the hit
            // OnImpact only accepts an impact from this creature, and only until the hold below
            // ends.
            _impactFrom = user.C; _impact = false;
            // Both the longest hold and the shortest one are scaled by the battle speed. The hold
            // is capped at 2.5 s before scaling.
            float t0 = Time.time, limit = BattleTimeline.Scaled(Mathf.Min(hold, BattleTimeline.MaxHit), Speed), floor = BattleTimeline.Scaled(BattleTimeline.MinHit, Speed);
            while (!Finished && Time.time - t0 < limit && !(_impact && Time.time - t0 >= floor )) yield return null;
            _impactFrom = null;
            if (Finished) yield break;

            if (move.Ranged && move.Projectile != null)
            {
                // The flight stretches with the distance it has to cover, so a long throw
                // still lands at about the moment it leaves.
                float flight = Mathf.Clamp(Vector3.Distance(user.C.transform.position, foe.C.transform.position) / 16f, 0.2f, 0.9f);
                flight = BattleTimeline.Scaled(flight, Speed);
                BattleFx.Send(BattleFx.Kind.Projectile, user.C, foe.C, user.Prefab, move.Key, flight);
                // The flight was already scaled above, so the wait ignores the speed to avoid
                // scaling it twice.
                yield return Wait(flight, ignoreSpeed: true);
            }
            if (Finished || foe.C == null || !foe.Alive) yield break;

            HitResult res = BattleHit.Apply(user, foe, move, _rng);
            BattleFx.Send(BattleFx.Kind.Hit, user.C, foe.C, user.Prefab, move.Key);
            if (side == Side.Mine) { WildHitAt = Time.time; _wildHp = Wild.HpFrac; }
            else MineHitAt = Time.time;

            // A move that loops holds a state: the impact is what brings the creature out of it.
            if (move.Looping && animated) user.C.m_zanim.SetTrigger("attack_abort");
            // Flinch only when it was worth flinching at.
            if (res.Verdict >= Verdict.SuperEffective || res.Dealt > foe.C.GetMaxHealth() * 0.25f)
                if (foe.HasTrigger("stagger") && foe.Alive) foe.C.m_zanim.SetTrigger("stagger");
            if (side == Side.Mine && res.Verdict == Verdict.SuperEffective) PlayerStats.Add(s => s.superEffective++);
            // No crit line for a critical hit that dealt nothing.
            if (res.Crit && res.Dealt > 0) { Say("A critical hit!"); yield return Wait(0.55f); }

            switch (res.Verdict)
            {
                case Verdict.NoEffect: Say($"It doesn't affect {Whom(side)}..."); yield return Wait(0.7f); break;
                case Verdict.NotVeryEffective: case Verdict.Resisted: Say("It's not very effective..."); yield return Wait(0.7f); break;
                case Verdict.SuperEffective: Say("It's super effective!"); yield return Wait(0.7f); break;
            }

            if (move.DotLabel != null && res.Verdict != Verdict.NoEffect && foe.Alive)
            {
                // Fire burns and poison poisons. Any other type reads as "haunted".
                string what = move.Type == BattleMath.Fire ? "is burning" : move.Type == BattleMath.Poison ? "is poisoned" : "is haunted";
                Say($"{Capital(Whom(side))} {what}!");
                yield return Wait(0.6f);
            }
            yield return Wait(0.54f);
        }

        private IEnumerator DoRun()
        {
            // Computed with the attempts made so far, and then counted, so each failed try feeds
            // into the next one's chance.
            float chance = BattleMath.RunChance(VccConfig.BattleRunChance.Value, Mine.Speed(), Wild.Speed(), _runs, Wild.Boss);
            _runs++;
            Say("You try to get away...");
            yield return Wait(0.55f);
            if (_rng.NextDouble() < chance) Finish(Outcome.Ran, "Got away safely!");
            else { Say("Couldn't get away!"); yield return Wait(0.9f); }
        }

        private IEnumerator WildRun()
        {
            Say($"The wild {Wild.Name} tries to run...");
            yield return Wait(0.55f);
            // A wild creature's attempt to run succeeds 35% of the time.
            if (_rng.NextDouble() < 0.35)
            {
                // Marks the escape, so Cleanup gives no truce to a creature that has run off.
                WildFled = true;
                Finish(Outcome.Draw, $"The wild {Wild.Name} ran away!");
            }
            else
            {
                Say("...but it couldn't get away!");
                yield return Wait(0.54f);
            }
        }

        private IEnumerator DoSwitch(RosterEntry next)
        {
            // Checked again when it is carried out. A choice that is no longer valid does nothing
            // and the turn is lost.
            if (next == null || CantSendOut(next) != null) yield break;
            Say($"{Mine.Name}, come back!");
            yield return Wait(0.55f);
            PutAway(Mine);
            if (Mine.Entry != null) CompanionManager.Recall(Mine.Entry.id, quiet: true);
            yield return Wait(BattleTimeline.SwitchOut);
            PlayerStats.Add(s => s.battleSwitches++);
            yield return SendOut(next);
        }

        private IEnumerator SendOut(RosterEntry e)
        {
            Vector3? spot = null;
            // A fresh spot away from the foe is tried first, then the spot from the intro, then
            // the summon's own placement.
            if (BattleStage.FindStandOff(Wild.C, null, Player, out Vector3 p)) spot = p;
            else if (_haveSpot) spot = _spot;

            string err = CompanionManager.Summon(e, quiet: true, at: spot, face: Wild.C != null ? Wild.C.transform.position : (Vector3?)null);
            Character c = CompanionManager.Instance(e.id);
            if (err != null || c == null)
            {
                // A companion that can't come out loses the battle.
                Finish(Outcome.Lost, err ?? CompanionManager.DisplayName(e) + " couldn't come out.");
                yield break;
            }

            Mine = Battler.Of(c, e);
            BattleHold.Begin(c, Wild.C);
            var hold = Wild.C != null ? Wild.C.GetComponent<BattleHold>() : null;
            if (hold != null) hold.SetFoe(c);
            BattleClock.Pause(c);
            BattleRegistry.Claim(c, PlayerId);
            _fought.Add(e.id);
            SwitchAt = Time.time;
            Say($"Go, {Mine.Name}!");
            yield return Wait(BattleTimeline.SwitchIn);
        }

        private IEnumerator DoCare(BattleAction a)
        {
            var def = Tables.Items.care[a.Index];
            var e = Roster.Get(a.Target);
            string name = CompanionManager.DisplayName(e);
            Say($"You use a {def.name} on {name}.");
            yield return Wait(0.55f);
            string err = CareUse.OnEntry(e, def, battle: true);
            // Three results: a non-empty string is an error shown as it is, null is success, and
            // an empty string means no effect.
            if (!string.IsNullOrEmpty(err)) Say(err);
            else if (err == null) Say(def.IsRevive ? $"{name} is back on its feet!" : $"{name} feels better!");
            else Say("It had no effect.");
            yield return Wait(0.9f);
        }

        private IEnumerator DoOrb(int tier)
        {
            var orb = Orbs.ForTier(tier);
            if (orb == null) yield break;
            if (Wild.C == null) yield break;

            // What would keep it from being caught: the level, held items, the size.
            // The orb is not used up for any of them.
            string refused = CatchResolver.Refusal(Wild.C);
            if (refused != null) { Say(refused); yield return Wait(0.9f); yield break; }

            // The player really does need the orb.
            Inventory inv = Player.GetInventory();
            ItemDrop.ItemData has = inv.GetAllItems().FirstOrDefault(i =>
                i.m_dropPrefab != null && i.m_dropPrefab.name == orb.id);
            if (has == null) { Say("You have no " + orb.name + "."); yield return Wait(0.9f); yield break; }

            // The orb is used up from here on, even if it bounces off below.
            if (!VccConfig.InfiniteOrbs.Value) inv.RemoveOneItem(has);
            PlayerStats.Add(s => s.orbsThrown++);
            Say("You throw a " + orb.name + "!");
            // The throw itself: the game plays one of the orb's own animations.
            string throwAnim = ObjectDB.instance?.GetItemPrefab(orb.id)?.GetComponent<ItemDrop>()?.m_itemData
                ?.m_shared?.m_attack?.m_attackAnimation;
            if (!string.IsNullOrEmpty(throwAnim)) Player.m_zanim.SetTrigger(throwAnim);

            // The orb flying to the creature.
            yield return Wait(0.35f);
            float fly = BattleTimeline.Scaled(0.5f, Speed);
            BattleFx.Send(BattleFx.Kind.Orb, Player, Wild.C, orb.id, "", fly);
            // Already scaled when it was computed, so it is not scaled again.
            yield return Wait(fly, ignoreSpeed: true);
            if (Finished) yield break;

            // If it went away during the flight the orb hit nothing, and the capture below
            // must not try against a thing that is gone.
            if (Wild.C == null) yield break;

            // The capture status effect decides; the resolver reports how it went.
            _orbFor = Wild.C.GetZDOID(); _orbResult = -1; _orbWaiting = true;
            // Subscribed before the status effect is added, so a result raised during
            // AddStatusEffect itself is still seen. The finally block removes the handler on every
            // way out, and Cleanup removes it again.
            CatchResolver.Resolved += OnResolved;
            try
            {
                StatusEffect se = Wild.C.GetSEMan().AddStatusEffect(
                    StringExtensionMethods.GetStableHashCode("SE_VCC_Capture_T" + orb.tier), true, 0, 0f, -1);
                if (se == null) { Say("The orb bounced off!"); yield return Wait(0.9f); yield break; }
                se.SetAttacker(Player);

                // The capture is given its longest timeline plus 3 s to report back.
                float timeOut = Time.time + CaptureTimeline.Longest + 3f;
                while (_orbResult < 0 && Time.time < timeOut && Wild.C != null && !Finished) yield return null;
            }
            finally { CatchResolver.Resolved -= OnResolved; _orbWaiting = false; }
            if (Finished) yield break;

            // A creature that vanished while the capture was resolving counts as caught. A timeout
            // with no result leaves _orbResult at -1, which reads as a break-free.
            if (_orbResult == 1 || Wild.C == null)
            {
                PlayerStats.Add(s => s.battleCatches++);
                Finish(Outcome.Caught, $"Gotcha! The wild {Wild.Name} was caught!");
            }
            else { Say($"Oh no! The wild {Wild.Name} broke free!"); yield return Wait(0.9f); }
        }

        /// <summary>
        /// Results for any other creature are ignored.
        /// </summary>
        private void OnResolved(ZDOID id, bool caught) { if (id == _orbFor) _orbResult = caught ? 1 : 0; }

        // ===== who is up =====

        private IEnumerator CheckFaints()
        {
            // Unscaled, so the death has the same time to register at any battle speed.
            yield return Wait(BattleTimeline.FaintCheck, ignoreSpeed: true);   // let the death take, before judging
            if (Finished) yield break;

            // The creature out for the foe. A wild one is won the moment it goes, and an
            // owner's next one comes a beat later, with a line for it.
            if (!Wild.Alive && !_foeDown)
            {
                WildFaintAt = Time.time;
                if (Foe.Kind == FoeKind.Wild)
                {
                    BattleHit.FixLastHit(Wild.C, Mine.C);
                    Finish(Outcome.Won, $"The wild {Wild.Name} was defeated!");
                    yield break;
                }
                FoeMember down = Foe.Out;
                if (down != null) { down.Fainted = true; down.Hp = 0f; }
                Say(Capital(Foe.Title(Wild.Name)) + " fainted!");
                PayFoeXp(down);
                yield return Wait(0.9f);
                // Raised around the despawn so that OnWildGone ignores this disappearance.
                FoeSwitching = true;
                PutAway(Wild);
                ChampionSpawn.Despawn(Wild.C);
                FoeSwitching = false;
                if (Foe.Left <= 0) { Finish(Outcome.Won, Foe.Owner + " has no one left to send out!"); yield break; }
                _foeDown = true;
                yield return SayAndRead(Foe.Left == 1 ? $"{Foe.Owner} has one creature left."
                                                      : $"{Foe.Owner} has {Foe.Left} creatures left.");
            }

            // Yours. With others left in the battle team it is the player's call, and
            // with none the battle is lost.
            if ((Mine.C != null && !Mine.C.IsDead())
                && (Mine.Entry == null || CompanionManager.IsOut(Mine.Entry.id)))
                yield break;

            MineFaintAt = Time.time;
            if (Mine.Entry != null) _fainted.Add(Mine.Entry.id);
            Say($"{Mine.Name} fainted!");
            yield return Wait(0.9f);

            // Sendable leaves out the one that just fainted, because Bench skips the entry that is
            // out.
            if (Sendable() > 0) _forcedSwitch = true;
            else Finish(Outcome.Lost, "You have no one left who can fight... you got away from the battle.");
        }

        private IEnumerator ForcedSwitch()
        {
            Now = Phase.ForcedSwitch;
            Pending = null;
            Say("Who will you send out next?");
            yield return WaitForChoice();
            if (Finished) yield break;

            BattleAction a = Pending.Value;
            Pending = null;
            Now = Phase.Resolve;

            // Only Switch and Run reach here, because Choose refuses everything else during a
            // forced switch.
            if (a.Kind == ActionKind.Run)
            {
                if (Foe.CanRun) Finish(Outcome.Ran, "Got away safely!");
                else GiveUp();
                yield break;
            }
            yield return SendOut(Roster.Get(a.Target));
            // Cleared only after the send-out, so EndTurn's check still sees it if the send-out
            // ended the battle.
            _forcedSwitch = false;
        }

        // ===== the end of a turn =====

        private IEnumerator EndTurn()
        {
            // Health is read before the clock runs, so only the damage from this step is reported.
            // Differences under 0.01 are ignored.
            float wildBefore = Wild.C != null ? Wild.C.GetHealth() : 0f;
            float mineBefore = Mine.C != null ? Mine.C.GetHealth() : 0f;

            float step = VccConfig.BattleTurnSeconds.Value;
            BattleClock.Step(Wild.C, step);
            BattleClock.Step(Mine.C, step);

            // Anything that just took the last of a creature's health killed it, and
            // the game would name the wrong one. Corrected before it reads its kills.
            BattleHit.FixLastHit(Wild.C, Mine.C);

            Wild.EndTurn();
            Mine.EndTurn();
            PlayerStats.Add(s => s.battleTurns++);

            // Only when a lingering effect actually hurt it.
            if (Wild.C != null && Wild.C.GetHealth() < wildBefore - 0.01f)
            {
                WildHitAt = Time.time;
                _wildHp = Wild.HpFrac;
                Say($"{Capital(Foe.Title(Wild.Name))} is hurt by its {Lingering(Wild.C)}!");
                yield return Wait(0.7f);
            }
            if (Mine.C != null && Mine.C.GetHealth() < mineBefore - 0.01f)
            {
                MineHitAt = Time.time;
                Say($"{Mine.Name} is hurt by its {Lingering(Mine.C)}!");
                yield return Wait(0.7f);
            }

            if (Finished) yield break;
            // Cleared so that a faint from lingering damage can be picked up as new.
            _foeDown = false;
            yield return CheckFaints();
            if (Finished) yield break;
            if (_foeDown) { yield return FoeReplace(); if (Finished) yield break; }
            if (_forcedSwitch)
            {
                yield return ForcedSwitch();
                if (Finished) yield break;
            }

            int cap = VccConfig.BattleMaxTurns.Value;
            // A cap of 0 or below means no limit. Turn is counted at the start of a turn, so a cap
            // of 30 ends the battle after the 30th turn.
            if (cap > 0 && Turn >= cap) Finish(Outcome.Draw, "Both sides are worn out: the battle is a draw.");
        }

        private static string Lingering(Character c)
        {
            SEMan m = c.GetSEMan();
            if (m.HaveStatusEffect(SEMan.s_statusEffectBurning)) return "burn";
            if (m.HaveStatusEffect(SEMan.s_statusEffectPoison)) return "poison";
            if (m.HaveStatusEffect(SEMan.s_statusEffectFrost)) return "frostbite";
            return "wounds";
        }

        // Kept on the stage for a couple of seconds so the result can be read.
        private IEnumerator Outro()
        {
            Now = Phase.Outro;
            float until = Time.time + BattleTimeline.Scaled(BattleTimeline.Outro, Speed);
            while (Time.time < until && !_cleaned) yield return null;
        }

        // ===== results, and giving things back =====

        public void Finish(Outcome outcome, string line = null)
        {
            // The first outcome stands. Any later call to Finish, and its line, is ignored.
            if (Finished) return;
            Result = outcome; Finished = true;
            if (!string.IsNullOrEmpty(line)) Say(line);
        }

        public void Abort(string why, bool immediate)
        {
            if (_cleaned) return;
            Finish(Outcome.Draw, why);
            // The coroutine's own Cleanup call then returns early, and Outro stops waiting once
            // _cleaned is set.
            if (immediate) Cleanup();
            // else the coroutine notices on its next step and calls Cleanup.
        }

        /// <summary>Called when the wild one has gone, by whatever path. If it died under
        /// the player, that is a win.</summary>
        public void OnWildGone()
        {
            // Each of these flags covers a moment when the foe's creature is expected to vanish:
            // an orb capture, a switch or despawn, or a fainted champion creature waiting to be
            // replaced.
            if (Finished || _orbWaiting || FoeSwitching || _foeDown) return;
            if (Foe.Kind == FoeKind.Champion) { Abort($"{Foe.Owner}'s creature is gone.", false); return; }
            // _wildHp is the last health fraction seen for the foe. It starts at 1, so a creature
            // that vanishes before it is ever hit is "gone", not defeated.
            if (_wildHp <= 0.01f) Finish(Outcome.Won, $"The wild {Wild.Name} was defeated!");
            else Abort($"The wild {Wild.Name} is gone.", false);
        }

        /// <summary>An impact call, matched to the attack that is currently being played.
        /// A call from any other creature is ignored.</summary>
        public void OnImpact(Character c)
        {
            if (c != null && c == _impactFrom) _impact = true;
        }

        /// <summary>Keep the claim on everyone in the battle: the game steals an unattended
        /// wild creature, and drops one it has lost track of.</summary>
        public void Heartbeat()
        {
            if (Finished) return;
            BattleRegistry.Claim(Wild.C, PlayerId);
            BattleRegistry.Claim(Mine.C, PlayerId);
            BattleRegistry.Claim(Player, PlayerId);
        }

        private void PutAway(Battler b)
        {
            if (b?.C == null) return;
            var h = b.C.GetComponent<BattleHold>();
            if (h != null) h.Release();
            BattleClock.Resume(b.C);
            BattleRegistry.Unclaim(b.C);
        }

        private void Cleanup()
        {
            // Safe to call twice: Abort with immediate and the coroutine's own end both reach
            // here, and only the first does anything.
            if (_cleaned) return;
            _cleaned = true;
            Now = Phase.Done;
            CatchResolver.Resolved -= OnResolved;

            PutAway(Mine);
            PutAway(Wild);
            BattleRegistry.Unclaim(Player);
            BattleCamera.End();
            BattleScreen.Leave();

            if (Foe.Kind == FoeKind.Champion)
            {
                // Their creatures only exist for the battle.
                if (Wild?.C != null) ChampionSpawn.Despawn(Wild.C);
            }
            else if (Wild.C != null && !Wild.C.IsDead())
            {
                // Let it pick a target again.
                MonsterAI ai = Wild.C.GetBaseAI() as MonsterAI;
                if (ai != null) { ai.m_targetCreature = null; ai.m_updateTargetTimer = 3f; }
                // Not if it has run off.
                if (!WildFled && (Result == Outcome.Ran || Result == Outcome.Lost || Result == Outcome.Draw))
                    BattleRegistry.Truce(Wild.C, 30f);
            }

            foreach (string id in _benched)
            {
                RosterEntry e = Roster.Get(id);
                // Benched companions come back only if they can still be summoned. Anything
                // refused stays put away.
                if (e != null && CompanionManager.CantSummon(e) == null)
                    CompanionManager.Summon(e);
            }

            // Caught counts as a win for the streak, but only Won adds to battlesWon. A draw
            // breaks the streak.
            bool won = Result == Outcome.Won || Result == Outcome.Caught;
            PlayerStats.Add(s =>
            {
                if (Result == Outcome.Won) s.battlesWon++;
                if (Result == Outcome.Lost) s.battlesLost++;
                if (Result == Outcome.Ran) s.battlesFled++;
                if (won) { s.battleStreak++; if (s.battleStreak > s.bestBattleStreak) s.bestBattleStreak = s.battleStreak; }
                else s.battleStreak = 0;
            });

            if (won) ShareXp();

            if (Foe.Kind == FoeKind.Champion)
            {
                // The streak and the numbers, once, whatever the outcome: a loss ends a run.
                try { Champions.OnBattleEnd(this); } catch (System.Exception ex) { Safe.Report("Champion battle's end", ex); }
            }

            BattleManager.Ended(this);
        }

        /// <summary>Every creature that fought and didn't faint gets a share of the XP.
        /// Against a champion, less what it already got during the battle; against a wild
        /// one, the creature out at the end is left out.</summary>
        private void ShareXp()
        {
            float frac = VccConfig.BattleTeamXpShare.Value * VccConfig.XpMultiplier.Value;
            if (frac <= 0) return;

            if (Foe.Kind == FoeKind.Champion)
            {
                long share = (long)Mathf.Round(_foeXp * frac);
                foreach (string id in _fought)
                {
                    if (_fainted.Contains(id)) continue;
                    var e = Roster.Get(id);
                    if (e == null) continue;
                    long had = _gotXp.TryGetValue(id, out long h) ? h : 0L;
                    // Zero or negative when the creature already earned more than the share during
                    // the battle. It then gets nothing, and nothing is taken back.
                    long more = share - had;
                    if (more > 0)
                    {
                        CompanionXp.Grant(e, more, showNumber: false);
                        Player?.Message(MessageHud.MessageType.TopLeft, CompanionManager.DisplayName(e) + " +" + more + " XP from the battle.");
                    }
                }
                return;
            }

            Species sp = CreatureCatalog.Get(Wild.Prefab);
            long full = (long)Mathf.Round(Leveling.KillXp(Wild.Level, Wild.Stars, Wild.Boss,
                sp != null ? sp.XpMul : 1f) * frac);
            if (full <= 0) return;
            foreach (string id in _fought)
            {
                // Against a wild creature, the one out at the end gets no share here, and neither
                // does any that fainted.
                if (_fainted.Contains(id) || id == Mine?.Entry?.id) continue;
                var e = Roster.Get(id);
                if (e == null) continue;
                CompanionXp.Grant(e, full, showNumber: false);
                Player?.Message(MessageHud.MessageType.TopLeft, $"{CompanionManager.DisplayName(e)} +{full} XP from the battle.");
            }
        }

        // ===== small helpers =====

        private void Say(string line)
        {
            Line = line; LineAt = Time.time;
            Log.Add(line);
            // Only the latest 40 lines are kept; the oldest is dropped first.
            if (Log.Count > 40) Log.RemoveAt(0);
        }

        /// <summary>Say it and wait long enough that it is read. Using this everywhere is
        /// what makes the speed a single number rather than a per-spot guess: set the
        /// speed and the reading time goes with it.</summary>
        private IEnumerator SayAndRead(string line, float atLeast = 0f)
        {
            Say(line);
            // The read time counts only the visible text: "<b>Go</b>" counts 2 characters. The
            // line is never shown for less than atLeast.
            yield return Wait(Mathf.Max(atLeast, BattleTimeline.ReadTime(Tags.Replace(line ?? "", "").Length)));
        }

        private static readonly System.Text.RegularExpressions.Regex Tags = new System.Text.RegularExpressions.Regex("<.*?>");

        private IEnumerator Wait(float seconds, bool ignoreSpeed = false)
        {
            // Ends early when the battle finishes. ignoreSpeed is for durations that are already
            // scaled.
            float until = Time.time + (ignoreSpeed ? seconds : BattleTimeline.Scaled(seconds, Speed));
            while (!Finished && Time.time < until) yield return null;
        }

        /// <summary>
        /// Null or empty comes back unchanged.
        /// </summary>
        private static string Capital(string s)
            => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        private static void WakeUp(Character c)
        {
            if (c == null) return;
            BaseAI baseAi = c.GetBaseAI();
            if (baseAi is MonsterAI ai && ai.IsSleeping())
            {
                ai.m_sleeping = false;
                if (ai.m_animator != null) ai.m_animator.SetBool("sleeping", false);
                // Sleep is cleared in the AI, the animator and the saved state together.
                Stats.ZdoOf(c)?.Set(ZDOVars.s_sleeping, false);
            }
            if (c is Humanoid humanoid && humanoid.m_currentAttack != null)
            {
                // An attack left running would overlap the first move of the battle.
                humanoid.m_currentAttack = null;
            }
            if (baseAi != null) baseAi.SetAlerted(true);
        }

        public enum Phase { Claim, Intro, Choose, Resolve, ForcedSwitch, Outro, Done }
    }
}
