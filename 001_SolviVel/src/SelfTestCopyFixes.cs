// The copy fixes, end to end through the real wiring, against in-memory
// brokers. It covers:
// - the position reconciliation: a copy order still on its way is no
//   MISMATCH, and a real difference says why when the bridge knows why (a
//   reject, the settle after a fill, a follower out of a trade on purpose);
// - the copy outcome: what each follower did with each leader move, the Log
//   line and the per-account status row;
// - the per-account selection, and Flatten All.
// Nothing touches a broker.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolviVel.Brokers;

namespace SolviVel;

public static class SelfTestCopyFixes
{
    /// A rig: an engine and n followers, each over its own in-memory broker;
    /// the lines the engine reports go into Heard. settleSeconds is the
    /// ParitySettleSeconds the engine is built with.
    internal static async Task<Rig> StartAsync(CancellationToken ct, List<Task> running,
        int settleSeconds, bool copyNews, params string[] names)
    {
        // A grace of 0 lets a difference be reported at the next tick rather than after the grace.
        // The default grace is 3 s, checked at the end of PositionCheckAsync.
        var rig = new Rig
        {
            Config = new BridgeConfig { ParityGraceSeconds = 0, ParitySettleSeconds = settleSeconds },
            Wire = new BridgeWire()
        };
        // Every line the engine reports is queued in Heard; Lines picks them out by their "type"
        // field as text.
        rig.Wire.Tap = line => rig.Heard.Enqueue(line);
        foreach (var name in names)
        {
            var broker = new HandBroker(name);
            rig.Brokers.Add(broker);
            rig.Followers.Add(new Follower(new FollowerConfig { Name = name, Multiplier = 1 }, broker));
        }
        rig.Engine = new CopyEngine(rig.Config, rig.Followers, rig.Wire)
        {
            // no licensing: this check is about behaviour, not entitlement
            LicensePublicKeyOverride = ""
        };
        // Engine and followers go on the shared running list, so RunAsync's single Cancel stops
        // them and its WhenAll awaits them.
        running.Add(rig.Engine.RunAsync(ct));
        foreach (var follower in rig.Followers)
            running.Add(follower.RunAsync(ct));

        // Everyone connected
        await Until(() => rig.Followers.All(f => f.Usable));
        // A hello followed by snap_end with no snap_position starts the leader flat everywhere.
        // Each follower then lines up with that empty snapshot, which is generation 1.
        rig.Engine.Post(new LeaderMessage
        {
            Type = "hello", Session = "copyfix00000000", Leader = "Sim101", Armed = true, CopyNews = copyNews
        });
        rig.Engine.Post(new LeaderMessage { Type = "snap_end" });
        await Until(() => rig.Engine.LeaderLinked && rig.Followers.All(f => f.ReconciledGeneration >= 1));

        await rig.Ticks(1);
        return rig;
    }

    public static async Task RunAsync(Action<string, bool> check)
    {
        using var cts = new CancellationTokenSource();
        var running = new List<Task>();
        try
        {
            // The sections run one after another on rigs of their own; all share one token and one
            // task list, and earlier rigs keep running until the end.
            await PositionCheckAsync(check, cts.Token, running);
            await CopyNewsAsync(check, cts.Token, running);
            await ExcludedAsync(check, cts.Token, running);
            await FlattenAsync(check, cts.Token, running);
        }
        catch (Exception ex) { check("copy fixes self-test crashed: " + ex, false); }
        // Cancel runs even after a crash, so no rig outlives the self-test.
        cts.Cancel();
        // Wait at most 3 s for the cancelled loops; their exceptions are swallowed, and a task
        // still running after that is left behind.
        try { await Task.WhenAll(running).WaitAsync(TimeSpan.FromSeconds(3)); } catch { }
    }

    /// c1 copy order still on its way is never a MISMATCH; c2 why when the
    /// bridge knows why; c3 a follower out of a trade on purpose is no
    /// MISMATCH; c4 a position the bridge did not trade is a MISMATCH for
    /// sure.
    private static async Task PositionCheckAsync(Action<string, bool> check, CancellationToken ct, List<Task> running)
    {
        var rig = await StartAsync(ct, running, settleSeconds: 0, copyNews: true, "P-A");
        var follower = rig.F("P-A");
        var broker = rig.B("P-A");

        // c1: the leader goes Long 2 and the order has not filled yet: 0
        // against +2 is NOT a MISMATCH
        rig.Lead(2);
        await Until(() => broker.Placed.Count == 1);
        await rig.Ticks(3);
        check("c1: a copy order still on its way is never a MISMATCH (the leader +2, the order not filled yet, the account 0)",
            follower.ParityWarning == "" && !follower.Headline.Contains("MISMATCH") && follower.ViewOf("NQZ6").InFlight);

        // ...and once it filled and the account says so, all is well
        broker.Fill(broker.LastId, 20000.25, moveAccount: false);
        await Until(() => follower.Holding("NQZ6") == 2 && !follower.HasOrdersInFlight);
        broker.Move("NQZ6", 2);
        await rig.Ticks(2);
        check("...and once it filled and the account says so, all is well", follower.ParityWarning == "");

        // c2 a real MISMATCH says why when the bridge knows why: an entry it
        // placed was rejected (the order's own reason)
        rig.Lead(0);
        await Until(() => broker.Placed.Count == 2);
        broker.Fill(broker.LastId, 20010.50);     // the account is flat, as the exit said
        await Until(() => follower.Holding("NQZ6") == 0 && !follower.HasOrdersInFlight);
        rig.Lead(2);                              // a fresh entry
        await Until(() => broker.Placed.Count == 3);
        // A reject leaves the account at 0 while the leader is +2: the real difference c2 expects
        // to be explained.
        broker.Reject(broker.LastId, "Order rejected: risk limit reached for this account");
        await Until(() => !follower.HasOrdersInFlight && !follower.InStep("NQZ6"));
        await rig.Ticks(3);
        check("c2: a real MISMATCH says why when the bridge knows it (\"NQZ6: expected +2, has 0: the copy entry REJECTED: <the broker's reason>\")",
            follower.ParityWarning.StartsWith("NQZ6: expected +2, has 0: the copy entry REJECTED: Order rejected: risk limit reached", StringComparison.Ordinal)
            && follower.Headline.StartsWith("MISMATCH NQZ6: expected +2", StringComparison.Ordinal));

        // ...and it clears once the leader is flat again
        rig.Lead(0);
        await Until(() => follower.InStep("NQZ6"));
        await rig.Ticks(2);
        check("...and it clears once the leader is flat again", follower.ParityWarning == "");

        // c3: copying paused when the leader enters: excluded, not a MISMATCH
        // for holding nothing while the leader is long
        rig.Engine.Post(new LeaderMessage { Type = "armed", Armed = false });
        await Task.Delay(50);
        rig.Lead(1);
        await Until(() => !follower.InStep("NQZ6"));
        rig.Engine.Post(new LeaderMessage { Type = "armed", Armed = true });
        await rig.Ticks(3);
        // Placed stays at three (c1's entry, c2's exit and rejected entry), so nothing was sent
        // while copying was paused.
        check("c3: a follower out of a trade on purpose (copying was PAUSED when the leader entered) is no MISMATCH; its row says why it is out",
            follower.ParityWarning == "" && broker.Placed.Count == 3
            && follower.Headline.Contains("not copying NQZ6 until the leader is flat there (copying was PAUSED (the COPYING light) when the leader moved)"));

        // c4: a position the bridge did not trade (someone traded at the
        // broker directly)
        rig.Lead(0);
        await Until(() => follower.InStep("NQZ6"));
        // Set changes the account with no order at all, so the bridge's own fills stay at 0.
        broker.Set("NQZ6", 1);
        await rig.Ticks(3);
        check("c4: a position the bridge did not trade is a real MISMATCH, said as such (\"...: the bridge's own orders filled 0 here: the rest (+1) was traded outside the bridge ...\")",
            follower.ParityWarning.StartsWith("NQZ6: expected 0, has +1: the bridge's own orders filled 0 here: the rest (+1) was traded outside the bridge", StringComparison.Ordinal));
        broker.Set("NQZ6", 0);
        await rig.Ticks(2);
        check("...and clears at once when it is closed (no settle before clearing)",
            follower.ParityWarning == "");

        // c5: while the account's positions are not known, nothing is
        // compared
        broker.Set("NQZ6", 1);
        await rig.Ticks(3);
        var flagged = follower.ParityWarning.Length > 0;
        broker.Known = false;
        await rig.Ticks(3);
        check("c5: while the account's positions are not known (Rithmic's PnL connection down), nothing is compared and a MISMATCH said before is dropped",
            flagged && follower.ParityWarning == "");
        // Restore the account so the next case starts known and flat.
        broker.Known = true;
        broker.Set("NQZ6", 0);
        await rig.Ticks(2);

        // c6: until a follower has caught up with the leader's positions
        // since connecting (a reconnect makes its queue busy), its positions
        // are not compared
        var busy = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The follower's queue is blocked behind busy.Task, so the snapshot that follows cannot be
        // lined up until SetResult.
        follower.Post(_ => busy.Task);             // a long step in front
        rig.Engine.Post(new LeaderMessage
        {
            Type = "hello", Session = "copyfix00000000", Leader = "Sim101", Armed = true, CopyNews = true
        });
        rig.Engine.Post(new LeaderMessage { Type = "snap_position", Ts = DateTime.UtcNow.ToString("o"),
            Account = "Sim101", Instrument = "NQ 12-26", Root = "NQ", Expiry = "2026-12",
            MarketPosition = "Long", Qty = 3 });
        rig.Engine.Post(new LeaderMessage { Type = "snap_end" });
        await Until(() => rig.Engine.LeaderLinked);
        broker.Set("NQZ6", 1);                     // a trade the bridge did not place
        await rig.Ticks(3);
        check("c6: a follower that has not lined up with the snapshot yet (its queue busy after a reconnect) is not compared",
            follower.ParityWarning == "" && follower.ReconciledGeneration < 2);
        busy.SetResult();
        await Until(() => follower.ReconciledGeneration >= 2);
        broker.Set("NQZ6", 0);
        rig.Lead(0);
        await Until(() => follower.InStep("NQZ6"));
        await rig.Ticks(2);

        // c7: a copy order still on its way past SlowOrderSeconds is said in
        // the row, never as a MISMATCH
        var slowBefore = CopyEngine.SlowOrderSeconds;
        CopyEngine.SlowOrderSeconds = 1;
        try
        {
            rig.Lead(1);
            await Until(() => follower.HasOrdersInFlight);
            // 1100 ms puts the order past the 1 s SlowOrderSeconds.
            await Task.Delay(1100);
            await rig.Ticks(2);
            check("c7: a copy order on its way longer than a market order takes is said in the row (\"a copy order in NQZ6 sent 1.1 s ago has no fill reported yet\"), never as a MISMATCH",
                follower.ParityWarning == "" && follower.Headline.StartsWith("a copy order in NQZ6 sent ", StringComparison.Ordinal)
                && follower.Headline.Contains("has no fill reported yet"));

            // ...but a down connection's own story always wins, and the note
            // goes once the order filled
            broker.Connected = false;
            await rig.Ticks(2);
            check("...a follower whose connection drops meanwhile says its connection's state, not that stale note (the check skips it while it cannot trade)",
                follower.Headline == broker.DownNote);
            broker.Connected = true;
            await rig.Ticks(2);
            broker.Fill(broker.LastId, 20001, moveAccount: true);
            await Until(() => !follower.HasOrdersInFlight);
            await rig.Ticks(2);
            check("...and the note goes once it filled", !follower.Headline.Contains("no fill reported"));
        }
        finally { CopyEngine.SlowOrderSeconds = slowBefore; }

        rig.Lead(0);
        // The c1 entry, the c2 exit and rejected entry, the c7 entry and this exit make five. The
        // check is ">=" and does not ask for exactly five.
        await Until(() => broker.Placed.Count >= 5);
        broker.Fill(broker.LastId, 20002, moveAccount: true);
        await Until(() => follower.Holding("NQZ6") == 0 && !follower.HasOrdersInFlight);

        // c8: the account reports the fill 0.5 s AFTER the order filled: the
        // settle rides over the gap, while a real difference is still said
        // once the settle is over
        rig = await StartAsync(ct, running, settleSeconds: 1, copyNews: true, "P-S");
        follower = rig.F("P-S");
        broker = rig.B("P-S");
        rig.Lead(2);
        await Until(() => broker.Placed.Count == 1);
        // moveAccount false leaves the bridge's books at +2 while the account still says 0; that
        // gap is what the settle must ride over.
        broker.Fill(broker.LastId, 20000, moveAccount: false);   // the bridge's own books: filled +2
        await Until(() => follower.Holding("NQZ6") == 2 && !follower.HasOrdersInFlight);
        var watch = Stopwatch.StartNew();
        var everFlagged = false;
        // About 1.6 s of ticks, some 50 ms apart, against a 1 s settle. The account catches up at
        // +0.5 s, inside the settle, and the warning is sampled on every pass.
        while (watch.ElapsedMilliseconds < 1600)
        {
            // The ContainsKey test makes the catch-up happen once: after Move the key exists with
            // +2.
            if (watch.ElapsedMilliseconds >= 500 && !broker.Positions().ContainsKey("NQZ6"))
                broker.Move("NQZ6", 2);                   // the account catches up at +0.5 s
            rig.Engine.Post(new LeaderMessage { Type = "_tick" });
            await Task.Delay(50);
            everFlagged |= follower.ParityWarning.Length > 0;
        }
        check("c8: a fill the account reports 0.5 s late is no MISMATCH inside the settle after the fill (paritySettleSeconds)",
            !everFlagged && follower.ParityWarning == "");

        // ...while a real difference is still said once the settle is over
        broker.Set("NQZ6", 0);
        // Ticks on each pass until the warning appears, allowing up to 3 s for the 1 s settle to
        // run out.
        var flaggedLate = await Until(async () =>
        {
            await rig.Ticks(1);
            return follower.ParityWarning.Contains("NQZ6: expected +2, has 0");
        }, timeoutMs: 3_000);
        check("...while a real difference is still said once the settle is over", flaggedLate);

        // ...and it clears the moment the account is right again (the settle
        // only ever holds a MISMATCH BACK, never its clearing)
        broker.Set("NQZ6", 2);
        // One tick is enough, because the settle only delays raising a MISMATCH, never clearing
        // one.
        await rig.Ticks(1);
        check("...and a MISMATCH clears the moment the account is right again (the settle only ever holds a MISMATCH back, never its clearing)",
            follower.ParityWarning == "");

        // the defaults
        check("the default settle is 10 s (bridge.json paritySettleSeconds; the grace of 3 s counts after it)",
            new BridgeConfig().ParitySettleSeconds == 10 && new BridgeConfig().ParityGraceSeconds == 3);
    }

    /// n1 the copy outcome goes in the row and the Log (one line per copy
    /// outcome; sent and waiting and part fills are the row's only), n2
    /// carried in f_status, n3 an order the broker refuses says NOT filled
    /// with the broker's own words, n4 a leader move a follower could not
    /// take because it was not connected is said.
    private static async Task CopyNewsAsync(Action<string, bool> check, CancellationToken ct, List<Task> running)
    {
        var rig = await StartAsync(ct, running, settleSeconds: 0, copyNews: true, "N-A");
        var follower = rig.F("N-A");
        var broker = rig.B("N-A");

        rig.Lead(2);
        await Until(() => broker.Placed.Count == 1);
        await Until(() => follower.LastCopy?.Kind == "wait");
        var waiting = follower.LastCopy!.Text == "Buy 2 NQZ6 entry sent at market, waiting for the fill";
        // Filling 1 of 2 keeps the order open, so the row shows a part fill and waits for the
        // rest.
        broker.Fill(broker.LastId, 20000.25, qty: 1, moveAccount: true);     // part filled
        await Until(() => follower.LastCopy?.Text.Contains("1 of 2 filled") ?? false);
        var partial = follower.LastCopy!.Kind == "wait"
            && follower.LastCopy.Text == "Buy 2 NQZ6 entry: 1 of 2 filled so far @ 20000.25, waiting for the rest";
        broker.Fill(broker.LastId, 20000.50, moveAccount: true);             // the rest
        await Until(() => follower.LastCopy?.Kind == "ok");
        var c = follower.LastCopy!;
        check("n1: each copy's outcome is kept for the follower's row: sent and waiting, a part filled, then filled qty @ the average price, how long it took from the order and from the leader's move",
            waiting && partial
            && c.Text.StartsWith("Buy 2 NQZ6 entry: filled 2 @ 20000.5 in ", StringComparison.Ordinal)
            && c.Text.Contains(" after the leader"));
        // Only the final outcome is logged: the wait and part-fill states never produce an f_copy
        // line.
        await Until(() => rig.Lines("f_copy").Any());
        var copyLines = rig.Lines("f_copy").ToArray();
        check("...and the window's Log gets ONE line for it (f_copy: name, symbol, kind ok, the same words, the time); waiting and part fills are the row's only",
            copyLines.Length == 1 && copyLines[0].Contains("\"name\":\"N-A\"") && copyLines[0].Contains("\"kind\":\"ok\"")
            && copyLines[0].Contains("\"symbol\":\"NQZ6\"") && copyLines[0].Contains("filled 2 @ 20000.5 in ")
            && copyLines[0].Contains("\"at\":\""));

        // n2: the last copy rides along in f_status (last, lastKind, lastAt),
        // with whether it is selected and what was copied
        var selectedLine = rig.Engine.StatusLines().First(l => l.Name == "N-A").Json;
        check("n2: f_status carries the last copy (last, lastKind, lastAt), whether it is selected, and what the bridge's own orders hold (copied)",
            selectedLine.Contains("\"last\":\"Buy 2 NQZ6 entry: filled 2 @ 20000.5 in ")
            && selectedLine.Contains("\"lastKind\":\"ok\"")
            && selectedLine.Contains("\"lastAt\":\"")
            && selectedLine.Contains("\"selected\":true")
            && selectedLine.Contains("\"copied\":\"NQZ6:+2\""));

        // n3: the broker refuses: NOT filled with the broker's words
        rig.Lead(0);
        await Until(() => broker.Placed.Count == 2);
        broker.Fill(broker.LastId, 20004, moveAccount: true);                // the exit that closed NQZ6:+2
        await Until(() => follower.Holding("NQZ6") == 0 && !follower.HasOrdersInFlight);
        rig.Lead(1);                                                         // a fresh entry
        await Until(() => broker.Placed.Count == 3);
        broker.Reject(broker.LastId, "Market is closed");
        await Until(() => follower.LastCopy?.Kind == "fail");
        check("n3: an order the broker refuses says NOT filled with the broker's own words, in the row and as one Log line (kind fail)",
            follower.LastCopy!.Text == "Buy 1 NQZ6 entry: NOT filled: REJECTED: Market is closed"
            && await Until(() => rig.Lines("f_copy").Any(l => l.Contains("\"kind\":\"fail\"")
                && l.Contains("NOT filled: REJECTED: Market is closed"))));

        // n4: the follower's connection is down: the leader goes long and a
        // copy has nowhere to go: said with why, in the row and the Log
        rig.Lead(0);
        await Until(() => follower.InStep("NQZ6"));
        broker.Connected = false;
        broker.DownNote = "Rithmic connection is down: reconnecting";
        rig.Lead(2);
        await Until(() => follower.LastCopy?.Text.Contains("NOT copied") ?? false);
        var missed = follower.LastCopy!;
        check("n4: a leader move a follower could not take because it was not connected is said, with why (never silent)",
            missed.Kind == "fail"
            && missed.Text.Contains("NOT copied: not connected when the leader moved (Rithmic connection is down: reconnecting)")
            && await Until(() => rig.Lines("f_copy").Any(l => l.Contains("not connected when the leader moved"))));
        // n4 continued: the leader's EXIT while that follower is still down,
        // which has nothing to close (it never held the entry), is no failed
        // copy
        { rig.Lead(0); await Task.Delay(150); await rig.Ticks(1); }
        check("...but the leader's exit while it is still down, holding nothing there through the bridge, is no failed copy (nothing to copy): one line, not two",
            rig.Lines("f_copy").Count(l => l.Contains("not connected when the leader moved")) == 1
            && follower.LastCopy!.Text.StartsWith("NQZ6: the leader went +2: NOT copied")
            && follower.MissedWhileDown);
        broker.Connected = true;
        await rig.Ticks(3);

        // n5: an add-on with no copyNews in its hello gets no f_copy line
        // while f_status still flows
        rig = await StartAsync(ct, running, 0, copyNews: false, "N-OLD");
        var old = rig.B("N-OLD");
        rig.Lead(1);
        await Until(() => old.Placed.Count == 1);
        old.Fill(old.LastId, 20000, moveAccount: true);
        await Until(() => rig.F("N-OLD").LastCopy?.Kind == "ok");
        // Give a stray f_copy line time to appear before asserting there is none.
        await Task.Delay(100);
        check("n5: an add-on from before 21 Oct 2026 (no copyNews in its hello) gets no f_copy line; f_status still carries the last copy",
            !rig.Lines("f_copy").Any()
            && rig.Engine.StatusLines().First().Json.Contains("\"lastKind\":\"ok\""));

        // n6: a copy whose size works out to ZERO contracts says so in the
        // row
        var tiny = new HandBroker("N-TINY");
        var ft = new Follower(new FollowerConfig { Name = "N-TINY", Multiplier = 0.3 }, tiny);
        running.Add(ft.RunAsync(ct));
        await Until(() => ft.Usable);
        ft.Post(token => ft.Reconcile(new Dictionary<string, LeaderPosition>(), 5, token));
        await Until(() => ft.ReconciledGeneration == 5);
        ft.Post(token => ft.OnLeaderPosition(new LeaderPosition("NQZ6", "CME", "NQ 12-26", 1, default), 5, "test", token));
        await Until(() => ft.LastCopy is not null);
        // x0.3 of a leader position of 1 is 0.3 of a contract, which the check expects to come out
        // as 0 contracts and no order.
        check("n6: a copy whose size works out to 0 contracts (x0.3 of 1) is said in the row: nothing to copy",
            ft.LastCopy?.Kind == "note" && ft.LastCopy.Text.Contains("nothing to copy: this account's size works out to 0 contracts")
            && tiny.Placed.Count == 0);

        // n7: a follower whose account is the leader's own never copies: no
        // NOT-copied line at the leader's moves and never an order into the
        // leader's account, while the other follower copies as always
        {
            var wireLine = new BridgeWire();
            var heardLine = new ConcurrentQueue<string>();
            wireLine.Tap = l => heardLine.Enqueue(l);
            // Every line the NinjaTrader sessions send lands in the same queue as the engine's
            // reports, so one queue shows both commands and reports.
            Task<bool> SendLine(string line, CancellationToken token)
            { heardLine.Enqueue(line); return Task.FromResult(true); }

            var leadConfig = new FollowerConfig { Name = "NT-LEADS", Broker = "ninjatrader",
                Account = "Sim101", Multiplier = 1 };
            var copyConfig = new FollowerConfig { Name = "NT-COPIES", Broker = "ninjatrader",
                Account = "APEX-9", Multiplier = 1 };
            var fLead = new Follower(leadConfig, new Brokers.NtBrokerSession(leadConfig, SendLine, () => true));
            var fOk = new Follower(copyConfig, new Brokers.NtBrokerSession(copyConfig, SendLine, () => true));
            var leadEngine = new CopyEngine(new BridgeConfig { ParityGraceSeconds = 0, ParitySettleSeconds = 0 },
                new List<Follower> { fLead, fOk }, wireLine) { LicensePublicKeyOverride = "" };
            running.Add(leadEngine.RunAsync(ct));
            running.Add(fLead.RunAsync(ct));
            running.Add(fOk.RunAsync(ct));
            leadEngine.Post(new LeaderMessage { Type = "hello", Session = "copyfixlead00000",
                Leader = "Sim101", Armed = true, CopyNews = true });
            leadEngine.Post(new LeaderMessage { Type = "snap_end" });
            // The watch ends only for APEX-9; Sim101 is the leader's own account, which NT-LEADS
            // is configured on.
            leadEngine.Post(new LeaderMessage { Type = "f_watch_end", Account = "APEX-9" });
            await Until(() => fOk.Usable && fOk.ReconciledGeneration >= 1
                              && fLead.Broker.StatusNote.Contains("is a leader"));
            leadEngine.Post(new LeaderMessage { Type = "position", Ts = DateTime.UtcNow.ToString("o"),
                Account = "Sim101", Instrument = "NQ 12-26", Root = "NQ", Expiry = "2026-12",
                MarketPosition = "Long", Qty = 1 });
            // APEX-9's order is the sign the leader's move was handled; the pause after it lets
            // any step for NT-LEADS run before the check.
            await Until(() => heardLine.Any(l => l.Contains("\"type\":\"cmd_place\"")
                                                 && l.Contains("APEX-9")));
            await Task.Delay(150);   // let any stray step settle
            check("n7: a follower whose account is the leader (rule 2: it never copies) gets no \"NOT copied\" line at each of the leader's moves; the other follower copies as always",
                !heardLine.Any(l => l.Contains("\"type\":\"f_copy\"") && l.Contains("NT-LEADS"))
                && fLead.LastCopy == null && fLead.MissedWhileDown
                && !heardLine.Any(l => l.Contains("\"type\":\"cmd_place\"")
                                       && l.Contains("\"account\":\"Sim101\"")));   // never a copy into the leader's account
        }
    }

    /// The per-account selection: a follower NOT ticked does nothing at the
    /// leader's moves (also while copying is PAUSED): no copy outcome, no
    /// "not copying" note, no Log line, and f_status says it is not
    /// selected; ticked during a trade it does not jump in half way and says
    /// why; after a reconnect a ticked follower that does not join the
    /// leader's trade says so once.
    private static async Task ExcludedAsync(Action<string, bool> check, CancellationToken ct, List<Task> running)
    {
        var rig = await StartAsync(ct, running, 0, true, "X-ON", "X-OFF");
        var seenOn = rig.F("X-ON");
        var seenOff = rig.F("X-OFF");

        // while copying is PAUSED: the account that is not ticked is quiet
        // (excluded), the one that is ticked says it is not copying yet
        await rig.Plan("X-ON|1|1;X-OFF|0|1");
        rig.Engine.Post(new LeaderMessage { Type = "armed", Armed = false });
        await rig.Ticks();
        check("a1: while copying is PAUSED, an account that is not ticked does not say \"copying is PAUSED\" (it is simply excluded from the copy); a ticked one does",
            !seenOff.Headline.Contains("PAUSED", StringComparison.OrdinalIgnoreCase)
            && seenOn.Headline == "not copying yet: NinjaTrader is starting or not linked"
            && seenOff.Excluded && !seenOn.Excluded
            && !seenOff.Selected && seenOn.Selected);
        var offStatus = rig.Engine.StatusLines().First(l => l.Name == "X-OFF").Json;
        check("...and its f_status says so to the add-on: selected false, nothing copied, no warning",
            offStatus.Contains("\"selected\":false") && offStatus.Contains("\"copied\":\"\"") && offStatus.Contains("\"warn\":\"\""));

        // back on: the leader enters: the account that is not ticked sends
        // nothing and says nothing (no copy outcome, no Log line), the one
        // that is ticked trades as ever
        rig.Engine.Post(new LeaderMessage { Type = "armed", Armed = true });
        rig.Lead(1);
        await Until(() => rig.B("X-ON").Placed.Count == 1);
        // The pause and ticks give X-OFF time to produce anything it would, before asserting it
        // produced nothing.
        await Task.Delay(100);
        await rig.Ticks();
        check("a2: the leader enters: the account that is not ticked sends nothing and says nothing (no \"not copying\" note, no copy outcome)",
            rig.B("X-OFF").Placed.Count == 0
            && seenOff.Headline == "" && seenOff.LastCopy == null
            && !rig.Lines("f_copy").Any(l => l.Contains("X-OFF")));

        // ticked DURING that trade: the account does not jump in half way,
        // and now SAYS why
        await rig.Plan("X-ON|1|1;X-OFF|1|1");
        await rig.Ticks();
        check("...ticked during that trade, it does not jump in half way, and now says why: \"not copying NQZ6 until the leader is flat there (it was not ticked in Quataro when the leader's trade started)\"",
            rig.B("X-OFF").Placed.Count == 0
            && seenOff.Headline == "not copying NQZ6 until the leader is flat there (it was not ticked in Quataro when the leader's trade started)");

        // the leader exits: only the account in the trade copies the exit
        rig.B("X-ON").Fill(rig.B("X-ON").LastId, 20000, moveAccount: true);
        rig.Lead(0);
        await Until(() => rig.B("X-ON").Placed.Count == 2);
        rig.B("X-ON").Fill(rig.B("X-ON").LastId, 20001, moveAccount: true);
        // X-OFF is in step because it never held NQZ6.
        await Until(() => rig.F("X-ON").Holding("NQZ6") == 0 && rig.F("X-OFF").InStep("NQZ6"));

        // untick the OTHER account, then a reconnect while the leader holds
        // GC +1: the ticked one says once that it does not join; the
        // unticked one says nothing
        await rig.Plan("X-ON|1|1;X-OFF|0|1");
        await rig.Ticks(1);
        // Generations, X-OFF's last copy and its Log line count are taken before the reconnect, so
        // afterwards "said nothing" can be shown as nothing changed.
        var genOn = rig.F("X-ON").ReconciledGeneration;
        var genOff = rig.F("X-OFF").ReconciledGeneration;
        var offCopyBefore = seenOff.LastCopy;
        var offLines = rig.Lines("f_copy").Count(l => l.Contains("X-OFF"));
        // Same session as StartAsync, with a snapshot holding GC +1, so both followers line up
        // again with a position they did not trade.
        rig.Engine.Post(new LeaderMessage { Type = "hello", Session = "copyfix00000000",
            Leader = "Sim101", Armed = true, CopyNews = true });
        rig.Engine.Post(new LeaderMessage { Type = "snap_position", Ts = DateTime.UtcNow.ToString("o"),
            Account = "Sim101", Instrument = "GC 12-26", Root = "GC", Expiry = "2026-12",
            MarketPosition = "Long", Qty = 1 });
        rig.Engine.Post(new LeaderMessage { Type = "snap_end" });
        await Until(() => rig.F("X-ON").ReconciledGeneration > genOn
                          && rig.F("X-OFF").ReconciledGeneration > genOff
                          && rig.F("X-ON").LastCopy?.Kind == "note");
        await rig.Ticks();
        check("a3: lining up after a reconnect while the leader holds +1, a ticked account that does not join that trade says so once (row and Log: \"not copied: the leader's position changed while this follower was not lined up\")",
            rig.F("X-ON").LastCopy?.Kind == "note"
            && rig.F("X-ON").LastCopy!.Text.StartsWith("GCZ6: the leader holds +1: not copied: the leader's position changed while this follower was not lined up", StringComparison.Ordinal)
            && await Until(() => rig.Lines("f_copy").Any(l => l.Contains("X-ON")
                && l.Contains("the leader holds +1: not copied")))
            && rig.B("X-ON").Placed.Count == 2);
        check("...while the account that is not ticked says nothing at all (no copy outcome, no Log line, no \"not copying\" note)",
            ReferenceEquals(rig.F("X-OFF").LastCopy, offCopyBefore)
            && rig.Lines("f_copy").Count(l => l.Contains("X-OFF")) == offLines
            && rig.F("X-OFF").Headline == ""
            && rig.B("X-OFF").Placed.Count == 0);

        // the leader goes flat in GC: both accounts line up again
        rig.Lead(0, "GC");
        await Until(() => rig.F("X-ON").InStep("GCZ6") && rig.F("X-OFF").InStep("GCZ6"));
    }

    /// Flatten All flattens an account selected in Quataro and one not
    /// ticked any more that holds a copied trade, leaves an account that is
    /// not ticked and holds nothing through the bridge alone, says when a
    /// selected account is not connected; a NinjaTrader follower the add-on
    /// left alone keeps its copied trade.
    private static async Task FlattenAsync(Action<string, bool> check, CancellationToken ct, List<Task> running)
    {
        var rig = await StartAsync(ct, running, 0, true, "F-SEL", "F-ALONE", "F-HELD", "F-DOWN");
        // An empty string when no report exists makes the Contains checks fail instead of
        // throwing.
        string Report(string name) =>
            rig.Lines("flatten_report").FirstOrDefault(l => l.Contains("\"name\":\"" + name + "\"")) ?? "";
        await rig.Plan("F-SEL|1|1;F-ALONE|0|1;F-HELD|1|1;F-DOWN|1|1");

        // a copied trade: the three selected accounts hold NQZ6:+1 through
        // the bridge
        rig.Lead(1);
        await Until(() => rig.B("F-SEL").Placed.Count == 1 && rig.B("F-HELD").Placed.Count == 1
                          && rig.B("F-DOWN").Placed.Count == 1);
        foreach (var name in new[] { "F-SEL", "F-HELD", "F-DOWN" })
            rig.B(name).Fill(rig.B(name).LastId, 20000);
        await Until(() => rig.F("F-HELD").Holding("NQZ6") == 1 && rig.F("F-DOWN").Holding("NQZ6") == 1);

        // the plan changes ahead of the flatten: F-HELD goes off (it still
        // holds a trade through the bridge), F-ALONE never goes on
        await rig.Plan("F-SEL|1|1;F-ALONE|0|1;F-HELD|0|1;F-DOWN|1|1");
        rig.B("F-ALONE").Set("GCZ6", 3);     // a trade of its own, at the broker
        rig.B("F-DOWN").Connected = false;   // one of the selected accounts is not connected

        rig.Engine.Post(new LeaderMessage { Type = "flatten_all" });
        // One flatten_report per follower, four in all.
        await Until(() => rig.Lines("flatten_report").Count() >= 4);

        check("b1: Flatten All flattens an account selected in Quataro (ticked On) and one not ticked any more that holds a copied trade",
            rig.B("F-SEL").Flattens == 1
            && rig.B("F-HELD").Flattens == 1
            && Report("F-SEL").Contains("\"kind\":\"flattened\"") && Report("F-HELD").Contains("\"kind\":\"flattened\"")
            && Report("F-HELD").Contains("holds a copied trade: NQZ6:+1"));
        check("...and leaves an account that is not ticked and holds nothing through the bridge completely alone (no close, no cancel): \"not selected in Quataro, left alone\"",
            rig.B("F-ALONE").Flattens == 0 && rig.B("F-ALONE").Positions()["GCZ6"] == 3
            && Report("F-ALONE").Contains("\"kind\":\"alone\"")
            && Report("F-ALONE").Contains("not selected in Quataro, left alone"));
        check("...a selected account that is not connected is NOT flattened, and said so (check this account)",
            rig.B("F-DOWN").Flattens == 0 && Report("F-DOWN").Contains("\"kind\":\"failed\"")
            && Report("F-DOWN").Contains("NOT flattened: not connected"));

        // --- NinjaTrader followers the add-on flattens itself ---
        var wire = new BridgeWire();
        var heard = new ConcurrentQueue<string>();
        wire.Tap = l => heard.Enqueue(l);
        Task<bool> Send(string line, CancellationToken c) { heard.Enqueue(line); return Task.FromResult(true); }
        var heldConfig = new FollowerConfig { Name = "NT-HELD", Broker = "ninjatrader", Account = "APEX-1", Multiplier = 1 };
        var aloneConfig = new FollowerConfig { Name = "NT-ALONE", Broker = "ninjatrader", Account = "APEX-2", Multiplier = 1 };
        var heldFollower = new Follower(heldConfig, new Brokers.NtBrokerSession(heldConfig, Send, () => true));
        var aloneFollower = new Follower(aloneConfig, new Brokers.NtBrokerSession(aloneConfig, Send, () => true));
        var config = new BridgeConfig { ParityGraceSeconds = 0, ParitySettleSeconds = 0 };
        config.Copy.Add(new CopyPlanConfig { Root = "*", Followers = CopyPlanConfig.DecodeFollowers("NT-HELD|1|1;NT-ALONE|0|1") });
        var engine = new CopyEngine(config, new List<Follower> { heldFollower, aloneFollower }, wire) { LicensePublicKeyOverride = "" };
        running.Add(engine.RunAsync(ct));
        running.Add(heldFollower.RunAsync(ct));
        running.Add(aloneFollower.RunAsync(ct));
        engine.Post(new LeaderMessage { Type = "hello", Session = "copyfixnt0000000", Leader = "Sim101", Armed = true, CopyNews = true });
        engine.Post(new LeaderMessage { Type = "snap_end" });
        foreach (var account in new[] { "APEX-1", "APEX-2" })
            engine.Post(new LeaderMessage { Type = "f_watch_end", Account = account });
        await Until(() => heldFollower.Usable && aloneFollower.Usable && heldFollower.ReconciledGeneration >= 1 && aloneFollower.ReconciledGeneration >= 1);
        engine.Post(new LeaderMessage { Type = "position", Ts = DateTime.UtcNow.ToString("o"), Account = "Sim101",
            Instrument = "NQ 12-26", Root = "NQ", Expiry = "2026-12", MarketPosition = "Long", Qty = 1 });
        await Until(() => heard.Any(l => l.Contains("\"type\":\"cmd_place\"") && l.Contains("APEX-1")));
        // The client tag is taken from the JSON line: the text between "tag":" and the next quote.
        // Reporting f_order with that tag makes the fill APEX-1's copied trade.
        var copyTag = heard.First(l => l.Contains("\"type\":\"cmd_place\"") && l.Contains("APEX-1"))
                           .Split("\"tag\":\"")[1].Split('"')[0];
        engine.Post(new LeaderMessage { Type = "f_order", Account = "APEX-1", Tag = copyTag, Root = "NQ", Expiry = "2026-12",
            Action = "Buy", OrderType = "Market", Qty = 1, Filled = 1, AvgFill = 20000, State = "Filled" });
        await Until(() => heldFollower.Holding("NQZ6") == 1);

        // The plan object is changed in place, and _plan_changed tells the engine to read it
        // again.
        config.Copy[0].Followers = CopyPlanConfig.DecodeFollowers("NT-HELD|0|1;NT-ALONE|0|1");
        engine.Post(new LeaderMessage { Type = "_plan_changed" });
        engine.Post(new LeaderMessage { Type = "flatten_all" });
        // This plays the add-on's answer for APEX-2: skipped, left alone.
        engine.Post(new LeaderMessage { Type = "flatten_result", Account = "APEX-2", Ok = false, Skipped = true,
            Error = "not selected in Quataro, left alone" });
        await Task.Delay(100);
        check("b2: a NinjaTrader follower that is not selected and holds nothing is left alone by the bridge too, and still gets its flatten_ack (the add-on never waits 30 s for one)",
            await Until(() => heard.Any(l => l.Contains("\"type\":\"flatten_ack\"") && l.Contains("APEX-2")))
            && !heard.Any(l => l.Contains("\"type\":\"flatten_report\"") && l.Contains("NT-ALONE")));

        engine.Post(new LeaderMessage { Type = "flatten_result", Account = "APEX-1", Ok = false, Skipped = true,
            Error = "not selected in Quataro, left alone" });
        check("b3: a NinjaTrader follower the add-on left alone while the bridge holds a copied trade there keeps its count (the trade follows the leader out), and the window's Log is told so",
            await Until(() => heard.Any(l => l.Contains("\"type\":\"flatten_report\"") && l.Contains("NT-HELD") && l.Contains("\"kind\":\"kept\"")))
            && heldFollower.CopiedText == "NQZ6:+1" && heldFollower.Warning == "");

        // the trade closes at the leader; a new one is never opened
        engine.Post(new LeaderMessage { Type = "position", Ts = DateTime.UtcNow.ToString("o"), Account = "Sim101",
            Instrument = "NQ 12-26", Root = "NQ", Expiry = "2026-12", MarketPosition = "Flat", Qty = 0 });
        // Exactly one exit for APEX-1, and after 200 ms two orders in all: the entry and the exit
        // sent on unticking. The leader going flat adds none.
        check("...its copied trade was closed at once when it was unticked (one exit), and the leader going flat sends nothing more",
            await Until(() => heard.Count(l => l.Contains("\"type\":\"cmd_place\"") && l.Contains("APEX-1")
                                                && l.Contains("\"exit\":true")) == 1)
            && await Task.Delay(200).ContinueWith(
                _ => heard.Count(l => l.Contains("\"type\":\"cmd_place\"") && l.Contains("APEX-1")) == 2));
    }

    /// A broker for the copy-fix checks: places fill when Fill is called;
    /// the account's net moves with the fills (moveAccount = false fakes a
    /// fill the account reports late) or on Move/Set directly (a trade the
    /// bridge did not place). Reject fails an order with the given reason;
    /// Connected false makes the account unusable (the connection is down).
    internal sealed class HandBroker : IBrokerSession, IArmable
    {
        private readonly object gate = new();
        private readonly Dictionary<string, OrderRequest> open = new();
        private readonly Dictionary<string, int> account = new();
        /// <summary>How much of each order has filled so far, so a later Fill moves the account by the rest only.</summary>
        private readonly Dictionary<string, int> filledSoFar = new();
        private volatile bool armed = true;
        private int next;
        public int Flattens;
        public volatile bool FlattenFails;
        public volatile bool Connected = true, Known = true;
        public volatile string DownNote = "Rithmic connection is down";
        public List<OrderRequest> Placed { get; } = new();
        public HandBroker(string name) { Name = name; }
        public string Name { get; }
        public bool IsConnected => Connected;
        /// <summary>
        /// New orders need both armed and connected; IsConnected alone ignores arming.
        /// </summary>
        public bool AcceptsNewOrders => armed && Connected;
        public event Action<BrokerOrder>? OrderChanged;
        public bool RequiresExchange => false;
        /// <summary>
        /// A down connection's note takes precedence over the arming note; with both fine there is
        /// no note.
        /// </summary>
        public string StatusNote => NoteWithoutArming.Length > 0
            ? NoteWithoutArming
            : !armed ? "not copying yet: NinjaTrader is starting or not linked" : "";
        public string NoteWithoutArming => !Connected ? DownNote : "";
        public bool PositionsKnown => Known;
        public string LastId => "H" + next;
        public bool Armed => armed;
        public void SetArmed(bool value) => armed = value;
        public Task ConnectAsync(CancellationToken ct) => Task.CompletedTask;

        public Task<string> PlaceAsync(OrderRequest r, CancellationToken ct)
        {
            lock (gate)
            {
                // Pre-increment makes the first id "H1", and LastId is always the id of the latest
                // order placed.
                var id = "H" + ++next;
                Placed.Add(r);
                open[id] = r;
                return Task.FromResult(id);
            }
        }

        /// Fills an open order: the whole rest when qty is absent;
        /// moveAccount false reports the fill to the follower without
        /// moving the account (a fill the account shows late).
        public void Fill(string id, double price, int qty = -1, bool moveAccount = true)
        {
            OrderRequest r;
            int filled, before;
            BrokerOrderState state;
            lock (gate)
            {
                // An id that is unknown, already filled or rejected is ignored, so a repeated Fill
                // or a Fill on LastId before any order ("H0") does nothing.
                if (!open.TryGetValue(id, out var found)) return;
                r = found;
                // A part fill leaves the order open so a later Fill can finish it. A fill of the
                // whole rest, or more, closes it. An order of 2 filled with qty 1 stays open; Fill
                // with no qty then reports 2 filled and removes it.
                if (qty < 0 || qty >= r.Qty) open.Remove(id);
                // The filled figure is what the order reports as filled so far, capped at its size;
                // with qty absent it is the whole order.
                filled = qty < 0 ? r.Qty : Math.Min(qty, r.Qty);
                before = filledSoFar.GetValueOrDefault(id);
                filledSoFar[id] = filled;
            }
            // The account moves by what filled since the last Fill: 1 then 1 more for an order of 2.
            if (moveAccount) Move(r.Symbol, r.Side == Side.Buy ? filled - before : before - filled);
            state = filled >= r.Qty ? BrokerOrderState.Filled : BrokerOrderState.PartFilled;
            // The event is raised after gate is released, so a handler that calls back into this
            // broker (Positions, PlaceAsync) does not run under the lock.
            OrderChanged?.Invoke(new BrokerOrder(id, r.ClientTag, r.Symbol, r.Exchange, r.Side, r.Type,
                r.Qty, filled, 0, 0, price, state, ""));
        }

        /// Fails an open order the way a broker's reject does, with the
        /// given reason; what the account holds is left alone.
        public void Reject(string id, string reason)
        {
            OrderRequest r;
            lock (gate)
            {
                // A reject removes the order so later fills on that id are ignored, and it leaves
                // the account's net untouched.
                if (!open.Remove(id, out var found)) return;
                r = found;
            }
            OrderChanged?.Invoke(new BrokerOrder(id, r.ClientTag, r.Symbol, r.Exchange, r.Side, r.Type,
                r.Qty, 0, 0, 0, 0,
                BrokerOrderState.Rejected, reason));
        }

        /// The account moves without any order hearing of it (someone
        /// traded at the broker).
        public void Move(string symbol, int by)
        {
            lock (gate)
            {
                account.TryGetValue(symbol, out var held);
                SetUnlocked(symbol, held + by);
            }
        }
        public void Set(string symbol, int signed) { lock (gate) SetUnlocked(symbol, signed); }
        private void SetUnlocked(string symbol, int signed)
        {
            // A zero net removes the symbol, so Positions never carries a 0 entry; c8 relies on
            // ContainsKey turning true only once the account moves.
            if (signed == 0) account.Remove(symbol);
            else account[symbol] = signed;
        }

        public Task ModifyAsync(string orderId, int qty, double limit, double stop, CancellationToken ct) => Task.CompletedTask;
        public Task CancelAsync(string orderId, CancellationToken ct) => Task.CompletedTask;
        public Task FlattenAsync(CancellationToken ct)
        {
            // It throws before counting or clearing, so a failed flatten leaves Flattens and the
            // account as they were.
            if (FlattenFails) throw new IOException("the broker could not flatten this account right now");
            // Flattens is bumped outside gate, so it is incremented atomically.
            Interlocked.Increment(ref Flattens);
            lock (gate) account.Clear();
            return Task.CompletedTask;
        }
        public IReadOnlyList<BrokerOrder> OpenOrders() => Array.Empty<BrokerOrder>();
        public IReadOnlyDictionary<string, int> Positions()
        { lock (gate) return new Dictionary<string, int>(account); }
        public ValueTask DisposeAsync() => default;
    }

    /// A rig: an engine and n followers, each over its own in-memory broker;
    /// the lines the engine reports go into Heard.
    internal sealed class Rig
    {
        public CopyEngine Engine = null!;
        public BridgeConfig Config = null!;
        public BridgeWire Wire = null!;
        public readonly ConcurrentQueue<string> Heard = new();
        public readonly List<Follower> Followers = new();
        public readonly List<HandBroker> Brokers = new();
        public Follower F(string name) => Followers.First(f => f.Name == name);
        public HandBroker B(string name) => Brokers.First(b => b.Name == name);
        public IEnumerable<string> Lines(string type) => Heard.Where(l => l.Contains("\"type\":\"" + type + "\""));

        /// The leader's position, as the add-on reports it on every change.
        public void Lead(int signed, string root = "NQ", string account = "Sim101")
        {
            // Signed size to the add-on's form: -2 is Short 2, 0 is Flat with Qty 0. NQ with
            // expiry 2026-12 is the follower symbol NQZ6 the checks read.
            Engine.Post(new LeaderMessage { Type = "position", Ts = DateTime.UtcNow.ToString("o"),
                Account = account, Instrument = root + " 12-26", Root = root, Expiry = "2026-12",
                MarketPosition = signed > 0 ? "Long" : signed < 0 ? "Short" : "Flat", Qty = Math.Abs(signed) });
        }

        /// Posts n engine ticks, 40 ms apart.
        public async Task Ticks(int n = 2)
        {
            for (var i = 0; i < n; i++)
            {
                // Each tick is a "_tick" message queued to the engine; the 40 ms gap gives it time
                // to run before the next.
                Engine.Post(new LeaderMessage { Type = "_tick" });
                await Task.Delay(40);
            }
        }

        /// A plan change: one ratio plan for every root with the given
        /// followers, and the engine told of it.
        public async Task Plan(string followers)
        {
            // Clearing first leaves the one "*" plan as the only plan.
            Config.Copy.Clear();
            Config.Copy.Add(new CopyPlanConfig { Root = "*", Method = "ratio",
                Followers = CopyPlanConfig.DecodeFollowers(followers) });
            Engine.Post(new LeaderMessage { Type = "_plan_changed" });
            // A fixed wait for the engine to take the plan in, not a handshake.
            await Task.Delay(60);
        }
    }

    /// Until condition holds or timeoutMs passes (false then).
    internal static async Task<bool> Until(Func<bool> condition, int timeoutMs = 3000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            // A condition that throws, for instance while reading a list another thread is adding
            // to, counts as not yet true.
            try { if (condition()) return true; } catch { }
            await Task.Delay(5);
        }
        // One last try after the deadline, so a condition that came true right at the timeout
        // still passes.
        try { return condition(); } catch { return false; }
    }

    /// <summary>
    /// Unlike the other Until, an exception from the condition propagates, and there is no last try
    /// once the time is up.
    /// </summary>
    private static async Task<bool> Until(Func<Task<bool>> condition, int timeoutMs)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            // The condition itself may post ticks, so each pass is awaited before the 20 ms pause.
            if (await condition()) return true;
            await Task.Delay(20);
        }
        return false;
    }
}
