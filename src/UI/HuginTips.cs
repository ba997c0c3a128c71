using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;
using VCC.Core;

namespace VCC.UI
{
    /// <summary>
    /// Hugin's callouts -- the crow pops up the first time you catch something, see a shiny, release
    /// a fainted companion, and so on (a Valheim tip, the same letter the game shows for a new ore).
    /// Each tip shows once per player, through the game's own tutorial letters.
    /// </summary>
    public static class HuginTips
    {
        // Tip names carry this prefix, so Reset can find and remove them all without touching the
        // game's own tutorials the player has seen.
        private const string Prefix = "vcc_";
        /// <summary>
        /// Starts at 0, so the first Tick polls at once.
        /// </summary>
        private static float _nextPoll;

        /// <summary>Show a tip once; a no-op when tips are off or it's already been seen.</summary>
        public static void Show(string name)
        {
            // The whole tip sits in the try: a failure while building or showing it is reported
            // under the tip's name and never reaches the caller.
            try
            {
            // The mod's own switch and the game's tutorial switch must both be on; a missing
            // setting counts as off.
            if (VccConfig.HuginTips == null || !VccConfig.HuginTips.Value || !Raven.m_tutorialsEnabled) return;
            // Valheim's own panel is hidden under Tower Defense, so a raven letter floating with no
            // panel behind it would just be confusing.
            if (Compat.TowerDefenseMode) return;
            Player player = Player.m_localPlayer;
            Tutorial tutorial = Tutorial.instance;
            if (player == null || tutorial == null) return;
            // Seen tips are stored alongside the game's under this prefixed key, which Reset
            // relies on.
            string key = Prefix + name;
            // An already-seen tip returns before its text is built or any entry is touched.
            if (player.HaveSeenTutorial(key)) return;
            var (topic, text) = Tip(name);
            // An unknown name gives no text, so nothing is added and nothing is shown.
            if (text == null) return;
            // Overwrite any earlier letter under the same key, so text that depends on the current
            // settings (key bindings, shiny odds) reads fresh instead of a stale entry.
            Tutorial.TutorialText entry = tutorial.m_texts.FirstOrDefault(x => x.m_name == key);
            // The first showing adds the entry to the game's tutorial list; later showings reuse
            // it.
            if (entry == null)
            {
                entry = new Tutorial.TutorialText { m_name = key };
                tutorial.m_texts.Add(entry);
            }
            entry.m_topic = topic;
            entry.m_label = "";
            entry.m_text = text;
            // Queues in the same place a new ore's letter appears; the seen set is what stops the
            // repeats.
            player.ShowTutorial(key, false);
            }
            catch (Exception e) { Safe.Report("Hugin's tip " + name, e); }
        }

        /// <summary>Forget every tip the player has seen, so they show again. Returns how many were removed.</summary>
        public static int Reset()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return 0;
            // An ordinal prefix match, so only this mod's tips are removed. Zero when there's no
            // player.
            return player.m_shownTutorials.RemoveWhere(k => k.StartsWith(Prefix, StringComparison.Ordinal));
        }

        /// <summary>Once a second, tip the mod's items the player is carrying: orbs, essence, salves and draughts.</summary>
        public static void Tick()
        {
            // Polled once a second rather than every frame, since it walks the whole inventory.
            if (Time.time < _nextPoll) return;
            _nextPoll = Time.time + 1f;
            Player player = Player.m_localPlayer;
            // Only the mod's own switch is checked here; Show checks the game's switch and Tower
            // Defense too.
            if (player == null || VccConfig.HuginTips == null || !VccConfig.HuginTips.Value) return;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                // Items without a drop prefab have no name to match and are skipped.
                string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                if (prefab == null || !prefab.StartsWith("VCC_", StringComparison.Ordinal)) continue;
                // Show runs for every matching stack on every poll, and the seen check in Show is
                // what holds this to one letter per kind. Revival draughts share the care tip with
                // salves.
                if (prefab.StartsWith("VCC_Orb", StringComparison.Ordinal)) Show("orb");
                else if (prefab.StartsWith("VCC_Essence", StringComparison.Ordinal)) Show("essence");
                else if (prefab.StartsWith("VCC_Salve", StringComparison.Ordinal) || prefab.StartsWith("VCC_Revive", StringComparison.Ordinal)) Show("care");
            }
        }

        /// <summary>
        /// The key's current binding as a word, for the tip's text.
        /// </summary>
        private static string K(ConfigEntry<Key> key, ConfigEntry<PadButton> pad) => Keybinds.SayTmp(key, pad);

        /// <summary>Topic and body for a tip by name.</summary>
        private static (string Topic, string Text) Tip(string name) => name switch
        {
            "orb" => ("Capture orbs",
                "Equip a capture orb and throw it at a creature to catch it. Wear it down first: weak, " +
                "sleeping or staggered creatures are easier, and so is one that hasn't spotted you. An " +
                "orb from an earlier biome barely works on later creatures. " + K(VccConfig.MenuKey, VccConfig.PadMenu) + " opens the Collector, " +
                "where the Guide tells you more."),
            "catch" => ("Your first catch",
                "It's in your Party now. Press " + K(VccConfig.SummonKey, VccConfig.PadSummon) + " to bring it out to fight beside you, and " +
                K(VccConfig.MenuKey, VccConfig.PadMenu) + " to see your Party."),
            "breakfree" => ("It broke free",
                "The more the orb shook, the closer it was. Wear it down more, or use a better orb."),
            "summon" => ("A companion",
                "It follows you and fights what comes at you. " + K(VccConfig.CommandKey, VccConfig.PadCommand) + " changes its command" +
                (VccConfig.AbilitiesOn.Value ? ", and " + K(VccConfig.AbilityKey, VccConfig.PadAbility) + " uses its ability." : ".")),
            "faint" => ("Fainted",
                "A beaten companion faints instead of dying, and rests in your Party for a while. A Revival " +
                "Draught wakes it at once, and Mending Salves heal it."),
            "levelup" => ("Level up",
                "Every level makes a companion stronger. It learns new battle moves as it goes, and a young " +
                "one grows up into its adult."),
            "care" => ("Salves and draughts",
                "Use a Mending Salve to heal the companion that's out, or pick any creature in the Party " +
                "tab (" + K(VccConfig.MenuKey, VccConfig.PadMenu) + "). A Revival Draught wakes a fainted one."),
            "essence" => ("Spirit essence",
                "Released creatures leave spirit essence. Feed it to a companion for XP (from your hotbar, " +
                "or Train in the Party tab, " + K(VccConfig.MenuKey, VccConfig.PadMenu) + "), or craft orbs and salves with it."),
            "den" => ("The Breeding Den",
                "Bring two resting creatures of the same kind and their food, pick them here, and come back " +
                "later for the egg."),
            "egg" => ("A young one",
                "Young from the den can inherit their parents' stars, and a shiny parent makes a shiny young " +
                "far likelier."),
            "battle" => ("Battles",
                "Each turn, pick Fight, Bag (orbs and salves), Team or Run. Win for its loot and XP, or throw " +
                "an orb to catch it. Options can make every fight a battle, or none."),
            "saddle" => ("Saddled",
                "Use your companion to climb on. It goes where you push and stops when you let go. Use or " +
                "jump to get off."),
            "shiny" => ("A shiny!", "About one creature in " + VccConfig.ShinyOdds.Value + " is a shiny: a rare colour that glows and sparkles. Catch it before it gets away!"),
            "grown" => ("Grown up",
                "Young companions grow up as they level. To keep one young, press Stay young on its page in " +
                "the Party tab (" + K(VccConfig.MenuKey, VccConfig.PadMenu) + ")."),
            "trade" => ("A trade",
                "Another player is offering you a creature. Open the Collector (" + K(VccConfig.MenuKey, VccConfig.PadMenu) + ") to see " +
                "it, then accept or decline."),
            "champion" => ("A champion",
                "Each biome has a champion who battles with a team of creatures. Talk to them to battle, " +
                "with your battle team from the Party tab. Their creatures can't be caught."),
            "rune" => ("A Rune",
                "Beating a champion earns their biome's Rune: that biome's boss can be caught now, and the " +
                "champion trades their wares with you. The Collector's Champions tab keeps count."),
            "charm" => ("The Shiny Charm",
                "Your Compendium is complete! You can craft the Shiny Charm now: carry it and shinies near " +
                "you are far likelier."),
            _ => (null, null),
        };
    }
}
