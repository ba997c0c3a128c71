/*
 * Walks the trade ledger through its states: unknown, accepted, done, forgotten and pruned, plus
 * the resend timing for outbox offers. The ledger is a plain list of TradeLog entries that each
 * call reads and changes, so the calls share that state and their order matters.
 */
using System.Collections.Generic;
using VCC.Core;
using VCC.Data;
using Xunit;

namespace VCC.Tests.Rules
{
    /// <summary>The trade ledger's states: accepted, done, forgotten, pruned, resent.</summary>
    public class TradeLedgerTests
    {
        [Fact]
        public void DeliveryIsAddedOnceAfterAcceptAndNeverTwice()
        {
            var log = new List<TradeLog>();
            // Before Accept, a delivery is Unknown and should not be added.
            Assert.Equal(TradeLedger.Receive.Unknown, TradeLedger.OnDeliver(log, "t1", false));
            TradeLedger.Accept(log, "t1", 7, 100);
            Assert.Equal(TradeLedger.Receive.Add, TradeLedger.OnDeliver(log, "t1", false));
            // A true flag reports AlreadyHad even while the entry is only accepted.
            Assert.Equal(TradeLedger.Receive.AlreadyHad, TradeLedger.OnDeliver(log, "t1", true));
            TradeLedger.MarkDone(log, "t1", 200);
            // Accepting again after done does not reopen the entry; its state stays "done".
            TradeLedger.Accept(log, "t1", 7, 300);
            Assert.Equal("done", log[0].state);
            Assert.Equal(TradeLedger.Receive.AlreadyHad, TradeLedger.OnDeliver(log, "t1", false));
            // Forget drops only accepted entries, so a done one stays.
            Assert.False(TradeLedger.Forget(log, "t1"));
        }

        [Fact]
        public void ForgetDropsOnlyAcceptedAndPruneAgesThemOut()
        {
            var log = new List<TradeLog>();
            TradeLedger.Accept(log, "a", 1, 0);
            Assert.True(TradeLedger.Forget(log, "a"));
            TradeLedger.Accept(log, "old", 1, 0);
            TradeLedger.MarkDone(log, "kept", 0);
            // Pruning after AcceptedKeepSeconds removes the accepted entry from time 0 but keeps
            // the done one.
            TradeLedger.Prune(log, TradeLedger.AcceptedKeepSeconds + 1);
            Assert.Equal(new[] { "kept" }, log.ConvertAll(l => l.t));
            // Adding DoneKept + 2 done entries leaves one too many; pruning keeps the newest
            // DoneKept and drops "kept" (time 0) and "d0".
            for (int i = 0; i < TradeLedger.DoneKept + 2; i++) TradeLedger.MarkDone(log, "d" + i, 10 + i);
            TradeLedger.Prune(log, 20);
            Assert.Equal(TradeLedger.DoneKept, log.Count);
            Assert.DoesNotContain(log, l => l.t == "kept" || l.t == "d0");
        }

        [Fact]
        public void UnansweredOffersAreResentEveryTenSecondsThenEveryMinute()
        {
            var o = new OutboxItem { at = 0, lastSent = 110 };
            // The last send was at 110, so a resend is due at 120, ten seconds later, and not at
            // 119.
            Assert.True(TradeLedger.SendAgain(o, 120));
            Assert.False(TradeLedger.SendAgain(o, 119));
            o.lastSent = 350;
            Assert.False(TradeLedger.SendAgain(o, 400));
            // Later on, the gap is a minute: 50 s after 350 is too soon, and 60 s is due.
            Assert.True(TradeLedger.SendAgain(o, 410));
        }
    }
}
