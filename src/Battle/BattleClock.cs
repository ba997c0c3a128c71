/*
 * Keeps a set of characters whose battle time is frozen, and lets a character's status effects be
 * advanced by hand. Paused counts a character as frozen if it was paused here or is hidden by
 * capture. Step advances all of a character's status effects in half-second slices and holds
 * Stepping true for the whole loop. UpdateCaptureOnly ticks only capture effects and removes the
 * ones that finish.
 */
using UnityEngine;
using VCC.Catching;

namespace VCC.Battle
{
    public static class BattleClock
    {
        public static bool Stepping { get; private set; }

        public static void Pause(Character c)
        {
            // Null is ignored, and pausing a character twice has no extra effect because the store
            // is a set.
            if (c != null) { _paused.Add(c); }
        }

        public static void Resume(Character c)
        {
            if (c != null) { _paused.Remove(c); }
        }

        public static void Clear()
        {
            _paused.Clear();
        }

        public static bool Paused(Character c)
        {
            return c != null && (_paused.Contains(c) || CaptureHide.IsHidden(c));
        }

        public static void Step(Character c, float seconds)
        {
            if (c == null || c.IsDead() || seconds <= 0f) { return; }
            ZNetView nview = c.m_nview;
            // Only the owner of a valid network view advances the effects.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) { return; }
            ZDO zdo = nview.GetZDO();
            SEMan seman = c.GetSEMan();
            Stepping = true;
            try
            {
                const float dt = 0.5f;
                // Example: seconds 1.2 runs slices of 0.5, 0.5 and 0.2; the 0.001 margin stops
                // float drift from adding a near-zero extra slice.
                for (float left = 0f; left < seconds - 0.001f; left += dt)
                {
                    seman.Update(zdo, Mathf.Min(dt, seconds - left));
                }
            }
            finally
            {
                // Cleared in finally, so an exception from an update cannot leave Stepping stuck
                // on.
                Stepping = false;
            }
        }

        public static void UpdateCaptureOnly(SEMan seman, float dt)
        {
            var list = seman.m_statusEffects;
            if (list == null || list.Count == 0) { return; }
            System.Collections.Generic.List<StatusEffect> expired = null;
            // Iterates over a copy, so changes to the list during the loop do not break
            // enumeration.
            foreach (StatusEffect se in System.Linq.Enumerable.ToList(list))
            {
                if (!(se is SE_Capture)) { continue; }
                se.UpdateStatusEffect(dt);
                if (se.IsDone())
                {
                    (expired ?? (expired = new System.Collections.Generic.List<StatusEffect>())).Add(se);
                }
            }
            if (expired == null) { return; }
            // Finished effects are stopped and removed from both the list and the name-hash set
            // after the loop, keeping the two in step.
            foreach (StatusEffect se in expired)
            {
                se.Stop();
                list.Remove(se);
                seman.m_statusEffectsHashSet.Remove(se.NameHash());
            }
        }

        private static readonly System.Collections.Generic.HashSet<Character> _paused =
            new System.Collections.Generic.HashSet<Character>();
    }
}
