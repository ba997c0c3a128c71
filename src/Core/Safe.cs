/*
 * Runs an action, catching any exception it throws and passing it to Report, so a failure is
 * logged rather than rethrown.
 */
using System;
using System.Collections.Generic;

namespace VCC.Core
{
    public static class Safe
    {
        static readonly HashSet<string> _logged = new HashSet<string>();

        public static void Run(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Report(what, e);
            }
        }

        // Each distinct failure is logged once, and no more than 500 of them.
        public static void Report(string what, Exception e)
        {
            string key = what + "|" + e.GetType().Name + "|" + e.Message;
            // Once 500 keys are held, even new failures go unlogged; Add returns false for a key
            // already seen.
            if (_logged.Count >= 500 || !_logged.Add(key)) return;
            VccLog.Error(string.Format("{0} failed (logged once): {1}", what, e));
        }
    }
}
