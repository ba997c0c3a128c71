/*
 * Drives companions through the console host and checks the results. Each test runs Fresh first,
 * catches a creature with Caught, brings it out with a key line or a CompanionManager call, then
 * checks console replies, the creature's ZDO, the roster entry's fields and the AI's target. The
 * helpers share static state: Player.m_localPlayer, Roster.Selected and the VccConfig values.
 * Caught sets the selection, so the summon, ability and party-window steps that follow act on that
 * entry. Game time moves only through "/wait" lines and Play.Until, so any check on movement,
 * fainting or toasts comes after one of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VCC.Catching;
using VCC.Companions;
using VCC.Core;
using VCC.Data;
using Xunit;

namespace VCC.Tests.Jobs
{
    /// <summary>Companions out in the world: summon, swap, commands, hover, fainting, XP, growing up, abilities, passives, lifecycle.</summary>
    public class CompanionTests : IDisposable
    {
        /// <summary>
        /// Read on every use, so it always gives the host's current local player.
        /// </summary>
        static Player Me => Player.m_localPlayer;

        // No wild newcomers during a test: they would be fought, hovered or caught instead.
        public CompanionTests() => Play.Fresh();

        // Leaves the world as the next test may expect it: nobody out, no battle, no window, back at the start.
        public void Dispose() => Play.Fresh();

        // An empty Party, no battle, nobody out, the defaults these rules read.
        static void Fresh()
        {
            // These console lines run in order: close any window, end any battle, clear the
            // roster, then wait 0.7 s before nearby creatures are removed.
            Play.Run("vcc ui close", "vcc battle end", "vcc roster clear", "/wait 0.7");
            // No wild creature near: the console's catch takes what the crosshair names first.
            foreach (Character c in Character.GetAllCharacters().Where(c => c != null && !c.IsPlayer()
                && Vector3.Distance(c.transform.position, Me.transform.position) < 80f).ToList())
            {
                // Ownership is claimed first so this client holds the creature's network view when
                // it asks the scene to destroy it. ToList above takes the matches first, so the
                // loop walks a copy while it destroys.
                c.m_nview.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
            }
            // A short wait after the destroys, before the config is reset.
            Play.Run("/wait 0.1");
            // One companion out at a time, abilities on, bosses allowed. Tests that change these
            // put them back or end with another Fresh.
            VccConfig.MaxActiveCompanions.Value = 1;
            VccConfig.AbilitiesOn.Value = true;
            VccConfig.AllowBossCompanions.Value = true;
        }

        // A creature spawned in front of the player and caught with the console's catch.
        static RosterEntry Caught(string prefab, int level = 2)
        {
            // Play.Catch spawns the prefab at the given level, catches it and returns the new
            // roster entry.
            RosterEntry got = Play.Catch(prefab, level);
            // The catch's loot on the ground would take the crosshair.
            foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)) ZNetScene.instance.Destroy(d.gameObject);
            Play.Run("/wait 0.1");
            // Selecting the entry makes the summon key, the ability key and the party window act
            // on it.
            Roster.Selected = got;
            return got;
        }

        /// <summary>
        /// The live character that the manager holds for this entry's id.
        /// </summary>
        static Character Out(RosterEntry e) => CompanionManager.Instance(e.id);

        static Character Spawned(string prefab)
        {
            // The console's reply becomes the assert message, so a failed spawn shows what the
            // console said.
            string said = Play.Run($"vcc spawn {prefab} 1");
            // The untamed filter skips the companion itself, so Spawned("Lox") next to a caught
            // Lox picks the wild one. Sorting by distance takes the one nearest the player.
            Character got = Character.GetAllCharacters().Where(c => c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab && !c.IsTamed())
                .OrderBy(c => Vector3.Distance(c.transform.position, Me.transform.position)).FirstOrDefault();
            Assert.True(got != null, said);
            return got;
        }

        // A portal trip of this many metres east.
        static string GoBy(float metres)
        {
            // Only x moves. For example, a player at (100, y, 20) with GoBy(45) gives "/goto 145
            // 20", and Invariant keeps the decimal point a period in every culture.
            Vector3 p = Me.transform.position;
            return FormattableString.Invariant($"/goto {p.x + metres} {p.z}");
        }

        /// <summary>
        /// The failure message for distance and target asserts: both positions and the AI's current
        /// target.
        /// </summary>
        static string Where(Character c, MonsterAI ai)
            => $"companion at {c.transform.position}, player at {Me.transform.position}, target {ai.m_targetCreature}";

        static void Hit(Character target, Character by, float damage)
        {
            // Only plain damage, a hit point and an attacker are set, and the hit goes straight to
            // Damage, so an attacker is recorded without any swing. The tests use this to make the
            // owner look hurt or to make the owner look like it attacked.
            var hit = new HitData();
            hit.m_damage.m_damage = damage;
            hit.m_point = target.GetCenterPoint();
            hit.SetAttacker(by);
            target.Damage(hit);
        }

        [Fact]
        public void SummonKeyBringsTheSelectedOneOutAndRecallKeepsItsHealth()
        {
            Fresh();
            RosterEntry e = Caught("Boar", 3);
            // H is the summon key. While the selected one is out, the same key recalls it, as the
            // second press below shows.
            string said = Play.Run("/key H", "/wait 0.5");
            Assert.Contains("Go, Boar!", said);
            Character c = Out(e);
            Assert.NotNull(c);
            // The spawned creature's ZDO carries the entry's id, level, shiny flag, bloodline and
            // the owner's player id.
            ZDO z = c.m_nview.GetZDO();
            Assert.Equal(e.id, z.GetString(ZdoKeys.Rid));
            Assert.Equal(3, z.GetInt(ZdoKeys.Level));
            Assert.Equal(e.shiny, z.GetBool(ZdoKeys.Shiny));
            Assert.Equal(e.bloodline, z.GetString(ZdoKeys.Bloodline));
            Assert.Equal(Me.GetPlayerID(), z.GetLong(ZdoKeys.Owner));
            Assert.True(c.IsTamed());
            // The character's own level is the entry's stars plus one.
            Assert.Equal(e.stars + 1, c.GetLevel());
            Assert.NotNull(c.GetComponent<CompanionBrain>());
            Assert.True(Vector3.Distance(c.transform.position, Me.transform.position) < 6f);

            // After half its health is lost and it is recalled, the entry keeps a fraction of
            // about 0.5. The assert allows a band rather than exactly 0.5.
            Play.Run("vcc hurt 50");
            said = Play.Run("/key H");
            Assert.Contains("Boar, come back!", said);
            Assert.False(CompanionManager.IsOut(e.id));
            Assert.InRange(e.hp, 0.4f, 0.6f);

            // Four more routes: the party window's Summon button, the recall command, the summon
            // command, and the window showing Recall while the creature is out.
            Assert.Contains("Go, Boar!", Play.Run("vcc ui party 0", "/click Summon", "vcc ui close"));
            Assert.Contains("everyone back in the Party", Play.Run("vcc recall"));
            Assert.Contains("summon: Boar is out", Play.Run("vcc summon"));
            Assert.Contains("Recall", Play.Run("vcc ui party 0", "/screen", "vcc ui close"));
        }

        [Fact]
        public void SummonRefusesTheEmptyPartyTheDenTheBossAndOneTooMany()
        {
            Fresh();
            // With an empty roster the summon key refuses before anything else is checked.
            Assert.Contains("You haven't caught anything yet", Play.Run("/key H"));

            RosterEntry boar = Caught("Boar");
            RosterEntry neck = Caught("Neck");
            // A den name on the entry makes Summon return the resting refusal. It is cleared again
            // so later summons work.
            boar.den = "den";
            Assert.Contains("resting at a Breeding Den", CompanionManager.Summon(boar));
            boar.den = null;

            string prefab = neck.prefab;
            // The prefab is swapped to a boss name while bosses are disallowed. CantSummon returns
            // the refusal text, and both values are put back.
            neck.prefab = "Eikthyr";
            VccConfig.AllowBossCompanions.Value = false;
            Assert.Equal("Bosses can't be summoned on this world.", CompanionManager.CantSummon(neck));
            VccConfig.AllowBossCompanions.Value = true;
            neck.prefab = prefab;

            // Summon returns null when it succeeds and a message when it refuses. With the limit
            // at 1 and the boar out, Neck is refused; raised to 2, it comes out.
            Assert.Null(CompanionManager.Summon(boar));
            Assert.Equal("Recall your companion first.", CompanionManager.Summon(neck));
            VccConfig.MaxActiveCompanions.Value = 2;
            Assert.Null(CompanionManager.Summon(neck));
            Assert.Equal(2, CompanionManager.OutCount);
            // Puts MaxActiveCompanions back to 1 for the tests that follow.
            Fresh();
        }

        [Fact]
        public void NextKeyMovesTheSelectionOrSwapsTheOneOutButNotInABattle()
        {
            Fresh();
            RosterEntry boar = Caught("Boar");
            RosterEntry neck = Caught("Neck");
            Roster.Selected = boar;
            // With nobody out, U moves the selection to the next entry.
            Assert.Contains("Ready: <b>Neck</b>", Play.Run("/key U"));
            Assert.Same(neck, Roster.Selected);

            Play.Run("/wait 0.7", "/key H", "/wait 0.7");
            Assert.True(CompanionManager.IsOut(neck.id));
            // With one out, U swaps it: the selected Boar comes out and Neck goes back.
            Assert.Contains("Go, Boar!", Play.Run("/key U"));
            Assert.True(CompanionManager.IsOut(boar.id));
            Assert.False(CompanionManager.IsOut(neck.id));

            // A resting Neck leaves nobody to swap in.
            neck.den = "den";
            Assert.Contains("Nobody else is ready to come out.", Play.Run("/wait 0.7", "/key U"));
            neck.den = null;

            // With two allowed and both out, it skips the other one out rather than losing the first.
            VccConfig.MaxActiveCompanions.Value = 2;
            Assert.Null(CompanionManager.Summon(neck));
            Assert.Contains("Nobody else is ready to come out.", Play.Run("/wait 0.7", "/key U"));
            Assert.Equal(2, CompanionManager.OutCount);
            // The quiet recall brings Neck back without a message, leaving only the boar out for
            // the battle check.
            CompanionManager.Recall(neck.id, quiet: true);

            Play.Run("vcc battle Greydwarf 1", "/wait 0.7");
            // Both keys are refused in a battle, and the boar stays out.
            Assert.Contains("Not during a battle.", Play.Run("/key U", "/key H"));
            Assert.True(CompanionManager.IsOut(boar.id));
            Fresh();
        }

        [Fact]
        public void CommandKeyStepsTheModesAndTheBrainFollowsThem()
        {
            Fresh();
            RosterEntry e = Caught("Boar");
            Play.Run("/key H", "/wait 0.5");
            CompanionManager.SetMode(CompanionMode.Defend);
            Character c = Out(e);
            var ai = c.GetComponent<MonsterAI>();

            // Starting from Defend, K steps Attack, Stay, Do nothing, then Defend again.
            Assert.Contains("<b>Attack</b>: Boar goes for any hostile", Play.Run("/key K", "/wait 0.5"));
            Assert.Contains("<b>Stay</b>: Boar holds this spot", Play.Run("/key K", "/wait 0.5"));
            // The mode is stored on the ZDO as the enum's int value.
            Assert.Equal((int)CompanionMode.Stay, c.m_nview.GetZDO().GetInt(ZdoKeys.Mode));
            // Stay clears the follow target and turns patrol on, so the creature stays at its
            // spot.
            Assert.Null(ai.GetFollowTarget());
            Assert.True(ai.m_patrol);

            // Staying: a walk of 45 m leaves it at its post; back on Defend it follows and is leashed back.
            Play.Run(GoBy(45f), "/wait 1");
            Assert.True(Vector3.Distance(c.transform.position, Me.transform.position) > 30f, Where(c, ai));
            Assert.Contains("<b>Do nothing</b>", Play.Run("/key K", "/wait 0.5"));
            Assert.Contains("<b>Defend</b>", Play.Run("/key K", "/wait 0.5"));
            Assert.Same(Me.gameObject, ai.GetFollowTarget());
            // Until polls for up to 10 s; back on Defend the creature must close to within 10 m.
            Assert.True(Play.Until(() => Vector3.Distance(c.transform.position, Me.transform.position) < 10f, 10f), Where(c, ai));
            // 55 m: past the 40 m leash wherever it stood, short of the 60 m that a teleport brings it along.
            Play.Run(GoBy(55f), "/wait 0.4");
            // After a 55 m trip it is within 8 m of the player after only 0.4 s.
            Assert.True(Vector3.Distance(c.transform.position, Me.transform.position) < 8f, Where(c, ai));
            // H recalls it, so K then finds nobody out.
            Assert.Contains("No companion is out.", Play.Run("/key H", "/wait 0.5", "/key K"));
        }

        [Fact]
        public void BrainDefendsItsOwnerAssistsItsHitsAndDropsWhatItMayNotFight()
        {
            Fresh();
            RosterEntry e = Caught("Boar");
            Play.Run("/key H", "/wait 0.5");
            Character c = Out(e);
            var ai = c.GetComponent<MonsterAI>();

            CompanionManager.SetMode(CompanionMode.Passive);
            Character calm = Spawned("Neck");
            Play.Run("/wait 2");
            // In Passive, a Neck nearby for 2 s is never targeted.
            Assert.Null(ai.m_targetCreature);
            ZNetScene.instance.Destroy(calm.gameObject);

            CompanionManager.SetMode(CompanionMode.Defend);
            Character grey = Spawned("Greydwarf");
            ai.m_targetCreature = null;
            Hit(Me, grey, 1f);
            // There is no wait between Hit and this assert, so the brain picks the owner's
            // attacker within the Damage call.
            Assert.Same(grey, ai.m_targetCreature);

            ZNetScene.instance.Destroy(grey.gameObject);
            ai.m_targetCreature = null;
            Character lox = Spawned("Lox");
            Hit(lox, Me, 1f);
            // When the owner hits something, the companion takes that creature as its target.
            Assert.Same(lox, ai.m_targetCreature);
            Fresh();
        }

        [Fact]
        public void HoverShowsItsLevelOwnerModeAndHealthAndAltUseRenamesIt()
        {
            Fresh();
            RosterEntry e = Caught("Boar", 4);
            Play.Run("/key H", "/wait 0.5");
            CompanionManager.SetMode(CompanionMode.Defend);
            string hover = Play.Run("/look Boar");
            // An entry caught at level 4 shows "Lv 4" in the hover text, followed by the owner,
            // the mode and health.
            Assert.Contains("[Hover] Boar <color=#ffd966>Lv 4</color>", hover);
            Assert.Contains("'s companion</color> · Defend · ", hover);
            Assert.Contains("] Rename", hover);

            // Alt use opens a text input. The typed name becomes the entry's nick and the live
            // creature's hover name.
            string said = Play.Run("/use alt", "/type Tusker");
            Assert.Contains("[TextInput] Rename", said);
            Assert.Contains("Now called Tusker.", said);
            Assert.Equal("Tusker", e.nick);
            Assert.Equal("Tusker", Out(e).GetHoverName());
        }

        [Fact]
        public void AFaintedCompanionGoesHomeAndABedWakesIt()
        {
            Fresh();
            RosterEntry e = Caught("Boar");
            Play.Run("/key H", "/wait 0.5");
            Character c = Out(e);
            CompanionManager.SetMode(CompanionMode.Passive);
            // It is set to Passive and its health is cut, so a nearby Greydwarf can make it faint.
            string said = Play.Run("vcc hurt 100");
            Character grey = Spawned("Greydwarf");
            // Polls up to 30 × 0.5 s = 15 s until it is no longer out, gathering every reply.
            for (int i = 0; i < 30 && CompanionManager.IsOut(e.id); i++) said += Play.Run("/wait 0.5");
            Assert.Contains("Boar fainted!", said);
            ZNetScene.instance.Destroy(grey.gameObject);
            // Its toast, once those before it have gone.
            for (int i = 0; i < 120 && !said.Contains(") Boar fainted\n"); i++) said += Play.Run("/wait 0.5", "/screen");
            Assert.Contains(") Boar fainted\n", said);
            Assert.False(CompanionManager.IsOut(e.id));
            Assert.True(c == null);
            // Nothing dropped where it fell.
            Assert.Empty(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
            // A fainted entry has hp 0 and counts as fainted at the current time, so the summon
            // key refuses it.
            Assert.Equal(0f, e.hp);
            Assert.True(e.IsFainted(Codec.Now()));
            Assert.Contains("Boar has fainted.", Play.Run("/key H"));

            // Sleeping wakes it and restores its health fraction to 1.
            Assert.Contains("A good night's rest: 1 fainted woke up", Play.Run("/sleep"));
            Assert.False(e.IsFainted(Codec.Now()));
            Assert.Equal(1f, e.hp);
        }

        [Fact]
        public void KillsGiveXpAndALevelUpRaisesMaxHealth()
        {
            Fresh();
            RosterEntry e = Caught("Boar", 2);
            Play.Run("/key H", "/wait 0.5");
            Character c = Out(e);
            float hp = c.GetMaxHealth();

            // A kill by the companion gives XP and a kill. A kill by its owner also raises the
            // companion's XP.
            Hit(Spawned("Neck"), c, 1000f);
            Assert.True(e.xp > 0);
            Assert.Equal(1, e.kills);
            long xp = e.xp;
            Hit(Spawned("Neck"), Me, 1000f);
            Assert.True(e.xp > xp);

            string said = Play.Run("vcc xp 500");
            // 500 XP takes the level 2 entry to level 5, and the live creature's max health rises.
            Assert.Contains("Boar grew to <color=#ffd966>Lv 5</color>!", said);
            Assert.Equal(5, e.lvl);
            Assert.True(Out(e).GetMaxHealth() > hp);
            Assert.Contains("level: Boar is Lv 12", Play.Run("vcc level 12"));
            // The level command also writes the new level to the live creature's ZDO.
            Assert.Equal(12, Out(e).m_nview.GetZDO().GetInt(ZdoKeys.Level));
        }

        [Fact]
        public void AYoungOneGrowsUpAtItsLevelUnlessKeptYoung()
        {
            Fresh();
            RosterEntry e = Caught("Boar_piggy", 1);
            Play.Run("/key H", "/wait 0.5", "vcc ui party 0", "/click Stay young", "vcc ui close");
            Assert.True(e.stayYoung);
            // With Stay young on, even 5000 XP leaves the prefab unchanged. The Grow up button
            // then changes it on request.
            Play.Run("vcc xp 5000", "/wait 0.5");
            Assert.Equal("Boar_piggy", e.prefab);

            Assert.Contains("grew up into a Boar!", Play.Run("vcc ui party 0", "/click Grow up", "vcc ui close"));
            Assert.Equal("Boar", e.prefab);
            Assert.Equal("Boar", Utils.GetPrefabName(Out(e).gameObject));

            Fresh();
            RosterEntry young = Caught("Boar_piggy", 1);
            young.saddle = 1;
            // The saddle count is taken before growing up, so the saddle given back shows as
            // exactly one more.
            int saddles = CareTests.Have("VCC_SaddleLight");
            Play.Run("/key H", "/wait 0.5");
            Assert.Contains("Your Piglet grew up into a Boar!", Play.Run("vcc xp 5000", "/wait 0.5"));
            Assert.Equal("Boar", Utils.GetPrefabName(Out(young).gameObject));
            // The saddle it wore comes back to the player.
            Assert.Equal(0, young.saddle);
            Assert.Equal(saddles + 1, CareTests.Have("VCC_SaddleLight"));
        }

        [Theory]
        [InlineData("Boar", "Charge")]
        [InlineData("Neck", "Slip Away")]
        [InlineData("Greydwarf", "Sap Mend")]
        [InlineData("Lox", "Stampede")]
        public void AbilityKeyRunsTheAbilityThenItRests(string prefab, string ability)
        {
            Fresh();
            RosterEntry e = Caught(prefab);
            // The Greydwarf is hurt first so that Sap Mend's heal can show. For the others an
            // empty line is passed.
            Play.Run("/key H", "/wait 0.5", prefab == "Greydwarf" ? "vcc hurt 50" : "");
            CompanionManager.SetMode(CompanionMode.Passive);
            Character c = Out(e);
            // A big foe without a weapon: something to hit that doesn't hit back.
            Character foe = Spawned("Lox");
            float foeHp = foe.GetHealth();
            float hp = c.GetHealth();
            Assert.Contains($": <b>{ability}</b>!", Play.Run("/key Z"));
            // After a use, a cooldown remains and a second press is refused.
            Assert.True(Abilities.Remaining(e.id) > 0f);
            Assert.Contains("Not ready yet", Play.Run("/key Z"));
            // Neck gets the fade status effect, Greydwarf gains health, and Boar and Lox must
            // damage the Lox foe within 1 s.
            switch (prefab)
            {
                case "Neck":
                    Assert.Contains(c.GetSEMan().GetStatusEffects(), se => se is SE_VccFade);
                    break;
                case "Greydwarf":
                    Assert.True(c.GetHealth() > hp);
                    break;
                default:
                    Play.Run("/wait 1");
                    Assert.True(foe.GetHealth() < foeHp);
                    break;
            }
        }

        [Fact]
        public void AbilityKeyRefusesWithAbilitiesOffNobodyOutOrInABattle()
        {
            Fresh();
            Assert.Contains("Bring out a companion first", Play.Run("/key Z"));
            Caught("Boar");
            Play.Run("/key H", "/wait 0.5");
            VccConfig.AbilitiesOn.Value = false;
            Assert.Contains("Companion abilities are off", Play.Run("/key Z"));
            VccConfig.AbilitiesOn.Value = true;
            Assert.Contains("battle: started", Play.Run("vcc battle Greydwarf 1", "/wait 0.5"));
            // In a battle the ability key does not run Charge.
            Assert.DoesNotContain("Charge", Play.Run("/key Z"));
            Fresh();
        }

        [Fact]
        public void APassiveIsOnThePlayerWhileItsCreatureIsOut()
        {
            Fresh();
            // The ids known before the catch let the new entry be found by difference, because the
            // console's catch does not select it.
            var before = new HashSet<string>(Roster.Entries.Select(r => r.id));
            Play.Run("vcc spawn Boar 2 2 shiny", "vcc catch", "/wait 5");
            RosterEntry e = Roster.Entries.Single(r => !before.Contains(r.id));
            Roster.Selected = e;
            float armor = Me.GetBodyArmor();
            Play.Run("/key H", "/wait 1");
            SE_VccPassive se = Me.GetSEMan().GetStatusEffects().OfType<SE_VccPassive>().SingleOrDefault();
            Assert.NotNull(se);
            // Worked number: power 1.75 gives m_addArmor = 2 × 1.75 = 3.5, and body armor rises by
            // exactly that. A recall removes the effect and the armor returns to its old value.
            Assert.Equal(1.75f, Passives.Power(e), 3);
            Assert.Equal(2f * 1.75f, se.m_addArmor, 3);
            Assert.Equal(armor + 3.5f, Me.GetBodyArmor(), 3);
            Play.Run("/key H", "/wait 1");
            Assert.Empty(Me.GetSEMan().GetStatusEffects().OfType<SE_VccPassive>());
            Assert.Equal(armor, Me.GetBodyArmor(), 3);
        }

        [Fact]
        public void ALoxOutRaisesThePlayersCarryLimit()
        {
            Fresh();
            Caught("Lox", 1);
            // The screen shows a carry limit of 300 before the Lox is out and 400 while it is out,
            // with the effect listed.
            Assert.Contains("carry limit 300", Play.Run("/screen"));
            string shown = Play.Run("/key H", "/wait 1", "/screen");
            Assert.Contains("  Effect Pack Beast", shown);
            Assert.Contains("carry limit 400", shown);
        }

        [Fact]
        public void ATeleportBringsThemAlongASaveSnapshotsThemAndDeathRecallsThem()
        {
            Fresh();
            RosterEntry e = Caught("Boar");
            Play.Run("/key H", "/wait 0.5", "vcc hurt 50");
            // After a 300 m trip and 4 s, the companion is within 6 m of the player.
            Play.Run(GoBy(300f), "/wait 4");
            Character c = Out(e);
            Assert.NotNull(c);
            Assert.True(Vector3.Distance(c.transform.position, Me.transform.position) < 6f);

            // The entry's hp is set to 1, then saving copies back the live creature's health of
            // about half.
            e.hp = 1f;
            Play.Run("/save");
            Assert.InRange(e.hp, 0.4f, 0.6f);

            // The player's death recalls the companion. The wait after it lets the death play out
            // before the next test.
            Play.Run("/die");
            Assert.False(CompanionManager.IsOut(e.id));
            Play.Run("/wait 3");
        }

        [Fact]
        public void ADeerRamsWhatItsOwnerHitsHoldsItsPostOnStayAndFollowsOtherwise()
        {
            Fresh();
            RosterEntry e = Caught("Deer", 1);
            Play.Run("/key H", "/wait 0.5");
            Character deer = Out(e);
            Assert.NotNull(deer.GetComponent<AnimalFighter>());
            // A big foe without a weapon: it doesn't hit back.
            Character lox = Spawned("Lox");
            float hp = lox.GetHealth();
            // Up to it and a punch: the deer comes to help.
            Vector3 near = Vector3.MoveTowards(lox.transform.position, Me.transform.position, 1.5f);
            Play.Run(FormattableString.Invariant($"/goto {near.x} {near.z}"), "/look Lox", "/attack");
            // Polls up to 4 s for the Lox's last hit to come from the deer, with blunt damage.
            Assert.True(Play.Until(() => lox.m_lastHit?.GetAttacker() == deer, 4f));
            Assert.True(lox.m_lastHit.m_damage.m_blunt > 0f);
            Assert.True(lox.GetHealth() < hp);
            Assert.True(Vector3.Distance(deer.transform.position, lox.transform.position) < 2.5f);
            // Hurt, it would run off as an animal does, but it fights on.
            lox.m_lastHit = null;
            Hit(deer, lox, 1f);
            Assert.True(Play.Until(() => lox.m_lastHit?.GetAttacker() == deer, 4f));
            // Folded into an orb, it is let go and not taken up again.
            CaptureHide.Begin(lox, lox.GetCenterPoint(), 5f);
            Play.Run("/wait 1");
            Assert.True(CaptureHide.IsHidden(lox));
            Assert.Null(deer.GetComponent<CompanionBrain>().Target);
            ZNetScene.instance.Destroy(lox.gameObject);

            CompanionManager.SetMode(CompanionMode.Stay);
            // Waits for any teleport to finish, so the walk starts from a settled spot.
            Play.Until(() => !Me.IsTeleporting(), 5f);
            Play.Run(GoBy(20f), "/wait 2");
            var brain = deer.GetComponent<CompanionBrain>();
            // On Stay the deer keeps within 2 m of its post while the player is more than 15 m
            // away. Back on Defend it must close to within 4 m in 10 s.
            Assert.True(Vector3.Distance(deer.transform.position, brain.Post) <= 2f);
            Assert.True(Vector3.Distance(deer.transform.position, Me.transform.position) > 15f);
            CompanionManager.SetMode(CompanionMode.Defend);
            Assert.True(Play.Until(() => Vector3.Distance(deer.transform.position, Me.transform.position) < 4f, 10f));
        }

        [Fact]
        public void InAttackACompanionLeavesAWildDeerAloneUnlessItHuntsAnimals()
        {
            Fresh();
            Caught("Boar");
            Play.Run("/key H", "/wait 0.5");
            CompanionManager.SetMode(CompanionMode.Attack);
            var ai = CompanionManager.Instance(Roster.Selected.id).GetComponent<MonsterAI>();
            Character deer = Spawned("Deer");
            Play.Run("/wait 2.5");
            Assert.Null(ai.m_targetCreature);
            // The same deer becomes the target once companions may hunt animals.
            VccConfig.CompanionsHuntAnimals.Value = true;
            Play.Run("/wait 2.5");
            Assert.Same(deer, ai.m_targetCreature);
        }

        [Fact]
        public void InAttackItClosesToItsReachAndKillsATargetStandingJustOutOfIt()
        {
            Fresh();
            RosterEntry e = Caught("Boar");
            Play.Run("/key H", "/wait 0.5");
            Character c = Out(e);
            CompanionManager.SetMode(CompanionMode.Attack);
            Character neck = Spawned("Neck");
            // 2.8 m apart: within the AI's 2 m plus both radii, past the tusks' 1.5 m plus both radii.
            neck.transform.position = c.transform.position + c.transform.forward * 2.8f;
            Assert.True(Play.Until(() => neck == null || neck.IsDead(), 20f), Where(c, c.GetComponent<MonsterAI>()));
        }

        [Fact]
        public void CreaturesACompanionRaisesAreItsOwnForAMinute()
        {
            Fresh();
            // The rune rule is off so the boss can be caught by the console's catch.
            VccConfig.BossCatchNeedsRune.Value = false;
            Caught("GDKing", 1);
            Play.Run("/key H", "/wait 0.5");
            List<Character> Roots() => Character.GetAllCharacters().Where(c => c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == "TentaRoot").ToList();
            // Wild roots are removed first, so every root counted later was raised after the owner
            // was hit.
            foreach (Character wild in Roots()) ZNetScene.instance.Destroy(wild.gameObject);
            Hit(Spawned("Greyling"), Me, 1f);
            Play.Run("/wait 4");
            Assert.NotEmpty(Roots());
            foreach (Character root in Roots())
            {
                ZDO z = Stats.ZdoOf(root);
                // Each raised root carries the summon role and the owner's id, and it is tamed.
                Assert.Equal(Roles.Summon, z.GetInt(ZdoKeys.Role));
                Assert.Equal(Me.GetPlayerID(), z.GetLong(ZdoKeys.Owner));
                Assert.True(root.IsTamed());
            }
            // After a recall and 61 s, no raised root remains.
            Play.Run("vcc recall", "/wait 61");
            Assert.Empty(Roots());
        }

        [Fact]
        public void SailingAwayRecallsTheOneLeftAshoreAndLandingBringsItBack()
        {
            Fresh();
            RosterEntry e = Caught("Boar");
            Play.Run("/key H", "/wait 0.5");
            CompanionManager.SetMode(CompanionMode.Defend);
            var ship = new GameObject("Karve").AddComponent<Ship>();
            try
            {
                // Aboard, as the ship's deck takes the player, and off 30 m from the shore.
                ship.m_players.Add(Me);
                string said = Play.Run(GoBy(30f), "/wait 0.6");
                Assert.Contains("Boar went back to your Party while you sail.", said);
                Assert.False(CompanionManager.IsOut(e.id));

                // Both feet on the ground for two seconds once the trip is over.
                ship.m_players.Remove(Me);
                Play.Run("/wait 5");
                Assert.True(CompanionManager.IsOut(e.id));
            }
            finally
            {
                // Runs even when an assert fails, so no ship is left for later tests.
                UnityEngine.Object.Destroy(ship.gameObject);
            }
        }
    }
}
