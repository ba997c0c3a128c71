/*
 * Plays battles inside the booted game through Play, whose Run sends console commands, key
 * presses, clicks and waits and returns the text printed or drawn. The constructor and Dispose
 * reset everything with Play.Fresh. Each test then calls Fresh to set up the player and its
 * catches, Challenge or the N key to start a battle, and Until to step the game a quarter second
 * at a time while it waits. BattleManager.Current is the session the tests read for turn, result
 * and log; a test that keeps a session in a local can still read it after the battle is over.
 * Tests that write JSON overrides into the data folder delete them and reload in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using VCC.Battle;
using VCC.Catching;
using VCC.Companions;
using VCC.Core;
using VCC.Data;
using VCC.UI;
using Xunit;

namespace VCC.Tests.Jobs
{
    /// <summary>Turn-based battles against wild creatures, played as the player does.</summary>
    public class BattleTests : IDisposable
    {
        // Every setting at its default, and the world's own spawns out of these battles: each test brings its own creatures.
        public BattleTests() => Play.Fresh();

        /// <summary>
        /// Runs the reset again after each test, so a battle or setting left behind by an assertion
        /// that failed midway does not reach the next test.
        /// </summary>
        public void Dispose() => Play.Fresh();

        /// <summary>No battle, no wild creature near, an empty Party, then one caught creature per prefab, the first one out.</summary>
        static RosterEntry[] Fresh(params string[] catches)
        {
            // Ends a battle that is still running and waits 3 seconds, so its end steps finish
            // before the roster is cleared.
            if (BattleManager.Active) Play.Run("vcc battle end", "/wait 3");
            // On foot, alive, here, with no window open.
            Player me = Player.m_localPlayer;
            if (me.IsAttached()) me.AttachStop();
            if (CollectorPanel.Open) CollectorPanel.Close();
            // Waits up to 5 seconds for a respawn or teleport to finish. The result is not
            // checked, so setup carries on either way.
            Until(() => !me.IsDead() && !me.IsTeleporting(), 5f);
            me.SetHealth(me.GetMaxHealth());
            Play.Run("vcc roster clear", "/wait 2.5");
            ClearWild();
            // Each prefab is spawned at level 2 and caught, with 6 seconds for the catch to finish
            // before the next one. The Single lookup below throws if a prefab appears twice in
            // catches, since two entries would then match.
            foreach (string prefab in catches) Play.Run("vcc spawn " + prefab + " 2", "vcc catch", "/wait 6");
            RosterEntry[] got = catches.Select(p => Roster.Entries.Single(e => e.prefab == p)).ToArray();
            if (got.Length > 0)
            {
                // The first catch becomes the selected entry, which vcc summon brings out; with no
                // catches, nothing is summoned.
                Roster.Selected = got[0];
                Play.Run("vcc summon", "/wait 1");
            }
            return got;
        }

        /// <summary>Takes every wild creature near the player out of the world.</summary>
        static void ClearWild()
        {
            Player me = Player.m_localPlayer;
            // A copy is iterated, so destroying characters inside the loop does not disturb the
            // enumeration.
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                // Players, creatures that are not wild (such as companions), and anything 100
                // units or more away are left alone.
                if (c != null && !c.IsPlayer() && Stats.IsWild(Stats.ZdoOf(c)) && Vector3.Distance(c.transform.position, me.transform.position) < 100f)
                {
                    ZNetScene.instance.Destroy(c.gameObject);
                }
            }
            // A short step lets the destroys take effect before the caller spawns or challenges
            // anything.
            Play.Run("/wait 0.1");
        }

        /// <summary>Starts a battle with the plug-in's own tool (a wild one spawned in front and challenged); returns once the first choice is asked.</summary>
        static Character Challenge(string prefab, int level = 1)
        {
            string said = Play.Run("vcc battle " + prefab + " " + level);
            // Fails with whatever the battle command printed, so a refusal reason shows in the
            // test output.
            Assert.True(Until(() => BattleManager.Current?.WaitingForPlayer == true, 10f), "no battle: " + said);
            return BattleManager.Current.Wild.C;
        }

        /// <summary>The player turns their back on their companions, so what they spawn and aim at is in clear view.</summary>
        static void TurnFromCompanions()
        {
            Player me = Player.m_localPlayer;
            Character c = CompanionManager.OutIds.Select(CompanionManager.Instance).FirstOrDefault(x => x != null);
            // Looks along the line from the companion to the player, that is, away from the
            // companion. With no companion out, the direction is left as it is.
            if (c != null) me.SetLookDir(me.transform.position - c.transform.position);
        }

        /// <summary>Runs frames until the condition holds (or the time is up), keeping what each frame drew.</summary>
        static bool Until(Func<bool> done, float seconds, StringBuilder screens = null)
        {
            // Checks before each 0.25 s step and once more after the loop, so 10 seconds gives 40
            // steps and a condition met on the last frame still counts. Each step's /screen text
            // goes into screens when one is given, which catches text that is shown only briefly.
            for (float t = 0f; t < seconds; t += 0.25f)
            {
                if (done()) return true;
                string shown = Play.Run("/wait 0.25", "/screen");
                screens?.Append(shown);
            }
            return done();
        }

        /// <summary>
        /// Prints the battle's log lines so far, which the tests search for the expected messages.
        /// </summary>
        static string Log() => Play.Run("vcc battle log");

        /// <summary>The wild one slower than anything, so your side always acts first.</summary>
        static void Slow(Character wild) => wild.m_runSpeed = 0.1f;

        /// <summary>Turns an option on in the Collector's Options tab, as the player does.</summary>
        static void Option(string label) => Play.Run("/key J", "/click Options", "/click Battles", "/click " + label, "/click All", "/key J");

        [Fact]
        public void ChallengeFromTheCrosshairFightsTurnsToAVictory()
        {
            RosterEntry boar = Fresh("Boar")[0];
            Character mine = CompanionManager.Instance(boar.id);
            // Counters are read before the battle, so the asserts below check an increase of
            // exactly one.
            int won = PlayerStats.Now.battlesWon, battles = PlayerStats.Now.battles;

            TurnFromCompanions();
            // The challenge comes from aiming at the Neck and pressing N, not from the battle
            // command.
            Play.Run("vcc spawn Neck 1", "/look Neck", "/key N");
            Assert.True(Until(() => BattleManager.Current?.WaitingForPlayer == true, 10f));
            Character wild = BattleManager.Current.Wild.C;
            Assert.Contains("You challenge the wild Neck Lv 1!", Log());
            Assert.Contains("Go, Boar!", Log());
            Assert.Same(mine, BattleManager.Current.Mine.C);
            Assert.Equal(battles + 1, PlayerStats.Now.battles);
            // Both held and claimed, their effects paused, the battle camera on.
            Assert.NotNull(wild.GetComponent<BattleHold>());
            Assert.NotNull(mine.GetComponent<BattleHold>());
            Assert.True(BattleClock.Paused(wild) && BattleClock.Paused(mine));
            Assert.True(BattleRegistry.IsBattling(wild) && BattleRegistry.IsBattling(mine));
            Assert.True(BattleCamera.Active);

            Assert.Contains("What will Boar do?", Log());
            string screen = Play.Run("/screen");
            Assert.Contains("Fight  (1)", screen);
            Assert.Contains("Wild Neck", screen);
            screen = Play.Run("/click Fight", "/screen");
            Assert.Contains("1  Headbutt", screen);
            Assert.Contains("2  Tusk Gore", screen);
            Assert.Contains("~25%", screen);

            // The foe's health is lowered before the first move is chosen, so the fight ends
            // within a few turns.
            Play.Run("vcc battle hp 10", "/key 1");
            var screens = new StringBuilder();
            // A low roll can leave the Neck a sliver of health: the Boar then picks its move again.
            Assert.True(Until(() =>
            {
                if (BattleManager.Current?.WaitingForPlayer == true) Play.Run("/key 1");
                return !BattleManager.Active;
            }, 15f, screens));
            Assert.Contains("Victory!", screens.ToString());
            // Compares with Unity's overloaded equality, under which a destroyed object equals
            // null, so this checks that the beaten Neck has been removed from the world.
            Assert.True(wild == null);
            Assert.Equal(won + 1, PlayerStats.Now.battlesWon);
            Assert.True(PlayerStats.Now.battleStreak >= 1);
            // Everything given back.
            Assert.Null(mine.GetComponent<BattleHold>());
            Assert.False(BattleClock.Paused(mine) || BattleRegistry.IsBattling(mine) || BattleCamera.Active);
        }

        [Fact]
        public void TheConsolesWinAndLoseEndAWildBattleSo()
        {
            RosterEntry boar = Fresh("Boar")[0];
            int won = PlayerStats.Now.battlesWon, lost = PlayerStats.Now.battlesLost;
            Challenge("Greyling", 2);
            // The half second lets the defeat line reach the log before it is read.
            Play.Run("vcc battle win", "/wait 0.5");
            Assert.Contains("The wild Greyling was defeated!", Log());
            Assert.True(Until(() => !BattleManager.Active, 10f));
            Assert.Equal(won + 1, PlayerStats.Now.battlesWon);
            // The win gave the companion experience. The same companion fights the second battle,
            // which is forced to a loss.
            Assert.True(boar.xp > 0);

            Challenge("Greyling", 2);
            Play.Run("vcc battle lose", "/wait 0.5");
            // Result is read while the losing session is still Current, before it winds down.
            Assert.Equal(Outcome.Lost, BattleManager.Current.Result);
            Assert.True(Until(() => !BattleManager.Active, 10f));
            Assert.Equal(lost + 1, PlayerStats.Now.battlesLost);
        }

        [Fact]
        public void ChallengesAreRefusedWithTheReason()
        {
            RosterEntry boar = Fresh("Boar")[0];
            TurnFromCompanions();
            Play.Run("vcc spawn Neck 1");
            // Aiming at one's own companion is refused because it is not wild.
            string said = Play.Run("/look Boar", "/key N");
            Assert.True(said.Contains("Only wild creatures can be battled."), said);

            Character neck = Character.GetAllCharacters().Single(c => Utils.GetPrefabName(c.gameObject) == "Neck");
            Play.Run("/look Neck");
            // Claimed under another id, the Neck counts as someone else's battle. Unclaim
            // afterwards lets the later checks reach their own reasons.
            BattleRegistry.Claim(neck, 4242L);
            Assert.Contains("Someone else is already battling it.", Play.Run("/key N"));
            BattleRegistry.Unclaim(neck);

            // Turned off for one refusal and straight back on, so the distance and companion
            // checks that follow are not masked by it.
            VccConfig.AllowBattles.Value = false;
            Assert.Contains("Battles are off on this world.", Play.Run("/key N"));
            VccConfig.AllowBattles.Value = true;

            Player me = Player.m_localPlayer;
            Vector3 home = neck.transform.position;
            // Moves the Neck to 35 units from the player on the same bearing, asks CantChallenge
            // directly, then puts the Neck back.
            neck.transform.position = me.transform.position + (home - me.transform.position).normalized * 35f;
            Assert.Equal("It's too far away.", BattleManager.CantChallenge(me, neck));
            neck.transform.position = home;

            Play.Run("vcc recall", "/look Neck");
            // After vcc recall nothing is out, so the refusal names the summon key and no battle
            // starts.
            Assert.Contains("Bring out a companion first (H).", Play.Run("/key N"));
            Assert.False(BattleManager.Active);
            Assert.False(CompanionManager.IsOut(boar.id));
        }

        [Fact]
        public void AutoBattlesStartWhenAWildOneComesForYourCompanion()
        {
            Fresh("Boar");
            // The option is switched through the Collector window, and the assert checks that the
            // clicks reached the setting.
            Option("Auto battles");
            Assert.True(VccConfig.AutoBattles.Value);

            // A raid's creature is fought in real time while raids don't start battles.
            Play.Run("vcc spawn Neck 1");
            Character raider = Character.GetAllCharacters().Single(c => Utils.GetPrefabName(c.gameObject) == "Neck");
            // Marked as an event creature, this Neck must not start an auto battle in the 3
            // seconds that follow.
            raider.GetBaseAI().SetEventCreature(true);
            Play.Run("/wait 3");
            Assert.False(BattleManager.Active);
            // The null test uses Unity's equality, so a Neck already gone from the world is not
            // destroyed a second time.
            if (raider != null) ZNetScene.instance.Destroy(raider.gameObject);

            // A second, ordinary Neck starts a battle on its own within 10 seconds, flagged Auto,
            // with no key pressed.
            Play.Run("vcc spawn Neck 1");
            Assert.True(Until(() => BattleManager.Current?.WaitingForPlayer == true, 10f));
            Assert.True(BattleManager.Current.Auto);
            Assert.Contains("A wild Neck Lv 1 attacks!", Log());
        }

        [Fact]
        public void SwitchingIsQuietAndTheBenchedFighterSharesTheXp()
        {
            RosterEntry[] team = Fresh("Boar", "Neck");
            RosterEntry boar = team[0], neck = team[1];
            // Adds the selected Boar, then clicks Neck to select it and adds it too; the selection
            // is then set back to the Boar.
            Play.Run("/key J", "/click Add to battle team", "/click Neck", "/click Add to battle team", "/key J");
            Roster.Selected = boar;
            Assert.Equal(2, BattleTeam.Members().Count);
            int switches = PlayerStats.Now.battleSwitches;

            // With the Greyling slowed, the player's side moves first, so the switch happens
            // before the wild one acts.
            Slow(Challenge("Greyling", 4));
            // Key 3 and a click on Neck switch the fighters. The printed text and the battle log
            // are then searched together.
            string shown = Play.Run("/key 3", "/click Neck");
            Assert.True(Until(() => BattleManager.Current?.WaitingForPlayer == true, 10f));
            shown += Log();
            Assert.Contains("Boar, come back!", shown);
            Assert.Contains("Go, Neck!", shown);
            // The summon and the recall say nothing of their own: the battle's lines say it.
            Assert.DoesNotContain("[Message TopLeft] Go, Neck!", shown);
            Assert.DoesNotContain("[Message TopLeft] Boar, come back!", shown);
            Assert.Equal(switches + 1, PlayerStats.Now.battleSwitches);
            Assert.True(CompanionManager.IsOut(neck.id) && !CompanionManager.IsOut(boar.id));

            long xp = boar.xp;
            // With the foe weakened, two presses of 1 pick Fight and then the first move. The
            // screens from the whole wait are kept so the XP line can be found.
            var after = new StringBuilder(Play.Run("vcc battle hp 5", "/key 1", "/key 1"));
            Assert.True(Until(() => !BattleManager.Active, 15f, after));
            // This is the benched Boar's gain, and the message must state this exact amount.
            long share = boar.xp - xp;
            Assert.True(share > 0);
            Assert.Contains($"Boar +{share} XP from the battle.", after.ToString());
        }

        [Fact]
        public void AHealMovesHealthAndRestsAndAFaintWithNoOneLeftLoses()
        {
            string file = System.IO.Path.Combine(VccLog.DataDir, "moves.json");
            // Replaces the move data so the Boar's base attack is a heal named Mend. The file is
            // deleted and the data reloaded in finally.
            System.IO.File.WriteAllText(file, "{\"items\":{\"boar_base_attack\":{\"name\":\"Mend\",\"support\":\"heal\"}},\"species\":{}}");
            try
            {
                Play.Run("vcc reload");
                RosterEntry boar = Fresh("Boar")[0];
                Slow(Challenge("Neck"));
                // The Fight menu describes the heal as restoring 30% of health.
                Assert.Contains("Heals 30%", Play.Run("/key 1", "/screen"));
                Play.Run("/key 2");
                Assert.True(Until(() => BattleManager.Current?.Turn == 2 && BattleManager.Current?.WaitingForPlayer == true, 10f));
                // At full health Mend does nothing, and afterwards it is refused until 2 more
                // turns have passed.
                Assert.Contains("Boar used Mend!\nBut it had no effect.", Log());
                Assert.Contains("battle: Mend needs 2 more turn(s) of rest.", Play.Run("vcc battle do move 2"));
                Play.Run("vcc battle end", "/wait 3");
                ClearWild();

                Slow(Challenge("Neck"));
                Character mine = BattleManager.Current.Mine.C;
                // The companion is hurt before Mend is used, so the heal has something to restore.
                // The logged amount is 30% of max health rounded to a whole number; for example,
                // 150 max health gives 45.
                Play.Run("vcc hurt 50");
                Play.Run("vcc battle do move 2");
                Assert.True(Until(() => BattleManager.Current?.Turn == 2, 10f));
                Assert.Contains($"Boar recovered {mine.GetMaxHealth() * 0.3f:0} health.", Log());

                // With no one else to send out, a companion that faints from a blow loses the battle.
                BattleSession s = BattleManager.Current;
                // The session is kept in s, so its result and log can be read once it is no longer
                // Current.
                Assert.True(Until(() => s.WaitingForPlayer, 10f));
                Play.Run("vcc hurt 100", "vcc battle do move 1");
                var screens = new StringBuilder();
                Assert.True(Until(() => !BattleManager.Active, 10f, screens));
                Assert.Equal(Outcome.Lost, s.Result);
                Assert.Contains("You have no one left who can fight", string.Join("\n", s.Log));
                Assert.Contains("Defeat", screens.ToString());
                Assert.Equal(0, PlayerStats.Now.battleStreak);
                // The Boar is still fainted at the current time after the lost battle.
                Assert.True(boar.IsFainted(Codec.Now()));
            }
            finally
            {
                System.IO.File.Delete(file);
                Play.Run("vcc reload");
            }
        }

        [Fact]
        public void AFireMoveIsSuperEffectiveOnAGreydwarfAndSetsItBurning()
        {
            Fresh();
            // From its band's first level on, a fuling has its torch.
            Roster.Selected = Play.Catch("Goblin", 12);
            // Play.Catch put a level-12 Goblin in the roster; it fights as the Fuling named in the
            // battle log.
            Play.Run("vcc summon", "/wait 1");
            Character grey = Challenge("Greydwarf", 8);
            Slow(grey);
            Assert.Contains("Weak: Fire", Play.Run("/screen"));
            // Key 1 opens Fight and key 2 picks the second move, the Torch.
            Play.Run("/key 1", "/key 2");
            Assert.True(Until(() => BattleManager.Current?.Turn == 2 && BattleManager.Current?.WaitingForPlayer == true, 10f));
            // (A critical hit may have its line in between.)
            string log = Log();
            Assert.Contains("Fuling used Torch!", log);
            Assert.Contains("It's super effective!\nThe wild Greydwarf is burning!", log);
            // The burning is the game's own status effect on the Greydwarf, not only a log line.
            Assert.True(grey.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning));
        }

        [Fact]
        public void AMoveWithItsOwnAnimationLandsWhenTheAnimationsEventComes()
        {
            Fresh("Boar");
            Character neck = Challenge("Neck");
            Slow(neck);
            Character mine = BattleManager.Current.Mine.C;
            float hp = neck.GetHealth(), lunge = 0f;
            // Tusk Gore plays the boar's "attack": 0.55 s after its line the trigger, the event a fixed time later.
            Play.Run("/key 1", "/key 2");
            float start = Time.time;
            // Polls every 0.05 s for up to 3 s until the Neck's health drops, keeping the largest
            // offset of the companion's visual from its parent; a lunge would move that visual.
            while (neck.GetHealth() >= hp && Time.time - start < 3f)
            {
                Play.Run("/wait 0.05");
                lunge = Mathf.Max(lunge, mine.m_visual.transform.localPosition.magnitude);
            }
            // No lunge stands in for it, and the blow lands with the event, before the 1.1 s hold runs out.
            Assert.Equal(0f, lunge);
            // The lower bound is the trigger time plus EngineLoop.AnimationEventDelay, less 0.2 s.
            // The upper bound is 0.55 + 1.1 - 0.1 = 1.55 s after the key press.
            Assert.InRange(Time.time - start, 0.55f + EngineLoop.AnimationEventDelay - 0.2f, 0.55f + 1.1f - 0.1f);
        }

        [Fact]
        public void AnOrbInBattleBreaksFreeOrCatchesIt()
        {
            Fresh("Boar");
            Character neck = Challenge("Neck");
            // Two orbs go into the bag, which the Bag menu shows as (2).
            Play.Run("vcc give orb 1 2");
            Assert.Contains("Capture Orb (2)", Play.Run("/click Bag", "/screen"));

            // NextForced fixes the next catch roll: zero chance and one shake make it fail, and
            // the battle goes on to turn 2.
            CatchResolver.NextForced = new CatchRoll { Chance = 0f, Shakes = 1, Success = false };
            Play.Run("/click Capture Orb");
            Assert.True(Until(() => BattleManager.Current?.Turn == 2 && BattleManager.Current?.WaitingForPlayer == true, 15f));
            Assert.Contains("Oh no! The wild Neck broke free!", Log());

            int catches = PlayerStats.Now.battleCatches;
            // A forced sure catch with three shakes ends the battle with the Neck in the roster.
            CatchResolver.NextForced = new CatchRoll { Chance = 1f, Shakes = 3, Success = true };
            var screens = new StringBuilder();
            Play.Run("/click Bag", "/click Capture Orb");
            Assert.True(Until(() => !BattleManager.Active, 15f, screens));
            Assert.Contains("Caught!", screens.ToString());
            Assert.Contains(Roster.Entries, e => e.prefab == "Neck");
            Assert.Equal(catches + 1, PlayerStats.Now.battleCatches);
            // Unity's equality again: the caught Neck's character has left the world.
            Assert.True(neck == null);
        }

        [Fact]
        public void RunningDrawsAndTurnLimitsEndItWithATruce()
        {
            RosterEntry boar = Fresh("Boar")[0];
            Character mine = CompanionManager.Instance(boar.id);
            int fled = PlayerStats.Now.battlesFled;
            // A run chance of 1 makes running with key 4 always succeed.
            VccConfig.BattleRunChance.Value = 1f;
            Character neck = Challenge("Neck");
            // Fighters are nobody's enemy while the battle lasts.
            Assert.False(BaseAI.IsEnemy(neck, mine) || BaseAI.IsEnemy(neck, Player.m_localPlayer));
            var screens = new StringBuilder();
            Play.Run("/key 4");
            Assert.True(Until(() => !BattleManager.Active, 10f, screens));
            Assert.Contains("Got away", screens.ToString());
            Assert.Equal(fled + 1, PlayerStats.Now.battlesFled);
            // The truce: it leaves you and your companion alone for a while; you may still go for it.
            Assert.True(BattleRegistry.UnderTruce(neck));
            Assert.False(BaseAI.IsEnemy(neck, mine) || BaseAI.IsEnemy(neck, Player.m_localPlayer));
            // The truce is one-sided, so the player may still attack the Neck.
            Assert.True(BaseAI.IsEnemy(Player.m_localPlayer, neck));
            // Ends the truce by hand so it does not carry into the checks that follow.
            BattleRegistry.EndTruce(neck);

            // With a limit of one turn, a single exchange ends the battle as a draw; the limit
            // goes back to 0 afterwards.
            VccConfig.BattleMaxTurns.Value = 1;
            ClearWild();
            Challenge("Neck");
            BattleSession s = BattleManager.Current;
            Play.Run("/key 1", "/key 1");
            Assert.True(Until(() => !BattleManager.Active, 15f));
            Assert.Equal(Outcome.Draw, s.Result);
            Assert.Contains("Both sides are worn out: the battle is a draw.", s.Log);
            VccConfig.BattleMaxTurns.Value = 0;

            // 0.05 idle minutes is 3 seconds without a choice, so the untouched battle ends within
            // the 10-second wait.
            VccConfig.BattleIdleMinutes.Value = 0.05f;
            ClearWild();
            Challenge("Neck");
            s = BattleManager.Current;
            Assert.True(Until(() => !BattleManager.Active, 10f));
            Assert.Contains("Nothing happens for a long while... the battle is over.", s.Log);
            VccConfig.BattleIdleMinutes.Value = 0f;

            ClearWild();
            Challenge("Neck");
            s = BattleManager.Current;
            Assert.Contains("battle: ended", Play.Run("vcc battle end"));
            screens.Clear();
            Assert.True(Until(() => !BattleManager.Active, 10f, screens));
            Assert.Contains("The battle was called off.", s.Log);
            Assert.Contains("The battle is over", screens.ToString());
            // Calling the battle off leaves the win streak at 0.
            Assert.Equal(0, PlayerStats.Now.battleStreak);
        }

        [Fact]
        public void LeavingTheBattleOrLosingTheFoeEndsIt()
        {
            Fresh("Boar");
            Player me = Player.m_localPlayer;
            Character neck = Challenge("Neck");
            BattleSession s = BattleManager.Current;
            // The player is a fighter too: no blow from outside reaches them.
            float hp = me.GetHealth();
            Assert.True(BattleManager.Active, string.Join("\n", s.Log));
            // /die must not kill the player during a battle, and health stays as it was.
            Assert.DoesNotContain("You died", Play.Run("/die"));
            Assert.Equal(hp, me.GetHealth());
            // A 100 blunt hit from outside the battle leaves the wild Neck at full health.
            neck.Damage(new HitData { m_damage = { m_blunt = 100f } });
            Assert.Equal(neck.GetMaxHealth(), neck.GetHealth());

            Vector3 at = me.transform.position;
            // Jumping 100 units along x ends the battle by the time the command returns, with no
            // wait needed.
            Play.Run("/goto " + (at.x + 100f).ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + at.z.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Assert.False(BattleManager.Active);
            Assert.Contains("The battle ended when you left.", s.Log);
            // Gives the end steps time to finish before the next setup.
            Play.Run("/wait 2.5");

            Fresh("Boar");
            neck = Challenge("Neck");
            s = BattleManager.Current;
            // Steps 45 units straight away from the Neck; Until then gives the battle 5 seconds to
            // notice.
            me.transform.position += (me.transform.position - neck.transform.position).normalized * 45f;
            Assert.True(Until(() => !BattleManager.Active, 5f));
            Assert.Contains("You walked away from the battle.", s.Log);

            Fresh("Boar");
            neck = Challenge("Neck");
            s = BattleManager.Current;
            // Taking the wild one out of the world ends the battle as a draw.
            ZNetScene.instance.Destroy(neck.gameObject);
            Assert.True(Until(() => !BattleManager.Active, 5f));
            Assert.Contains("The wild Neck is gone.", s.Log);
            Assert.Equal(Outcome.Draw, s.Result);

            // A death that comes without a blow ends the battle, and the companion goes home.
            RosterEntry boar = Fresh("Boar")[0];
            Challenge("Neck");
            // Setting health to 0 is a death without a blow. Half a second later the battle is
            // over and the Boar is no longer out.
            me.SetHealth(0f);
            Play.Run("/wait 0.5");
            Assert.False(BattleManager.Active);
            Assert.False(CompanionManager.IsOut(boar.id));
            Play.Run("/wait 3");
        }

        [Fact]
        public void AWildAnimalSometimesRunsAwayAndTheBattleIsADrawWithoutATruce()
        {
            Fresh("Boar");
            int fled = PlayerStats.Now.battlesFled;
            TurnFromCompanions();
            Play.Run("vcc spawn Deer 1", "/look Deer", "/key N");
            Assert.True(Until(() => BattleManager.Current?.WaitingForPlayer == true, 10f));
            BattleSession s = BattleManager.Current;
            Character deer = s.Wild.C;
            // Each turn it runs with 30% and gets away with 35%: 200 turns all fail about once in 4e9.
            // Both kept whole, so nobody faints first.
            var screens = new StringBuilder();
            // Each pass waits for the battle to end or for the next turn's prompt, and the loop
            // stops once s.Finished. screens is cleared each pass, so it holds only the final
            // turn's frames, where It ran away must show.
            for (int turn = 1; turn <= 200 && !s.Finished; turn++)
            {
                screens.Clear();
                Play.Run("vcc battle hp 100", "vcc hurt 0", "/key 1", "/key 1");
                Assert.True(Until(() => !BattleManager.Active || s.Turn > turn && s.WaitingForPlayer, 15f, screens));
            }
            Assert.True(Until(() => !BattleManager.Active, 10f, screens));
            Assert.Equal(Outcome.Draw, s.Result);
            Assert.True(s.WildFled);
            Assert.Contains("The wild Deer tries to run...", s.Log);
            Assert.Contains("The wild Deer ran away!", s.Log);
            Assert.Contains("It ran away", screens.ToString());
            // A wild one that ran gives no truce. The player's fled count is unchanged, since only
            // the Deer ran.
            Assert.False(BattleRegistry.UnderTruce(deer));
            Assert.Equal(fled, PlayerStats.Now.battlesFled);
        }

        [Fact]
        public void APoisonMoveHurtsOverTheFollowingTurns()
        {
            // No creature here carries poison: the Boar's bite is made a venomous one for this test.
            string file = System.IO.Path.Combine(VccLog.DataDir, "moves.json");
            System.IO.File.WriteAllText(file, "{\"items\":{\"boar_base_attack\":{\"name\":\"Venom Fang\",\"type\":\"Poison\"}},\"species\":{\"Boar\":{\"fallback\":{\"name\":\"Headbutt\"}}}}");
            // The bite's damage in the game's item data is swapped for 8 poison. In finally the
            // original is put back, the file removed and the data reloaded.
            ItemDrop.ItemData.SharedData fang = ObjectDB.instance.GetItemPrefab("boar_base_attack").GetComponent<ItemDrop>().m_itemData.m_shared;
            HitData.DamageTypes bite = fang.m_damages;
            fang.m_damages = new HitData.DamageTypes { m_poison = 8f };
            try
            {
                Play.Run("vcc reload");
                // Set before the battle starts; the Neck has to live through three turns for the
                // poison counts below.
                VccConfig.BattleMaxHit.Value = 0.1f;
                Fresh("Boar");
                Character neck = Challenge("Neck");
                Slow(neck);
                BattleSession s = BattleManager.Current;
                string fight = Play.Run("/key 1", "/screen");
                Assert.Contains("2  Venom Fang", fight);
                Assert.Contains("Poisons", fight);
                Play.Run("/key 2");
                Assert.True(Until(() => s.Turn == 2 && s.WaitingForPlayer, 10f));
                Assert.Contains("Boar used Venom Fang!\nThe wild Neck is poisoned!", Log());
                // By turn 2 the poison has hurt the Neck once.
                Assert.Contains("The wild Neck is hurt by its poison!", s.Log);
                Assert.Contains("Poisoned", Play.Run("/screen"));
                // The poison bites only as the turns go by, not while the player thinks.
                float hp = neck.GetHealth();
                Assert.True(hp < neck.GetMaxHealth());
                // Three seconds of waiting for the player's choice leave the Neck's health
                // unchanged.
                Play.Run("/wait 3");
                Assert.Equal(hp, neck.GetHealth());

                Play.Run("/key 1", "/key 1");
                Assert.True(Until(() => s.Turn == 3 && s.WaitingForPlayer, 10f));
                // One more turn gives exactly two poison lines and lower health.
                Assert.Equal(2, s.Log.Count(l => l == "The wild Neck is hurt by its poison!"));
                Assert.True(neck.GetHealth() < hp);
            }
            finally
            {
                fang.m_damages = bite;
                System.IO.File.Delete(file);
                Play.Run("vcc reload");
            }
        }

        [Fact]
        public void EffectivenessEffectsAndTheClockFollowTheTurns()
        {
            RosterEntry neck = Fresh("Neck")[0];
            Character mine = CompanionManager.Instance(neck.id);
            TurnFromCompanions();
            Play.Run("vcc spawn Boar 1");
            Character boar = Character.GetAllCharacters().Single(c => Utils.GetPrefabName(c.gameObject) == "Boar");
            Assert.True(BaseAI.IsEnemy(boar, mine));
            // Slip Away: a faded companion is nobody's target.
            Play.Run("/key Z");
            StatusEffect fade = mine.GetSEMan().GetStatusEffect(SE_VccFade.Hash);
            Assert.NotNull(fade);
            Assert.False(BaseAI.IsEnemy(boar, mine));

            ClearWild();
            Character wild = Challenge("Boar");
            Slow(wild);
            // The fade's clock stands still while the battle waits, so 2 seconds later m_time is
            // unchanged.
            float t0 = fade.m_time;
            Play.Run("/wait 2");
            Assert.Equal(t0, fade.m_time);

            // Weak to blunt: the Fight menu says so, and so does the hit.
            wild.m_damageModifiers.m_blunt = HitData.DamageModifier.Weak;
            // The counter is read first, so one super effective hit shows as an increase of one.
            int super = PlayerStats.Now.superEffective;
            Assert.Contains("Super effective", Play.Run("/key 1", "/screen"));
            // No animation to play: the move's lunge goes to every client and plays on the attacker.
            Play.Run("/key 1");
            bool lunged = false;
            // Polls up to 200 times at 0.02 s, about 4 seconds, for a component named Lunge on the
            // companion's visual, matched by type name.
            for (int i = 0; i < 200 && !lunged; i++)
            {
                lunged = mine.m_visual.GetComponents<MonoBehaviour>().Any(m => m.GetType().Name == "Lunge");
                Play.Run("/wait 0.02");
            }
            Assert.True(lunged);
            Assert.True(Until(() => BattleManager.Current?.Turn == 2, 10f));
            string log = Log();
            Assert.Contains("Neck used Tackle!", log);
            Assert.Contains("It's super effective!", log);
            Assert.Contains("The wild Boar used", log);
            Assert.Equal(super + 1, PlayerStats.Now.superEffective);
            // The turn moved the effects on by one step of the clock.
            Assert.Equal(t0 + VccConfig.BattleTurnSeconds.Value, fade.m_time, 3);
        }
    }
}
