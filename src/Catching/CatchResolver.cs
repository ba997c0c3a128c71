/*
 * Decides and settles catch attempts for wild creatures. Begin runs where the orb was thrown: it
 * refuses with a refund, or it rolls once and next frame broadcasts a package that OnCapture
 * unpacks so every client plays the orb show. Resolve runs only on the client that owns the
 * creature's ZDO. It writes a result package, marks the creature caught or frees it, and raises
 * Resolved. OnResult reads that package, field for field in the order Resolve wrote it. Only the
 * thrower's client goes on to update stats, the roster, the compendium, loot and companion XP.
 * NextForced is static shared state that the next Begin uses up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VCC.Core;
using VCC.Data;
using VCC.Net;
using VCC.UI;
using VCC.Wild;
using Object = UnityEngine.Object;

namespace VCC.Catching
{
    public static class CatchResolver
    {
        /// <summary>Tests: the next catch uses this roll instead of rolling.</summary>
        public static CatchRoll? NextForced;

        /// <summary>
        /// Checks run in order and the first match wins, so a tamed creature that is also a
        /// companion gets the companion message. Null means nothing here forbids the catch. Runes
        /// are checked separately in RuneRefusal.
        /// </summary>
        public static string Refusal(Character c)
        {
            if (c == null || c.IsDead() || c.IsPlayer()) return "There's nothing there to catch.";
            ZDO z = Stats.ZdoOf(c); if (z == null) return "There's nothing there to catch.";
            if (Compat.Foreign(z)) return "It fights in a Tower Defense match: arena creatures can't be caught.";
            if (Stats.IsCompanion(z)) return "That's someone's companion.";
            if (Stats.IsChampion(z)) return "It fights for " + z.GetString(ZdoKeys.OwnerName, "") + ": a champion's creatures can't be caught.";
            if (c.IsTamed()) return "Tamed creatures can't be caught.";
            Species s = CreatureCatalog.Get(Utils.GetPrefabName(c.gameObject));
            // A creature the catalog doesn't know can't be caught.
            if (s == null) return Core.CreatureNames.StripTags(Localization.instance.Localize(c.m_name)) + " can't be caught.";
            // A species' own refusal text is preferred; an empty one falls back to the generic
            // sentence.
            if (!s.Catchable) return !string.IsNullOrEmpty(s.Refusal) ? s.Refusal : s.DisplayName + " can't be caught.";
            // Bosses are refused here only when boss catching is switched off in config.
            if (s.Boss && !VccConfig.AllowBossCatch.Value) return "Bosses can't be caught on this world.";
            return null;
        }

        /// <summary>
        /// A null creature gives 0 before the prefab name is read.
        /// </summary>
        public static float ChanceFor(Character c, OrbDef orb, Character thrower = null) =>
            c == null ? 0f : ChanceFor(c, orb, Utils.GetPrefabName(c.gameObject), thrower);

        /// <summary>
        /// The catch chance. A shot computes it once and uses that one number
        /// for everything it shows and rolls.
        /// </summary>
        public static float ChanceFor(Character c, OrbDef orb, string prefabName, Character thrower = null,
            float? skillBonus = null)
        {
            // Repeats only the foreign, catalog, catchable and boss gates, and answers 0 rather
            // than a reason. Companion, champion and tamed creatures are not checked here.
            if (c == null || orb == null || Compat.Foreign(c)) return 0f;
            Species s = CreatureCatalog.Get(prefabName);
            if (s == null || !s.Catchable || (s.Boss && !VccConfig.AllowBossCatch.Value)) return 0f;
            // The level goes into CatchInput below; a stored level of 0 or less falls back to the
            // species' band minimum.
            int level = Stats.Level(Stats.ZdoOf(c));
            BaseAI ai = c.GetBaseAI();
            // For an AI that isn't a MonsterAI this is null, so Sleeping stays false, while
            // Unaware still reads the base AI's alert state.
            MonsterAI mon = ai as MonsterAI;
            return CatchMath.Chance(new CatchInput
            {
                BaseRate = s.CatchRate, CreatureTier = s.Tier, OrbTier = orb.tier, OrbMultiplier = orb.catchMul,
                HealthFraction = c.GetHealthPercentage(),
                Level = level > 0 ? level : s.BandMin, BandMin = s.BandMin, Stars = Stats.Stars(c),
                Sleeping = mon != null && mon.IsSleeping(), Unaware = ai != null && !ai.IsAlerted(),
                UnawareMultiplier = VccConfig.UnawareCatchBonus.Value, Staggered = c.IsStaggering(),
                Stunned = StunArrow.Stunned(c), StunBonus = VccConfig.StunCatchBonus.Value,
                // A skill bonus handed in wins; otherwise the thrower's own,
                // or the local player's.
                SkillBonus = skillBonus ?? CatchSkill.CatchBonus(thrower ?? Player.m_localPlayer),
                Boss = s.Boss, GlobalMultiplier = VccConfig.CatchChanceMultiplier.Value,
                BossMultiplier = VccConfig.BossCatchMultiplier.Value,
            });
        }

        /// <summary>
        /// Why a boss can't be caught yet: on a tier with a champion, the
        /// thrower needs that champion's rune, read from their own ZDO.
        /// </summary>
        public static string RuneRefusal(Character boss, Character thrower)
        {
            // Null from RuneNeeded means no rune blocks this catch, so there is no message.
            ChampionDef ch = RuneNeeded(boss, thrower);
            if (ch == null) return null;
            Species s = CreatureCatalog.Get(Utils.GetPrefabName(boss.gameObject));
            return "Earn the " + Data.Champions.RuneName(ch) + " from " + ch.name +
                   " first: only then can " + (s?.DisplayName ?? "it") + " be caught.";
        }

        public static ChampionDef RuneNeeded(Character boss, Character thrower)
        {
            // Both config switches must be on for a rune to be demanded at all.
            if (boss == null || !VccConfig.BossCatchNeedsRune.Value || !VccConfig.ChampionsOn.Value) return null;
            Species s = CreatureCatalog.Get(Utils.GetPrefabName(boss.gameObject));
            if (s == null || !s.Boss) return null;
            int tier = s.Tier;
            if (!Data.Champions.TierHasChampion(tier)) return null;
            // A thrower that isn't a Player, or whose net view isn't valid, counts as holding 0
            // runes.
            int runes = thrower is Player pl && pl.m_nview != null && pl.m_nview.IsValid()
                ? pl.m_nview.GetZDO().GetInt(ZdoKeys.Runes, 0) : 0;
            // When the rules refuse this tier and rune count, the tier's champion is returned so
            // the message can name both them and their rune.
            return !ChampionRules.BossCatchAllowed(true, tier, runes, true) ? Data.Champions.ForTier(tier) : null;
        }

        /// <summary>
        /// Returns null on refusal, otherwise the roll already sent to everyone. A throwerSkill
        /// below 0, the default, means the bonus is read from the thrower instead.
        /// </summary>
        public static CatchRoll? Begin(Character c, Character thrower, int tier, float throwerSkill = -1f)
        {
            // Local check so the refusal arrives at once; the owner re-checks.
            string refusal = Refusal(c) ?? RuneRefusal(c, thrower);
            ZDO zd = Stats.ZdoOf(c);
            // Already caught: refuse without rolling. The refund is silent: "".
            if (refusal == null && zd != null && zd.GetBool(ZdoKeys.Caught, false)) refusal = "";
            if (refusal != null)
            {
                if (thrower is Player tp)
                {
                    // The refund is attempted for every refusal; the "comes back" sentence is
                    // added only when it worked.
                    bool refunded = VccRpc.Refund(tp.GetPlayerID(), tier);
                    if (refusal.Length > 0) VccRpc.Tell(tp.GetPlayerID(), refusal + (refunded ? " The orb comes back to you." : ""));
                }
                return null;
            }
            // The skill: a caller can hand in the thrower's own skill level
            // (see CatchSkill.BonusAt).
            float skill = throwerSkill >= 0f ? CatchSkill.BonusAt(throwerSkill) : CatchSkill.CatchBonus(thrower);
            // ONE number for the whole shot: HUD, roll and reply all read it.
            float chance = ChanceFor(c, Orbs.ForTier(tier), Utils.GetPrefabName(c.gameObject), thrower, skill);
            // The number of checks passed drives both results: Caught turns it into success and
            // ShakesFor into how many thumps the show plays.
            int passed = CaptureTimeline.Passed(chance, () => UnityEngine.Random.value);
            var roll = new CatchRoll
            {
                Chance = chance,
                Success = CaptureTimeline.Caught(passed),
                Shakes = CaptureTimeline.ShakesFor(passed),
            };
            // A forced roll replaces the computed one and is cleared after one use. Passed is
            // rebuilt only for the log line: all Checks on success, otherwise the forced shake
            // count.
            if (NextForced.HasValue) { roll = NextForced.Value; passed = roll.Success ? CaptureTimeline.Checks : roll.Shakes; NextForced = null; }
            VccLog.Debug($"Catch {Utils.GetPrefabName(c.gameObject)} Lv {Stats.Level(zd)} hp {c.GetHealthPercentage():0%} with tier {tier}: " +
                         $"chance {chance:0.#%}, {passed}/{CaptureTimeline.Checks} checks -> {(roll.Success ? "caught" : "broke free")}");
            // Position, ground and ID are taken now into locals, so the deferred send uses the
            // moment of the throw.
            Vector3 hit = c.GetCenterPoint();
            Vector3 ground = GroundBelow(hit);
            ZDOID id = c.GetZDOID();
            // Sent on the next frame (see VCC.Core.Defer).
            Core.Defer.Next(() =>
            {
                ZPackage pkg = new ZPackage();
                // This layout must match what OnCapture reads: id, hit, ground, tier, shakes,
                // success.
                pkg.Write(id); pkg.Write(hit); pkg.Write(ground); pkg.Write(tier);
                pkg.Write(roll.Shakes); pkg.Write(roll.Success);
                // Without routed RPC the package is rewound to its start, because the writes left
                // the read position at its end, and it is played locally.
                if (ZRoutedRpc.instance != null) VccRpc.Broadcast("VCC_Capture", pkg);
                else { pkg.SetPos(0); OnCapture(pkg); }
            });
            return roll;
        }

        /// <summary>
        /// Everyone's eyes: unpack and play, nothing else. The owner's result
        /// follows in OnResult.
        /// </summary>
        public static void OnCapture(ZPackage pkg)
        {
            ZDOID id = pkg.ReadZDOID();
            Vector3 hit = pkg.ReadVector3(), ground = pkg.ReadVector3();
            int tier = pkg.ReadInt(), shakes = pkg.ReadInt();
            // The success flag is read inline as the last argument; C# evaluates arguments left to
            // right, so it is read after shakes.
            CaptureShow.Play(id, hit, ground, tier, shakes, pkg.ReadBool());
        }

        private static Vector3 GroundBelow(Vector3 p)
        {
            int mask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece", "Default_small");
            // The ray starts 0.2 above the point so a centre resting on a surface still hits it.
            // Past 80 m it falls back to the zone's ground height, or 1 m below without a zone
            // system.
            float ground = Physics.Raycast(p + Vector3.up * 0.2f, Vector3.down, out RaycastHit h, 80f, mask, QueryTriggerInteraction.Ignore)
                ? h.point.y : (ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : p.y - 1f);
            // On a liquid it flies to the surface, not under it.
            float water = Floating.GetLiquidLevel(p, 1f, LiquidType.All);
            // Water counts only above the found ground and below p.y + 1. With the centre at y 10
            // and ground at 5, water at 7 gives 7; water at 12 is ignored.
            if (water > ground && water < p.y + 1f) ground = water;
            // The Min keeps the landing point from sitting above the hit point: water at 10.5 with
            // p.y 10 gives 10.
            return new Vector3(p.x, Mathf.Min(ground, p.y), p.z);
        }

        /// <summary>Fires when a catch resolves, success or not.</summary>
        public static event Action<ZDOID, bool> Resolved;

        /// <summary>The thrower is on the player list.</summary>
        private static bool ThrowerOnline(ZDOID id)
        {
            // An empty ID, or no network at all, counts as online.
            if (id.IsNone() || ZNet.instance == null) return true;
            foreach (ZNet.PlayerInfo p in ZNet.instance.GetPlayerList()) if (p.m_characterID == id) return true;
            return false;
        }

        /// <summary>Owner of the creature's ZDO only.</summary>
        public static void Resolve(Character c, Character thrower, long throwerId, int tier, CatchRoll roll, ZDOID throwerZdo = default)
        {
            if (c == null || c.IsDead()) return;
            ZNetView nv = c.m_nview;
            // A client that doesn't own the creature only shows it again and reports failure; no
            // result package is sent.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) { CaptureHide.Release(c); Resolved?.Invoke(c.GetZDOID(), false); return; }
            ZDO z = nv.GetZDO();
            // A missing thrower ID, a refusal that appeared since the throw, or an earlier catch
            // all end the same way with no package.
            if (throwerId == 0 || Refusal(c) != null || z.GetBool(ZdoKeys.Caught, false))
            {
                CaptureHide.Release(c);
                Resolved?.Invoke(c.GetZDOID(), false);
                return;
            }
            // A success counts only while the thrower is here, or still on
            // the player list.
            bool ok = roll.Success && (thrower != null || ThrowerOnline(throwerZdo));
            float chanceShown = roll.Chance;
            Species s = CreatureCatalog.Get(Utils.GetPrefabName(c.gameObject));
            ZPackage pkg = new ZPackage();
            // OnResult reads these fields in exactly this order; the tail after hp may be missing
            // there.
            pkg.Write(ok); pkg.Write(c.GetCenterPoint()); pkg.Write(s.Key);
            pkg.Write(Mathf.Max(1, Stats.Level(z)));
            pkg.Write(Mathf.Max(1, z.GetInt(ZdoKeys.Floor, s.BandMin))); pkg.Write(Stats.Stars(c)); pkg.Write(Stats.IsShiny(z));
            pkg.Write(throwerId); pkg.Write(chanceShown); pkg.Write(s.Boss);
            pkg.Write(s.BiomeName); pkg.Write(c.GetHealthPercentage()); pkg.Write(tier);
            // Loot for the thrower, rolled here from the creature's drop table.
            List<KeyValuePair<GameObject, int>> loot = ok && !s.Boss && VccConfig.CatchLoot.Value ? LootOf(c) : null;
            pkg.Write(loot?.Count ?? 0);
            // Items travel by prefab name; the thrower's client looks them up again in ObjectDB.
            if (loot != null) foreach (var kv in loot) { pkg.Write(kv.Key.name); pkg.Write(kv.Value); }
            // The bloodline is rolled now if it wasn't yet, so the catch keeps it.
            if (!Bloodlines.Rolled(z)) Bloodlines.RollInto(z);
            pkg.Write(z.GetString(ZdoKeys.Bloodline, ""));
            // The pattern rides the same tail as the bloodline.
            pkg.Write(z.GetInt(ZdoKeys.Variation, 0));
            VccRpc.Broadcast("VCC_Catch", pkg);
            // A throwing listener is logged, so the creature below is still freed or taken.
            try { Resolved?.Invoke(c.GetZDOID(), ok); } catch (Exception e) { VccLog.Warn("Catch listener: " + e.Message); }
            if (!ok)
            {
                // Broke free: the creature shows again and turns on the thrower.
                CaptureHide.Release(c);
                BaseAI creAi = c.GetBaseAI();
                if (creAi != null)
                {
                    creAi.SetAlerted(true);
                    // The update timer is set to 3 along with the target.
                    if (creAi is MonsterAI mai && thrower != null) { mai.m_targetCreature = thrower; mai.m_updateTargetTimer = 3f; }
                }
            }
            else
            {
                // Set before the creature is defeated or destroyed, so a later Begin or Resolve
                // for it refuses.
                z.Set(ZdoKeys.Caught, true);
                if (s.Boss) BossCapture.Defeat(c, thrower);
                // The caught creature leaves the world.
                else ZNetScene.instance.Destroy(c.gameObject);
            }
        }

        /// <summary>
        /// Every client receives this, but each one past the thrower check stops after reading.
        /// </summary>
        public static void OnResult(ZPackage pkg)
        {
            // The centre point isn't used here.
            bool ok = pkg.ReadBool(); pkg.ReadVector3();
            string key = pkg.ReadString(); int level = pkg.ReadInt(); int floor = pkg.ReadInt(); int stars = pkg.ReadInt(); bool shiny = pkg.ReadBool();
            long throwerId = pkg.ReadLong(); float chanceShown = pkg.ReadSingle(); bool boss = pkg.ReadBool();
            string biome = pkg.ReadString(); float hp = pkg.ReadSingle();
            // Each tail field is read only while bytes remain. A short package gives tier 0, no
            // loot, a null bloodline and variation 0.
            int tier = pkg.GetPos() < pkg.Size() ? pkg.ReadInt() : 0;
            var loot = new List<KeyValuePair<string, int>>();
            int lootN = pkg.GetPos() < pkg.Size() ? pkg.ReadInt() : 0;
            for (int i = 0; i < lootN; i++) loot.Add(new KeyValuePair<string, int>(pkg.ReadString(), pkg.ReadInt()));
            string bloodline = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : null;
            int vars = pkg.GetPos() < pkg.Size() ? pkg.ReadInt() : 0;
            Player me = Player.m_localPlayer;
            // Only the thrower's client goes on.
            if (me == null || me.GetPlayerID() != throwerId) return;
            string creature = CreatureNames.Name(key);
            // Catch skill is credited on both outcomes, before the branch.
            CatchSkill.OnResult(me, ok, tier);
            if (!ok)
            {
                PlayerStats.Add(s => s.breakFrees++);
                me.Message(MessageHud.MessageType.Center, $"Oh no! The {creature} broke free! <color=#bbbbbb>({chanceShown:0%} chance)</color>");
                HuginTips.Show("breakfree");
                return;
            }
            PlayerStats.Add(s =>
            {
                s.catches++;
                if (shiny) s.shiniesCaught++;
                if (boss) s.bossesCaught++;
                // Tier 0 or an out-of-range tier is left out of the per-tier counts.
                if (tier > 0 && tier < s.catchesByTier.Length) s.catchesByTier[tier]++;
            });
            // Read before Add, so the over-limit note fires only when the roster was already full
            // before this catch.
            bool wasFull = Roster.Full;
            // A null entry skips storing hp, bloodline and pattern, but the compendium, toast and
            // rewards below still happen.
            RosterEntry rec = Roster.Add(key, level, floor, stars, shiny, biome);
            if (rec != null)
            {
                rec.hp = Mathf.Clamp01(hp);
                // Keep the wild's bloodline only if it's one we know.
                rec.bloodline = Bloodlines.Get(bloodline) != null ? bloodline : null;
                rec.vars = vars;
                Bloodlines.Ensure(rec);
                Roster.Save();
            }
            // Sampled before OnCatch: the catch that might finish the biome
            // doesn't get to be its own bonus.
            string completedBiome = CreatureCatalog.Get(key)?.Band?.biome;
            bool boostHere = completedBiome != null && ShinyBoost.IsComplete(completedBiome);
            bool newDex = Compendium.RecordCatch(key, stars, shiny, level);
            if (boss) Compendium.MarkDefeated(key);
            Toasts.Caught(key, level, stars, shiny, boss, newDex);
            me.Message(MessageHud.MessageType.Center,
                       $"Gotcha! {(shiny ? "<color=#ff9ef5>Shiny</color> " : "")}{creature} " +
                       $"<color=#ffd966>Lv {level}</color>{Text.Stars(stars)} was caught!");
            if (wasFull) me.Message(MessageHud.MessageType.TopLeft,
                $"Your roster is over its {VccConfig.RosterCapacity.Value} limit. Release some creatures in the Collector ({Core.Keybinds.SayTmp(VccConfig.MenuKey, VccConfig.PadMenu)}).");
            ShinyBoost.OnCatch(me, key, boostHere);
            GiveLoot(me, loot);
            CatchXpForCompanions(key, level, stars, boss);
            HuginTips.Show("catch");
        }

        /// <summary>The creature's drop table, filtered to items that exist here.</summary>
        private static List<KeyValuePair<GameObject, int>> LootOf(Character c)
        {
            // Returns null without a drop component, or when rolling throws. Otherwise it keeps
            // only positive counts of real items.
            CharacterDrop drop = c.GetComponent<CharacterDrop>();
            if (drop == null) return null;
            try { return drop.GenerateDropList()?.Where(kv => kv.Key != null && kv.Value > 0 && kv.Key.GetComponent<ItemDrop>() != null).ToList(); }
            catch (Exception e) { VccLog.Warn("Loot for " + c.name + " couldn't be rolled: " + e.Message); return null; }
        }

        /// <summary>Into the thrower's pockets, then at their feet if there's no room.</summary>
        private static void GiveLoot(Player p, List<KeyValuePair<string, int>> loot)
        {
            if (loot == null || loot.Count == 0 || ObjectDB.instance == null) return;
            Inventory inv = p.GetInventory();
            var got = new List<string>();
            var spill = new List<KeyValuePair<GameObject, int>>();
            foreach (var kv in loot)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(kv.Key);
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null) continue;
                // Counts are split by max stack. For example, 130 with stacks of 50 goes in as 50,
                // 50 and 30; if the inventory refuses the 30, those 30 spill.
                int left = kv.Value, stack = Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize);
                while (left > 0)
                {
                    int n = Mathf.Min(left, stack);
                    if (!inv.CanAddItem(prefab, n) || !inv.AddItem(prefab, n)) break;
                    left -= n;
                }
                if (left > 0) spill.Add(new KeyValuePair<GameObject, int>(prefab, left));
                string name = Localization.instance != null ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : kv.Key;
                // The message lists the full count, spilled part included.
                got.Add(kv.Value > 1 ? $"{kv.Value} {name}" : name);
            }
            if (spill.Count > 0)
                CharacterDrop.DropItems(spill, p.transform.position + p.transform.forward + Vector3.up, 0.5f, false);
            if (got.Count > 0)
                p.Message(MessageHud.MessageType.TopLeft, "Loot: " + string.Join(", ", got) + (spill.Count > 0 ? " (your bags are full: some is at your feet)" : "") + ".");
        }

        /// <summary>Standing orders: every out companion gains XP from each catch.</summary>
        private static void CatchXpForCompanions(string key, int level, int stars, bool boss)
        {
            // The catch-XP setting times the global XP multiplier. A product of zero or less turns
            // this off, as does having no companions out.
            float mul = VccConfig.CatchXp.Value * VccConfig.XpMultiplier.Value;
            if (mul <= 0f || Companions.CompanionManager.OutCount == 0) return;
            Species s = CreatureCatalog.Get(key);
            // Kill XP for the caught creature's level, stars and boss flag is scaled and rounded;
            // a result that rounds to 0 grants nothing.
            long amount = (long)Mathf.Round(Leveling.KillXp(level, stars, boss, s != null ? s.XpMul : 1f) * mul);
            if (amount <= 0) return;
            foreach (string id in Companions.CompanionManager.OutIds)
            {
                RosterEntry e = Roster.Get(id);
                // Out IDs with no roster entry are skipped.
                if (e == null) continue;
                Companions.CompanionXp.Grant(e, amount, showNumber: false);
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                    $"{Companions.CompanionManager.DisplayName(e)} +{amount} XP for the catch.");
            }
        }
    }
}
