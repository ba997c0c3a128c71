/*
 * Implements one cheat-flagged console command, "vcc", which passes its first argument to handlers
 * that spawn and change creatures, give items, force catches and battles, edit the roster and the
 * breeding den, drive the collector UI and write diagnostic files. Run lower-cases the verb, hands
 * the remaining arguments on as rest, and wraps the whole dispatch in one catch, so a thrown error
 * comes back as a console reply instead of escaping. Handlers that need the local player get it
 * through Me, which throws outside a world, and those that act on a creature choose it with
 * Target. Every result is reported through VccLog.Reply, and the dump verbs also write files under
 * VccLog.DataDir. The only state kept between calls is the shiny gallery object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using VCC.Battle;
using VCC.Breeding;
using VCC.Care;
using VCC.Catching;
using VCC.Companions;
using VCC.Core;
using VCC.Data;
using VCC.UI;
using VCC.Wild;
using Jotunn.Entities;
using UnityEngine;

namespace VCC.Dev
{
    /// <summary>
    /// `vcc <verb> ...` - the developer console. Handy for reproducing cases.
    /// Cheat-flagged, so it needs the game's dev commands.
    /// </summary>
    public class VccCommand : ConsoleCommand
    {
        public override string Name => "vcc";
        public override bool IsCheat => true;
        /// <summary>
        /// A bare "vcc", or any verb the switch in Run does not match, prints this text back
        /// through the default branch.
        /// </summary>
        public override string Help =>
            "Valheim Creature Collector: vcc version | spawn <prefab> [level] [stars] [shiny] | "
            + "give orb <tier> [n] | give salve|revive <Basic..Legendary> [n] | "
            + "catch [fail] [shakes] | battle [prefab [lvl]]|end|win|lose|hp <pct>|log | "
            + "moves <prefab>|all | shiny | shinies [biome|clear] | sparkle [size] | near | hurt <pct> | xp <n> | level <n> | "
            + "summon | recall | ability | saddle [off] | seat <x> <y> <z> | saddlelook <size> [lift] [x y z] | roster list|clear | "
            + "trade list|restore <id> | dex reset|fill | den finish|info | stats [reset] | "
            + "ui party <n>|compendium <kind>|stats|guide <n> [scroll]|options|scroll <y>|scale <x>|close | dumpstate | dumpitem <prefab> | "
            + "dumpcreatures | dumpprefabs <filter> | screenshot <name> | validate | reload | data export";

        /// <summary>
        /// The verbs offered for completion after "vcc". The switch in Run also answers some verbs
        /// that are not in this list, such as hud, cam, despawn, pins, prefabs and champion.
        /// </summary>
        public override List<string> CommandOptionList() => new List<string>
        {
            "version", "spawn", "give", "catch", "battle", "moves", "shiny", "shinies", "sparkle", "near", "hurt", "xp", "level", "summon", "recall",
            "ability", "saddle", "seat", "saddlelook", "roster", "trade", "dex", "den", "stats", "ui", "dumpstate",
            "dumpitem", "dumpcreatures", "dumpprefabs", "screenshot", "validate", "reload", "data"
        };

        public override void Run(string[] args)
        {
            // With no arguments the verb becomes "help", which no case matches, so the default
            // branch replies with Help. Only the verb is lower-cased here; each handler compares
            // its own arguments in its own way.
            string verb = args.Length > 0 ? args[0].ToLowerInvariant() : "help";
            string[] rest = args.Skip(1).ToArray();

            // A bad number must never throw.
            float? F(int i)
            {
                // Returns null for an index past the end or a word that does not parse, so a
                // caller can tell an omitted argument from a typed 0. The invariant culture makes
                // "1.5" parse the same on machines whose locale uses a decimal comma.
                return rest.Length > i && float.TryParse(rest[i],
                    NumberStyles.Float, CultureInfo.InvariantCulture, out float f)
                    ? (float?)f : default;
            }

            // Every handler runs inside this try. Me throwing outside a world comes back as, for
            // example, "vcc spawn failed: InvalidOperationException: not in a world".
            try
            {
                switch (verb)
                {
                    case "version":
                        VccLog.Reply($"ValheimCreatureCollector 1.0.0 | Valheim {Version.GetVersionString(false)} | Unity {Application.unityVersion}");
                        break;

                    case "spawn":
                        Spawn(rest);
                        break;

                    case "give":
                        Give(rest);
                        break;

                    case "catch":
                        ForceCatch(rest);
                        break;

                    case "shiny":
                        MakeShiny();
                        break;

                    case "near":
                        Near();
                        break;

                    case "pins":
                        VccLog.Reply(ShinyPins.Describe());
                        break;

                    case "hud":
                    {
                        // Same as the Tab key, for when the chord won't take.
                        bool off = rest.Length > 0 && rest[0].Equals("off", StringComparison.OrdinalIgnoreCase);
                        // The flag is set only when the HUD exists, but the reply reports the
                        // requested state either way.
                        if (Hud.instance != null)
                        {
                            Hud.instance.m_userHidden = off;
                        }
                        VccLog.Reply("hud: " + (off ? "hidden" : "shown"));
                        break;
                    }

                    case "despawn":
                    {
                        // A wild creature only. Removing a companion is `vcc recall`.
                        Character near = Target(Me());
                        // Target can return the creature under the crosshair even when it is a
                        // companion, because only its fallback search skips companions, so this
                        // check is needed to keep despawn to wild creatures.
                        if (near == null || Stats.IsCompanion(Stats.ZdoOf(near)))
                        {
                            VccLog.Reply("despawn: nothing wild within 15 m");
                            break;
                        }
                        string prefab = Utils.GetPrefabName(near.gameObject);
                        ZNetView z = near.GetComponent<ZNetView>();
                        // A valid networked creature is taken over first and then destroyed
                        // through ZNetScene, which removes it as a networked object. Anything
                        // without a valid ZNetView is only a local Unity object, so a plain
                        // Destroy is used.
                        if (z != null && z.IsValid())
                        {
                            z.ClaimOwnership();
                            ZNetScene.instance.Destroy(near.gameObject);
                        }
                        else
                        {
                            UnityEngine.Object.Destroy(near.gameObject);
                        }
                        VccLog.Reply("despawn: " + prefab + " removed");
                        break;
                    }

                    case "cam":
                    {
                        GameCamera cam = GameCamera.instance;
                        if (cam == null)
                        {
                            VccLog.Reply("cam: no camera");
                            break;
                        }

                        // With no argument, or a word that does not parse, the distance is 4 m.
                        // The clamp keeps the value inside the camera's own limits, so an entry
                        // past the maximum becomes that maximum.
                        float d = rest.Length > 0 && float.TryParse(rest[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 4f;
                        cam.m_distance = Mathf.Clamp(d, cam.m_minDistance, cam.m_maxDistance);
                        VccLog.Reply($"cam: {cam.m_distance:0.0} m");
                        break;
                    }

                    case "saddle":
                        SaddleCmd(rest);
                        break;

                    case "seat":
                        SeatCmd(rest);
                        break;

                    case "saddlelook":
                    {
                        // Only the first id in OutIds is looked at. With several companions out,
                        // the one that id names is the one adjusted.
                        Character c = CompanionManager.Instance(CompanionManager.OutIds.FirstOrDefault());
                        VccMount mount = c != null ? c.GetComponent<VccMount>() : null;
                        if (mount == null)
                        {
                            VccLog.Reply("saddlelook: no saddled companion out");
                            break;
                        }
                        // `vcc saddlelook 1.3` resizes and keeps the rest.
                        if (F(0) is float sz)
                        {
                            // A turn is built only when all five arguments are there. For
                            // "saddlelook 1.3 0.2 0 90 0" the size is 1.3, the lift 0.2 and the
                            // turn (0, 90, 0); "saddlelook 1.3" passes a null lift and a null
                            // turn. A turn component that does not parse becomes 0.
                            Vector3? turn = rest.Length >= 5
                                ? (Vector3?)new Vector3(F(2) ?? 0f, F(3) ?? 0f, F(4) ?? 0f) : default;
                            // TuneLook runs only when the size parses; otherwise the command just
                            // prints the current look below.
                            mount.TuneLook(sz, F(1), turn);
                        }
                        VccLog.Reply("saddlelook: " + mount.LookInfo() + "  (vcc saddlelook <size> [lift] [turnX turnY turnZ])");
                        break;
                    }

                    case "ability":
                    {
                        string id = CompanionManager.OutIds.FirstOrDefault();
                        // Use is tried only when a companion is out. Having none out and Use
                        // returning false give the same reply.
                        VccLog.Reply(id != null && Abilities.Use(id) ? "ability: used" : "ability: none out, or it couldn't");
                        break;
                    }

                    case "hurt":
                        Hurt(rest);
                        break;

                    case "xp":
                        Xp(rest);
                        break;

                    case "level":
                        Level(rest);
                        break;

                    case "roster":
                        RosterCmd(rest);
                        break;

                    case "summon":
                    {
                        RosterEntry e = Roster.Selected;
                        // A null from Summon is taken as success, and the reply then names the
                        // companion as out. Any other return value is printed as the reason it
                        // could not be summoned.
                        VccLog.Reply(e == null
                            ? "summon: pick one first (vcc ui party <n>)"
                            : "summon: " + (CompanionManager.Summon(e) ?? CompanionManager.DisplayName(e) + " is out"));
                        break;
                    }

                    case "recall":
                        CompanionManager.RecallAll();
                        VccLog.Reply("recall: everyone back in the Party");
                        break;

                    case "champion":
                        ChampionCmd(rest);
                        break;

                    case "trade":
                        // Restore needs both the word and an id; anything else, including a bare
                        // "restore", lists the trades instead.
                        VccLog.Reply(rest.Length >= 2 && rest[0].Equals("restore", StringComparison.OrdinalIgnoreCase)
                            ? Trading.Restore(rest[1])
                            : Trading.List());
                        break;

                    case "dex":
                        Dex(rest);
                        break;

                    case "ui":
                        Ui(rest);
                        break;

                    case "dumpstate":
                        DumpState();
                        break;

                    case "dumpitem":
                        DumpItem(rest);
                        break;

                    case "dumpcreatures":
                        DumpCreatures();
                        break;

                    case "dumpprefabs":
                        DumpPrefabs(rest);
                        break;

                    case "screenshot":
                        Screenshot(rest);
                        break;

                    case "validate":
                        Validate();
                        break;

                    case "reload":
                        // Bands, creatures and champion places are reloaded, and the enemy HUD
                        // range is applied again. The reply says that item changes still need a
                        // restart.
                        Tables.Reload();
                        Patches.Patch_EnemyHudRange.Apply();
                        ChampionPlaces.Replace();
                        VccLog.Reply("Reloaded bands, creatures and champions (items need a restart).");
                        break;

                    case "prefabs":
                    {
                        // All arguments are joined with spaces, so a filter may contain several
                        // words. An empty filter matches every prefab.
                        string filter = rest.Length > 0 ? string.Join(" ", rest) : "";
                        // Outside a world the list is empty, but the file is still written, empty.
                        // This is the same prefabs.txt that an unfiltered dumpprefabs writes.
                        List<string> found = ZNetScene.instance == null
                            ? new List<string>()
                            : ZNetScene.instance.m_prefabs
                                .Where(x => x != null && (filter.Length == 0 || x.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0))
                                .Select(x => x.name).OrderBy(x => x).ToList();
                        File.WriteAllLines(Path.Combine(VccLog.DataDir, "prefabs.txt"), found);
                        // The file holds every match; the reply shows only the first 80 so the
                        // console stays readable.
                        VccLog.Reply($"prefabs: {found.Count} matching '{filter}'\n" + string.Join(", ", found.Take(80)));
                        break;
                    }

                    case "data":
                        ExportData();
                        break;

                    case "den":
                        Den(rest);
                        break;

                    case "battle":
                        BattleCmd(rest);
                        break;

                    case "moves":
                        MovesCmd(rest);
                        break;

                    case "shinies":
                        ShinyGallery(rest);
                        break;

                    case "sparkle":
                    {
                        // Stand somewhere, then `vcc sparkle` throws one right here.
                        Player me = Me();
                        // The burst is placed 3 m ahead of the player and 1 m up. An omitted or
                        // unparsable size gives 1.
                        Vector3 p = me.transform.position + me.transform.forward * 3f + Vector3.up;
                        ShinyBurst.Play(p, rest.Length > 0 && float.TryParse(rest[0],
                            NumberStyles.Float, CultureInfo.InvariantCulture, out float s) ? s : 1f);
                        VccLog.Reply("sparkle: a shiny's entrance, 3 m in front of you");
                        break;
                    }

                    case "stats":
                        // Only the exact lowercase word "reset" clears the stats; any other
                        // argument prints the current values as JSON.
                        if (rest.Length > 0 && rest[0] == "reset")
                        {
                            PlayerStats.Reset();
                            VccLog.Reply("stats: reset");
                        }
                        else
                        {
                            VccLog.Reply(Newtonsoft.Json.JsonConvert.SerializeObject(PlayerStats.Now));
                        }
                        break;

                    default:
                        VccLog.Reply(Help);
                        break;
                }
            }
            catch (Exception e)
            {
                // Only the exception's type name and message are printed, not its stack.
                VccLog.Reply($"vcc {verb} failed: {e.GetType().Name}: {e.Message}");
            }
        }

        // --- Champions -------------------------------------------------------
        // For checking a place before shipping it, and for running a Battle
        // without walking over: `list` shows every record and altar, and a
        // champion can be battled in front of you by id or biome.

        private static void ChampionCmd(string[] rest)
        {
            // Me is called first, so every sub-command fails through Run's catch when no world is
            // loaded.
            Player me = Me();
            string sub = rest.Length > 0 ? rest[0].ToLowerInvariant() : "list";
            // The second argument is looked up as a champion. It is null when absent or unknown,
            // and each sub-command decides whether that is allowed.
            ChampionDef want = rest.Length > 1 ? Champions.Get(rest[1]) : null;

            switch (sub)
            {
                case "list":
                {
                    // One line per champion: id, full name, biome, team size, whether its rune is
                    // held, its win and loss record if one exists, the altar location it should
                    // stand at (or "(start)" when none is set), and whether that place was found
                    // in this world.
                    IEnumerable<string> lines = Champions.All.Select(c =>
                    {
                        ChampionRecord rec = Champions.Record(c);
                        return $"{c.id}: {Champions.FullName(c)} ({c.biome}, {c.team.Count} creatures) rune {(Champions.HasRune(c) ? "yes" : "no")}"
                            + (rec != null ? $" won {rec.wins} lost {rec.losses} rematches won {rec.rematchWins}" : "")
                            + $" | stands at {(string.IsNullOrEmpty(c.altar?.location) ? "(start)" : c.altar.location)}"
                            + (ChampionPlaces.Found(c) ? " (found)" : "");
                    });
                    VccLog.Reply("champions:\n" + string.Join("\n", lines)
                        + $"\nrunes: {Champions.RuneCount}/{Champions.All.Count}, mask {Champions.RuneMask()}");
                    break;
                }

                case "battle":
                {
                    if (want == null)
                    {
                        VccLog.Reply("usage: vcc champion battle <id|biome> [rematch]");
                        break;
                    }
                    // The battle is placed 9 m ahead of the player, lowered or raised onto the
                    // ground when ChampionNpc.Ground finds it; otherwise the height stays at the
                    // player's own.
                    Vector3 spot = me.transform.position + me.transform.forward * 9f;
                    if (ChampionNpc.Ground(spot, out float gy)) spot.y = gy;
                    // The third argument must be "rematch", in any case, to start a rematch.
                    bool rematch = rest.Length > 2 && rest[2].Equals("rematch", StringComparison.OrdinalIgnoreCase);
                    VccLog.Reply(BattleManager.ChallengeChampion(want, spot, rematch)
                        ? $"champion: battling {want.name}"
                        : "champion: couldn't start (see the message)");
                    break;
                }

                case "win":
                case "reset":
                {
                    // "all" is checked in the same slot as the champion id, so "vcc champion win
                    // all" applies to every champion even though want is null there.
                    bool all = rest.Length > 1 && rest[1].Equals("all", StringComparison.OrdinalIgnoreCase);
                    if (want == null && !all)
                    {
                        VccLog.Reply($"usage: vcc champion {sub} <id|all>");
                        break;
                    }
                    // A single champion gives a one-item list, so the loop below handles both
                    // forms.
                    List<ChampionDef> targets = all ? Champions.All : new List<ChampionDef> { want };
                    foreach (ChampionDef c in targets)
                    {
                        if (sub == "win") Champions.Grant(c);
                        else Champions.Reset(c);
                    }
                    // want.id is reached only when all is false, and the check above has already
                    // made sure want is set in that case.
                    VccLog.Reply($"champion: {sub} {(all ? "all" : want.id)} (runes {Champions.RuneCount}/{Champions.All.Count})");
                    break;
                }

                case "locations":
                    VccLog.Reply(ChampionPlaces.DumpLocations(rest.Length > 1 ? rest[1] : ""));
                    break;

                case "spawn":
                    if (want == null) { VccLog.Reply("usage: vcc champion spawn <id>"); break; }
                    VccLog.Reply(ChampionPlaces.SpawnTest(want, me));
                    break;

                case "offset":
                    VccLog.Reply(ChampionPlaces.OffsetHere(me));
                    break;

                case "near":
                {
                    // The champions within reach, closest first, each with its bearing and
                    // how far off the ground it stands. Turns to face the nearest one.
                    Vector3 here = me.transform.position;
                    // Only ChampionNpc objects loaded near the player exist in this list, sorted
                    // nearest first; the reply is capped at eight.
                    List<ChampionNpc> near = ChampionNpc.All.Where(n => n != null)
                        .OrderBy(n => Vector3.Distance(n.transform.position, here)).ToList();
                    if (near.Count == 0) { VccLog.Reply("champion near: none loaded near you"); break; }

                    Vector3 fwd = me.transform.forward;
                    // Zeroing the height of forward keeps the player's pitch out of the bearing,
                    // so looking up or down does not change the angle reported.
                    fwd.y = 0f;
                    List<string> lines = near.Take(8).Select(n =>
                    {
                        Vector3 v = n.transform.position - here;
                        Vector3 flat = new Vector3(v.x, 0, v.z);
                        // SignedAngle about the up axis is positive for a turn to the right seen
                        // from above. A champion at 40 is reported as "40 deg right", one at -20
                        // as "20 deg left".
                        float yaw = Vector3.SignedAngle(fwd, flat, Vector3.up);
                        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(n.transform.position) : n.transform.position.y;
                        // Anything within 15 degrees either side counts as ahead.
                        string side = Mathf.Abs(yaw) < 15f ? "ahead"
                            : (yaw > 0 ? $"{yaw:0} deg right" : $"{-yaw:0} deg left");
                        // How far off the nearest altar, and whether standing here is
                        // wrong outright.
                        List<Vector3> altars = ChampionNpc.Altars(n.transform.position, 40f);
                        // Horizontal distance only, to the closest altar within 40 m of the
                        // champion; -1 marks that no altar was found, and the reply then says so.
                        float offAltar = altars.Count > 0 ? altars.Min(a => new UnityEngine.Vector2(a.x - n.transform.position.x, a.z - n.transform.position.z).magnitude) : -1f;
                        // A null from Problem is reported as a good spot; any string is shown
                        // after "PROBLEM:".
                        string why = ChampionNpc.Problem(n.transform.position, altars);
                        return $"{n.Def?.name ?? n.name}: {flat.magnitude:0.0} m {side}, {n.transform.position.y - ground:0.0} m over the terrain"
                            + (offAltar >= 0 ? $", altar {offAltar:0.0} m away" : ", no altar near")
                            + (why != null ? "  PROBLEM: " + why : "  (good spot)");
                    }).ToList();

                    // Turn to face the nearest one.
                    Vector3 aim = near[0].transform.position - here;
                    aim.y = 0f;
                    // The turn is skipped when the champion is within about 0.1 m horizontally,
                    // where the direction would be close to zero and LookRotation has nothing to
                    // aim at.
                    if (aim.sqrMagnitude > 0.01f)
                    {
                        me.transform.rotation = Quaternion.LookRotation(aim.normalized);
                        me.SetLookDir(aim.normalized, 0f);
                    }

                    VccLog.Reply("champion near:\n" + string.Join("\n", lines)
                        + $"\n(you now face {near[0].Def?.name})");
                    break;
                }

                case "view":
                {
                    // Puts you 7 m from a champion, somewhere with a clear line of
                    // sight to them. A bare `vcc champion view` takes the nearest one.
                    ChampionDef who = want ?? ChampionNpc.All.Where(n => n != null)
                        .OrderBy(n => Vector3.Distance(n.transform.position, me.transform.position)).FirstOrDefault()?.Def;
                    ChampionNpc npc = ChampionNpc.All.FirstOrDefault(n => n != null && n.Def == who);
                    if (npc == null) { VccLog.Reply("champion view: not loaded here (vcc champion goto <id> first)"); break; }
                    // The sight lines aim 1.2 m above the champion's base rather than at its feet.
                    Vector3 target = npc.transform.position + Vector3.up * 1.2f;
                    int solid = ZoneSystem.instance.m_solidRayMask;
                    // Twelve tries, 30 degrees apart, start at the camp's facing and go once
                    // round. The first spot that passes every test is used, so the front of the
                    // camp is preferred.
                    for (int turn = 0; turn < 12; turn++)
                    {
                        Vector3 outward = Quaternion.Euler(0, npc.CampYaw + (turn * 30), 0) * Vector3.forward;
                        Vector3 spot = npc.transform.position + outward * 7f;
                        if (!ChampionNpc.Ground(spot, out float gy)) continue;
                        spot.y = gy;
                        // Spots more than 0.3 m under water level are skipped.
                        if (spot.y < ZoneSystem.instance.m_waterLevel - 0.3f) continue;
                        // Anything in the space a standing player would fill, from 0.15 m to 1.9 m
                        // up, rejects the spot.
                        if (ChampionNpc.Blocked(spot + Vector3.up * 0.15f, spot + Vector3.up * 1.9f, 0.5f) > 0) continue;
                        Vector3 eye = spot + Vector3.up * 1.7f;
                        // A clear line from the eye, and from a step further back; a
                        // hit on the champion themselves still counts as clear.
                        Vector3 away = eye - target;
                        // The second sight line starts 3 m further out along the same line and 0.4
                        // m higher, so the view still holds with the camera pulled back behind the
                        // player.
                        Vector3 behind = eye + away.normalized * 3f + Vector3.up * 0.4f;
                        // A line that hits nothing, or that hits only the champion's own
                        // colliders, counts as clear; any other hit rejects this spot.
                        if (Physics.Linecast(eye, target, out RaycastHit eyeHit, solid) && eyeHit.collider.GetComponentInParent<ChampionNpc>() == null) continue;
                        if (Physics.Linecast(behind, target, out RaycastHit behindHit, solid) && behindHit.collider.GetComponentInParent<ChampionNpc>() == null) continue;
                        // Facing -outward turns the player back toward the champion. The teleport
                        // is local, so no distant-teleport loading is asked for.
                        me.TeleportTo(spot + Vector3.up * 0.3f, Quaternion.LookRotation(-outward), distantTeleport: false);
                        VccLog.Reply($"champion view: {who.name} from {turn * 30} deg round from their camp's front");
                        // Return rather than break, so the failure reply after the loop is only
                        // reached when all twelve spots were rejected.
                        return;
                    }
                    VccLog.Reply("champion view: no clear view of " + who.name + " from 7 m");
                    break;
                }

                case "goto":
                {
                    ChampionDef who = want ?? ChampionNpc.All.Where(n => n != null)
                        .OrderBy(n => Vector3.Distance(n.transform.position, me.transform.position)).FirstOrDefault()?.Def;
                    if (who == null) { VccLog.Reply("usage: vcc champion goto <id|biome>"); break; }
                    // Someone here already? Stand in front of them. Otherwise go to
                    // their altar in this world, or say why.
                    ChampionNpc here = ChampionNpc.All.FirstOrDefault(n => n != null && n.Def == who);
                    if (here != null)
                    {
                        // The player is put 5 m along the champion's own forward, turned to face
                        // back at it.
                        Vector3 spot = here.transform.position + here.transform.forward * 5f;
                        if (ChampionNpc.Ground(spot, out float gy)) spot.y = gy;
                        me.TeleportTo(spot + Vector3.up * 0.3f, Quaternion.LookRotation(-here.transform.forward), distantTeleport: false);
                        VccLog.Reply("champion goto: in front of " + who.name);
                        break;
                    }

                    string place = who.altar?.location;
                    // Every instance of the altar's location prefab in this world, nearest first.
                    // With no location set, or no ZoneSystem, the list is empty and the reply
                    // below names the cause.
                    List<Vector3> altars = string.IsNullOrEmpty(place) || ZoneSystem.instance == null ? new List<Vector3>()
                        : ZoneSystem.instance.m_locationInstances.Values
                            .Where(l => l.m_location != null && l.m_location.m_prefabName == place)
                            .Select(l => l.m_position)
                            .OrderBy(v => Vector3.Distance(v, me.transform.position)).ToList();
                    if (altars.Count == 0)
                    {
                        VccLog.Reply("champion goto: " + who.name + "'s altar (" + (string.IsNullOrEmpty(place) ? "none set" : place) + ") isn't in this world");
                        break;
                    }
                    // Two metres above the spot, not inside the stone.
                    me.TeleportTo(altars[0] + Vector3.up * 2f, me.transform.rotation, distantTeleport: true);
                    VccLog.Reply($"champion goto: to {place} at {altars[0].x:0}, {altars[0].z:0}; run it again once {who.name} is there");
                    break;
                }

                default:
                    VccLog.Reply("usage: vcc champion list | battle <id> [rematch] | win|reset <id|all> | locations [filter] | spawn <id> | offset | near | goto [id]");
                    break;
            }
        }

        // --- helpers -------------------------------------------------------

        private static Player Me()
        {
            // Throwing here, instead of returning null, lets each caller assume a player; Run's
            // catch turns the throw into a reply.
            Player p = Player.m_localPlayer;
            if (p == null) throw new InvalidOperationException("not in a world");
            return p;
        }

        /// The creature under the crosshair, or else the nearest one within 15 m.
        private static Character Target(Player p)
        {
            Character hover = p.GetHoverCreature();
            // The creature under the crosshair wins even if it is dead or a companion; only a
            // player is refused.
            if (hover != null && !hover.IsPlayer()) return hover;
            // The fallback takes the nearest living, non-player, non-companion character, and only
            // if it is under 15 m away; otherwise the result is null.
            return Character.GetAllCharacters()
                .Where(x => x != null && !x.IsPlayer() && !x.IsDead() && !Stats.IsCompanion(Stats.ZdoOf(x)))
                .OrderBy(x => Vector3.Distance(x.transform.position, p.transform.position))
                .FirstOrDefault(x => Vector3.Distance(x.transform.position, p.transform.position) < 15f);
        }

        private static void Spawn(string[] rest)
        {
            Player p = Me();
            if (rest.Length == 0) { VccLog.Reply("usage: vcc spawn <prefab> [level] [stars] [shiny]"); return; }

            GameObject prefab = ZNetScene.instance.GetPrefab(rest[0]);
            if (prefab == null) { VccLog.Reply($"spawn: no prefab '{rest[0]}'"); return; }

            // A level or star count that is missing or does not parse becomes 0. The word "shiny"
            // may appear anywhere among the arguments, in any case.
            int level = rest.Length > 1 && int.TryParse(rest[1], out int l) ? l : 0;
            int stars = rest.Length > 2 && int.TryParse(rest[2], out int s) ? s : 0;
            bool shiny = rest.Any(a => a.Equals("shiny", StringComparison.OrdinalIgnoreCase));

            // In front of you, on the ground.
            Vector3 at = p.transform.position + p.transform.forward * 5f + Vector3.up * 0.5f;
            // The creature appears 5 m ahead and 0.5 m up, turned to face the player.
            Character c = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-p.transform.forward)).GetComponent<Character>();
            // Level and stars are always passed; the shiny flag is passed as true only when asked
            // for, and as null otherwise.
            if (c != null) WildInit.Force(c, level, stars, shiny ? (bool?)true : null);

            ZDO z = Stats.ZdoOf(c);
            VccLog.Reply($"spawn: {rest[0]} Lv {Stats.Level(z)} stars {Stats.Stars(c)}{(Stats.IsShiny(z) ? " shiny" : "")} hp {c?.GetMaxHealth():0}");
        }

        private static void Give(string[] rest)
        {
            Player p = Me();
            // `give charm` and `give shinycharm` take no count.
            bool soloCharm = rest.Length > 0 && (rest[0].Equals("charm", StringComparison.OrdinalIgnoreCase)
                || rest[0].Equals("shinycharm", StringComparison.OrdinalIgnoreCase));
            if (rest.Length < 2 && !soloCharm) { VccLog.Reply("usage: vcc give orb <tier> [n] | vcc give salve|revive <Basic|Great|Super|Hyper|Legendary> [n] | vcc give essence <tier> [n] | vcc give charm | vcc give shinycharm"); return; }
            // The third argument sets the count; without it a charm gives 1 and anything else
            // gives 10. So "give orb 2" gives 10 of the tier-2 orb, and "give charm 3" gives 3.
            int n = rest.Length > 2 && int.TryParse(rest[2], out int a) ? a : soloCharm ? 1 : 10;

            string id = rest[0].ToLowerInvariant() switch
            {
                "orb" => int.TryParse(rest[1], out int tier) ? Orbs.ForTier(tier)?.id : Tables.Items.orbs.FirstOrDefault(o => o.id.IndexOf(rest[1], StringComparison.OrdinalIgnoreCase) >= 0)?.id,
                "salve" or "revive" => Tables.Items.care.FirstOrDefault(c => c.kind == rest[0].ToLowerInvariant() && c.tier.Equals(rest[1], StringComparison.OrdinalIgnoreCase))?.id,
                "essence" => int.TryParse(rest[1], out int et) ? Care.Essence.ForTier(et)?.id : Care.Essence.Def.tiers.FirstOrDefault(t => t.id.IndexOf(rest[1], StringComparison.OrdinalIgnoreCase) >= 0)?.id,
                "charm" => Catching.MercyCharm.Def.id,
                "shinycharm" => Catching.ShinyCharm.Def.id,
                _ => null
            };
            // An unknown kind, an unmatched tier or an id with no ObjectDB item all end in the
            // same "nothing matches" reply.
            GameObject item = id != null ? ObjectDB.instance.GetItemPrefab(id) : null;
            if (item == null) { VccLog.Reply("give: nothing matches '" + string.Join(" ", rest) + "'"); return; }

            p.GetInventory().AddItem(item, n);
            VccLog.Reply($"give: {n} x {id}");
        }

        private static void ForceCatch(string[] rest)
        {
            Player p = Me();
            Character c = Target(p);
            if (c == null) { VccLog.Reply("catch: look at a creature (or stand within 15 m of one)"); return; }

            // A non-null string from Refusal is the reason this creature cannot be caught, and the
            // catch stops there.
            string why = CatchResolver.Refusal(c);
            if (why != null) { VccLog.Reply("catch: " + why); return; }

            ZNetView z = c.m_nview;
            // The creature is taken over first, so the status effect added below runs on this
            // client.
            if (!z.IsOwner()) z.ClaimOwnership();

            bool fail = rest.Any(a => a.Equals("fail", StringComparison.OrdinalIgnoreCase));
            // Shakes only vary for a failing catch. "catch fail 1" breaks free after 1 shake;
            // "catch fail" after 2; a plain "catch" always uses MaxShakes and succeeds, even if a
            // number was typed. Numbers are clamped to 0..MaxShakes.
            int shakes = fail ? 2 : 3;
            foreach (string a in rest) if (int.TryParse(a, out int v)) shakes = Mathf.Clamp(v, 0, CaptureTimeline.MaxShakes);
            if (!fail) shakes = CaptureTimeline.MaxShakes;

            // The tier of the orb being held picks the capture effect; with no orb held it is tier
            // 1.
            int tier = Orbs.Held(p)?.tier ?? 1;
            // The forced roll is stored before the effect starts, so the catch about to begin uses
            // it instead of a real roll.
            CatchResolver.NextForced = new CatchRoll { Chance = fail ? 0f : 1f, Shakes = shakes, Success = !fail };
            StatusEffect se = c.GetSEMan().AddStatusEffect(($"SE_VCC_Capture_T{tier}").GetStableHashCode(), resetTime: true);
            // When the effect cannot be added, the forced roll is cleared, so it is not picked up
            // later by some other catch.
            if (se == null) { CatchResolver.NextForced = null; VccLog.Reply("catch: it already has an orb on it (or the orb effect is missing)"); return; }
            se.SetAttacker(p);

            VccLog.Reply($"catch: {Utils.GetPrefabName(c.gameObject)} -> {(fail ? $"breaks free after {shakes} shake(s)" : "caught")} "
                + $"(result in {CaptureTimeline.Outcome(shakes, !fail):0.0}s)");
        }

        // --- battle / moves / shinies ------------------------------------------

        /// Drive or abandon the *current* battle, read it back, or start one
        /// without walking over. "do" sends your side a chosen action, so a
        /// battle can be played by keyboard.
        private static void BattleCmd(string[] rest)
        {
            Player p = Me();
            // Every sub-command except the start forms below works on the current session and
            // answers "battle: none" when there is none.
            BattleSession s = BattleManager.Current;
            string sub = rest.Length > 0 ? rest[0].ToLowerInvariant() : "";

            if (sub == "do")
            {
                if (s == null) { VccLog.Reply("battle: none"); return; }
                string kind = rest.Length > 1 ? rest[1].ToLowerInvariant() : "";
                // The count defaults to 1. For a move it is the move's number as listed, counted
                // from 1; for an orb it is the tier.
                int n = rest.Length > 2 && int.TryParse(rest[2], out int v) ? v : 1;
                if (kind == "moves")
                {
                    // Every move, with its rest.
                    VccLog.Reply("battle moves:\n" + string.Join("\n", s.Mine.Moves.Select((m, i) =>
                        $"{i + 1} {m.Name} ({m.TypeLabel}, power {m.Power:0}) rest {s.Mine.CooldownOf(m)}"
                        + (s.Mine.NeverRests(m) ? " (never rests)" : "")
                        + (s.Mine.Ready(m) ? "" : $", resting {s.Mine.RestOf(m)}"))));
                    return;
                }
                // Move numbers are shifted to the 0-based index BattleAction takes, so "do move 1"
                // picks the first move. Any other kind leaves the action null and prints usage.
                BattleAction? a = kind == "move" ? BattleAction.Of(ActionKind.Move, n - 1)
                    : kind == "run" ? BattleAction.Of(ActionKind.Run)
                    : kind == "orb" ? BattleAction.Of(ActionKind.Orb, n) : (BattleAction?)null;
                if (a == null) { VccLog.Reply("usage: vcc battle do move <n> | run | orb <tier> | moves"); return; }
                // Choose returns null when the action is accepted and a reason string when it is
                // not.
                string why = s.Choose(a.Value);
                VccLog.Reply(why != null ? "battle: " + why : $"battle: chose {kind} {(kind == "run" ? "" : n.ToString())}");
                return;
            }

            if (sub == "end")
            {
                if (s == null) { VccLog.Reply("battle: none"); return; }
                // A draw, not a defeat; the battle ends on its own next step.
                s.Abort("The battle was called off.", immediate: false);
                VccLog.Reply("battle: ended");
                return;
            }

            if (sub == "win" || sub == "lose")
            {
                if (s == null) { VccLog.Reply("battle: none"); return; }
                // "win" acts on the wild creature and "lose" on your own.
                Character who = sub == "win" ? s.Wild.C : s.Mine.C;
                // `win` downs the wild creature, as your own's kill, and `lose` your own. A downed
                // creature is gone before the battle sees it drop, so the result is given here; a
                // champion's downed creature waits for the next turn to be judged.
                if (sub == "win" && who != null) { who.m_lastHit = new HitData(); who.m_lastHit.SetAttacker(s.Mine.C); }
                if (who != null) who.SetHealth(0f);
                // Finish is called here for a loss, or for a win over a wild creature. A
                // champion's creature downed by "win" is left for the next turn's check, so the
                // champion can send out the rest of its team.
                if (sub == "lose" || s.Foe.Kind == FoeKind.Wild)
                    s.Finish(sub == "win" ? Outcome.Won : Outcome.Lost, sub == "win" ? $"The wild {s.Wild.Name} was defeated!" : $"{s.Mine.Name} fainted!");
                VccLog.Reply($"battle: {sub}");
                return;
            }

            // `battle hp 10` brings the wild one down to 10% without winning it.
            if (sub == "hp")
            {
                if (s == null) { VccLog.Reply("battle: none"); return; }
                float pct = rest.Length > 1 && float.TryParse(rest[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 10f;
                // The health is set from a percentage of the maximum and never drops below 1, so
                // the creature is weakened without fainting. At 300 max health, "hp 10" leaves 30;
                // "hp 0" leaves 1.
                if (s.Wild.C != null) s.Wild.C.SetHealth(Mathf.Max(1f, s.Wild.C.GetMaxHealth() * pct / 100f));
                VccLog.Reply($"battle: wild at {pct:0}%");
                return;
            }

            if (sub == "log")
            {
                // Rich-text tags are removed with a lazy match, so "<b>Hit</b>" becomes "Hit"
                // while the text between tags stays.
                VccLog.Reply(s == null ? "battle: none" : "battle log:\n"
                    + string.Join("\n", s.Log.Select(line => System.Text.RegularExpressions.Regex.Replace(line, "<.*?>", "")))
                    + $"\n(phase {s.Now}, turn {s.Turn}, result {s.Result})");
                return;
            }

            // Otherwise: start one, against the creature you're looking at or
            // one you name.
            if (string.IsNullOrEmpty(sub))
            {
                // With no sub-command, the creature under the crosshair or the nearest wild one
                // within 15 m is challenged.
                Character target = Target(p);
                if (target == null) { VccLog.Reply("battle: look at a creature, or: vcc battle <prefab> [level]"); return; }
                VccLog.Reply(BattleManager.Challenge(target) ? "battle: started" : "battle: " + BattleManager.CantChallenge(p, target));
                return;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(rest[0]);
            if (prefab == null) { VccLog.Reply($"battle: no prefab '{rest[0]}'"); return; }
            int level = rest.Length > 1 && int.TryParse(rest[1], out int l) ? l : 0;
            // A named creature is made 7 m ahead, further than spawn's 5 m, and turned to face the
            // player.
            Vector3 at = p.transform.position + p.transform.forward * 7f + Vector3.up * 0.5f;
            GameObject made = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-p.transform.forward));
            Character creature = made.GetComponent<Character>();
            // A level of 0, or one that does not parse, leaves the new creature's level unforced.
            if (creature != null && level > 0) WildInit.Force(creature, level);
            // One frame later, so the new creature has woken and Stats reads it.
            Defer.Next(() =>
            {
                // The creature may have been destroyed during that frame; a destroyed Unity object
                // compares equal to null, so the challenge is dropped.
                if (creature == null) return;
                VccLog.Reply(BattleManager.Challenge(creature) ? "battle: started against " + rest[0] : "battle: " + BattleManager.CantChallenge(Player.m_localPlayer, creature));
            });
        }

        /// For one species or all: each move, its key, type, power, cooldown, and at
        /// which level it unlocks. Written to the data folder as moves_<prefab>.txt,
        /// one line per move, tab-separated - for pasting into a spreadsheet.
        private static void MovesCmd(string[] rest)
        {
            if (ZNetScene.instance == null) { VccLog.Reply("moves: load a world first"); return; }
            // No argument, or "all", covers every listed species; any other word is taken as one
            // prefab name.
            bool all = rest.Length == 0 || rest[0].Equals("all", StringComparison.OrdinalIgnoreCase);
            List<string> prefabs = all
                ? CreatureCatalog.Listed.Select(sp => sp.Prefab).ToList()
                : new List<string> { rest[0] };

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("prefab\tmove\tkey\ttype\tpower\tranged\theal\tcooldown\tunlock\ttrigger\tdot\tprojectile");
            // The config's move interval is read once and used for every species.
            int every = VccConfig.BattleMoveEvery.Value;
            foreach (string prefab in prefabs)
            {
                // Unlocks are in species steps, so the column is the real level.
                int min = CreatureCatalog.Get(prefab)?.BandMin ?? 1;
                foreach (Move m in MoveBook.All(prefab))
                {
                    // A move with an unlock override unlocks that many levels above the species'
                    // band minimum: band minimum 5 with override 3 gives level 8. Without one, the
                    // level comes from the move's order, the minimum and the interval.
                    int unlock = m.UnlockOverride >= 0 ? min + m.UnlockOverride : BattleMath.UnlockLevel(m.Order, min, every);
                    sb.AppendLine($"{prefab}\t{m.Name}\t{m.Key}\t{m.TypeLabel}\t{m.Power:0}\t{m.Ranged}\t{m.Heal}\t{m.Cooldown}\t{unlock}\t{(m.Fallback ? "(any attack)" : m.Trigger)}{(m.ChainLevels > 1 ? "+chain" : m.RandomAnims >= 2 ? "+random" : "")}\t{m.DotLabel}\t{(m.Projectile != null ? m.Projectile.name : "")}");
                }
            }
            // The file name carries the prefab, or "all"; running the command again overwrites it.
            string path = Path.Combine(VccLog.DataDir, "moves_" + (all ? "all" : rest[0]) + ".txt");
            File.WriteAllText(path, sb.ToString());
            VccLog.Reply($"moves: {prefabs.Count} creature(s) -> {path}");
        }

        // The living specimens of a biome's bands in one row, each with a
        // second copy on its shiny hue behind it, so the whole biome's palette
        // can be compared at once. Gone after two minutes, or with `clear`.
        private static UnityEngine.GameObject _gallery;

        private static void ShinyGallery(string[] rest)
        {
            // Each run first removes the previous gallery, so there is never more than one;
            // "clear" stops after that.
            if (_gallery != null) UnityEngine.Object.Destroy(_gallery);
            _gallery = null;
            if (rest.Length > 0 && rest[0] == "clear") { VccLog.Reply("shinies: cleared"); return; }

            Player p = Me();
            // Without an argument, the biome is the band of the biome the player stands in; a null
            // there finds no specimens and gives the reply listing valid biomes.
            string biome = rest.Length > 0 ? rest[0] : CreatureCatalog.BandFor(Heightmap.FindBiome(p.transform.position))?.biome;
            var specimens = CreatureCatalog.Listed
                .Where(s => s.Band != null && string.Equals(s.Band.biome, biome, StringComparison.OrdinalIgnoreCase))
                .OrderBy(s => s.Boss).ThenBy(s => s.Prefab).ToList();
            if (specimens.Count == 0) { VccLog.Reply($"shinies: no creatures for biome '{biome}' (try " + string.Join(", ", Tables.Bands.biomes.Select(b => b.biome)) + ")"); return; }

            // Forward is flattened; when it is nearly vertical the world forward is used, so Cross
            // below still gives a usable right vector.
            Vector3 fwd = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Vector3 origin = p.transform.position + fwd * 6f;

            _gallery = new UnityEngine.GameObject("VCC shiny gallery");
            _gallery.transform.position = origin;
            Quaternion face = Quaternion.LookRotation(-fwd);
            var lines = new List<string>();
            for (int i = 0; i < specimens.Count; i++)
            {
                Species sp = specimens[i];
                GameObject prefab = ZNetScene.instance.GetPrefab(sp.Prefab);
                if (prefab == null) continue;
                // The row is centred on the point 6 m ahead, 3 m apart. With five specimens the
                // offsets are -6, -3, 0, 3 and 6.
                float x = (i - (specimens.Count - 1) / 2f) * 3f;
                for (int row = 0; row < 2; row++) // normal, then shiny behind it
                {
                    // Each copy stands on the ground where there is any.
                    Vector3 spot = origin + right * x + fwd * (row * 3.5f);
                    // Each copy is dropped onto solid ground when some is found; otherwise it
                    // stays at the player's height plus the row offset.
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out float gy, 1000)) spot.y = gy;
                    GameObject copy = Breeding.VisualCopy.Make(prefab, _gallery.transform, _gallery.transform.InverseTransformPoint(spot), face, 2.2f);
                    // Only the second row, 3.5 m further from the player, gets the shiny tint.
                    if (copy != null && row == 1) ShinyLook.TintObject(copy, sp.Prefab);
                }
                lines.Add($"{CreatureNames.Name(sp.Prefab)} ({sp.ShinyHue:+0.00;-0.00})");
            }
            // Unity destroys the gallery after 120 seconds, unless a later run or "clear" has
            // removed it first.
            UnityEngine.Object.Destroy(_gallery, 120f);
            VccLog.Reply($"shinies: {biome}, left to right (normal in front, shiny behind, hue shift in brackets): " + string.Join(", ", lines));
        }

        /// I can't catch a shiny to test, so this makes the one you're looking at.
        private static void MakeShiny()
        {
            Character c = Target(Me());
            if (c == null) { VccLog.Reply("shiny: look at a creature"); return; }
            // The creature is forced shiny with a star value of -1; the shiny look is applied at
            // once when the creature has a VccCreature.
            WildInit.Force(c, stars: -1, shiny: true);
            VccCreature made = c.GetComponent<VccCreature>();
            if (made != null) ShinyLook.Apply(made);
            VccLog.Reply($"shiny: {Utils.GetPrefabName(c.gameObject)} is shiny now");
        }

        /// The nearest creatures and what the catch formula says about each one -
        /// the fastest way to work out *why* a catch failed.
        private static void Near()
        {
            Player p = Me();
            // Up to 25 of the nearest non-player characters are listed. Companions are included,
            // and marked as such.
            var lines = Character.GetAllCharacters()
                .Where(c => c != null && !c.IsPlayer())
                .OrderBy(c => Vector3.Distance(c.transform.position, p.transform.position))
                .Take(25)
                .Select(c =>
                {
                    ZDO z = Stats.ZdoOf(c);
                    // The catch chance shown is for the orb being held, or for the tier-1 orb when
                    // none is held.
                    OrbDef orb = Orbs.Held(p) ?? Orbs.ForTier(1);
                    float chance = CatchResolver.ChanceFor(c, orb);
                    Stats.Source stat = Stats.Of(c);
                    string variance = string.Join("/", stat.Var);
                    return $"{Utils.GetPrefabName(c.gameObject)} {Vector3.Distance(c.transform.position, p.transform.position):0}m "
                        + $"Lv {Stats.Level(z)} (floor {z?.GetInt(ZdoKeys.Floor, 0)}) "
                        + $"stars {Stats.Stars(c)}{(Stats.IsShiny(z) ? " SHINY" : "")}{(Stats.IsCompanion(z) ? " companion" : "")} "
                        + $"hp {c.GetHealth():0}/{c.GetMaxHealth():0} "
                        + $"bl {stat.Bloodline?.id ?? "-"} var {variance} "
                        + $"atk x{Stats.Mult(stat, Core.Stat.Attack):0.00} arm {Stats.Armor(stat):0.0} "
                        + $"run {c.m_runSpeed:0.0} "
                        + $"catch({orb?.name}) {chance:0%}";
                });
            VccLog.Reply("near:\n" + string.Join("\n", lines));
        }

        private static void SaddleCmd(string[] rest)
        {
            // Only the first companion out is saddled, and both its roster entry and its live
            // creature are needed.
            string id = CompanionManager.OutIds.FirstOrDefault();
            RosterEntry e = Roster.Get(id);
            Character c = CompanionManager.Instance(id);
            if (e == null || c == null) { VccLog.Reply("saddle: no companion out"); return; }
            if (Mounts.ForEntry(e) == null) { VccLog.Reply($"saddle: a {e.prefab} isn't rideable (mounts.json)"); return; }

            bool off = rest.Length > 0 && rest[0] == "off";
            // "off" sets the saddle to 0. Otherwise the tier comes from the species' mount table
            // and is at least 1, so a tier of 0 still saddles it.
            e.saddle = off ? 0 : Mathf.Max(1, Mounts.TierFor(CreatureCatalog.Get(e.prefab)?.Key ?? e.prefab));
            Roster.Save();
            // The saddle is saved in the roster and also written to the live creature's ZDO, then
            // the mount refreshes so the change shows without summoning again.
            Stats.ZdoOf(c)?.Set(ZdoKeys.Saddle, e.saddle, false);
            VccMount m = c.GetComponent<VccMount>();
            m?.Refresh();
            VccLog.Reply(off ? "saddle: off" : $"saddle: {e.prefab} saddled (tier {e.saddle}); seat at {m?.SeatLocal:F2}. Use it to ride.");
        }

        /// `vcc seat` prints the current local seat; `vcc seat <x> <y> <z>` moves
        /// the out companion's seat, so you can set it in game. Nudge it and run
        /// the command again until it holds, then copy the printed "seat" value.
        private static void SeatCmd(string[] rest)
        {
            // This local F returns 0 for a missing or unparsable value, unlike Run's, so "seat 0.1
            // x 0.3" moves the seat to (0.1, 0, 0.3).
            float F(int i) => rest.Length > i && float.TryParse(rest[i], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float f) ? f : 0f;
            // The out companion's mount: the saddle to move and the seat within it.
            Character c = CompanionManager.Instance(CompanionManager.OutIds.FirstOrDefault());
            VccMount mount = c != null ? c.GetComponent<VccMount>() : null;
            if (mount == null || mount.Sadle == null) { VccLog.Reply("seat: no saddled companion out (vcc saddle first)"); return; }
            // The seat moves only when three values are given; with fewer the current seat is
            // printed unchanged.
            if (rest.Length >= 3) mount.MoveSeat(new Vector3(F(0), F(1), F(2)));
            Vector3 s = mount.SeatLocal;
            // The reply prints the seat in the same ["seat": x, y, z] form used for copying into
            // the data.
            VccLog.Reply($"seat: {Utils.GetPrefabName(c.gameObject)} \"seat\": [{s.x:0.00}, {s.y:0.00}, {s.z:0.00}]");
        }

        /// The companion that's out, or else the selected one.
        private static RosterEntry Pick() =>
            Roster.Get(CompanionManager.OutIds.FirstOrDefault()) ?? Roster.Selected;

        private static void Hurt(string[] rest)
        {
            // Defaults to 50 when the percentage is missing or does not parse.
            float pct = rest.Length > 0 && float.TryParse(rest[0], out var f) ? f : 50f;
            RosterEntry e = Pick();
            Character c = e != null ? CompanionManager.Instance(e.id) : null;
            if (c == null) { VccLog.Reply("hurt: no companion is out"); return; }
            // The percentage is damage taken, not health left: 30 on 200 max leaves 140; 100 or
            // more leaves 1, so "hurt" never kills.
            c.SetHealth(Mathf.Max(1f, c.GetMaxHealth() * (1f - pct / 100f)));
            VccLog.Reply($"hurt: {CompanionManager.DisplayName(e)} at {c.GetHealth():0}/{c.GetMaxHealth():0}");
        }

        private static void Xp(string[] rest)
        {
            RosterEntry e = Pick();
            // The amount is read as a long, so large grants are accepted; a missing or unparsable
            // amount prints usage.
            if (e == null || rest.Length == 0 || !long.TryParse(rest[0], out long add)) { VccLog.Reply("usage: vcc xp <n> (selected or out companion)"); return; }
            CompanionXp.Grant(e, add);
            // The reply reads the entry after Grant, so it shows the level and xp that result from
            // the grant.
            VccLog.Reply($"xp: {CompanionManager.DisplayName(e)} Lv {e.lvl} ({e.xp}/{Leveling.XpToNext(e.lvl)})");
        }

        /// `vcc level <n>` sets the level directly, up or down, so a companion
        /// can be put at, say, 18 for testing. Its xp starts over, and an out
        /// companion's stats are reapplied at once.
        private static void Level(string[] rest)
        {
            RosterEntry e = Pick();
            if (e == null || rest.Length == 0 || !int.TryParse(rest[0], out int to))
            { VccLog.Reply("usage: vcc level <n> (selected or out companion)"); return; }
            // Levels outside 1..MaxCompanionLevel are clamped, so "level 0" gives level 1.
            e.lvl = Mathf.Clamp(to, 1, VccConfig.MaxCompanionLevel.Value);
            e.xp = 0;
            Roster.Save();
            Character c = CompanionManager.Instance(e.id);
            // The roster is saved first; a companion that is out then has its level's stats
            // applied to the live creature.
            if (c != null) CompanionXp.ApplyLevel(c, e.lvl);
            VccLog.Reply($"level: {CompanionManager.DisplayName(e)} is Lv {e.lvl}");
        }

        private static void RosterCmd(string[] rest)
        {
            // Called only for its throw, so the roster is never listed or cleared outside a world.
            Me();
            // Everyone out is recalled before the roster is emptied.
            if (rest.Length > 0 && rest[0] == "clear") { CompanionManager.RecallAll(true); Roster.Clear(); VccLog.Reply("roster: cleared"); return; }

            long now = Codec.Now();
            // Health and faint state are worked out at one shared time, so every line is measured
            // against the same moment.
            var lines = Roster.Entries.Select(e =>
                $"{e.id} {e.prefab} '{e.nick}' Lv {e.lvl} xp {e.xp}/{Leveling.XpToNext(e.lvl)} floor {e.floor} stars {e.stars}{(e.shiny ? " SHINY" : "")} " +
                $"hp {e.HealthNow(now, VccConfig.RosterHealSeconds.Value):0%}{(e.IsFainted(now) ? $" fainted {e.faintUntil - now}s" : "")}{(CompanionManager.IsOut(e.id) ? " OUT" : "")} kills {e.kills}");
            VccLog.Reply($"roster ({Roster.Count}):\n" + string.Join("\n", lines));
        }

        private static void Dex(string[] rest)
        {
            // As in RosterCmd, Me is called only to refuse outside a world.
            Me();
            string sub = rest.Length > 0 ? rest[0] : "";
            if (sub == "reset") { Compendium.Reset(); VccLog.Reply("dex: reset"); return; }
            if (sub == "fill") { Compendium.FillForTesting(); VccLog.Reply("dex: every species marked caught once"); return; }

            Compendium.Totals t = Compendium.Count();
            var lines = Compendium.All.Select(kv => $"{kv.Key}: seen {kv.Value.seen > 0} caught {kv.Value.caught} [{string.Join(",", kv.Value.byStars)}] shiny [{string.Join(",", kv.Value.shinyByStars)}] best {kv.Value.bestLevel}{(kv.Value.defeated ? " defeated" : "")}");
            VccLog.Reply($"dex: seen {t.Seen}/{t.Listed}, caught {t.Caught}/{t.Listed}, shiny {t.Shiny}\n" + string.Join("\n", lines));
        }

        private static void Ui(string[] rest)
        {
            // Num gives the fallback when the argument is missing or does not parse.
            float Num(int i, float fallback) => rest.Length > i && float.TryParse(rest[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : fallback;
            // With no argument the tab is "collector", which no case names, so the default opens
            // the Party tab.
            string tab = rest.Length > 0 ? rest[0].ToLowerInvariant() : "collector";

            switch (tab)
            {
                case "close":
                    CollectorPanel.Close();
                    DenPanel.Close();
                    break;

                case "scale":
                    // The scale is clamped to 0.75..2 and defaults to 1.0: "ui scale 3" sets 2.
                    // The return skips the echo reply at the end.
                    VccConfig.UiScale.Value = Mathf.Clamp(Num(1, 1.0f), 0.75f, 2f);
                    VccLog.Reply($"ui: Window size {VccConfig.UiScale.Value:0%} -> scale {UI.Hud.Scale:0.###}, {UI.Hud.W:0} x {UI.Hud.H:0} units" + (UI.Hud.AtLargest ? " (as big as the screen allows)" : ""));
                    return;

                // Scrolls the open tab. Screenshots can't drive a mouse wheel, so
                // this is what a test run uses to look at the rest of a long page.
                case "scroll":
                    switch (CollectorPanel.Tab)
                    {
                        // Scroll goes to whichever tab is open; "detail" as the third argument
                        // scrolls the Party tab's detail pane. Any tab not listed falls to the
                        // Options tab.
                        case CollectorPanel.PartyTabIndex: PartyTab.SetScroll(Num(1, 0f), rest.Length > 2 && rest[2] == "detail"); break;
                        case CollectorPanel.CompendiumTabIndex: CompendiumTab.SetScroll(Num(1, 0f)); break;
                        case CollectorPanel.StatsTabIndex: StatsTab.SetScroll(Num(1, 0f)); break;
                        case CollectorPanel.ChampionsTabIndex: ChampionsTab.SetScroll(Num(1, 0f)); break;
                        case CollectorPanel.GuideTabIndex: GuideTab.SetScroll(Num(1, 0f)); break;
                        default: OptionsTab.SetScroll(Num(1, 0f)); break;
                    }
                    break;

                case "flash":
                    PartyTab.Flash(string.Join(" ", rest.Skip(1)));
                    break;

                // The Rename and Release overlays, without clicking.
                case "rename":
                case "release":
                    PartyTab.DevOverlay(tab);
                    break;

                // Fills the open page's search box the way typing in it would: the
                // Guide's, the Options', or else the Party's.
                case "search":
                    if (CollectorPanel.Tab == CollectorPanel.GuideTabIndex) GuideTab.DevSearch(string.Join(" ", rest.Skip(1)));
                    else if (CollectorPanel.Tab == CollectorPanel.OptionsTabIndex) OptionsTab.DevSearch(string.Join(" ", rest.Skip(1)));
                    else PartyTab.DevSearch(string.Join(" ", rest.Skip(1)));
                    break;

                // Picks the companions whose slots these are, in the order given -
                // the same thing clicking them in turn does.
                case "pick":
                    // Arguments that are not whole numbers, or are negative, are dropped; the rest
                    // are picked in the order given.
                    PartyTab.DevPick(rest.Skip(1).Select(a => int.TryParse(a, out int n) ? n : -1).Where(n => n >= 0).ToList());
                    break;

                case "compendium":
                    CollectorPanel.Show(CollectorPanel.CompendiumTabIndex);
                    if (rest.Length > 1)
                    {
                        string want = string.Join(" ", rest.Skip(1));
                        // The text is tried as a species name first, then as a display name in any
                        // case. When neither matches, the raw text is passed on as the key.
                        Species sp = CreatureCatalog.Get(want)
                            ?? CreatureCatalog.Listed.FirstOrDefault(s => string.Equals(s.DisplayName, want, StringComparison.OrdinalIgnoreCase));
                        CompendiumTab.Select(sp?.Key ?? want);
                    }
                    break;

                case "stats":
                    CollectorPanel.Show(CollectorPanel.StatsTabIndex);
                    break;

                case "champions":
                    CollectorPanel.Show(CollectorPanel.ChampionsTabIndex);
                    break;

                case "guide":
                    CollectorPanel.Show(CollectorPanel.GuideTabIndex);
                    // The second argument is the page number, truncated to a whole number; the
                    // third is the scroll, defaulting to 0.
                    if (rest.Length > 1) GuideTab.Open((int)Num(1, 0f), Num(2, 0f));
                    break;

                case "options":
                    CollectorPanel.Show(CollectorPanel.OptionsTabIndex);
                    if (rest.Length > 1) VccLog.Reply("ui: " + OptionsTab.DevShow(string.Join(" ", rest.Skip(1))));
                    break;

                default:
                    CollectorPanel.Show(CollectorPanel.PartyTabIndex);
                    if (rest.Length > 1)
                    {
                        // Picking a party slot that exists replies with its companion and returns;
                        // otherwise the echo reply below is given.
                        RosterEntry picked = PartyTab.SelectIndex((int)Num(1, 0f));
                        if (picked != null)
                        {
                            VccLog.Reply($"ui: party, {CompanionManager.DisplayName(picked)} (Lv {picked.lvl})");
                            return;
                        }
                    }
                    break;
            }
            // Cases that break out of the switch end here, echoing the arguments they got.
            VccLog.Reply("ui: " + string.Join(" ", rest));
        }

        private static void Den(string[] rest)
        {
            Player p = Me();
            // Only the nearest valid den is used, wherever it is among the loaded ones.
            BreedingDen near = BreedingDen.All
                .Where(d => d != null && d.Valid)
                .OrderBy(d => Vector3.Distance(d.transform.position, p.transform.position))
                .FirstOrDefault();
            if (near == null) { VccLog.Reply("den: no Breeding Den loaded nearby"); return; }

            string sub = rest.Length > 0 ? rest[0].ToLowerInvariant() : "info";
            // After FinishNow, the reply checks the den's state: Ready means an egg was there to
            // finish, anything else is reported as empty.
            if (sub == "finish") { near.FinishNow(); VccLog.Reply(near.Current == BreedingDen.State.Ready ? "den: the egg is ready" : "den: the den is empty"); return; }
            if (sub == "open") { DenPanel.Show(near); VccLog.Reply("den: open"); return; }
            VccLog.Reply($"den {near.Id} at {near.transform.position}: {near.Current}, owner {near.OwnerName}, {near.SpeciesKey} ({near.RidA} + {near.RidB}), {near.SecondsLeft:0}s left");
        }

        private static void DumpState()
        {
            Player p = Player.m_localPlayer;
            // Fields are built to be read outside a world too: player data is null or 0 when there
            // is no player. The fps uses the smoothed frame time, floored so a zero time never
            // divides by zero.
            var state = new
            {
                time = DateTime.Now.ToString("o"),
                version = "1.0.0",
                inWorld = ZNet.instance != null && p != null,
                world = ZNet.instance != null ? ZNet.instance.GetWorldName() : null,
                player = p != null ? p.GetPlayerName() : null,
                position = p != null ? new[] { p.transform.position.x, p.transform.position.y, p.transform.position.z } : null,
                biome = p != null ? p.GetCurrentBiome().ToString() : null,
                roster = p != null ? Roster.Count : 0,
                @out = CompanionManager.OutCount,
                catalog = CreatureCatalog.Listed.Count,
                orbs = Orbs.ByItem.Count,
                fps = Mathf.RoundToInt(1f / Mathf.Max(Time.smoothDeltaTime, 0.0001f))
            };
            string path = Path.Combine(VccLog.DataDir, "status.json");
            File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(state, Newtonsoft.Json.Formatting.Indented));
            VccLog.Reply("dumpstate -> " + path);
        }

        /// Recipe and every stat on an *item*, including its attack's projectile.
        /// Use this to find out how vanilla arrows are made.
        private static void DumpItem(string[] rest)
        {
            // With no argument the orb base item is described, being the item the orbs are built
            // on.
            string name = rest.Length > 0 ? rest[0] : Tables.Items.orbBase;
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            // Any break in the chain from prefab to shared item data ends in the same "no item"
            // reply.
            ItemDrop.ItemData.SharedData d = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (d == null) { VccLog.Reply($"dumpitem: no item '{name}'"); return; }

            Attack a = d.m_attack;
            // The projectile component is read only when the attack has a projectile prefab; its
            // fields then print empty when it has none.
            Projectile proj = a?.m_attackProjectile != null ? a.m_attackProjectile.GetComponent<Projectile>() : null;
            VccLog.Reply(
                $"dumpitem {name}: type {d.m_itemType}, skill {d.m_skillType}, stack {d.m_maxStackSize}, damage {d.m_damages.GetTotalDamage():0}, "
                + $"attack {a?.m_attackType} anim '{a?.m_attackAnimation}' consume {a?.m_consumeItem} noise {a?.m_attackHitNoise} "
                + $"attack spawnOnHit {a?.m_spawnOnHit?.name ?? "none"}, secondary '{d.m_secondaryAttack?.m_attackAnimation}' ({d.m_secondaryAttack?.m_attackProjectile?.name ?? "no projectile"}), item spawnOnHit {d.m_spawnOnHit?.name ?? "none"}, "
                + $"projectile {a?.m_attackProjectile?.name ?? "none"} (aoe {proj?.m_aoe}, ray {proj?.m_rayRadius}, spawnOnHit {proj?.m_spawnOnHit?.name ?? "none"}), "
                + $"attack SE {d.m_attackStatusEffect?.name ?? "none"}, consume SE {d.m_consumeStatusEffect?.name ?? "none"}, food {d.m_food}");
        }

        private static void DumpCreatures()
        {
            var lines = new List<string> { "prefab\tkey\tname\tbiome\tlevels\ttier\tcatch\tboss\tsummonable\tshinyHue" };
            // One tab-separated row per listed species, under the header above. A non-summonable
            // species shows "no", a summonable one an empty cell.
            lines.AddRange(CreatureCatalog.Listed.Select(s => string.Join("\t", s.Prefab, s.Key, s.DisplayName, s.BiomeName, $"{s.BandMin}-{s.BandMax}", s.Tier, s.CatchRate.ToString("0.00"), s.Boss ? "boss" : "", s.Summonable ? "" : "no", s.ShinyHue.ToString("0.00"))));
            string path = Path.Combine(VccLog.DataDir, "creatures.txt");
            File.WriteAllLines(path, lines);
            // The count leaves out the header row.
            VccLog.Reply($"dumpcreatures: {lines.Count - 1} species -> {path}");
        }

        private static void DumpPrefabs(string[] rest)
        {
            if (ZNetScene.instance == null) { VccLog.Reply("dumpprefabs: not in a world"); return; }
            string filter = rest.Length > 0 ? rest[0] : "";
            // Names are deduplicated before filtering, so a prefab reached by more than one key is
            // listed once.
            var names = ZNetScene.instance.m_namedPrefabs.Values.Where(p => p != null).Select(p => p.name).Distinct()
                .Where(n => filter.Length == 0 || n.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(n => n).ToList();
            // A filter is added to the file name, so filtered dumps do not overwrite the
            // unfiltered one.
            string path = Path.Combine(VccLog.DataDir, "prefabs" + (filter.Length > 0 ? "_" + filter : "") + ".txt");
            File.WriteAllLines(path, names);
            VccLog.Reply($"dumpprefabs: {names.Count} prefabs matching '{filter}' -> {path}");
        }

        private static void Screenshot(string[] rest)
        {
            // Captures the whole screen, UI included.
            string name = rest.Length > 0 ? rest[0] : DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string path = Path.Combine(VccLog.DataDir, "shots");
            // CreateDirectory does nothing when the folder already exists, so the first screenshot
            // makes the folder and later ones reuse it.
            Directory.CreateDirectory(path);
            string file = Path.Combine(path, name + ".png");
            // Unity writes the file at the end of the frame, so the file is not on disk yet when
            // the reply is printed.
            ScreenCapture.CaptureScreenshot(file);
            VccLog.Reply("screenshot: " + file);
        }

        /// Checks every prefab reference in the loaded tables against ZNetScene
        /// and ObjectDB, and reports anything that won't resolve.
        private static void Validate()
        {
            if (ZNetScene.instance == null || ObjectDB.instance == null)
            {
                VccLog.Reply("validate: load a world first");
                return;
            }

            var problems = new System.Collections.Generic.List<string>();
            void Need(string what, string prefab)
            {
                // Empty names are skipped, so optional fields left blank in the data are not
                // reported.
                if (string.IsNullOrEmpty(prefab)) return;
                // A name counts as found if it is either a scene prefab or an ObjectDB item, since
                // tables refer to both kinds.
                if (ZNetScene.instance.GetPrefab(prefab) == null && ObjectDB.instance.GetItemPrefab(prefab) == null)
                {
                    problems.Add($"{what}: '{prefab}' not found");
                }
            }

            ItemsFile items = Tables.Items;
            Need("orbBase", items.orbBase);
            Need("careBase", items.careBase);
            // For each orb: its crafting station, every recipe ingredient, and the orb item
            // itself.
            foreach (OrbDef o in items.orbs) { Need(o.id + " station", o.station); foreach (var r in o.requirements) Need(o.id, r.item); Need("orb item", o.id); }
            foreach (CareDef c in items.care) { Need(c.id + " station", c.station); foreach (var r in c.requirements) Need(c.id, r.item); Need("care item", c.id); }

            // Mercy Charm and its base.
            CharmDef mc = MercyCharm.Def;
            Need("mercy charm base", mc.basePrefab);
            Need("mercy charm station", mc.station);
            foreach (RequirementDef r in MercyCharm.Recipe) Need("mercy charm", r.item);
            Need("mercy charm item", mc.id);

            // Shiny Charm.
            CharmDef sc = ShinyCharm.Def;
            Need("shiny charm base", sc.basePrefab);
            Need("shiny charm station", sc.station);
            foreach (RequirementDef r in ShinyCharm.Recipe) Need("shiny charm", r.item);
            Need("shiny charm item", sc.id);

            // Champions: their biome, team, look, wares and camp.
            foreach (ChampionDef def in Champions.All)
            {
                // A champion's biome must be a band name, or its team cannot be tied to a band.
                if (CreatureCatalog.BandNamed(def.biome) == null) problems.Add($"champion {def.id}: biome '{def.biome}' isn't in bands.json");
                // Missing team, gear, wares and camp lists are treated as empty rather than
                // failing the check.
                foreach (ChampionMemberDef m in def.team ?? new System.Collections.Generic.List<ChampionMemberDef>()) Need($"champion {def.id} team", m.prefab);
                foreach (string g in def.look?.gear ?? new System.Collections.Generic.List<string>()) Need($"champion {def.id} gear", g);
                if (!string.IsNullOrEmpty(def.look?.hair)) Need($"champion {def.id} hair", def.look.hair);
                if (!string.IsNullOrEmpty(def.look?.beard)) Need($"champion {def.id} beard", def.look.beard);
                foreach (WareDef w in def.wares ?? new System.Collections.Generic.List<WareDef>()) Need($"champion {def.id} wares", w.item);
                foreach (CampProp p in def.camp ?? new System.Collections.Generic.List<CampProp>()) Need($"champion {def.id} camp", p.prefab);
                // An altar whose location isn't in this world leaves them at the
                // start, so say which one rather than leaving a player to guess.
                if (!string.IsNullOrEmpty(def.altar?.location) && !ChampionPlaces.Found(def))
                    problems.Add($"champion {def.id}: no location '{def.altar.location}' in this game (they stand at the start)");
            }

            // Essences: the base item and every tier's item.
            EssenceDef ef = Care.Essence.Def;
            // The essence base is checked only when there is at least one tier, since with no
            // tiers no essence item is built on it.
            if (ef.tiers.Count > 0) Need("essence base", ef.basePrefab);
            foreach (EssenceTierDef et in ef.tiers) Need("essence item", et.id);
            foreach (RequirementDef r in ef.orbExtra) Need("essence orb recipe", r.item);

            // The den, its build cost, and every food item that counts.
            DenDef den = items.breeding.den;
            Need("den basePiece", den.basePiece);
            Need("den station", den.station);
            foreach (RequirementDef r in den.requirements) Need("den", r.item);
            foreach (FoodDef f in items.breeding.food) Need($"breeding food (tier {f.tier})", f.item);
            Need("den piece", den.id);

            FxDef fx = items.fx;
            foreach (string f in new[] { fx.throwHit, fx.catchStart, fx.catchSuccess, fx.catchFail,
                fx.summon, fx.recall, fx.faint, fx.levelUp, fx.heal, fx.shinySparkle, fx.orbLand, fx.orbShake, fx.orbClick, fx.orbBurst, fx.shinySummon }) Need("fx", f);

            foreach (CreatureDef cr in Tables.Creatures.creatures)
            {
                // A missing prefab is reported alone; only a found one is also checked for being
                // excluded.
                if (ZNetScene.instance.GetPrefab(cr.prefab) == null) problems.Add($"creatures.json: '{cr.prefab}' not found");
                else if (CreatureCatalog.IsExcluded(cr.prefab)) problems.Add($"creatures.json: '{cr.prefab}' is listed but excluded");
                // The biome is checked for every creature, whether its prefab was found or not.
                if (CreatureCatalog.BandNamed(cr.biome) == null) problems.Add($"creatures.json: '{cr.prefab}' has unknown biome '{cr.biome}'");
            }

            // A clean run reports what was checked; otherwise each problem is on its own line.
            VccLog.Reply(problems.Count == 0
                ? $"validate: OK ({items.orbs.Count} orbs, {items.care.Count} care items, {CreatureCatalog.Listed.Count} species)"
                : "validate:\n" + string.Join("\n", problems));
        }

        private static void ExportData()
        {
            foreach (string f in Tables.Files)
            {
                // Each table's embedded default is written as "<name>.default", so existing .json
                // files in the data folder are not overwritten.
                File.WriteAllText(Path.Combine(VccLog.DataDir, f + ".default"), DataLoader.Embedded(f));
            }
            VccLog.Reply("data: defaults written to " + VccLog.DataDir + " as *.json.default (rename to .json to override)");
        }
    }
}
