/*
 * Drives catching the way a player does: equip an orb, look at a creature, attack, then wait for
 * the throw to resolve. CatchResolver.NextForced fixes each outcome so that results don't depend
 * on chance. Fresh puts the scene into a known state, and assertions read the chat, HUD and log
 * text that Play.Run returns. Besides catches and break-frees, the tests cover refusals, a
 * two-game throw, and the helper items and crafting. Config values and world flags that a test
 * changes are restored in finally blocks.
 */
using System.Linq;
using UnityEngine;
using VCC.Catching;
using VCC.Core;
using VCC.Data;
using VCC.Wild;
using Xunit;

namespace VCC.Tests.Jobs
{
    /// <summary>Catching creatures with thrown orbs, the refusals, and the catching items, played as the player does.</summary>
    public class CatchingTests : System.IDisposable
    {
        /// <summary>
        /// Play.Fresh resets the world around every test. Tests that need an empty scene narrow it
        /// further with the local Fresh.
        /// </summary>
        public CatchingTests() => Play.Fresh();

        public void Dispose() => Play.Fresh();

        /// <summary>
        /// Fixed rolls handed to the resolver in place of its dice: one succeeds and one fails,
        /// both after three shakes.
        /// </summary>
        static readonly CatchRoll Caught = new CatchRoll { Chance = 1f, Shakes = 3, Success = true };
        static readonly CatchRoll BrokeFree = new CatchRoll { Chance = 0f, Shakes = 3, Success = false };

        /// <summary>No window or battle, no companion out, an empty Party, no creature around, empty bags, full health, at the start.</summary>
        static Player Fresh()
        {
            // UI, battle and companion are closed or recalled first, so nothing is still using the
            // creatures and items removed below.
            Play.Run("vcc ui close", "vcc battle end", "vcc recall", "vcc roster clear");
            // Every non-player character is destroyed, so leftovers from earlier spawns can't be
            // picked as nearest. ToList copies first, so the loop doesn't walk a list that
            // destroying changes.
            foreach (Character c in Character.GetAllCharacters().Where(c => c != null && !c.IsPlayer()).ToList())
            {
                ZNetScene.instance.Destroy(c.gameObject);
            }
            Player p = Player.m_localPlayer;
            // Unequipping before emptying the bags leaves nothing in hand.
            p.UnequipAllItems();
            Inventory inv = p.GetInventory();
            foreach (var i in inv.GetAllItems().ToList())
            {
                inv.RemoveItem(i);
            }
            p.SetHealth(p.GetMaxHealth());
            // Zero push force and a teleport to a fixed spot give every test the same starting
            // position; the wait lets it settle.
            p.m_pushForce = Vector3.zero;
            p.TeleportTo(new Vector3(0f, 0f, 4f), Quaternion.identity, false);
            Play.Run("/wait 0.6");
            return p;
        }

        /// <summary>
        /// Shares the counting helper with CareTests.
        /// </summary>
        static int Have(string id) => CareTests.Have(id);

        /// <summary>
        /// Picks the living character of this prefab closest to the player, or null if there is
        /// none. Tests call it right after a spawn to get the creature just made.
        /// </summary>
        static Character Nearest(string prefab) => Character.GetAllCharacters()
            .Where(c => c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab)
            .OrderBy(c => Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position)).FirstOrDefault();

        // Equip the orb, aim, throw; `roll` stands in for the dice (the resolver's own test hook).
        static string Throw(string target, CatchRoll? roll, float wait = 8f, string orb = "VCC_OrbBasic")
        {
            // NextForced is static. The finally clears it even when Play.Run throws, so a forced
            // roll never carries over into a later throw.
            CatchResolver.NextForced = roll;
            try
            {
                // Sending /equip for an orb already held would take it off, as the Mercy Charm
                // test relies on. So the command is only sent when that orb isn't already in hand.
                string r = Orbs.Held(Player.m_localPlayer)?.id == orb ? "" : Play.Run("/equip " + orb);
                // Formatting with the invariant culture keeps the command "1.5" rather than "1,5"
                // on a machine with a comma decimal separator.
                r += Play.Run("/look " + target, "/attack", "/wait " + wait.ToString(System.Globalization.CultureInfo.InvariantCulture));
                return r;
            }
            finally
            {
                CatchResolver.NextForced = null;
            }
        }

        [Fact]
        public void OrbsAreCraftableItemsThatCarryTheirCaptureEffect()
        {
            // This test inspects ObjectDB directly, so the game is booted first.
            Play.Boot();
            foreach (OrbDef o in Tables.Items.orbs)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(o.id);
                ItemDrop.ItemData.SharedData sh = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                Assert.Equal(o.name, Localization.instance.Localize(sh.m_name));
                Recipe r = ObjectDB.instance.m_recipes.Single(x => x.name == "Recipe_" + o.id);
                Assert.Equal(o.station, r.m_craftingStation.name);
                // Every requirement in the table must appear among the recipe's resources with the
                // same amount.
                Assert.All(o.requirements, q => Assert.Contains(r.m_resources, res => res.m_resItem.name == q.item && res.m_amount == q.amount));
                // The color string is parsed with white as the fallback. It must match the
                // material color of the first renderer, counting inactive children.
                Assert.Equal(Colors.Parse(o.color, Color.white), prefab.GetComponentInChildren<Renderer>(true).sharedMaterial.GetColor("_Color"));
                // The capture travels as the attack status effect. Each tier has one, named
                // SE_VCC_Capture_T plus the tier number and registered in ObjectDB under the
                // stable hash of that name.
                SE_Capture se = Assert.IsType<SE_Capture>(sh.m_attackStatusEffect);
                Assert.Equal("SE_VCC_Capture_T" + o.tier, se.name);
                Assert.Same(se, ObjectDB.instance.GetStatusEffect(("SE_VCC_Capture_T" + o.tier).GetStableHashCode()));
                // Throws train the catch skill, which must be registered with the player's skills.
                Assert.Equal(CatchSkill.Type, sh.m_skillType);
            }
            Assert.True(CatchSkill.Ready);
            Assert.NotNull(Player.m_localPlayer.GetSkills().GetSkillDef(CatchSkill.Type));
        }

        [Fact]
        public void ThrownOrbCatchesTheCreatureItHits()
        {
            Player p = Fresh();
            // One in the Party, to bring out while the orb shakes and share in the catch.
            Play.Run("vcc spawn Greydwarf 1", "vcc catch", "/wait 6");
            Play.Run("vcc give orb 1 3", "vcc spawn Boar 2");
            Character boar = Nearest("Boar");
            // The throw count and the skill total are read beforehand, so each can be checked to
            // have moved.
            int thrown = PlayerStats.Now.orbsThrown;
            Skills.Skill skill = p.GetSkills().GetSkill(CatchSkill.Type);
            // Level times 1000 plus the accumulator folds level and progress into one number. For
            // example, level 3 with 0.4 accumulated gives 3000.4, and the number rises with any
            // training.
            float trained = skill.m_level * 1000f + skill.m_accumulator;

            // A one-second wait lands while the orb is still shaking, so the checks below see the
            // creature inside it.
            string reply = Throw("Boar", Caught, wait: 1f);
            // In the orb: hidden, and hits do nothing.
            Assert.True(CaptureHide.IsHidden(boar));
            float hp = boar.GetHealth();
            // A blunt hit while it is hidden must leave its health unchanged.
            boar.Damage(new HitData { m_damage = { m_blunt = 100f } });
            Assert.Equal(hp, boar.GetHealth());
            // Summoning during the shakes and then waiting seven seconds lets the catch resolve.
            // The replies are joined so that every message can be checked.
            reply += Play.Run("vcc summon", "/wait 7");

            Assert.Contains("Gotcha! Boar <color=#ffd966>Lv 2</color> was caught!", reply);
            Assert.Contains("Loot: ", reply);
            Assert.Contains("Greydwarf +", reply);
            Assert.Contains(" XP for the catch.", reply);
            // Unity's == reports a destroyed object as null, which shows the wild boar was
            // removed.
            Assert.True(boar == null);
            RosterEntry e = Roster.Entries.Single(x => x.prefab != "Greydwarf");
            Assert.Equal("Boar", e.prefab);
            Assert.Equal(2, e.lvl);
            Assert.False(string.IsNullOrEmpty(e.bloodline));
            Assert.True(Compendium.Get("Boar").caught > 0);
            // Three were given and one was thrown.
            Assert.Equal(2, Have("VCC_OrbBasic"));
            Assert.Equal(thrown + 1, PlayerStats.Now.orbsThrown);
            Assert.True(skill.m_level * 1000f + skill.m_accumulator > trained);
        }

        [Fact]
        public void ACreatureThatBreaksFreeTurnsOnTheThrower()
        {
            Player p = Fresh();
            Play.Run("vcc give orb 1 2", "vcc spawn Neck 1");
            Character neck = Nearest("Neck");
            int breaks = PlayerStats.Now.breakFrees;

            // The default eight-second wait lets the shakes and the break-free play out.
            string reply = Throw("Neck", BrokeFree);

            Assert.Contains("Oh no! The Neck broke free!", reply);
            Assert.Empty(Roster.Entries);
            Assert.False(CaptureHide.IsHidden(neck));
            // After breaking free, its MonsterAI targets the thrower.
            Assert.Same(p, ((MonsterAI)neck.GetBaseAI()).m_targetCreature);
            Assert.Equal(breaks + 1, PlayerStats.Now.breakFrees);
            // Two were given and one was lost to the break.
            Assert.Equal(1, Have("VCC_OrbBasic"));
        }

        [Fact]
        public void RefusedThrowsSayWhyAndGiveTheOrbBack()
        {
            Fresh();
            // With the meadows champion reset, the boss refusal below comes from the missing Rune;
            // the wait lets the reset apply.
            Play.Run("vcc give orb 1 3", "vcc champion reset meadows", "/wait 1.2");

            // Not catchable at all: creatures.json's own refusal.
            Play.Run("vcc spawn Lox_Calf");
            // Even a forced success is refused, so the refusal is decided before the roll.
            string calf = Throw("Lox_Calf", Caught, wait: 1f);
            Assert.Contains("The calf bolts back to its herd. It won't leave the Lox while it's this young. The orb comes back to you.", calf);
            // The orb is returned, so all three are still held.
            Assert.Equal(3, Have("VCC_OrbBasic"));
            Fresh();

            // A boss, before its band's Rune.
            Play.Run("vcc give orb 1 3", "vcc spawn Eikthyr");
            string boss = Throw("Eikthyr", Caught, wait: 1f);
            Assert.Contains("Earn the Meadows Rune from Hild first: only then can Eikthyr be caught. The orb comes back to you.", boss);
            Assert.Equal(3, Have("VCC_OrbBasic"));
            Assert.Empty(Roster.Entries);
            Fresh();

            // One already in an orb: a second throw while the first plays out.
            Play.Run("vcc give orb 1 3", "vcc spawn Neck 1");
            // A forced break-free with only a one-second wait leaves the Neck inside the orb for
            // the next throw.
            Throw("Neck", BrokeFree, wait: 1f);
            // A second throw at the same creature is refused, and that orb is not returned. Of
            // three orbs, the break-free lost one and this throw another, leaving 1.
            string again = Play.Run("/attack", "/wait 1");
            Assert.Contains("That one is already in an orb!", again);
            Assert.DoesNotContain("The orb comes back to you.", again);
            Assert.Equal(1, Have("VCC_OrbBasic"));
            // The last wait lets the first throw finish before Dispose runs.
            Play.Run("/wait 8");
        }

        /// <summary>Two players: an orb thrown at the creature in the other one's battle is refused in that game, which owns it.</summary>
        [Fact]
        public void AnOrbAtACreatureInSomeoneElsesBattleIsRefused()
        {
            // Two linked games, named after their roles. The using statement disposes both when
            // the test ends.
            using var two = new TradingTests.Linked("Battler", "Thrower");
            TradingTests.Game a = two.A, b = two.B;
            // A Boar caught; then both away from the world's first spawns, side by side.
            a.Run("vcc spawn Boar 3", "vcc catch", "/wait 5", "/goto -90 -70", "/wait 2.1");
            b.Run("/wait 5", "/goto -85 -65", "/wait 2.1");
            string started = a.Run("vcc summon", "/wait 1", "vcc spawn Neck 1");
            // Aimed again if the companion stepped into the line.
            for (int i = 0; i < 4 && !started.Contains("You challenge the wild Neck Lv 1!"); i++) started += a.Run("/look Neck", "/key N", "/wait 2", "vcc battle log");
            // Passing started as the message shows the whole log if the battle never began.
            Assert.True(started.Contains("You challenge the wild Neck Lv 1!"), started);

            // The other player throws its one orb at that Neck: the hit goes to the Neck's owner, who refuses it.
            string thrown = b.Run("vcc give orb 1 1", "/equip VCC_OrbBasic", "/look Neck", "/attack", "/wait 1");
            Assert.Contains("[Host] looking at Neck", thrown);
            a.Run("/wait 0.5");
            // Until waits in the thrower's game for the refusal text.
            b.Until("That one is in someone else's battle.");
            // The refused orb is not given back: equipping it again finds none.
            Assert.Contains("[Host] no 'VCC_OrbBasic' in the inventory", b.Run("/wait 1", "/equip VCC_OrbBasic"));
            // Still the first player's battle, the Neck whole and in no orb.
            string battle = a.Run("vcc battle log", "vcc near");
            // The battle goes on.
            Assert.Contains("result Continue", battle);
            // Its health, which its bloodline varies, still full.
            Assert.Matches(@"Neck \d+m Lv 1 \(floor 1\) stars 0 hp (\d+)/\1 ", battle);
        }

        [Fact]
        public void ABossCaughtWithItsRuneDiesWithoutARagdoll()
        {
            Fresh();
            // Two tier-3 orbs are given, and the meadows champion is marked won so that the boss
            // can be caught; the wait lets that apply.
            Play.Run("vcc give orb 3 2", "vcc champion win meadows", "/wait 1.2", "vcc spawn Eikthyr");
            Character boss = Nearest("Eikthyr");
            string token = boss.m_name;
            // TryGetValue leaves 0 when the boss has no kills recorded yet.
            Game.instance.m_playerProfile.m_enemyKills.TryGetValue(token, out int kills);
            // Ragdolls and Eikthyr death effects are counted first, so the catch can be shown to
            // add exactly one effect and no ragdoll.
            int ragdolls = Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None).Length;
            int deathFx = DeathFx();
            try
            {
                string reply = Throw("Eikthyr", Caught, orb: "VCC_OrbGrand");
                Assert.Contains("Gotcha! Eikthyr", reply);
                Assert.True(boss == null);
                Assert.Equal("Eikthyr", Roster.Entries.Single().prefab);
                Assert.True(Compendium.Get("Eikthyr").defeated);
                // The caught boss counts as one more kill and is marked defeated.
                Assert.Equal(kills + 1, Game.instance.m_playerProfile.m_enemyKills[token]);
                // Its death plays, but it doesn't fall over.
                Assert.Equal(deathFx + 1, DeathFx());
                Assert.Equal(ragdolls, Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None).Length);
            }
            finally
            {
                // The finally resets meadows, so later tests see the Rune unearned again.
                Play.Run("vcc champion reset meadows");
            }
        }

        /// <summary>
        /// Only root transforms are counted, so one death effect with child objects counts once.
        /// </summary>
        static int DeathFx() => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.parent == null && t.name.StartsWith("vfx_eikthyr_death"));

        [Fact]
        public void CatchCommandAndGiveCommandWork()
        {
            Fresh();
            // Without a count, the revive gives 10, as the check below shows. "orb 9" matches
            // nothing and only reports it.
            string given = Play.Run("vcc give orb 2 4", "vcc give salve Basic 2", "vcc give revive Basic", "vcc give essence 1 3", "vcc give charm", "vcc give shinycharm", "vcc give orb 9");
            Assert.Equal(4, Have("VCC_OrbGreat"));
            Assert.Equal(2, Have("VCC_SalveBasic"));
            Assert.Equal(10, Have("VCC_ReviveBasic"));
            Assert.Equal(3, Have("VCC_Essence1"));
            Assert.Equal(1, Have(MercyCharm.Def.id));
            Assert.Equal(1, Have(ShinyCharm.Def.id));
            Assert.Contains("give: nothing matches 'orb 9'", given);

            // With no creature near, catch explains how to aim it.
            Assert.Contains("catch: look at a creature (or stand within 15 m of one)", Play.Run("vcc catch"));
            Play.Run("vcc spawn Neck 1");
            // "catch fail 1" forces a break-free after one shake; the wait lets it play out.
            Assert.Contains("catch: Neck -> breaks free after 1 shake(s)", Play.Run("vcc catch fail 1"));
            Assert.Contains("Oh no! The Neck broke free!", Play.Run("/wait 5"));
            // A plain catch on the same Neck succeeds.
            Assert.Contains("catch: Neck -> caught", Play.Run("vcc catch"));
            Assert.Contains("Gotcha! Neck", Play.Run("/wait 6"));
            Assert.Equal("Neck", Roster.Entries.Single().prefab);
            Play.Run("vcc spawn Lox_Calf");
            // The calf refusal also comes through the command.
            Assert.Contains("catch: The calf bolts back to its herd.", Play.Run("vcc catch"));
        }

        // The game's dev spawn puts it on the ground in front; the use key picks it up.
        static string PickUp(string id, int n = 1) => Play.Run($"spawn {id} {n}", "/look " + id, "/use");

        [Fact]
        public void SeersLensShowsAWildCreaturesBloodline()
        {
            Fresh();
            // Picked up first: the boar comes to within its reach, where the lens would lie.
            PickUp(SeersLens.Def.id);
            Play.Run("vcc spawn Boar 1");
            // The wild boar's bloodline key is read from its ZDO, with an empty fallback, and
            // looked up for its display name.
            string bloodline = Bloodlines.Get(Stats.ZdoOf(Nearest("Boar")).GetString(ZdoKeys.Bloodline, "")).name;
            // Without the lens, the nameplate leaves the bloodline out.
            Assert.DoesNotContain(bloodline, Plate("Boar"));

            // With the lens equipped, the plate shows the level and the bloodline.
            Assert.Contains("equipped Seer's Lens", Play.Run("/equip " + SeersLens.Def.id));
            Assert.Contains("Boar Lv 1 " + bloodline, Plate("Boar"));
        }

        // The creature's nameplate as the HUD drew it.
        static string Plate(string prefab) => Play.Run("/look " + prefab, "/wait 0.2", "/screen")
            .Split('\n').FirstOrDefault(l => l.Contains("hud " + prefab + "(Clone)/Name)")) ?? "";

        [Fact]
        public void ShinyCharmOpensWithAFullCompendiumAndDrawsShiniesWhenCarried()
        {
            Player p = Fresh();
            // Saved so the finally can restore the shared config.
            int odds = VccConfig.ShinyOdds.Value;
            float mul = VccConfig.ShinyCharmMultiplier.Value;
            try
            {
                // Resetting the Compendium disables the Shiny Charm recipe. Filling it enables the
                // recipe, with a message and a tutorial.
                Play.Run("vcc dex reset", "/wait 1.2");
                Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_" + ShinyCharm.Def.id);
                Assert.False(recipe.m_enabled);
                string full = Play.Run("vcc dex fill", "/wait 1.2");
                Assert.Contains("Your Compendium is complete!</color> You can craft the Shiny Charm now.", full);
                Assert.Contains("[Tutorial]", full);
                Assert.True(recipe.m_enabled);

                // Carried (a full biome adds its own bonus, so the Compendium starts over).
                VccConfig.ShinyOdds.Value = 3;
                // These odds are set high enough that, with the charm carried, every one of the
                // eight Necks spawned below is expected to be shiny.
                VccConfig.ShinyCharmMultiplier.Value = 3f;
                Play.Run("vcc dex reset", "vcc give shinycharm", "/wait 1.2");
                // Carrying the charm sets a flag on the player's ZDO and adds a status effect. The
                // reset has turned the recipe off again.
                Assert.True(p.m_nview.GetZDO().GetBool(ZdoKeys.ShinyCharm));
                Assert.True(p.GetSEMan().HaveStatusEffect("SE_VCC_ShinyCharm".GetStableHashCode()));
                Assert.False(recipe.m_enabled);
                // The game's own spawn command, eight Necks; the wait lets them appear.
                Play.Run("spawn Neck 8", "/wait 0.5");
                Assert.All(Necks(), n => Assert.True(Stats.IsShiny(Stats.ZdoOf(n))));

                // Fresh empties the bags and destroys the earlier Necks. With the charm gone the
                // flag drops, and at the same odds at least one new Neck is plain.
                Fresh();
                Play.Run("/wait 1.2", "spawn Neck 8", "/wait 0.5");
                Assert.False(p.m_nview.GetZDO().GetBool(ZdoKeys.ShinyCharm));
                Assert.Contains(Necks(), n => !Stats.IsShiny(Stats.ZdoOf(n)));
            }
            finally
            {
                // The finally restores both config values and resets the Compendium.
                VccConfig.ShinyOdds.Value = odds;
                VccConfig.ShinyCharmMultiplier.Value = mul;
                Play.Run("vcc dex reset");
            }
        }

        /// <summary>
        /// Counts every Neck within 5 m of the player, which is where the spawns above appear.
        /// </summary>
        static System.Collections.Generic.List<Character> Necks() => Character.GetAllCharacters()
            .Where(c => c != null && Utils.GetPrefabName(c.gameObject) == "Neck" && Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) < 5f).ToList();

        [Fact]
        public void MercyCharmLeavesACatchableCreatureAtOneHealth()
        {
            Fresh();
            PickUp("Club");    // a weapon picked up goes to the empty hand
            Assert.Equal("Club", Player.m_localPlayer.GetRightItem()?.m_dropPrefab.name);
            // The charm is given and equipped, then a wild Boar is spawned with the game's
            // command.
            Play.Run("vcc give charm", "/equip VCC_MercyCharm", "/wait 1", "spawn Boar");
            Character boar = Nearest("Boar");
            // Three swings, each with a short wait.
            Play.Run("/look Boar", "/attack", "/wait 0.2", "/attack", "/wait 0.2", "/attack", "/wait 0.2");
            // Still alive after three blows.
            Assert.False(boar.IsDead());
            // The floor is 1, or less when an earlier blow had already left it lower.
            Assert.InRange(boar.GetHealth(), 0.001f, 1f);

            // Taken off, the next blow finishes it.
            Play.Run("/equip VCC_MercyCharm", "/wait 1");
            // One more swing, without the charm.
            Play.Run("/look Boar", "/attack", "/wait 0.2");
            // Either destroyed (null under Unity's ==) or dead.
            Assert.True(boar == null || boar.IsDead());
        }

        [Fact]
        public void StunArrowStaggersStopsAndSlowsTheCreatureAndHelpsTheCatch()
        {
            Fresh();
            PickUp("Bow");
            PickUp(StunArrow.Def.id, 20);
            // The stun arrows are equipped as ammo for the bow picked up above.
            Play.Run("/equip " + StunArrow.Def.id, "vcc spawn Boar 1");
            Character boar = Nearest("Boar");

            // One shot is fired, leaving 19 arrows.
            Play.Run("/look Boar", "/attack", "/wait 0.3");
            Assert.Equal(19, Have(StunArrow.Def.id));
            Assert.True(StunArrow.Stunned(boar));
            Assert.True(boar.IsStaggering());
            Assert.True(boar.GetHealth() > 0f);
            Assert.Equal(0f, Speed(boar));
            // The chance is read with the stun bonus and again with the bonus set to 0, and the
            // bonus is then restored. Stunned must equal plain x (1 + bonus); for example, 0.2
            // with a 0.5 bonus gives 0.3.
            float stunned = CatchResolver.ChanceFor(boar, Orbs.ForTier(1));
            float bonus = VccConfig.StunCatchBonus.Value;
            VccConfig.StunCatchBonus.Value = 0f;
            float plain = CatchResolver.ChanceFor(boar, Orbs.ForTier(1));
            VccConfig.StunCatchBonus.Value = bonus;
            Assert.Equal(plain * (1f + bonus), stunned, 4);
            // After two seconds the stop is over and only the slow remains: run speed x (1 -
            // slow).
            Play.Run("/wait 2");
            Assert.Equal(boar.m_runSpeed * (1f - StunArrow.Def.slow), Speed(boar), 3);
        }

        [Fact]
        public void AnOrbIsCraftedAtAWorkbenchFromTheBagsMaterials()
        {
            Fresh();
            Play.Run("vcc dex reset");
            // With the Compendium reset, the Shiny Charm isn't listed at all.
            Assert.Contains("[Host] the crafting panel lists no recipe for 'VCC_ShinyCharm'", Play.Run("/craft VCC_ShinyCharm"));
            // There is no workbench yet.
            Assert.Contains("[Message Center] Requires Workbench", Play.Run("/craft VCC_OrbBasic"));
            Play.Run("/build piece_workbench");
            try
            {
                // A workbench stands now, but the materials are missing.
                Assert.Contains("[Message Center] Missing requirements", Play.Run("/craft VCC_OrbBasic"));
                PickUp("Wood", 3);
                PickUp("Resin", 2);
                // From three Wood and two Resin, one craft makes five orbs and uses two Wood and
                // both Resin, leaving one Wood.
                Assert.Contains("[Message TopLeft] Crafted Capture Orb x5", Play.Run("/craft VCC_OrbBasic"));
                Assert.Equal(5, Have("VCC_OrbBasic"));
                Assert.Equal(1, Have("Wood"));
                Assert.Equal(0, Have("Resin"));
            }
            finally
            {
                // The finally removes every crafting station, so later tests start without one.
                foreach (CraftingStation s in Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None)) ZNetScene.instance.Destroy(s.gameObject);
            }
        }

        [Fact]
        public void ASleepingFulingIsEasierToCatchThanAwake()
        {
            Player p = Fresh();
            // The argument after the prefab name passes to the spawn command unchanged.
            Play.Run("vcc spawn Goblin 10");
            Character fuling = Nearest("Goblin");
            MonsterAI ai = fuling.GetComponent<MonsterAI>();
            // Three metres back keeps the player far enough away that it stays asleep for the
            // first reading.
            p.transform.position -= p.transform.forward * 3f;
            Play.Run("/wait 0.5");
            Assert.True(ai.IsSleeping());
            float asleep = CatchResolver.ChanceFor(fuling, Orbs.ForTier(3));
            // The player comes close and it wakes.
            p.transform.position = fuling.transform.position - p.transform.forward * 2f;
            Play.Run("/wait 0.2");
            Assert.False(ai.IsSleeping());
            // The sleeping reading must be the higher one.
            Assert.True(asleep > CatchResolver.ChanceFor(fuling, Orbs.ForTier(3)));
        }

        /// <summary>
        /// Applies the creature's status-effect speed modifiers to its run speed, so a stop reads 0
        /// and a slow reads the reduced value.
        /// </summary>
        static float Speed(Character c)
        {
            float speed = c.m_runSpeed;
            c.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
            return speed;
        }
    }
}
