using System;
using System.Collections.Generic;

namespace VCC.Core
{
    // Deferred work: actions queued now run on the next Run call, each guarded on its own.
    public static class Defer
    {
        private static readonly List<Action> _queue = new List<Action>();
        private static readonly List<Action> _running = new List<Action>();

        public static void Next(Action a)
        {
            if (a != null) _queue.Add(a);
        }

        public static void Run()
        {
            if (_queue.Count == 0) return;
            _running.Clear();
            // The queue is snapshotted first, so actions queued while running wait for the next
            // Run.
            _running.AddRange(_queue);
            _queue.Clear();
            foreach (var a in _running)
                try { a(); } catch (Exception e) { VccLog.Error($"Deferred action failed: {e}"); }
        }
    }
}
