/*
 * Plays the care items and spirit essence through the same routes a player uses: hotbar consumes,
 * the Party tab's buttons, and console commands that spawn, catch, summon, hurt and give. Most
 * tests start with CatchOne, which empties the Party and removes every item whose drop prefab
 * starts with VCC_, then catches one creature. Because of that, the counts that Have reads start
 * from zero. Knock takes a companion to zero health through the game's own damage call, so
 * fainting is recorded the way it is in play. The world is reset through Play.Fresh both when a
 * test's instance is built and when it is disposed.
 */
using System;
using System.Linq;
using VCC.Care;
using VCC.Companions;
using VCC.Core;
using VCC.Data;
using Xunit;

namespace VCC.Tests.Jobs
{
    /// <summary>Care items (salves, revival draughts) and spirit essence, used as the player does.</summary>
    public class CareTests : IDisposable
    {
        // Each test starts from, and leaves, the world as Play.Fresh sets it.
        public CareTests() => Play.Fresh();

        /// <summary>
        /// xUnit disposes the instance after each test, failing ones included, so the next test
        /// also starts from Play.Fresh's world.
        /// </summary>
        public void Dispose() => Play.Fresh();

        /// <summary>A Party of just this one caught creature, selected, and bags without the plug-in's items.</summary>
        internal static RosterEntry CatchOne(string spawn = "Boar 2")
        {
            // Clearing the roster first is what lets the closing Single() succeed: after one catch
            // the Party holds exactly this creature, and Single throws if an earlier entry is
            // still there.
            Play.Run("vcc roster clear");
            Inventory inv = Player.m_localPlayer.GetInventory();
            // ToList copies the matches before the loop, so RemoveItem doesn't change the list
            // being walked. Items with no drop prefab, and the game's own items, are kept.
            foreach (var i in inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("VCC_")).ToList())
            {
                inv.RemoveItem(i);
            }
            // The spawn string passes straight to the command, so variants such as "Boar 2 1
            // shiny" work too. The six-second wait lets the catch finish before the roster is
            // read.
            Play.Run("vcc spawn " + spawn, "vcc catch", "/wait 6");
            return Roster.Entries.Single();
        }

        /// <summary>
        /// Sums m_stack over every slot whose drop prefab has exactly this name, so an item split
        /// over two stacks counts as one total, and an item not held gives 0. CatchingTests reuses
        /// it.
        /// </summary>
        internal static int Have(string id) => Player.m_localPlayer.GetInventory().GetAllItems()
            .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == id).Sum(i => i.m_stack);

        // Down to zero health the game's way: the hit goes through Character.Damage.
        static void Knock(Character c)
        {
            // One hit of 100000 untyped damage is far above a companion's health, so it takes it
            // straight to zero. The one-second wait lets the faint register before callers check
            // IsFainted.
            c.Damage(new HitData { m_damage = { m_damage = 100000f } });
            Play.Run("/wait 1");
        }

        [Fact]
        public void CareItemsAndEssenceAreCraftableItems()
        {
            // This test reads ObjectDB directly instead of through a played command, so the game
            // is booted before any lookup.
            Play.Boot();
            // Every care item id and every essence tier id must resolve to an item prefab; a null
            // means that item was never registered.
            foreach (string id in Tables.Items.care.Select(c => c.id).Concat(Essence.Def.tiers.Select(t => t.id)))
            {
                Assert.NotNull(ObjectDB.instance.GetItemPrefab(id));
            }
            var recipes = ObjectDB.instance.m_recipes;
            var salve = recipes.Single(r => r.name == "Recipe_VCC_SalveBasic");
            // m_amount is the stack one craft yields: two Basic salves per craft, from three
            // Dandelions, at a workbench.
            Assert.Equal(2, salve.m_amount);
            Assert.Equal("piece_workbench", salve.m_craftingStation.name);
            Assert.Contains(salve.m_resources, q => q.m_resItem.name == "Dandelion" && q.m_amount == 3);
            Assert.Contains(recipes, r => r.name == "Recipe_VCC_ReviveBasic");
            // Essence recipes: one per orb and one per listed salve tier.
            var fromEssence = recipes.Where(r => r.name.EndsWith("_Essence")).ToList();
            // The count is exact, so adding an orb to the table, or a salve tier to the essence
            // recipes, changes this expectation.
            Assert.Equal(Tables.Items.orbs.Count + 2, fromEssence.Count);
            // A Great salve made from essence costs two tier-2 essences.
            Assert.Contains(fromEssence.Single(r => r.m_item.name == "VCC_SalveGreat").m_resources, q => q.m_resItem.name == "VCC_Essence2" && q.m_amount == 2);
        }

        [Fact]
        public void SalveFromTheHotbarHealsTheCompanionOut()
        {
            RosterEntry e = CatchOne();
            // The hurt leaves room for a salve to heal. Two salves are given so that the second
            // consume's refusal can't be caused by an empty bag.
            Play.Run("vcc summon", "/wait 1", "vcc hurt 60", "vcc give salve Basic 2");
            Character c = CompanionManager.Instance(e.id);
            float before = c.GetHealth();

            string reply = Play.Run("/consume VCC_SalveBasic");
            // A Basic salve adds 35% of max health to the current value, checked to two decimals.
            // For example, 40 of 100 becomes 40 + 35 = 75. One salve is spent.
            Assert.Equal(before + c.GetMaxHealth() * 0.35f, c.GetHealth(), 2);
            Assert.Equal(1, Have("VCC_SalveBasic"));

            // An immediate second use is refused with a wait message and the count stays at 1, so
            // the refusal spent nothing.
            reply = Play.Run("/consume VCC_SalveBasic");
            Assert.Contains("before the next salve.", reply);
            Assert.Equal(1, Have("VCC_SalveBasic"));
        }

        [Fact]
        public void CareItemsAreRefusedWithNothingToActOnOrInBattle()
        {
            CatchOne();
            Play.Run("vcc give salve Basic 1", "vcc give revive Basic 1");
            // With nothing summoned the salve has no target, and with no fainted companion the
            // draught has none either.
            Assert.Contains("No companion is out.", Play.Run("/consume VCC_SalveBasic"));
            Assert.Contains("None of your companions has fainted.", Play.Run("/consume VCC_ReviveBasic"));
            Play.Run("vcc summon", "/wait 1");
            // Out but at full health is refused too.
            Assert.Contains("already at full health", Play.Run("/consume VCC_SalveBasic"));
            // The hurt makes sure the battle refusal below comes from the battle and not from full
            // health.
            Play.Run("vcc hurt 50", "vcc battle Boar 2", "/wait 2");
            // The finally ends the battle even if the assertion throws, so the next test isn't
            // left mid-battle; the wait lets it wind down.
            try
            {
                Assert.Contains("Use the Bag in battle.", Play.Run("/consume VCC_SalveBasic"));
            }
            finally
            {
                Play.Run("vcc battle end", "/wait 3");
            }
            // None of the four refusals consumed an item.
            Assert.Equal(1, Have("VCC_SalveBasic"));
            Assert.Equal(1, Have("VCC_ReviveBasic"));
        }

        [Fact]
        public void RevivalDraughtWakesTheLatestFaintedAndCleansingSalveClearsPoison()
        {
            RosterEntry first = CatchOne();
            Play.Run("vcc summon", "/wait 1");
            Knock(CompanionManager.Instance(first.id));
            // IsFainted is checked against Codec.Now, so fainting is a timed state kept on the
            // roster entry.
            Assert.True(first.IsFainted(Codec.Now()));

            // A second one, fainted later: the draught wakes it, not the first.
            Play.Run("vcc spawn Boar 3", "vcc catch", "/wait 6");
            // The new catch is found as the entry that isn't the first. It is then made Selected
            // so that summon brings it out.
            RosterEntry second = Roster.Entries.Single(x => x != first);
            Roster.Selected = second;
            Play.Run("vcc summon", "/wait 1");
            Knock(CompanionManager.Instance(second.id));
            // Both faints happened within about a second of each other. Setting faintUntil one
            // past the first's makes the second certain to be the latest one the draught should
            // wake.
            second.faintUntil = first.faintUntil + 1;

            Play.Run("vcc give revive Basic 1");
            // A Basic draught brings it back at half health, stored as the fraction 0.5 in hp. The
            // first one stays fainted.
            Assert.Contains("is back on its feet (50%)!", Play.Run("/consume VCC_ReviveBasic"));
            Assert.False(second.IsFainted(Codec.Now()));
            Assert.True(first.IsFainted(Codec.Now()));
            Assert.Equal(0.5f, second.hp);
            Assert.Equal(0, Have("VCC_ReviveBasic"));

            // A cleansing salve works at full health and takes the poison off; with infinite care items none is spent.
            Play.Run("vcc summon", "/wait 1", "vcc give salve Great 1");
            Character c = CompanionManager.Instance(second.id);
            // Full health is set on purpose: a cleansing salve must still act, on the poison,
            // where the Basic salve was refused at full health.
            c.SetHealth(c.GetMaxHealth());
            // A bare StatusEffect named "Poison" is added, and the assertion below confirms that
            // SEMan counts it as poison.
            var poison = UnityEngine.ScriptableObject.CreateInstance<StatusEffect>();
            poison.name = "Poison";
            c.GetSEMan().AddStatusEffect(poison);
            Assert.True(c.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison));
            // InfiniteCareItems is a shared config value, and the finally sets it back so later
            // tests spend items again. With it on, the Great salve works but the count stays at 1.
            VccConfig.InfiniteCareItems.Value = true;
            try
            {
                Play.Run("/consume VCC_SalveGreat");
            }
            finally
            {
                VccConfig.InfiniteCareItems.Value = false;
            }
            Assert.False(c.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison));
            Assert.Equal(1, Have("VCC_SalveGreat"));
        }

        [Fact]
        public void PartyTabHealsAndRevivesTheSelectedCreature()
        {
            RosterEntry e = CatchOne();
            Play.Run("vcc summon", "/wait 1", "vcc hurt 60", "vcc give salve Basic 1", "vcc give revive Basic 1");
            Character c = CompanionManager.Instance(e.id);
            float before = c.GetHealth();
            // J opens the window and Party picks the tab. Basic (1) is the salve button showing
            // the one held, and clicking it spends that salve.
            Play.Run("/key J", "/click Party", "/click Basic (1)");
            Assert.True(c.GetHealth() > before);
            Assert.Equal(0, Have("VCC_SalveBasic"));

            Knock(c);
            Assert.True(e.IsFainted(Codec.Now()));
            // With the salve gone, the button reading Basic (1) is now the draught's, which
            // revives the fainted entry. J then closes the window.
            Play.Run("/click Basic (1)", "/key J");
            Assert.False(e.IsFainted(Codec.Now()));
            Assert.Equal(0, Have("VCC_ReviveBasic"));
        }

        [Fact]
        public void PartyTabRefusalsSpendNothing()
        {
            RosterEntry e = CatchOne();
            // OnEntry is called directly. It returns a refusal message, or null when the item was
            // used.
            CareDef salve = CareItems.Salves.First(), draught = CareItems.Revives.First();
            // With none held, the refusal names the missing item.
            Assert.Equal("You have no Mending Salve.", CareUse.OnEntry(e, salve));
            Play.Run("vcc give salve Basic 1", "vcc give revive Basic 1");
            Assert.Equal("Boar is already at full health.", CareUse.OnEntry(e, salve));
            Assert.Equal("Boar hasn't fainted.", CareUse.OnEntry(e, draught));
            Assert.Equal(1, Have("VCC_SalveBasic"));

            // A resting one below full health gains the salve's power.
            e.hp = 0.2f;
            e.restSince = Codec.Now();
            Assert.Null(CareUse.OnEntry(e, salve));
            Assert.Equal(0.55f, e.hp, 2);
            Assert.Equal(0, Have("VCC_SalveBasic"));
            Assert.Equal(1, Have("VCC_ReviveBasic"));
        }

        [Fact]
        public void ReleasedCreatureLeavesEssenceThatTeachesXp()
        {
            // One star and shiny: (1 + 1) x 3 = 6 tier-1 essences, the number the Release messages
            // below must show.
            RosterEntry e = CatchOne("Boar 2 1 shiny");
            // (1 base + 1 per star) x 3 for a shiny, of the Boar's tier-1 essence.
            Assert.Contains("It leaves 6 Faint Spirit Essence.", Play.Run("/key J", "/click Party", "/click Release", "/screen"));
            // The first Release click only shows the amount and waits for a second click; the
            // second click releases it and pays out.
            Assert.Contains("Released. It left 6 Faint Spirit Essence.", Play.Run("/click Release", "/key J"));
            Assert.Empty(Roster.Entries);
            Assert.Equal(6, Have("VCC_Essence1"));

            // From the hotbar, to the one that's out.
            RosterEntry next = CatchOne("Boar 5");
            // "essence 1 2" gives two tier-1 essences.
            Play.Run("vcc give essence 1 2", "vcc summon", "/wait 1");
            long xp = next.xp;
            // Each Faint Spirit Essence teaches 60 XP and one is spent.
            Assert.Contains("Boar took in the Faint Spirit Essence: +60 XP.", Play.Run("/consume VCC_Essence1"));
            Assert.Equal(xp + 60, next.xp);
            Assert.Equal(1, Have("VCC_Essence1"));

            // The Party tab's Train, to the selected one.
            Play.Run("/key J", "/click Party", "/click Faint Spirit (1)", "/key J");
            // Train feeds the last essence to the selected creature, for another 60: 120 over the
            // starting XP.
            Assert.Equal(xp + 120, next.xp);
            Assert.Equal(0, Have("VCC_Essence1"));
        }

        [Fact]
        public void EssenceIsRefusedWithNoneOutAtTheCapAndInBattle()
        {
            RosterEntry e = CatchOne();
            // Three tier-2 essences, all of which must survive the three refusals below.
            Play.Run("vcc give essence 2 3");
            Assert.Equal(3, Have("VCC_Essence2"));
            // With no companion out, the essence has no one to teach.
            Assert.Contains("Bring out a companion to teach it", Play.Run("/consume VCC_Essence2"));
            Play.Run("vcc summon", "/wait 1", "vcc battle Boar 2", "/wait 2");
            try
            {
                Assert.Contains("Use the Bag in battle.", Play.Run("/consume VCC_Essence2"));
            }
            finally
            {
                Play.Run("vcc battle end", "/wait 3");
            }
            // Raising the companion to the configured max level makes the cap the refusal that
            // fires.
            Play.Run("vcc level " + VccConfig.MaxCompanionLevel.Value);
            Assert.Contains("is as strong as it gets.", Play.Run("/consume VCC_Essence2"));
            // Feed, called directly, puts the current level, now the cap, into its refusal.
            Assert.Equal($"Boar is as strong as it gets (Lv {e.lvl}).", Essence.Feed(Player.m_localPlayer, e, Essence.ForTier(2)));
            // Nothing was spent.
            Assert.Equal(3, Have("VCC_Essence2"));
        }
    }
}
