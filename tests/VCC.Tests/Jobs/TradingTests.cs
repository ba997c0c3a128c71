/*
 * Drives a trade of a caught creature between two host processes linked over loopback TCP. Each
 * process is fed commands on standard input and read back through its captured output. Game owns
 * one process: its output and error lines land in one buffer, and Until scans that buffer forward
 * from a read cursor, so each wait only sees text that arrived after the previous match. Linked
 * and Pair start the listener first and the joiner second, on a port found free just before, and
 * then wait until each side reports the other joined. The tests script Collector clicks and vcc
 * commands on both sides, then check the replies, both rosters and the trade ledger, including
 * after a player's process dies or quits mid-delivery.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using VCC.Companions;
using VCC.Data;
using Xunit;

namespace VCC.Tests.Jobs
{
    /// <summary>Trading a creature between two players: two host processes linked on loopback, driven as two players do.</summary>
    public class TradingTests
    {
        /// <summary>One player's game: a host process fed on its standard input, its output kept (the other jobs' two-player tests use it too).</summary>
        internal sealed class Game : IDisposable
        {
            readonly Process m_proc;
            /// <summary>
            /// Standard output and standard error both append here from the process's reader
            /// threads, so every read and write locks on it. Each line is followed by '\n', in
            /// arrival order.
            /// </summary>
            readonly StringBuilder m_out = new StringBuilder();
            /// <summary>
            /// Index into m_out up to which Until has already consumed text. It only moves forward,
            /// so waiting twice for the same text needs a second occurrence.
            /// </summary>
            int m_read;
            public readonly string Name;

            /// <summary>
            /// Starts the host under dotnet with its data folder, player name and link arguments.
            /// It waits up to 60 s for the first [Link] line, sending no frame pump, then sends
            /// devcommands. If either step fails, the process is disposed before the exception is
            /// rethrown, so no host outlives a failed setup.
            /// </summary>
            public Game(string name, string data, string link)
            {
                Name = name;
                // Host.dll is looked for next to the test assembly.
                string host = Path.Combine(AppContext.BaseDirectory, "Host.dll");
                var info = new ProcessStartInfo("dotnet")
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                };
                foreach (string a in new[] { host, "--data", data, "--name", name }.Concat(link.Split(' '))) info.ArgumentList.Add(a);
                m_proc = Process.Start(info);
                // Both handlers run on reader threads. When a stream closes, e.Data is null, which
                // appends only the newline.
                m_proc.OutputDataReceived += (_, e) => { lock (m_out) m_out.Append(e.Data).Append('\n'); };
                m_proc.ErrorDataReceived += (_, e) => { lock (m_out) m_out.Append(e.Data).Append('\n'); };
                // The handlers are attached before asynchronous reading begins, so no line is read
                // with nobody to store it.
                m_proc.BeginOutputReadLine();
                m_proc.BeginErrorReadLine();
                try
                {
                    Until("[Link] ", 60, null);
                    // Sent before any test line, so it is the first command the host reads after
                    // linking up.
                    Send("devcommands");
                }
                catch (Exception)
                {
                    Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Writes each line and flushes once, so a batch reaches the host together. A line
            /// containing '\n' goes out as several lines. Writing to an exited process throws
            /// IOException, which Quit relies on catching.
            /// </summary>
            public void Send(params string[] lines)
            {
                foreach (string l in lines) m_proc.StandardInput.WriteLine(l);
                m_proc.StandardInput.Flush();
            }

            /// <summary>Runs frames ("/wait 0.2" at a time) until the output shows the text; returns the output up to it.</summary>
            public string Until(string text, int seconds = 30, string pump = "/wait 0.2")
            {
                var clock = Stopwatch.StartNew();
                while (true)
                {
                    lock (m_out)
                    {
                        string all = m_out.ToString();
                        // The search starts at m_read, so text matched by an earlier call is never
                        // matched again. Ordinal comparison keeps colour tags and punctuation
                        // literal.
                        int at = all.IndexOf(text, m_read, StringComparison.Ordinal);
                        if (at >= 0)
                        {
                            // Example: with m_read at 10 and a five-character text found at 40,
                            // seen is the 35 characters from 10 to 45, and m_read becomes 45.
                            string seen = all.Substring(m_read, at + text.Length - m_read);
                            m_read = at + text.Length;
                            return seen;
                        }
                        // A timeout and an exited process both fail the test. The message shows
                        // the unread output, cut to its last 4000 characters when longer.
                        if (clock.Elapsed.TotalSeconds > seconds || m_proc.HasExited)
                            throw new Xunit.Sdk.XunitException(Name + " never showed '" + text + "'; it showed:\n" + all.Substring(Math.Max(m_read, all.Length - 4000)));
                    }
                    // Each pass sends one pump so the host keeps advancing frames. Run passes null
                    // because its marker reply needs no frames.
                    if (pump != null) Send(pump);
                    // The 150 ms pause keeps the loop from spinning between polls.
                    Thread.Sleep(150);
                }
            }

            /// <summary>Runs the lines, then returns what they showed (up to a marker line's reply).</summary>
            public string Run(params string[] lines)
            {
                Send(lines);
                // A line the host doesn't know marks where their replies end.
                Send("/done");
                // Everything up to and including the marker's reply is returned, and the read
                // cursor moves past it.
                return Until("[Host] unknown line: /done", 30, null);
            }

            /// <summary>The game is gone at once, as in a crash: nothing more is saved.</summary>
            public void Kill()
            {
                // Kill(true) ends the whole process tree. WaitForExit makes sure the process is
                // gone before the taker is started again on the same data folder.
                m_proc.Kill(true);
                m_proc.WaitForExit();
            }

            /// <summary>
            /// Asks the host to leave on its own through /quit, then kills it if it hasn't exited
            /// within 20 s.
            /// </summary>
            public void Quit()
            {
                try
                {
                    if (!m_proc.HasExited) Send("/quit");
                }
                catch (IOException)
                {
                    // It is already on its way out.
                }
                if (!m_proc.WaitForExit(20000)) m_proc.Kill(true);
            }

            /// <summary>
            /// Closing standard input ends the host's command stream. A host still running after 5
            /// s is killed. Any exception on an already-exited process is swallowed, so this can
            /// run from the constructors' failure paths.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    if (!m_proc.HasExited)
                    {
                        m_proc.StandardInput.Close();
                        if (!m_proc.WaitForExit(5000)) m_proc.Kill(true);
                    }
                }
                catch (Exception)
                {
                    // Already gone.
                }
                // The Process handle is released in every case.
                m_proc.Dispose();
            }
        }

        /// <summary>Two new players' games linked on loopback: the first listens, the second joins.</summary>
        internal sealed class Linked : IDisposable
        {
            /// <summary>
            /// Each player gets its own new temp data folder, which Dispose deletes.
            /// </summary>
            readonly string[] m_data = { Temp(), Temp() };
            public readonly Game A, B;

            /// <summary>
            /// A must be listening before B joins, so they start in that order. Each then waits,
            /// with the default 30 s and frame pump, for the other's join line.
            /// </summary>
            public Linked(string a, string b)
            {
                int port = FreePort();
                try
                {
                    A = new Game(a, m_data[0], "--listen " + port);
                    B = new Game(b, m_data[1], "--join 127.0.0.1:" + port);
                    A.Until("[Link] " + b + " joined the world");
                    B.Until("[Link] " + a + " joined the world");
                }
                catch (Exception)
                {
                    Dispose();
                    throw;
                }
            }

            public void Dispose()
            {
                // A or B is null when the constructor threw before assigning it, hence the null
                // checks.
                A?.Dispose();
                B?.Dispose();
                foreach (string d in m_data)
                {
                    // A folder that cannot be deleted, for example one never created, is left
                    // behind without failing the test.
                    try { Directory.Delete(d, true); } catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Binding port 0 lets the operating system pick an unused loopback port. The probe stops
        /// at once so the host can bind that port itself.
        /// </summary>
        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Each call yields a distinct path from a new GUID written as 32 hex digits. The folder is
        /// not created here.
        /// </summary>
        static string Temp() => Path.Combine(Path.GetTempPath(), "vcc-trade-" + Guid.NewGuid().ToString("N"));

        /// <summary>Two players on loopback: the giver listens, the taker joins; the giver caught a creature.</summary>
        sealed class Pair : IDisposable
        {
            /// <summary>
            /// The port and both folders are fixed for the pair's life, so JoinTaker can bring the
            /// same taker back on the same files.
            /// </summary>
            public readonly int Port = FreePort();
            public readonly string GiverData = Temp(), TakerData = Temp();
            public Game Giver, Taker;

            /// <summary>
            /// Before any test starts, the giver spawns a shiny level 3, one-star Boar and catches
            /// it. Waiting for "was caught!" makes sure it is in the giver's roster.
            /// </summary>
            public Pair()
            {
                try
                {
                    Giver = new Game("Giver", GiverData, "--listen " + Port);
                    JoinTaker();
                    Giver.Send("vcc spawn Boar 3 1 shiny", "vcc catch");
                    Giver.Until("was caught!");
                }
                catch (Exception)
                {
                    Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Runs at setup and again after the taker was killed or quit. The new Game reuses
            /// TakerData, so the taker resumes from what it saved.
            /// </summary>
            public void JoinTaker()
            {
                Taker = new Game("Taker", TakerData, "--join 127.0.0.1:" + Port);
                Giver.Until("[Link] Taker joined the world");
                Taker.Until("[Link] Giver joined the world");
            }

            /// <summary>The giver opens the Party tab on its creature and offers it to the taker.</summary>
            public string Offer()
            {
                // J opens the Collector. Trade on the Party tab lists the players near enough to
                // receive the creature.
                Giver.Run("/key J", "/click Party", "/click Trade");
                Assert.Matches(@"Trade Boar to:\n  Label \([^)]*\) Taker\n", Giver.Run("/screen"));
                string shown = Giver.Run("/click Taker", "/screen");
                // The taker's offer line, colour tag included, must arrive before the caller goes
                // on.
                Taker.Until("Giver offers you a Boar, Lv 3 <color=#ff9ef5>shiny</color>. Open the Collector (J) to accept or decline.");
                return shown;
            }

            public void Dispose()
            {
                // Either game is null when setup failed before creating it.
                Giver?.Dispose();
                Taker?.Dispose();
                foreach (string d in new[] { GiverData, TakerData })
                {
                    try { Directory.Delete(d, true); } catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Matches the caught Boar's roster line: any id, an empty quoted field, level 3, xp 0,
        /// floor 1, one star and shiny. Finding the same full line on the taker shows the same
        /// creature moved.
        /// </summary>
        static readonly Regex RosterLine = new Regex(@"\S+ Boar '' Lv 3 xp 0/\d+ floor 1 stars 1 SHINY");

        // ---- 1. The offer goes out, counts down and can be called off; 2. it arrives as a strip ----

        [Fact]
        public void TheOfferReachesTheNearbyPlayerAndCanBeCalledOff()
        {
            using var two = new Pair();
            // Each sees the other in the player list, where they stand.
            Assert.Contains("Hud (huds/hud Player(Clone)/Name) Taker", two.Giver.Run("/screen"));

            string giver = two.Offer();
            // The offer starts at 45 s. Ten seconds of frames later it reads 35.
            Assert.Contains("Offering Boar to Taker. Waiting for an answer (45 s)...", giver);
            Assert.Matches(@"Button \([^)]*\) Call it off", giver);
            // While on offer it can't come out.
            Assert.Contains("Boar is on offer to Taker.", two.Giver.Run("vcc summon"));
            // The countdown runs.
            Assert.Contains("Waiting for an answer (35 s)...", two.Giver.Run("/wait 10", "/screen"));

            // The taker's strip also carries rarity and an opening parenthesis after the creature.
            string strip = two.Taker.Run("/key J", "/screen");
            Assert.Contains("Giver offers you Boar, Uncommon, Lv 3 shiny   (", strip);
            Assert.Matches(@"Button \([^)]*\) Accept\n  Button \([^)]*\) Decline", strip);

            // Calling it off must clear the taker's strip and bring back the giver's Trade button.
            two.Giver.Run("/click Call it off");
            two.Taker.Until("The trade was called off. They called it off.");
            Assert.DoesNotContain("offers you", two.Taker.Run("/screen"));
            Assert.Matches(@"Button \([^)]*\) Trade\n", two.Giver.Run("/screen"));
        }

        // ---- 3. Accept delivers; Decline and expiry leave it with the giver ----

        [Fact]
        public void AcceptMovesTheCreatureWithAllItIs()
        {
            using var two = new Pair();
            // Keeps the whole roster line, id included, to find it again on the taker.
            string before = RosterLine.Match(two.Giver.Run("vcc roster list")).Value;
            Assert.NotEqual("", before);
            // The giver's Party card bloodline line, compared later with the taker's card.
            string blood = Regex.Match(two.Giver.Run("/key J", "/click Party", "/screen"), @"Bloodline [^\n]*").Value;
            Assert.NotEqual("", blood);
            // J again shuts the Collector, so Offer's own J opens it fresh.
            two.Giver.Run("/key J");
            two.Offer();
            Assert.Contains("You accepted. Boar is on its way from Giver.", two.Taker.Run("/key J", "/click Accept"));
            two.Giver.Until("Boar is on its way to Taker.");
            two.Taker.Until("Giver traded you a Boar, Lv 3 <color=#ff9ef5>shiny</color>!");
            // The toast comes up once the window is shut.
            two.Taker.Send("/key J");
            // Each pump also asks for /screen every half second, so the toast's text reaches the
            // output while it is up.
            two.Taker.Until("Traded: new Compendium entry!", 30, "/wait 0.5\n/screen");
            two.Giver.Until("Taker has Boar now.");

            // Same creature (id, level, stars, shiny), now the taker's; the giver's Party is empty.
            Assert.Contains(before, two.Taker.Run("vcc roster list"));
            // The giver's roster is empty after the trade.
            Assert.Contains("roster (0):", two.Giver.Run("vcc roster list"));
            string card = two.Taker.Run("/key J", "/click Party", "/screen");
            Assert.Contains(blood, card);
            Assert.Contains("by Giver, traded to you", card);
            Assert.Matches(@"Compendium \(1/\d+\)", card);
            // Each side counts the trade from its own view: one given on the giver, one got on the
            // taker.
            Assert.Contains("1 given, 0 got", two.Giver.Run("vcc ui stats", "vcc ui scroll 400", "/screen"));
            Assert.Contains("0 given, 1 got", two.Taker.Run("vcc ui stats", "vcc ui scroll 400", "/screen"));
            // A delivered trade leaves nothing in the giver's outbox or log.
            Assert.Contains("trade: 0 on the way, 0 in the log", two.Giver.Run("vcc trade list"));

            // The taker's game is gone before its next save: the creature is in its file all the same.
            two.Taker.Kill();
            // Rejoining on the same data folder shows the creature was written when it arrived,
            // since the kill skipped any later save.
            two.JoinTaker();
            Assert.Contains(before, two.Taker.Run("vcc roster list"));
        }

        [Fact]
        public void DeclineAndExpiryLeaveItWithTheGiver()
        {
            using var two = new Pair();
            two.Offer();
            two.Taker.Run("/key J", "/click Decline");
            two.Giver.Until("Taker: They declined.");
            // After a decline the Boar is still in the giver's roster, unchanged.
            Assert.Matches(RosterLine, two.Giver.Run("vcc roster list"));

            // Unanswered: the taker's 45 seconds run out.
            two.Giver.Run("vcc ui close");
            // The same creature can be offered again once the first offer ended.
            two.Offer();
            // Forty-six seconds of frames on the taker run past the 45 s answer window.
            two.Taker.Run("/wait 46");
            two.Giver.Until("Taker: They didn't answer in time.");
            Assert.Matches(RosterLine, two.Giver.Run("vcc roster list"));
            // An unanswered offer delivers nothing to the taker.
            Assert.Contains("roster (0):", two.Taker.Run("vcc roster list"));
        }

        // ---- 4. Delivery survives a drop ----

        /// <summary>The taker accepts and its game is gone before the creature arrives.</summary>
        static string DropAfterAccept(Pair two)
        {
            two.Offer();
            // The accept and the quit go out in one batch, so the taker leaves right after
            // accepting and before the creature can arrive.
            two.Taker.Send("/key J", "/click Accept", "/quit");
            // No pump, since the taker is already quitting.
            two.Taker.Until("You accepted.", 30, null);
            two.Taker.Quit();
            two.Giver.Until("[Link] Taker left the world");
            string list = two.Giver.Run("vcc trade list");
            // The creature is held in the giver's outbox: counted as on the way and gone from its
            // roster.
            Assert.Contains("trade: 1 on the way", list);
            Assert.Contains("roster (0):", two.Giver.Run("vcc roster list"));
            // Returns the trade id from the outbox line, or an empty string when no line matches.
            return Regex.Match(list, @"out (\S+): Boar \(Boar Lv 3\) to Taker").Groups[1].Value;
        }

        [Fact]
        public void TheOutboxResendsUntilTheTakerHasIt()
        {
            using var two = new Pair();
            Assert.NotEqual("", DropAfterAccept(two));
            two.JoinTaker();
            // Resent every 10 s until acknowledged.
            string taker = "";
            // Up to 150 rounds, each giving both games a frame, with the taker's output kept until
            // its arrival line shows.
            for (int i = 0; i < 150 && !taker.Contains("Giver traded you a Boar, Lv 3"); i++)
            {
                Thread.Sleep(150);
                two.Giver.Send("/wait 0.2");
                taker += two.Taker.Run("/wait 0.2");
            }
            two.Giver.Until("Taker has Boar now.");
            Assert.Matches(RosterLine, two.Taker.Run("vcc roster list"));
            // The taker's acknowledgement empties the giver's outbox.
            Assert.Contains("trade: 0 on the way", two.Giver.Run("vcc trade list"));
        }

        [Fact]
        public void AnUndeliveredCreatureCanBeRestored()
        {
            using var two = new Pair();
            string t = DropAfterAccept(two);
            // An unknown id is refused and changes nothing.
            Assert.Contains("trade: nothing on its way with id nope", two.Giver.Run("vcc trade restore nope"));
            // Restoring returns the creature to the giver without asking the taker, and the reply
            // says a copy may now exist twice.
            Assert.Contains("trade: Boar is back in your Party (if Taker already has it, there are two now)", two.Giver.Run("vcc trade restore " + t));
            Assert.Matches(RosterLine, two.Giver.Run("vcc roster list"));
            Assert.Contains("trade: 0 on the way", two.Giver.Run("vcc trade list"));
            // The taker still holds its promise in the ledger it saved.
            two.JoinTaker();
            // The taker's ledger, loaded from its saved data, still lists the same id as accepted.
            Assert.Contains("in  " + t + ": accepted from ", two.Taker.Run("vcc trade list"));
        }

        // ---- The refusals and the ledger's rules ----

        [Fact]
        public void TheTradeButtonSaysWhyItCantGo()
        {
            // Runs in the test process's own game, with no linked host. The roster entry's fields
            // are changed directly between checks.
            Play.Fresh();
            RosterEntry boar = Roster.Add("Boar", 2, 1, 0, false, "Meadows");
            // Closes and reopens the Collector each time, so every check reads the Trade reply
            // afresh.
            string Why() => Play.Run("vcc ui close", "/key J", "/click Party", "/click Trade", "/screen");
            try
            {
                // Each refusal is set up alone and then undone, so the next check meets only its
                // own cause.
                boar.locked = true;
                Assert.Contains("Locked: unlock it first (the lock at the top).", Why());
                boar.locked = false;
                Play.Run("vcc summon", "/wait 1");
                Assert.Contains("Recall it first.", Why());
                Play.Run("vcc recall", "/wait 1");
                boar.den = "den";
                Assert.Contains("It's resting at a Breeding Den.", Why());
                boar.den = null;
                // With every other cause cleared, only the lack of a nearby player is left.
                Assert.Contains("Trade Boar to... nobody's near enough.", Why());
                // No refusal ever starts an offer.
                Assert.Null(Trading.Outgoing);
            }
            finally
            {
                // Runs even when an assertion fails, so the next test finds no window open, no
                // companion out and an empty roster.
                Play.Run("vcc ui close", "vcc recall", "vcc roster clear");
            }
        }
    }
}
