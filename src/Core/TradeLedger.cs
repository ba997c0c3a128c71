using System.Collections.Generic;
using VCC.Data;

namespace VCC.Core
{
    /// <summary>Pure rules for the trade ledgers. Callers feed in lists, ids and booleans and
    /// act on the answers.</summary>
    public static class TradeLedger
    {
        public const long AcceptedKeepSeconds = 86400; // 24 h
        public const int DoneKept = 1000;              // most recent kept

        public enum Receive { Add, AlreadyHad, Unknown }

        /// <summary>What to do when a creature arrives at <paramref name="tradeId"/>: one already
        /// in the party or from a concluded trade is already had, one never accepted is unknown,
        /// and an accepted one is added.</summary>
        public static Receive OnDeliver(List<TradeLog> log, string tradeId, bool alreadyInParty)
        {
            // A null log counts as no entries, so the answer can only be AlreadyHad or Unknown.
            var entry = log?.Find(l => l.t == tradeId);
            // The done check runs before the null check, so a repeat delivery after MarkDone is
            // never added twice.
            if (alreadyInParty || entry?.state == "done")
                return Receive.AlreadyHad;
            return entry == null ? Receive.Unknown : Receive.Add;
        }

        public static void Accept(List<TradeLog> log, string tradeId, long from, long now)
        {
            // A repeat accept is ignored. This also keeps an existing done entry from being reset
            // to accepted.
            if (log.Exists(l => l.t == tradeId))
                return;
            log.Add(new TradeLog { t = tradeId, from = from, state = "accepted", at = now });
        }

        /// <summary>Record that a creature arrived and was taken into the party. Reuses the
        /// accepted entry, or makes one outright if none is left.</summary>
        public static void MarkDone(List<TradeLog> log, string tradeId, long now)
        {
            var entry = log.Find(l => l.t == tradeId);
            if (entry == null)
            {
                entry = new TradeLog { t = tradeId };
                log.Add(entry);
            }
            entry.state = "done";
            entry.at = now;
        }

        /// <summary>Drop a declined promise so the next scan can offer it again.</summary>
        public static bool Forget(List<TradeLog> log, string tradeId)
        {
            // Only accepted entries are removed. A done entry stays, so a redelivery is still
            // recognised. Returns true if anything was removed.
            return log.RemoveAll(l => l.t == tradeId && l.state == "accepted") > 0;
        }

        public static void Prune(List<TradeLog> log, long now)
        {
            // Non-done entries older than 24 h go first. Done entries never expire by age, only by
            // count.
            log.RemoveAll(l => l.state != "done" && now - l.at > AcceptedKeepSeconds);
            var done = log.FindAll(l => l.state == "done");
            if (done.Count <= DoneKept)
                return;
            // The oldest done entries are removed until 1000 remain. For example, 1003 done
            // entries lose the three with the smallest at.
            done.Sort((a, b) => a.at.CompareTo(b.at));
            for (int i = 0; i < done.Count - DoneKept; i++)
                log.Remove(done[i]);
        }

        /// <summary>Whether an unanswered entry is due another delivery attempt: every 10 s for
        /// the first 5 min, then every minute.</summary>
        public static bool SendAgain(OutboxItem o, long now)
        {
            // Age is measured from o.at. At 120 s a retry needs 10 s since lastSent; at 400 s it
            // needs 60 s.
            int interval = now - o.at < 300 ? 10 : 60;
            return now - o.lastSent >= interval;
        }
    }
}
