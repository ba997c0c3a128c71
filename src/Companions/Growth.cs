using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VCC.Battle;
using VCC.Core;
using VCC.Data;
using VCC.UI;

namespace VCC.Companions
{
    // A YOUNG companion reaching the level it's meant to reach becomes its adult form (catalog "growsinto"); the player sets the levels it grows up at (GrowUpLevels).
    public static class Growth
    {
        static float _nextTry;

        // The adult prefab this companion grows into, or null.
        public static string AdultOf(RosterEntry e) => CreatureCatalog.Get(e?.prefab)?.GrowsInto;

        /// <summary>
        /// A missing entry counts as floor 1.
        /// </summary>
        public static int GrowLevel(RosterEntry e) => GrowMath.LevelFor(e?.floor ?? 1, VccConfig.GrowUpLevels.Value);
        /// <summary>
        /// Only species with an adult form can ever be ready.
        /// </summary>
        public static bool Ready(RosterEntry e) => AdultOf(e) != null && GrowMath.Ready(e.lvl, e.floor, VccConfig.GrowUpLevels.Value);

        // Called right after a companion's level-up toast/fanfare.
        public static void OnLevelUp(RosterEntry e)
        {
            // stayYoung opts out of growing on level-up, but GrowNow can still grow it.
            if (e == null || e.stayYoung || !Ready(e)) return;
            // When blocked, the id is queued once and Tick retries it.
            if (Why(e) != null) { if (!_waiting.Contains(e.id)) _waiting.Add(e.id); return; }
            Grow(e);
        }

        // Why now isn't when: battles, dens, a trade in flight, or the player being dead or teleporting, all wait.
        static string Why(RosterEntry e)
        {
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() || p.IsTeleporting()) return "not now";
            if (BattleManager.Active) return "in a battle";
            if (e.AtDen) return "at a den";
            if (Trading.IsPending(e.id)) return "being traded";
            return null;
        }

        // Retries waiting companions every two seconds.
        public static void Tick()
        {
            // This runs at most every two seconds, and only while something waits.
            if (_waiting.Count == 0 || Time.time < _nextTry) return;
            _nextTry = Time.time + 2f;
            // The loop iterates over a copy because ids are removed inside it. Entries that are
            // gone, set to stay young or no longer ready are dropped without growing.
            foreach (var id in _waiting.ToArray())
            {
                var e = Roster.Get(id);
                if (e == null || e.stayYoung || !Ready(e)) { _waiting.Remove(id); continue; }
                if (Why(e) == null) { _waiting.Remove(id); Grow(e); }
            }
        }

        // Grows a ready companion up on request; returns why not, or null.
        public static string GrowNow(RosterEntry e)
        {
            if (!Ready(e)) return "It isn't old enough yet.";
            string why = Why(e);
            if (why != null) return "It can't grow up now (" + why + ").";
            // An explicit request overrides stayYoung.
            e.stayYoung = false;
            Grow(e);
            return null;
        }

        // Young -> adult, in place: a companion that is out is recalled, its prefab switched and its saddle dropped, and it is summoned back where it stood; the roster entry keeps its id and name.
        static void Grow(RosterEntry e)
        {
            string adult = AdultOf(e);
            // Nothing changes if the adult prefab is not loaded.
            if (adult == null || ZNetScene.instance?.GetPrefab(adult) == null) return;
            string young = e.prefab;
            var player = Player.m_localPlayer;
            string nick = string.IsNullOrEmpty(e.nick) ? "Your " + CreatureNames.Name(young) : e.nick;

            // Both positions are read before the recall, which removes the live instance. The
            // summon point is one unit ahead of where it stood.
            var pos = CompanionManager.Instance(e.id) is { } live ? (Vector3?)live.transform.position : null;
            var at = CompanionManager.Instance(e.id) is { } l2 ? (Vector3?)(l2.transform.position + l2.transform.forward) : null;
            if (CompanionManager.Instance(e.id) != null) CompanionManager.Recall(e.id, true);

            // The young prefab is kept on the entry. The saddle goes back to the player and the
            // tier is reset before saving, so the adult comes back unsaddled.
            e.young = young;
            e.prefab = adult;
            if (e.saddle > 0 && player != null) Mounts.GiveBack(player, e.saddle);
            e.saddle = 0;
            Roster.Save();

            // Back into the Party it already belonged to.
            if (pos != null)
            {
                // Only a companion that was out is summoned again. A non-null result is the reason
                // it could not be placed, and it is shown to the player.
                string put = CompanionManager.Summon(e, true, pos, at);
                if (put != null && player != null)
                    player.Message(MessageHud.MessageType.TopLeft,
                        $"{CompanionManager.DisplayName(e)} stayed in your Party: {put}");
            }

            // Effects play where it stood, else at the player, else at the origin.
            var fxAt = pos ?? player?.transform.position ?? Vector3.zero;
            Fx.All(Tables.Items.fx.levelUp, fxAt + Vector3.up);
            if (e.shiny) Wild.ShinyBurst.Play(fxAt + Vector3.up, 1f);

            // fresh tells the toast whether this adult is new to the compendium.
            bool fresh = Compendium.RecordRaised(adult, e.stars, e.shiny, e.lvl);
            PlayerStats.Add(s => s.grownUp++);
            Toasts.GrewUp(e, young, fresh);
            HuginTips.Show("grown");
            if (player != null)
                player.Message(MessageHud.MessageType.Center,
                    $"{nick} grew up into {CreatureNames.A(CreatureNames.Name(adult))}!");
        }

        static readonly List<string> _waiting = new List<string>();
    }
}
