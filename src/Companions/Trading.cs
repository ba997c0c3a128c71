/*
 * Runs a player-to-player creature trade as a message protocol over one routed RPC. Every message
 * starts with op, trade id, sender id and addressee id, goes to everyone, and OnMessage acts on it
 * only for the addressed player. The seller holds one Outgoing offer and, after a yes, an outbox
 * item whose creature has already left the roster. The buyer keeps pending offers in _incoming and
 * a TradeLedger log in the trade file. Tick expires offers and re-sends deliveries until an ack
 * removes them; the trade file lives in the player's custom data under its own key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VCC.Battle;
using VCC.Core;
using VCC.Data;
using VCC.Net;
using VCC.UI;
using VCC.Wild;

namespace VCC.Companions
{
    // Two players trade a creature. No item prefab in the middle: the
    // creature leaves the seller's file and arrives in the buyer's.
    //
    //   offer   A->B   "<seller> offers you a creature. Accept?"
    //   answer  B->A   yes (it is now OUT of the seller's file) / no
    //   deliver A->B   the creature, repeated until A is told it arrived
    //   ack     B->A   thanks, it is safe
    //
    // The seller may vanish the instant the buyer says yes, and the buyer may
    // drop in the instant after. Each side therefore writes TradeLedger down
    // BEFORE it does its half, and delivery repeats until the other side
    // confirms.
    public static class Trading
    {
        public const string Rpc = "VCC_Trade";
        /// <summary>
        /// Key into Player.m_customData under which the encoded trade file is stored.
        /// </summary>
        private const string Key = "vcc_trades";

        private const byte OpOffer = 1;
        private const byte OpAnswer = 2;
        private const byte OpCancel = 3;
        private const byte OpDeliver = 4;
        private const byte OpAck = 5;

        /// <summary>
        /// Ack results the buyer sends back; on AckUnknown the seller takes the creature back into
        /// its party.
        /// </summary>
        private const byte AckAdded = 0;
        private const byte AckHad = 1;
        private const byte AckUnknown = 2;

        /// <summary>
        /// Offer is the seller's single open offer, while Incoming holds one received offer with
        /// the decoded entry; both Until values are local Time.time deadlines.
        /// </summary>
        public class Offer { public string T, Rid, ToName; public long To; public float Until; }
        public class Incoming
        {
            public string T, FromName;
            public long From;
            public RosterEntry Entry;
            public float Until;
        }

        private static readonly List<Incoming> _incoming = new List<Incoming>();
        public static Offer Outgoing { get; private set; }
        public static Incoming FirstIncoming => _incoming.Count > 0 ? _incoming[0] : null;

        public const float OfferSeconds = 45f;

        public static void Register(ZRoutedRpc r)
        {
            r.Register<ZPackage>(Rpc, delegate (long sender, ZPackage pkg)
            {
                // The RPC's own sender argument is ignored; sender and addressee are read from the
                // package head instead.
                Safe.Run("Trade message", delegate { OnMessage(pkg); });
            });
        }

        private static TradeFile _file;
        /// <summary>
        /// _loadedFor ties the cached _file to one Player object, so a different local player
        /// forces a reload in Ensure.
        /// </summary>
        private static Player _loadedFor;
        /// <summary>
        /// Next Time.time at which Tick does its work.
        /// </summary>
        private static float _nextTick;

        // True when this creature is the one being offered right now. The
        // trade keeps the rid it was offered for, so that is what is asked.
        public static bool IsPending(string rid) { return rid != null && Outgoing != null && Outgoing.Rid == rid; }

        // What has been sent but not confirmed. For the Compendium: a
        // creature in this list is missing from this file on purpose, and a
        // scan that missed it would put it back as "met".
        public static IEnumerable<OutboxItem> OnTheirWay
        {
            // Empty while no local player is loaded, instead of a stale file.
            get { return Ensure() ? _file.outbox : Enumerable.Empty<OutboxItem>(); }
        }

        private static bool Ensure()
        {
            Player p = Player.m_localPlayer;
            // No local player clears the cache, so the next player loaded reads its own file.
            if (p == null) { _file = null; _loadedFor = null; return false; }
            if (_file != null && _loadedFor == p) return true;
            string raw;
            p.m_customData.TryGetValue(Key, out raw);
            string why;
            _file = Codec.DecodeTrades(raw, out why);
            // Keep a copy of text that could not be read, then carry on as
            // empty.
            if (why != null) SaveBackup.Unreadable(p, Key, raw, "Trades", why);
            _loadedFor = p;
            TradeLedger.Prune(_file.log, Codec.Now());
            return true;
        }

        // Save the trade file only.
        private static void Save()
        {
            Player p = Player.m_localPlayer;
            // Writes nothing when the cached file belongs to a different player, so one
            // character's trades never land in another's data.
            if (p == null || _file == null || _loadedFor != p) return;
            p.m_customData[Key] = Codec.Encode(_file);
        }

        // The party, then the trades. With toDisk the character is written
        // out as well, so a quit right after cannot split the two halves of
        // a trade.
        private static void Commit(bool toDisk = false)
        {
            Roster.SaveNow();
            Save();
            if (!toDisk) return;
            // A failed save is logged and swallowed; the roster and trade file in memory are
            // already updated by then.
            try { Game.instance?.SavePlayerProfile(false, false); }
            catch (Exception e) { VccLog.Error("Trade: couldn't save the character: " + e.Message); }
        }

        public static List<Player> Nearby()
        {
            Player me = Player.m_localPlayer;
            if (me == null) return new List<Player>();
            // Range is compared with straight-line distance and the list is sorted closest first;
            // dead players and the local player are left out.
            float range = VccConfig.TradeRange.Value;
            return Player.GetAllPlayers()
                .Where(p => p != null && p != me && !p.IsDead()
                         && Vector3.Distance(p.transform.position, me.transform.position) <= range)
                .OrderBy(p => Vector3.Distance(p.transform.position, me.transform.position))
                .ToList();
        }

        public static string CantOffer(RosterEntry e)
        {
            if (!VccConfig.AllowTrading.Value) return "Trading is off on this world.";
            if (e == null) return "Pick a creature first.";
            // Outgoing is a single slot, so a second offer is refused until the first ends.
            if (Outgoing != null) return "You're already offering a creature to " + Outgoing.ToName + ".";
            if (e.locked) return "Locked: unlock it first (the lock at the top).";
            if (CompanionManager.IsOut(e.id)) return "Recall it first.";
            if (e.AtDen) return "It's resting at a Breeding Den.";
            if (e.IsFainted(Codec.Now())) return "It has fainted: wait for it to wake.";
            if (BattleManager.Active) return "Not in a battle.";
            return null;
        }

        public static string OfferTo(RosterEntry e, Player to)
        {
            string why = CantOffer(e);
            if (why != null) return why;
            Player me = Player.m_localPlayer;
            if (me == null || to == null) return "They're not here.";

            // The seller waits 15 seconds longer than OfferSeconds. The buyer's own 45-second
            // timer starts when the offer arrives, so it has room to expire and answer before the
            // seller cancels; an offer sent at 100 ends on the seller's side at 160.
            Outgoing = new Offer
            {
                T = Codec.NewId(), Rid = e.id,
                To = to.GetPlayerID(), ToName = to.GetPlayerName(),
                Until = Time.time + OfferSeconds + 15f,
            };
            // The whole entry travels with the offer so the buyer can check and describe it; the
            // seller's roster is not touched until a yes arrives.
            ZPackage pkg = Head(OpOffer, Outgoing.T, me.GetPlayerID(), Outgoing.To);
            pkg.Write(me.GetPlayerName());
            pkg.Write(Codec.Encode(e));
            VccRpc.Broadcast(Rpc, pkg);
            return null;
        }

        public static void CancelOffer()
        {
            Offer o = Outgoing;
            if (o == null) return;
            Outgoing = null;
            // Outgoing is cleared before the cancel goes out, so a late answer for this id lands
            // in OnAnswer's not-ours branch.
            SendCancel(o.T, o.To, "They called it off.");
        }

        public static void Accept(Incoming inc)
        {
            Player me = Player.m_localPlayer;
            if (inc == null || me == null || !Ensure()) return;
            // Removed first, so a failed check or a second click cannot answer the same offer
            // twice.
            _incoming.Remove(inc);

            // Checked again at accept time, because the party or battle state may have changed
            // since the offer arrived.
            string why = CantTake(inc.Entry);
            if (why != null) { Answer(inc, false, why); me.Message(MessageHud.MessageType.TopLeft, why); return; }

            long now = Codec.Now();
            TradeLedger.Accept(_file.log, inc.T, inc.From, now);
            // On disk before the answer: once the seller hears yes the
            // creature leaves their file, so the acceptance is recorded here
            // first.
            Save();
            Answer(inc, true, "");
            me.Message(MessageHud.MessageType.TopLeft, "You accepted. " + CompanionManager.DisplayName(inc.Entry) + " is on its way from " + inc.FromName + ".");
        }

        public static void Decline(Incoming inc)
        {
            if (inc == null) return;
            _incoming.Remove(inc);
            Answer(inc, false, "They declined.");
        }

        private static void Answer(Incoming inc, bool yes, string why)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            ZPackage pkg = Head(OpAnswer, inc.T, me.GetPlayerID(), inc.From);
            pkg.Write(yes);
            // The reason is always written, even when empty, because OnMessage reads a string
            // after the bool.
            pkg.Write(why ?? "");
            VccRpc.Broadcast(Rpc, pkg);
        }

        private static string CantTake(RosterEntry e)
        {
            if (!VccConfig.AllowTrading.Value) return "Trading is off on this world.";
            if (e == null || string.IsNullOrEmpty(e.prefab)) return "That creature couldn't be read.";
            // A prefab the local ZNetScene does not know refuses the trade before anything is
            // recorded.
            if (ZNetScene.instance == null || ZNetScene.instance.GetPrefab(e.prefab) == null)
                return "That kind of creature isn't in their game (a mod missing?).";
            if (Roster.Full) return "Their party is full.";
            if (BattleManager.Active) return "They're in a battle.";
            return null;
        }

        private static ZPackage Head(byte op, string t, long from, long to)
        {
            ZPackage pkg = new ZPackage();
            // Field order here must match the four reads at the top of OnMessage.
            pkg.Write(op); pkg.Write(t); pkg.Write(from); pkg.Write(to);
            return pkg;
        }

        private static void SendCancel(string t, long to, string why)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            ZPackage pkg = Head(OpCancel, t, me.GetPlayerID(), to);
            pkg.Write(why ?? "");
            VccRpc.Broadcast(Rpc, pkg);
        }

        // ---------------------------------------------------------------
        // RECEIVE

        private static void OnMessage(ZPackage pkg)
        {
            byte op = pkg.ReadByte();
            string t = pkg.ReadString();
            long from = pkg.ReadLong();
            long to = pkg.ReadLong();

            Player p = Player.m_localPlayer;
            if (p == null || p.GetPlayerID() != to) return; // everyone gets it; only the addressee acts
            // Ensure runs before any op, so every handler below can use _file.
            if (!Ensure()) return;

            switch (op)
            {
                case OpOffer:
                {
                    string fromName = pkg.ReadString();
                    // DecodeEntry may give null: OnOffer hands it to CantTake, which refuses it,
                    // and OnDeliver returns early.
                    RosterEntry e = Codec.DecodeEntry(pkg.ReadString());
                    OnOffer(p, t, from, fromName, e);
                    break;
                }
                case OpAnswer:
                {
                    bool yes = pkg.ReadBool();
                    string why = pkg.ReadString();
                    OnAnswer(p, t, from, yes, why);
                    break;
                }
                case OpCancel:
                {
                    string why = pkg.ReadString();
                    OnCancel(p, t, why);
                    break;
                }
                case OpDeliver:
                {
                    string fromName = pkg.ReadString();
                    RosterEntry e = Codec.DecodeEntry(pkg.ReadString());
                    OnDeliver(p, t, from, fromName, e);
                    break;
                }
                case OpAck:
                {
                    byte result = pkg.ReadByte();
                    OnAck(p, t, result);
                    break;
                }
            }
        }

        private static void OnOffer(Player p, string t, long from, string fromName, RosterEntry e)
        {
            Incoming inc = new Incoming { T = t, From = from, FromName = fromName, Entry = e, Until = Time.time + OfferSeconds };
            string why = CantTake(e);
            if (why != null) { Answer(inc, false, why); return; }

            // One open offer per pair: a fresh one replaces a stale one
            // rather than queuing up three the same.
            _incoming.RemoveAll(i => i.From == from);
            _incoming.Add(inc);
            string key = Keybinds.SayTmp(VccConfig.MenuKey, VccConfig.PadMenu);
            p.Message(MessageHud.MessageType.Center,
                fromName + " offers you " + Describe(e) + ". Open the Collector (" + key + ") to accept or decline.");
            HuginTips.Show("trade");
        }

        private static void OnAnswer(Player p, string t, long from, bool yes, string why)
        {
            Offer o = Outgoing;
            // An answer counts only if it carries the open trade id and comes from the player the
            // offer went to.
            if (o == null || o.T != t || o.To != from)
            {
                // Not ours any more (we cancelled, timed out, or rebooted).
                // If they said yes their file still believes they sent it, so
                // say so rather than leaving both sides holding it.
                if (yes) SendCancel(t, from, "The offer had ended.");
                return;
            }
            // Cleared before the roster work, so a repeated answer cannot send the creature twice.
            Outgoing = null;

            if (!yes)
            {
                p.Message(MessageHud.MessageType.TopLeft, o.ToName + ": " + (string.IsNullOrEmpty(why) ? "no thanks." : why));
                return;
            }

            RosterEntry e = Roster.Get(o.Rid);
            // The offer reserved nothing, so the creature's state is checked again now that the
            // buyer has said yes.
            if (e == null || CompanionManager.IsOut(e.id) || e.AtDen || e.locked)
            {
                SendCancel(t, from, "It couldn't be sent after all.");
                p.Message(MessageHud.MessageType.TopLeft, o.ToName + " accepted, but it couldn't be sent (it was out, at a den, locked or gone).");
                return;
            }

            long now = Codec.Now();
            // lastSent starts at now; Tick asks TradeLedger.SendAgain when to deliver again.
            OutboxItem item = new OutboxItem { t = t, to = o.To, toName = o.ToName, at = now, lastSent = now, entry = e };

            _file.outbox.Add(item);      // BEFORE the removal: see TradeLedger
            // Taken off the battle team as well as the roster, so no team slot points at a
            // creature that has left.
            BattleTeam.Remove(e.id);
            Roster.Remove(e.id);
            PlayerStats.Add(s => s.tradesSent++);
            // Written through, not deferred: this is the one save a player
            // quitting would otherwise cost a creature over.
            Commit(toDisk: true);
            // The first delivery goes out at once; repeats come from Tick until an ack arrives.
            Deliver(item);
            p.Message(MessageHud.MessageType.TopLeft, CompanionManager.DisplayName(e) + " is on its way to " + o.ToName + ".");
        }

        private static void OnCancel(Player p, string t, string why)
        {
            // was counts offers still waiting in the Collector; gone is true when the log held
            // this accepted trade.
            int was = _incoming.RemoveAll(i => i.T == t);
            bool gone = TradeLedger.Forget(_file.log, t);
            if (gone) Save();
            // A cancel for a trade neither side knew about is not news.
            if (was > 0 || gone) p.Message(MessageHud.MessageType.TopLeft, "The trade was called off. " + why);
        }

        // ---------------------------------------------------------------
        // DELIVER (sender side)

        private static void Deliver(OutboxItem o)
        {
            Player p = Player.m_localPlayer;
            if (p == null || o?.entry == null) return;
            ZPackage pkg = Head(OpDeliver, o.t, p.GetPlayerID(), o.to);
            pkg.Write(p.GetPlayerName());
            pkg.Write(Codec.Encode(o.entry));
            VccRpc.Broadcast(Rpc, pkg);
        }

        private static void OnDeliver(Player p, string t, long from, string fromName, RosterEntry e)
        {
            // An unreadable entry gets no ack, so the seller keeps re-sending it.
            if (e == null) return;

            // The ledger decides from the log and from whether this id is already in the party:
            // Add inserts it, AlreadyHad only acks, and any other result acks as unknown.
            TradeLedger.Receive r = TradeLedger.OnDeliver(_file.log, t, alreadyInParty: Roster.Get(e.id) != null);
            if (r == TradeLedger.Receive.Add)
            {
                long now = Codec.Now();

                // Where a creature comes from, and who owns it. If this id
                // was OURS we owned it before we gave it away, so what
                // arrives back belongs to us outright.
                if (e.otId == 0) { e.ot = fromName; e.otId = from; }
                // Example: seller 42 sends a creature with otId 0, so it gets ot set to the
                // seller's name and otId 42; if that creature later comes back to player 42, both
                // are cleared.
                if (e.otId == p.GetPlayerID()) { e.ot = null; e.otId = 0; }

                // The seller's den link is dropped, and restSince and tradedAt restart at arrival.
                e.den = null;
                e.locked = false;           // a gift you have not yet decided about
                e.restSince = now;
                e.tradedAt = now;
                Bloodlines.Ensure(e);
                Roster.Insert(e);

                // Under its name from the catalog, falling back to the prefab.
                string speciesKey = CreatureCatalog.Get(e.prefab)?.Key ?? e.prefab;
                bool newSpecies = Compendium.RecordTraded(speciesKey, e.stars, e.shiny, e.lvl);
                PlayerStats.Add(s => s.tradesReceived++);
                // Marked done before Commit, so the saved log already shows the trade finished.
                TradeLedger.MarkDone(_file.log, t, now);
                // Before the ack: a trade that arrived has arrived for good,
                // because the other side now stops re-sending it.
                Commit(toDisk: true);

                p.Message(MessageHud.MessageType.Center, fromName + " traded you " + Describe(e) + "!");
                Toasts.Traded(e, fromName, newSpecies);
            }

            // "Had" still acks: the sender has to learn it was delivered.
            ZPackage ack = Head(OpAck, t, p.GetPlayerID(), from);
            ack.Write(r == TradeLedger.Receive.Add ? AckAdded
                    : r == TradeLedger.Receive.AlreadyHad ? AckHad : AckUnknown);
            VccRpc.Broadcast(Rpc, ack);
        }

        private static void OnAck(Player p, string t, byte result)
        {
            // An ack for a trade no longer in the outbox, such as a second ack after a repeat
            // delivery, is ignored.
            OutboxItem item = _file.outbox.Find(o => o.t == t);
            if (item == null) return;

            _file.outbox.Remove(item);
            string name = CompanionManager.DisplayName(item.entry);
            if (result == AckUnknown)
            {
                // They never had this trade in their file: give it back
                // rather than keeping a stray forever.
                Roster.Insert(item.entry);
                // OnAnswer counted this trade as sent, so the count goes back down, clamped at
                // zero.
                PlayerStats.Add(s => s.tradesSent = Math.Max(0, s.tradesSent - 1));
                p.Message(MessageHud.MessageType.TopLeft, "The trade with " + item.toName + " didn't go through: " + name + " is back in your Party.");
            }
            else if (result == AckAdded)
            {
                p.Message(MessageHud.MessageType.TopLeft, item.toName + " has " + name + " now.");
            }
            // AckHad: a redelivery of one already confirmed; nothing to say.
            Commit(toDisk: false);
        }

        private static string Describe(RosterEntry e)
        {
            if (e == null) return "a creature";
            // A nicknamed creature reads as nick (species); otherwise the species name with the
            // article from CreatureNames.A.
            return (string.IsNullOrEmpty(e.nick) ? CreatureNames.A(CreatureNames.Name(e.prefab)) : e.nick + " (" + CreatureNames.Name(e.prefab) + ")")
                 + ", Lv " + e.lvl + (e.shiny ? " <color=#ff9ef5>shiny</color>" : "");
        }

        // ---------------------------------------------------------------
        // TIMERS (a screen can be shut while an offer closes)

        public static void Tick()
        {
            // Runs its work at most once per second of game time.
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + 1f;

            Player p = Player.m_localPlayer;
            // Without a local player the offers in memory are dropped without answering anyone.
            if (p == null) { Outgoing = null; _incoming.Clear(); return; }

            if (Outgoing != null && Time.time > Outgoing.Until)
            {
                p.Message(MessageHud.MessageType.TopLeft, Outgoing.ToName + " didn't answer: the offer ended.");
                // CancelOffer both clears Outgoing and tells the buyer.
                CancelOffer();
            }

            // Walked backwards so RemoveAt does not skip the entry after a removed one.
            for (int i = _incoming.Count - 1; i >= 0; i--)
            {
                // Each expired offer is answered no, so the seller hears of it rather than waiting
                // for their own longer timer.
                if (Time.time > _incoming[i].Until) { Answer(_incoming[i], false, "They didn't answer in time."); _incoming.RemoveAt(i); }
            }

            // Offer timeouts above need no file; only the outbox re-sends below need Ensure.
            if (!Ensure() || _file.outbox.Count == 0) return;
            long now = Codec.Now();
            foreach (OutboxItem o in _file.outbox)
            {
                if (!TradeLedger.SendAgain(o, now)) continue;
                o.lastSent = now;
                Deliver(o);
            }
        }

        // ---------------------------------------------------------------
        // DEBUG

        public static string List()
        {
            if (!Ensure()) return "trade: load into a world first";
            List<string> rows = new List<string> { "trade: " + _file.outbox.Count + " on the way, " + _file.log.Count + " in the log" };
            foreach (OutboxItem o in _file.outbox)
                rows.Add("  out " + o.t + ": " + CompanionManager.DisplayName(o.entry) + " (" + o.entry?.prefab + " Lv " + o.entry?.lvl + ") to " + o.toName + ", sent " + (Codec.Now() - o.at) + "s ago");
            // Log rows not in state "done" are acceptances still waiting for their delivery.
            foreach (TradeLog l in _file.log.Where(l => l.state != "done"))
                rows.Add("  in  " + l.t + ": accepted from " + l.from + ", waiting");
            return string.Join("\n", rows);
        }

        // Takes a creature that is still on its way back into this party.
        public static string Restore(string t)
        {
            if (!Ensure()) return "trade: load into a world first";
            OutboxItem o = _file.outbox.Find(x => x.t == t);
            if (o == null) return "trade: nothing on its way with id " + t;
            // With the outbox item gone no more deliveries are sent, but the buyer is not told,
            // which is why the message warns there may be two.
            _file.outbox.Remove(o);
            Roster.Insert(o.entry);
            Commit();
            return "trade: " + CompanionManager.DisplayName(o.entry) + " is back in your Party (if " + o.toName + " already has it, there are two now)";
        }
    }
}
