/*
 * Checks saddles and riding through what the player sees and does: crafting the saddle, fitting it
 * by using it on a companion, swapping or removing it from the party tab, riding, and the seat
 * console commands. Most tests catch a Lox with CareTests.CatchOne, summon it, and turn the player
 * to face it so that item use and hovering land on the companion. The saddle tier is kept on the
 * roster entry and mirrored in the creature's record, and the tests check both. The shown mount,
 * VccMount.Sadle, is enabled only while a saddle is fitted.
 */
using System;
using System.Linq;
using UnityEngine;
using VCC.Companions;
using VCC.Core;
using VCC.Data;
using Xunit;

namespace VCC.Tests.Jobs
{
    /// <summary>Saddles and riding companions, as the player does it.</summary>
    public class MountTests : IDisposable
    {
        /// <summary>
        /// The heavy saddle. Fitted, it records tier 3.
        /// </summary>
        const string Saddle = "VCC_SaddleHeavy";

        // Each test starts from, and leaves, the world as Play.Fresh sets it.
        public MountTests() => Play.Fresh();

        public void Dispose() => Play.Fresh();

        // A Lox caught and out, with the player looking at it.
        static (RosterEntry e, Character c) LoxOut()
        {
            RosterEntry e = CareTests.CatchOne("Lox 3");
            Play.Run("vcc summon");
            return (e, Face(e));
        }

        // Turns the player to this companion, as /look does, so the crosshair names it and not a wild one of its kind.
        static Character Face(RosterEntry e)
        {
            // Waits up to 5 s for the companion to come within 4 m, then aims the player's eyes at
            // its centre. The assert message prints what was hovered instead, if anything.
            Character c = CompanionManager.Instance(e.id);
            // It follows its owner: give it a moment to come within reach.
            Play.Until(() => Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) <= 4f, 5f);
            Player.m_localPlayer.SetLookDir(c.GetCenterPoint() - Player.m_localPlayer.GetEyePoint());
            Play.Run("/wait 0.05");
            GameObject h = Player.m_localPlayer.GetHoverObject();
            Assert.True(h != null && h.GetComponentInParent<Character>() == c, "hover " + (h == null ? "null" : h.name + " " + h.transform.position) + " c " + c.transform.position + " me " + Player.m_localPlayer.transform.position);
            return c;
        }

        static void GiveSaddle() => Player.m_localPlayer.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(Saddle), 1);

        [Fact]
        public void SaddleIsACraftableItem()
        {
            // The recipe is made at a workbench of level 2 or higher and costs 10 LeatherScraps.
            Play.Boot();
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(Saddle));
            Recipe r = ObjectDB.instance.m_recipes.Single(x => x.name == "Recipe_" + Saddle);
            Assert.Equal("piece_workbench", r.m_craftingStation.name);
            Assert.Equal(2, r.m_minStationLevel);
            Assert.Contains(r.m_resources, q => q.m_resItem.name == "LeatherScraps" && q.m_amount == 10);
        }

        [Fact]
        public void SaddleGoesOnByUseAndComesOffFromThePartyTab()
        {
            var (e, c) = LoxOut();
            GiveSaddle();
            // Using the saddle on the faced companion fits it, uses up the item, and writes the
            // tier to both the entry and the record.
            Assert.Contains("Lox is saddled: Use it to ride.", Play.Run("/use " + Saddle));
            Assert.Equal(3, e.saddle);
            Assert.Equal(3, Stats.ZdoOf(c).GetInt(ZdoKeys.Saddle));
            Assert.Equal(0, CareTests.Have(Saddle));
            Assert.True(c.GetComponent<VccMount>().Sadle.isActiveAndEnabled);

            // Taken off in the party tab, the saddle comes back to the inventory and the tier
            // falls to 0. Fit saddle then puts it on again.
            Play.Run("/key J", "/click Party", "/click Take it off");
            Assert.Equal(0, e.saddle);
            Assert.Equal(0, Stats.ZdoOf(c).GetInt(ZdoKeys.Saddle));
            Assert.Equal(1, CareTests.Have(Saddle));
            Assert.False(c.GetComponent<VccMount>().Sadle.isActiveAndEnabled);

            Play.Run("/click Fit saddle", "/key J");
            Assert.Equal(3, e.saddle);
            Assert.Equal(0, CareTests.Have(Saddle));
        }

        [Fact]
        public void ABetterSaddleReplacesTheOldOneWhichComesBack()
        {
            RosterEntry e = CareTests.CatchOne("Neck 1");
            Play.Run("vcc summon");
            Character c = Face(e);
            Player.m_localPlayer.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("VCC_SaddleLight"), 1);
            GiveSaddle();
            // A light saddle (tier 1) on a Neck hangs its seat on the Spine1 bone.
            Assert.Contains("Neck is saddled: Use it to ride.", Play.Run("/use VCC_SaddleLight", "/wait 1"));
            Assert.Equal(1, e.saddle);
            VccMount m = c.GetComponent<VccMount>();
            Assert.Equal("VCC_Seat", m.Sadle.name);
            Assert.Equal("Spine1", m.Sadle.m_attachPoint.parent.name);
            Assert.Contains("parts", m.LookInfo());
            Assert.Equal(0, CareTests.Have("VCC_SaddleLight"));

            // A better saddle replaces it, and the light one goes back to the inventory.
            Play.Run("/use " + Saddle, "/wait 1");
            Assert.Equal(3, e.saddle);
            Assert.Equal(0, CareTests.Have(Saddle));
            Assert.Equal(1, CareTests.Have("VCC_SaddleLight"));
        }

        [Fact]
        public void SaddleRefusals()
        {
            RosterEntry boar = CareTests.CatchOne();
            Play.Run("vcc summon");
            Face(boar);
            GiveSaddle();
            // A Boar is too small to ride, so the saddle stays in the inventory.
            Assert.Contains("A Boar is too small to ride.", Play.Run("/use " + Saddle));
            Assert.Contains("isn't rideable", Play.Run("vcc saddle"));
            Assert.Equal(1, CareTests.Have(Saddle));
            Assert.Equal(0, boar.saddle);

            var (e, _) = LoxOut();
            GiveSaddle();
            Play.Run("vcc saddle");
            // A Lox with the heavy saddle already on refuses another. CantFit also turns down a
            // tier 2 saddle for a Lox.
            Assert.Contains("It already has as good a saddle.", Play.Run("/use " + Saddle));
            Assert.Equal("It needs a Heavy Saddle or better.", Mounts.CantFit(e, new SaddleDef { tier = 2 }));
            Assert.Equal(1, CareTests.Have(Saddle));
            Assert.Contains("saddle: off", Play.Run("vcc saddle off"));
            Assert.Equal(0, e.saddle);
        }

        [Fact]
        public void RidingTheSaddledCompanion()
        {
            var (_, c) = LoxOut();
            Play.Run("vcc saddle");
            Player me = Player.m_localPlayer;
            Sadle s = c.GetComponent<VccMount>().Sadle;
            Play.Run("/use");
            try
            {
                Assert.True(Mounts.Riding);
                Assert.True(c.GetComponent<MonsterAI>().HaveRider());
                // Fighting from the saddle: the attack button (as the player controller hands it on) still attacks.
                Assert.True(me.CanMove());
                me.m_previousAttack = null;
                me.SetControls(Vector3.zero, true, true, false, false, false, false, false, false, false, false);
                Play.Run("/wait 0.1");
                Assert.NotNull(me.m_currentAttack ?? me.m_previousAttack);
                Assert.True(Hud.instance.m_mountPanel.activeSelf);
                Assert.Equal(c.GetHoverName(), Hud.instance.m_mountNameText.text);

                // Steering: forward moves the mount.
                Vector3 from = c.transform.position;
                Play.Run("/key W", "/key W", "/key W");
                Assert.True(Vector3.Distance(from, c.transform.position) > 0.1f);

                // Stamina comes back while it rests.
                s.SetStamina(s.GetMaxStamina() / 2f);
                Play.Run("/wait 3");
                Assert.True(s.GetStamina() > s.GetMaxStamina() / 2f);

                // The game's own saddle removal is refused.
                c.m_nview.InvokeRPC("RemoveSaddle", Vector3.zero);
                Assert.True(s.isActiveAndEnabled);
                Assert.True(Mounts.Riding);
            }
            finally
            {
                // The second use dismounts. It is in finally, so a failed assert does not leave
                // the player riding.
                Play.Run("/use");
            }
            Assert.False(Mounts.Riding);
            Assert.False(Hud.instance.m_mountPanel.activeSelf);
        }

        [Fact]
        public void SeatAndLookCommands()
        {
            Play.Run("vcc recall");
            Assert.Contains("seat: no saddled companion out", Play.Run("vcc seat"));
            LoxOut();
            Play.Run("vcc saddle");
            // The default seat sits 2.2 m up. The command moves it to 0, 2.5, 0.3, and the last
            // line sets the default back for later tests.
            Assert.Matches(@"seat: Lox ""seat"": \[-?0\.00, 2\.20, -?0\.00\]", Play.Run("vcc seat"));
            Assert.Contains("2.50, 0.30]", Play.Run("vcc seat 0 2.5 0.3"));
            Assert.Contains("saddlelook: no saddle shown", Play.Run("vcc saddlelook 1.3"));
            Play.Run("vcc seat 0 2.2 0");
        }
    }
}
