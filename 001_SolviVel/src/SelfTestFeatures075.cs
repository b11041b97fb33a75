using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SolviVel.Brokers;
using SolviVel.Brokers.Rithmic;

namespace SolviVel;

/// <summary>
/// 0.7.5 behaviour: copy control per tab, copy news, one follower flattened alone, the Rithmic
/// account search. The mocks of SelfTestRithmic; shares SelfTestCopyFixes.Rig.
/// </summary>
public static class SelfTestFeatures075
{
    /// <summary>
    /// Runs the three parts in order on one cancellation source and one list of background tasks. A
    /// throw becomes a single failed check, so later checks in the caller still run.
    /// </summary>
    public static async System.Threading.Tasks.Task RunAsync(System.Action<string, bool> check)
    {
        using var cts = new System.Threading.CancellationTokenSource();
        var running = new List<System.Threading.Tasks.Task>();
        try
        {
            await UntickedAsync(check, cts.Token, running);
            await FlattenOneAsync(check, cts.Token, running);
            await SearchAsync(check);
        }
        catch (System.Exception e)
        {
            check("0.7.5 self-test crashed: " + e, false);
        }

        // Cancellation runs after the try, so background tasks from every rig started are stopped
        // even after a crash. The wait is capped at 3 s, and timeouts and cancellations are
        // ignored.
        cts.Cancel();
        try { await System.Threading.Tasks.Task.WhenAll(running).WaitAsync(System.TimeSpan.FromSeconds(3)); }
        catch { }
    }

    static int Exits(SelfTestCopyFixes.HandBroker b) => b.Placed.Count(p => p.Exit);
    /// <summary>
    /// Counts orders not flagged as exits, including closes that were re-sent.
    /// </summary>
    static int Entries(SelfTestCopyFixes.HandBroker b) => b.Placed.Count(p => !p.Exit);

    /// <summary>
    /// 0.7.5: copy control. Unticking an account closes what the bridge copied to it at once at
    /// market, never its own contracts; ticking again mid-trade does not jump in, it copies the
    /// leader's next trade; a failed close is said loudly in the row and the Log.
    /// </summary>
    static async System.Threading.Tasks.Task UntickedAsync(System.Action<string, bool> check,
        System.Threading.CancellationToken ct, List<System.Threading.Tasks.Task> running)
    {
        var rig = await SelfTestCopyFixes.StartAsync(ct, running, settleSeconds: 0,
            copyNews: true, names: new[] { "U-ON", "U-OFF" });
        var f1 = rig.F("U-ON");
        var f2 = rig.F("U-OFF");
        var b1 = rig.B("U-ON");
        var b2 = rig.B("U-OFF");
        // In the plan string, a middle field of 0 unticks the account, as the U-OFF rows below
        // show.
        await rig.Plan("U-ON|1|1;U-OFF|1|1");

        // untick while it holds a copied trade: its copy is closed at once at market
        rig.Lead(2, "NQ", "Sim101");
        await SelfTestCopyFixes.Until(() => b1.Placed.Count == 1 && b2.Placed.Count == 1, 3000);
        b1.Fill(b1.LastId, 20000, -1, true);
        b2.Fill(b2.LastId, 20000, -1, true);
        await SelfTestCopyFixes.Until(() => f1.Holding("NQZ6") == 2 && f2.Holding("NQZ6") == 2, 3000);
        // he also holds a contract of his own on top of the copied trade
        b2.Move("NQZ6", 1);
        await rig.Plan("U-ON|1|1;U-OFF|0|1");
        bool closed = await SelfTestCopyFixes.Until(() => b2.Placed.Count == 2, 3000);
        // With no second order this yields null, so u1 fails as a check rather than throwing out
        // of the whole run.
        var close = b2.Placed.Count == 2 ? b2.Placed[1] : null;
        check("u1: unticked while it holds a copied trade, the account's copy is closed at once at "
              + "market: exactly what the bridge copied (Sell 2), never his own contract on top, "
              + "before the leader moves",
            closed && close != null && close.Exit && close.Side == Side.Sell && close.Qty == 2
            && close.Type == BrokerOrderType.Market && f1.Holding("NQZ6") == 2 && b1.Placed.Count == 1);
        check("...and said in its row and the window's Log (\"not ticked in Quataro: closing the +2 "
              + "the bridge copied here at market\")",
            await SelfTestCopyFixes.Until(() => rig.Lines("f_copy").Any(l =>
                l.Contains("U-OFF") && l.Contains("not ticked in Quataro: closing the +2"))));
        b2.Fill(b2.LastId, 20001, -1, true);
        await SelfTestCopyFixes.Until(() => f2.Holding("NQZ6") == 0 && !f2.HasOrdersInFlight);
        check("...once filled the bridge holds nothing there, and the account keeps his own contract",
            f2.Holding("NQZ6") == 0 && b2.Positions()["NQZ6"] == 1 && f2.CopiedText == "");

        // leave no position behind (the real broker agrees he holds nothing)
        b2.Set("NQZ6", 0);

        // the leader trades on while it is unticked
        rig.Lead(3, "NQ", "Sim101");
        // U-ON alone receives the add (2), the exit (3), a GC short (4) and the GC exit (5). b2
        // must stay at 2 throughout.
        await SelfTestCopyFixes.Until(() => b1.Placed.Count == 2, 3000);
        b1.Fill(b1.LastId, 20002, -1, true);
        rig.Lead(0, "NQ", "Sim101");
        await SelfTestCopyFixes.Until(() => b1.Placed.Count == 3, 3000);
        b1.Fill(b1.LastId, 20003, -1, true);
        await SelfTestCopyFixes.Until(() => f1.Holding("NQZ6") == 0);
        rig.Lead(-1, "GC", "Sim101");
        await SelfTestCopyFixes.Until(() => b1.Placed.Count == 4, 3000);
        b1.Fill(b1.LastId, 1900, -1, true);
        rig.Lead(0, "GC", "Sim101");
        await SelfTestCopyFixes.Until(() => b1.Placed.Count == 5, 3000);
        b1.Fill(b1.LastId, 1901, -1, true);
        // This is a negative check. The fixed delay gives any stray order time to reach b2 before
        // the counts are read.
        await System.Threading.Tasks.Task.Delay(150);
        check("u2: an unticked account follows nothing afterwards: the leader adds, exits, and "
              + "trades another instrument: nothing is sent to it, and its row says nothing (it is "
              + "simply excluded)",
            b2.Placed.Count == 2 && f2.Headline == "" && f2.Excluded);

        // The leader is in a trade before U-OFF is ticked again, so the retick happens mid-trade.
        rig.Lead(1, "NQ", "Sim101");
        await SelfTestCopyFixes.Until(() => b1.Placed.Count == 6, 3000);
        b1.Fill(b1.LastId, 20004, -1, true);
        await rig.Plan("U-ON|1|1;U-OFF|1|1");
        rig.Lead(2, "NQ", "Sim101");
        await SelfTestCopyFixes.Until(() => b1.Placed.Count == 7, 3000);
        b1.Fill(b1.LastId, 20005, -1, true);
        await System.Threading.Tasks.Task.Delay(150);
        await rig.Ticks(2);
        check("u3: ticked again during the leader's trade it does not jump in (the leader adds, "
              + "nothing is sent) and says why",
            b2.Placed.Count == 2 && f2.Headline.StartsWith("not copying NQZ6 until the leader is flat there", System.StringComparison.Ordinal)
            && f2.ParityWarning == "");
        rig.Lead(0, "NQ", "Sim101");
        await SelfTestCopyFixes.Until(() => b1.Placed.Count == 8, 3000);
        b1.Fill(b1.LastId, 20006, -1, true);
        rig.Lead(1, "NQ", "Sim101");
        // b2's orders so far are the entry, the unticked close, and now a new entry. A count of 3
        // with 2 entries means the third order is the copied entry, not another exit.
        bool copiedNext = await SelfTestCopyFixes.Until(() => b2.Placed.Count == 3 && Entries(b2) == 2, 3000);
        check("...and copies the leader's next trade (an entry once both are flat)", copiedNext);
        b2.Fill(b2.LastId, 20007, -1, true);
        b1.Fill(b1.LastId, 20007, -1, true);
        await SelfTestCopyFixes.Until(() => f2.Holding("NQZ6") == 1 && f1.Holding("NQZ6") == 1);
        // Unticked again while holding 1 copied contract. The fourth order on b2 is that close.
        await rig.Plan("U-ON|1|1;U-OFF|0|1");
        await SelfTestCopyFixes.Until(() => b2.Placed.Count == 4);
        b2.Fill(b2.LastId, 20008, -1, true);
        await SelfTestCopyFixes.Until(() => f2.Holding("NQZ6") == 0 && !f2.HasOrdersInFlight);

        // unticked mid-trade (the copied trade was closed) then ticked again in the
        // same trade: it sits out: no entry until the leader is flat
        await rig.Plan("U-ON|1|1;U-OFF|1|1");
        // b1 is at 10 here: 8 earlier, 9 for the +1 above, 10 for this add.
        rig.Lead(2, "NQ", "Sim101");
        await SelfTestCopyFixes.Until(() => b1.Placed.Count == 10, 3000);
        b1.Fill(b1.LastId, 20009, -1, true);
        await System.Threading.Tasks.Task.Delay(150);
        await rig.Ticks(2);
        check("u4: unticked mid-trade (closed), then ticked again in the same trade: it sits that "
              + "trade out (no entry) and says why",
            b2.Placed.Count == 4 && f2.Headline.Contains("it was unticked in Quataro during the leader's trade (what the bridge copied was closed)")
            && f2.ParityWarning == "");
        rig.Lead(0, "NQ", "Sim101");
        await SelfTestCopyFixes.Until(() => b1.Placed.Count == 11, 3000);
        b1.Fill(b1.LastId, 20010, -1, true);
        await SelfTestCopyFixes.Until(() => f1.Holding("NQZ6") == 0);
        rig.Lead(1, "NQ", "Sim101");
        await SelfTestCopyFixes.Until(() => b2.Placed.Count == 5 && b1.Placed.Count == 12, 3000);
        b2.Fill(b2.LastId, 20011, -1, true);
        b1.Fill(b1.LastId, 20011, -1, true);
        await SelfTestCopyFixes.Until(() => f2.Holding("NQZ6") == 1);
        await rig.Plan("U-ON|1|1;U-OFF|0|1");
        await SelfTestCopyFixes.Until(() => b2.Placed.Count == 6);
        // The broker refuses the close. The row must say so loudly, with no retry.
        b2.Reject(b2.LastId, "Order rejected: market closed");
        bool said = await SelfTestCopyFixes.Until(() =>
            f2.LastCopy is { Kind: "fail", Text.Length: > 0 } c && c.Text.Contains("CHECK THIS ACCOUNT"));
        // and the window's Log carries the same loud line (it can arrive a beat behind the row,
        // so wait rather than look once)
        if (said)
            said = await SelfTestCopyFixes.Until(() => rig.Lines("f_copy").Any(l =>
                l.Contains("U-OFF") && l.Contains("CHECK THIS ACCOUNT")));
        check("u5: a close that the broker refuses is said loudly in the row and the Log: "
              + "\"... did NOT go through: CHECK THIS ACCOUNT\"; not retried",
            said && await System.Threading.Tasks.Task.Delay(150).ContinueWith(_ => b2.Placed.Count == 6));

        rig.Lead(2, "NQ", "Sim101");
        // b2's entries were orders 1, 3 and 5. Order 7 must be an exit, so Entries stays at 3.
        bool retried = await SelfTestCopyFixes.Until(() => b2.Placed.Count == 7 && b1.Placed.Count == 13, 3000);
        check("...the leader's next move sends the close again (an exit of what the bridge copied, "
              + "never an entry: it does not follow the leader's add)",
            retried && b2.Placed[6] is { Exit: true, Qty: 1, Side: Side.Sell } && Entries(b2) == 3);
        // Only the leader-side copy is filled. U-OFF's re-sent close stays unfilled, so f2 still
        // holds 1 and Flatten All has a copied trade to close.
        b1.Fill(b1.LastId, 20012, -1, true);

        rig.Engine.Post(new LeaderMessage { Type = "flatten_all" });
        check("...and Flatten All still closes it (it holds a copied trade)", await SelfTestCopyFixes.Until(() =>
            b2.Flattens == 1 && f2.Holding("NQZ6") == 0));

        // armed again, both flat, then a copied trade on the unticked account's row
        rig.Engine.Post(new LeaderMessage { Type = "armed", Armed = true });
        b1.Set("NQZ6", 0);
        rig.Lead(0, "NQ", "Sim101");
        // After b1.Set the leader going flat may or may not produce an exit on b1. The wait
        // accepts either, and only a fourteenth order is filled.
        await SelfTestCopyFixes.Until(() => f1.Holding("NQZ6") == 0 || b1.Placed.Count == 14);
        if (b1.Placed.Count == 14) b1.Fill(b1.LastId, 20012, -1, true);
        await rig.Plan("U-ON|1|1;U-OFF|1|1");
        rig.Lead(1, "NQ", "Sim101");
        await SelfTestCopyFixes.Until(() => Entries(b2) == 4);
        b2.Fill(b2.LastId, 20013, -1, true);
        if (b1.Placed.Count > 0) b1.Fill(b1.LastId, 20013, -1, true);
        await SelfTestCopyFixes.Until(() => f2.Holding("NQZ6") == 1);

        // unticked while NinjaTrader's link is down: the close waits for the line-up
        int before = b2.Placed.Count;
        rig.Engine.PostLinkDown("");
        await rig.Plan("U-ON|1|1;U-OFF|0|1");
        await System.Threading.Tasks.Task.Delay(150);
        // The count is taken before the line-up is posted, so it can only show what was sent while
        // the link was down.
        bool quietWhileDown = b2.Placed.Count == before;
        // hello, snap_position and snap_end replay the leader's picture as the line-up after the
        // link comes back. The leader is still long 1, so the copy held on U-OFF is what gets
        // closed.
        rig.Engine.Post(new LeaderMessage { Type = "hello", Session = "copyfix00000000", Leader = "Sim101",
            Armed = true, CopyNews = true });
        rig.Engine.Post(new LeaderMessage { Type = "snap_position", Ts = System.DateTime.UtcNow.ToString("o"),
            Account = "Sim101", Instrument = "NQ 12-26", Root = "NQ", Expiry = "2026-12",
            MarketPosition = "Long", Qty = 1 });
        rig.Engine.Post(new LeaderMessage { Type = "snap_end" });
        check("u6: unticked while NinjaTrader's link is down: nothing is sent while it is down; the "
              + "line-up when it is back closes the copied trade",
            quietWhileDown && await SelfTestCopyFixes.Until(() =>
                b2.Placed.Count == before + 1 && b2.Placed[^1] is { Exit: true, Qty: 1, Side: Side.Sell }));
        b2.Fill(b2.LastId, 20014, -1, true);
        await SelfTestCopyFixes.Until(() => f2.Holding("NQZ6") == 0);

        // rule 4: a bridge (re)start holding what matches the leader is NOT taken over: the
        // bridge did not copy it this run, it may be his own trade
        rig = await SelfTestCopyFixes.StartAsync(ct, running, settleSeconds: 0, copyNews: true, names: new[] { "U-NEW" });
        var fresh = rig.F("U-NEW");
        var bNew = rig.B("U-NEW");
        // The account is unticked and holds +2 before the snapshot arrives. The bridge therefore
        // never copied that position in this run.
        await rig.Plan("U-NEW|0|1");   // unticked account
        bNew.Set("NQZ6", 2);           // what it holds before this bridge run's picture
        rig.Engine.Post(new LeaderMessage { Type = "hello", Session = "copyfix00000000",
            Leader = "Sim101", Armed = true, CopyNews = true });
        rig.Engine.Post(new LeaderMessage { Type = "snap_position", Ts = System.DateTime.UtcNow.ToString("o"),
            Account = "Sim101", Instrument = "NQ 12-26", Root = "NQ", Expiry = "2026-12",
            MarketPosition = "Long", Qty = 2 });
        rig.Engine.Post(new LeaderMessage { Type = "snap_end" });
        // Waits until the follower has been reconciled against the replayed snapshot before the
        // leader goes flat.
        await SelfTestCopyFixes.Until(() => fresh.ReconciledGeneration >= 2, 3000);
        await rig.Ticks(3);
        rig.Lead(0, "NQ", "Sim101");
        await System.Threading.Tasks.Task.Delay(200);
        await rig.Ticks(2);
        check("u7: at a bridge (re)start an unticked account holding what matches the leader is not "
              + "taken over and nothing is sent to it, not even when the leader goes flat (the "
              + "bridge did not copy it in this run: it may be his own); the position check says "
              + "it (rule 4)",
            bNew.Placed.Count == 0 && fresh.Holding("NQZ6") == 0
            && fresh.ParityWarning.StartsWith("NQZ6: expected 0, has +2", System.StringComparison.Ordinal));

        // an account unticked in every tab gets nothing on any instrument
        bNew.Set("NQZ6", 0);
        rig = await SelfTestCopyFixes.StartAsync(ct, running, settleSeconds: 0, copyNews: true, names: new[] { "U-ANY" });
        var bAny = rig.B("U-ANY");
        // a blanket row plus rows for each instrument the test trades
        rig.Config.Copy.Clear();
        rig.Config.Copy.Add(new CopyPlanConfig { Root = "*",
            Followers = CopyPlanConfig.DecodeFollowers("U-ANY|0|1") });
        rig.Config.Copy.Add(new CopyPlanConfig { Root = "NQ", Followers = CopyPlanConfig.DecodeFollowers("U-ANY|0|1") });
        rig.Config.Copy.Add(new CopyPlanConfig { Root = "GC", Followers = CopyPlanConfig.DecodeFollowers("U-ANY|0|1") });
        // Config.Copy was edited directly rather than through rig.Plan, so the engine is told the
        // plan changed.
        rig.Engine.Post(new LeaderMessage { Type = "_plan_changed" });
        await System.Threading.Tasks.Task.Delay(60);
        foreach (var p in new[] { "NQ", "GC", "MNQ", "MGC", "ES" })
        {
            // Per instrument: an entry to +2, a reversal to -1, then flat. This gives entries,
            // adds, reversals and exits on five roots with no order expected anywhere.
            rig.Lead(2, p, "Sim101");
            rig.Lead(-1, p, "Sim101");
            rig.Lead(0, p, "Sim101");
        }
        // Another negative check: wait a fixed time, then expect bAny to have received nothing.
        await System.Threading.Tasks.Task.Delay(300);
        check("u8: an account unticked in ALL INSTRUMENTS and in every instrument tab gets no order "
              + "on any instrument (NQ, GC, MNQ, MGC, ES: entries, adds, reversals, exits)",
            bAny.Placed.Count == 0);
    }

    /// <summary>
    /// 0.7.5 Flatten: a row's Flatten button flattens that account alone: the broker's flatten
    /// (positions closed, orders cancelled), the bridge's count on it forgotten (nothing to close at
    /// the end of the leader's trade), the other followers untouched, copying NOT paused, a line in
    /// its row and the window's Log; it sits out the leader's current trade until the leader is
    /// flat there. Unconnected and flatten-refused accounts say so loudly and keep their count; an
    /// unknown name is refused; a NinjaTrader follower is flattened by the add-on.
    /// </summary>
    static async System.Threading.Tasks.Task FlattenOneAsync(System.Action<string, bool> check,
        System.Threading.CancellationToken ct, List<System.Threading.Tasks.Task> running)
    {
        var rig = await SelfTestCopyFixes.StartAsync(ct, running, settleSeconds: 0, copyNews: true,
            names: new[] { "FO-1", "FO-2" });
        var f1 = rig.F("FO-1");
        var f2 = rig.F("FO-2");
        var b1 = rig.B("FO-1");
        var b2 = rig.B("FO-2");
        await rig.Plan("FO-1|1|1;FO-2|1|1");

        rig.Lead(2, "NQ", "Sim101");
        await SelfTestCopyFixes.Until(() => b1.Placed.Count == 1 && b2.Placed.Count == 1, 3000);
        b1.Fill(b1.LastId, 20000, -1, true);
        b2.Fill(b2.LastId, 20000, -1, true);
        await SelfTestCopyFixes.Until(() => f1.Holding("NQZ6") == 2 && f2.Holding("NQZ6") == 2, 3000);

        // This matches `"name":"<name>"` including the closing quote, so FO-1 cannot match a
        // longer name that begins with it. It returns "" when no report has arrived, so callers'
        // Contains tests are false instead of throwing.
        string lastReport(string name) => rig.Lines("flatten_report").LastOrDefault(l =>
            l.Contains("\"name\":\"" + name + "\"")) ?? "";
        // Before this, both followers hold 2 copied NQ. Only FO-1 may be flattened.
        rig.Engine.Post(new LeaderMessage { Type = "flatten_one", Name = "FO-1" });
        bool flatOne = await SelfTestCopyFixes.Until(() => lastReport("FO-1").Contains("\"kind\":\"flattened\""), 3000);
        check("f1: the Flatten button of one row flattens that account alone at once (the broker's "
              + "flatten: positions closed, orders cancelled), the bridge's count there forgotten, "
              + "the other follower untouched, copying NOT paused",
            flatOne && b1.Flattens == 1 && b2.Flattens == 0 && f1.Holding("NQZ6") == 0 && f2.Holding("NQZ6") == 2
            && lastReport("FO-1").Contains("\"one\":true") && b2.Armed && b1.Armed);
        check("...its row and the window's Log say so (\"Flatten (this account): flattened ...; "
              + "it sits out the leader's current trade (NQZ6)\")",
            f1.LastCopy is { Kind: "ok", Text.Length: > 0 } c
            && c.Text.Contains("Flatten (this account): flattened") && c.Text.Contains("sits out the leader's current trade (NQZ6)")
            && lastReport("FO-1").Contains("sits out the leader"));

        // the leader is still in his trade: the flattened account does NOT copy the add (its
        // remembered count is empty; the other copies the add into the bridge's picture of it)
        rig.Lead(3, "NQ", "Sim101");
        // FO-2 alone copies the add. b1 staying at 1 order proves FO-1 sat it out.
        await SelfTestCopyFixes.Until(() => b2.Placed.Count == 2, 3000);   // FO-2 copies the add
        b2.Fill(b2.LastId, 20001, -1, true);                                 // it senses it into its picture
        await System.Threading.Tasks.Task.Delay(150);
        await rig.Ticks(2);
        check("f2: it sits out the leader's current trade: the leader adds, nothing is sent to it "
              + "(the other copies the add); no MISMATCH, its row says why",
            b1.Placed.Count == 1 && f2.Holding("NQZ6") == 3 && f1.ParityWarning == ""
            && f1.Headline.Contains("it was flattened by itself (its Flatten button) during the leader's trade"));

        // the leader flattens: nothing is sent to it (it holds nothing of the bridge's)
        rig.Lead(0, "NQ", "Sim101");
        await SelfTestCopyFixes.Until(() => b2.Placed.Count == 3, 3000);   // FO-2 closes its copy
        b2.Fill(b2.LastId, 20002, -1, true);
        await System.Threading.Tasks.Task.Delay(150);
        // Taken before the leader's next trade, so it only reflects the flat move.
        bool noExit = b1.Placed.Count == 1;

        // the leader's next trade: the flattened account copies it again
        rig.Lead(1, "NQ", "Sim101");
        bool copiedNext = await SelfTestCopyFixes.Until(() => b1.Placed.Count == 2 && !b1.Placed[1].Exit, 3000);
        check("f3: the leader going flat sends it nothing (it holds nothing of the bridge's), and "
              + "it copies the leader's next trade", noExit & copiedNext);
        b1.Fill(b1.LastId, 20003, -1, true);
        b2.Fill(b2.LastId, 20003, -1, true);
        await SelfTestCopyFixes.Until(() => f1.Holding("NQZ6") == 1);

        // an account that is not connected: not flattened, still copied, said loudly
        b1.Connected = false;
        rig.Engine.Post(new LeaderMessage { Type = "flatten_one", Name = "FO-1" });
        bool refused = await SelfTestCopyFixes.Until(() =>
            lastReport("FO-1").Contains("\"kind\":\"failed\"") && lastReport("FO-1").Contains("CHECK THIS ACCOUNT"), 3000);
        check("f4: an account that is not connected is NOT flattened, its count kept (its copied "
              + "trade still follows the leader), said loudly: \"CHECK THIS ACCOUNT\"",
            refused && b1.Flattens == 1 && f1.Holding("NQZ6") == 1
            && f1.LastCopy is { Kind: "fail" });
        b1.Connected = true;
        b1.FlattenFails = true;
        rig.Engine.Post(new LeaderMessage { Type = "flatten_one", Name = "FO-1" });
        bool failed = await SelfTestCopyFixes.Until(() =>
            lastReport("FO-1").Contains("could not flatten") && lastReport("FO-1").Contains("CHECK THIS ACCOUNT"), 3000);
        check("...and one whose flatten the broker could not do keeps its count too (rule 6: "
              + "nothing forgotten that was not closed), said loudly", failed && f1.Holding("NQZ6") == 1);
        b1.FlattenFails = false;

        rig.Engine.Post(new LeaderMessage { Type = "flatten_one", Name = "NOBODY" });
        bool unknown = await SelfTestCopyFixes.Until(() =>
            lastReport("NOBODY").Contains("NOT flattened by the bridge"), 3000);
        check("...and a name the bridge does not follow is refused (nothing sent anywhere)", unknown);

        // the leader goes flat: both close what the bridge copied
        rig.Lead(0, "NQ", "Sim101");
        // FO-1's orders are the entry, re-entry and exit. FO-2's are the entry, add, close, entry
        // and exit.
        await SelfTestCopyFixes.Until(() => b1.Placed.Count == 3 && b2.Placed.Count == 5, 3000);
        b1.Fill(b1.LastId, 20004, -1, true);
        b2.Fill(b2.LastId, 20004, -1, true);

        // f5: a NinjaTrader follower flattened by the add-on: the bridge answers its flatten_ack
        // and forgets that account's count once the flatten went through
        var heard = new ConcurrentQueue<string>();
        var wire = new BridgeWire { Tap = line => heard.Enqueue(line) };
        var fcfg = new FollowerConfig { Name = "NT-ONE", Broker = "ninjatrader", Account = "APEX-9", Multiplier = 1 };
        // Lines the NinjaTrader session sends go into the same queue as the wire's broadcast. The
        // f5 assertions then pass whichever channel carries cmd_place, flatten_ack or
        // flatten_report.
        System.Threading.Tasks.Task<bool> sink(string line, System.Threading.CancellationToken token) { heard.Enqueue(line); return System.Threading.Tasks.Task.FromResult(true); }
        var nt = new NtBrokerSession(fcfg, sink, () => true);
        var ntFollower = new Follower(fcfg, nt, null);
        // Zero parity timing keeps the reconcile waits short.
        var cfgNt = new BridgeConfig { ParityGraceSeconds = 0, ParitySettleSeconds = 0 };
        cfgNt.Copy.Add(new CopyPlanConfig { Root = "*", Followers = CopyPlanConfig.DecodeFollowers("NT-ONE|1|1") });
        var engine = new CopyEngine(cfgNt, new List<Follower> { ntFollower }, wire) { LicensePublicKeyOverride = "" };
        running.Add(engine.RunAsync(ct));
        running.Add(ntFollower.RunAsync(ct));
        // hello, snap_end and f_watch_end bring the NinjaTrader follower to usable and reconciled
        // before the leader trades.
        engine.Post(new LeaderMessage { Type = "hello", Session = "flatone000000000", Leader = "Sim101",
            Armed = true, CopyNews = true });
        engine.Post(new LeaderMessage { Type = "snap_end" });
        engine.Post(new LeaderMessage { Type = "f_watch_end", Account = "APEX-9" });
        await SelfTestCopyFixes.Until(() => ntFollower.Usable && ntFollower.ReconciledGeneration >= 1, 3000);
        engine.Post(new LeaderMessage { Type = "position", Ts = System.DateTime.UtcNow.ToString("o"),
            Account = "Sim101", Instrument = "NQ 12-26", Root = "NQ", Expiry = "2026-12",
            MarketPosition = "Long", Qty = 1 });
        await SelfTestCopyFixes.Until(() => heard.Any(l => l.Contains("\"type\":\"cmd_place\"")), 3000);
        // The tag of the first cmd_place line is taken as the text between `"tag":"` and the next
        // quote. The f_order below reports the fill under that tag, so the bridge can tie it to
        // its own order.
        var tag0 = heard.First(l => l.Contains("\"type\":\"cmd_place\""))
            .Split("\"tag\":\"")[1].Split('"')[0];
        engine.Post(new LeaderMessage { Type = "f_order", Account = "APEX-9", Tag = tag0, Root = "NQ", Expiry = "2026-12",
            Action = "Buy", OrderType = "Market", Qty = 1, Filled = 1, AvgFill = 20000, State = "Filled" });
        await SelfTestCopyFixes.Until(() => ntFollower.Holding("NQZ6") == 1, 3000);

        // the add-on flattens that account: it asks for flatten_ack (it holds copy orders until
        // then), the bridge forgets the account's count once it is empty
        engine.Post(new LeaderMessage { Type = "flatten_one", Name = "NT-ONE", Account = "APEX-9" });
        engine.Post(new LeaderMessage { Type = "flatten_result", Account = "APEX-9", Ok = true });
        bool forgotten = await SelfTestCopyFixes.Until(() =>
            heard.Any(l => l.Contains("\"type\":\"flatten_ack\"") && l.Contains("APEX-9")) && ntFollower.Holding("NQZ6") == 0
            && heard.Any(l => l.Contains("\"type\":\"flatten_report\"") && l.Contains("NT-ONE") && l.Contains("\"kind\":\"flattened\"")), 3000);
        check("f5: a NinjaTrader follower flattened by the add-on: the bridge answers its "
              + "flatten_ack (the add-on holds copy orders until then) and forgets its count once "
              + "the add-on says the flatten went through",
            forgotten);
    }

    /// <summary>
    /// The 0.7.5 Rithmic account search. One follower gets a wrong User ID and nothing else, so
    /// Rithmic refuses "user not found" on whichever system the search picks first: Check walks
    /// the firm's systems (each asked whether it knows the User ID and which gateways share the
    /// system's login; the login itself on each gateway, never two logins at once); the answer
    /// lists every place tried and Rithmic's words. Password refusals, locks, permission denials,
    /// a login sent with no answer, and a login Rithmic accepted all stop the search. One mock
    /// for the directory and the firm's systems, one for each gateway of a system with two.
    /// </summary>
    static async System.Threading.Tasks.Task SearchAsync(System.Action<string, bool> check)
    {
        // e1: no login request was sent (the place could not be reached) moves on; a clear
        // no-such-system answer moves to another system; a wrong password, a permission denial,
        // an unclear answer, a refused login kept from before a place, a login sent with no
        // answer, and a login that got through stop the search at once
        check("e1: the search moves to another gateway only when no login request was sent (the "
              + "place could not be reached), and to another system only when Rithmic's words "
              + "clearly say the user or system is not known there; it stops at once at a wrong "
              + "password, a lock, \"permission denied\" (13), \"bad input (Logon failed)\", any "
              + "unclear answer, a refusal kept from before, a login sent with no answer, and a "
              + "login Rithmic accepted",
            ConnectionCheck.SearchStep(RithmicSession.CheckOutcome.Failed, false, false, false, "")
                == ConnectionCheck.Step.NextGateway
            && ConnectionCheck.SearchStep(RithmicSession.CheckOutcome.Failed, true, false, false, "")
                == ConnectionCheck.Step.Stop
            && ConnectionCheck.SearchStep(RithmicSession.CheckOutcome.Failed, true, true, false, "")
                == ConnectionCheck.Step.Stop
            && ConnectionCheck.SearchStep(RithmicSession.CheckOutcome.Refused, true, false, true, "7; user not found")
                == ConnectionCheck.Step.NextSystem
            && ConnectionCheck.SearchStep(RithmicSession.CheckOutcome.Refused, true, false, false, "7; user not found")
                == ConnectionCheck.Step.Stop
            && ConnectionCheck.SearchStep(RithmicSession.CheckOutcome.Refused, true, false, true, "7; invalid login")
                == ConnectionCheck.Step.Stop
            && ConnectionCheck.SearchStep(RithmicSession.CheckOutcome.Refused, true, false, true, "13; permission denied")
                == ConnectionCheck.Step.Stop
            && ConnectionCheck.SearchStep(RithmicSession.CheckOutcome.Refused, true, false, true, "6; bad input (Logon failed)")
                == ConnectionCheck.Step.Stop
            && ConnectionCheck.SearchStep(RithmicSession.CheckOutcome.Refused, true, false, true, "3; user unknown or password incorrect")
                == ConnectionCheck.Step.Stop
            && ConnectionCheck.SearchStep(RithmicSession.CheckOutcome.Refused, true, false, true, "5; user account locked")
                == ConnectionCheck.Step.Stop
            && ConnectionCheck.SearchStep(RithmicSession.CheckOutcome.Refused, true, false, true, "")
                == ConnectionCheck.Step.Stop
            && ConnectionCheck.SearchStep(RithmicSession.CheckOutcome.Refused, true, false, true, "9; request rejected")
                == ConnectionCheck.Step.Stop
            && ConnectionCheck.SearchStep(RithmicSession.CheckOutcome.Accepted, true, true, false, "")
                == ConnectionCheck.Step.Found
            && ConnectionCheck.SearchStep(RithmicSession.CheckOutcome.PickAccount, true, true, false, "")
                == ConnectionCheck.Step.Found);
        // the other systems, best guesses first: the firm's own, then Rithmic Paper Trading,
        // then Rithmic 01; never the one picked, never Rithmic Test, never another firm's
        var all = new List<string> { "Rithmic Test", "Lucid Trading", "Apex Trader",
            "Rithmic 01", "Rithmic Paper Trading", "TopstepTrader" };
        // Picked "Rithmic Test" with "Lucid-1"/"LT-77": "Lucid Trading" shares "Lucid", then
        // Paper, then 01. Apex Trader and TopstepTrader share nothing, so they are left out. With
        // "Main"/"ZZ-1" and "Rithmic 01" picked, only Paper remains.
        check("...the other systems, best guesses first: the firm's own (it shares a word with the "
              + "connection's name or User ID), then Rithmic Paper Trading, then Rithmic 01; never "
              + "the one picked, never Rithmic Test, nor another firm's system",
            ConnectionCheck.OtherSystems("Rithmic Test", all, "Lucid-1", "LT-77")
                .SequenceEqual(new[] { "Lucid Trading", "Rithmic Paper Trading", "Rithmic 01" })
            && ConnectionCheck.OtherSystems("Rithmic 01", all, "Main", "ZZ-1")
                .SequenceEqual(new[] { "Rithmic Paper Trading" }));

        // Secrets.Memory and RecheckMissing are static and shared. They are swapped for the test
        // and restored in the finally block. The directory cache is forgotten on both sides so no
        // earlier or later test sees this test's systems.
        var memory = Secrets.Memory;
        Secrets.Memory = new ConcurrentDictionary<string, string>(System.StringComparer.Ordinal);
        var missing = RithmicDirectory.RecheckMissing;   // the directory re-reads missed systems seconds later
        RithmicDirectory.RecheckMissing = System.TimeSpan.Zero;
        RithmicDirectory.Forget();
        // A unique temp directory per run. The Check saves into this file, and the checks read it
        // back to see what was saved.
        string dir = Path.Combine(Path.GetTempPath(), "QuataroSearchTest-" + System.Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        string cfgPath = Path.Combine(dir, "bridge.json");
        File.WriteAllText(cfgPath, "{ \"pipeName\": \"unused\", \"parityGraceSeconds\": 0, \"followers\": [] }");

        // These are `await using` declarations, so the three mocks are disposed at the end of the
        // method. That is after the finally block below, so the engine and roster are always
        // stopped before their servers go away.
        await using var m = new SelfTestRithmic.MockRithmic();
        await using var chicago = new SelfTestRithmic.MockRithmic();
        await using var europe = new SelfTestRithmic.MockRithmic();
        foreach (var mock in new[] { m, chicago, europe }) mock.Start();
        // a firm's list with more systems that fit than one Check tries
        m.Systems = new[] { "Rithmic Test", "Lucid Trading", "Apex Trader", "Rithmic 01",
            "Rithmic Paper Trading", "Firm Alpha", "Firm Beta", "Firm Gamma", "Firm Delta",
            "Firm Epsilon", "Firm Zeta", "Firm Eta" };
        // Every listed system gets a single "Main" gateway on the directory mock itself, so its
        // logins land in m.OrderLoginsTried.
        foreach (var sys in m.Systems) m.Gateways[sys] = new() { ("Main", m.Uri) };
        // a system with two gateways, each its own mock: the first cannot be reached, the second
        // knows the User ID
        m.Gateways["Rithmic Gateways"] = new() { ("Chicago Area", chicago.Uri), ("Europe", europe.Uri) };
        // The two gateway mocks serve only "Rithmic Gateways", so only e7 reaches them.
        chicago.Systems = europe.Systems = new[] { "Rithmic Gateways" };
        // These are the words the mock refuses with for an unknown user. They match the "7; user
        // not found" that the search treats as moving to another system.
        m.UnknownUserWords = new[] { "7", "user not found" };

        // the firm's own system knows LT-77; Rithmic Test knows RT-1 and NOAPI-1 (the latter
        // without API permission)
        m.UsersBySystem["Lucid Trading"] = new() { ["LT-77"] = new[] { "lt-pw" } };
        m.UsersBySystem["Rithmic Test"] = new() { ["RT-1"] = new[] { "rt-pw" }, ["NOAPI-1"] = new[] { "na-pw" } };
        m.NoApiUsers["NOAPI-1"] = true;
        // a login that gets no answer at all (it may have counted against the login there)
        m.SilentLoginUsers["QUIET-1"] = true;
        m.UsersBySystem["Rithmic 01"] = new() { ["QUIET-1"] = new[] { "q-pw" } };
        europe.Users["GW-1"] = new[] { "gw-pw" };
        using var cts = new CancellationTokenSource();

        var cfg = BridgeConfig.Load(cfgPath);
        // The directory mock is also the entry point for the system reply.
        cfg.RithmicEntryUri = m.Uri;    // the System Reply's port
        var wireSaid = new ConcurrentQueue<Dictionary<string, string>>();
        var wire = new BridgeWire { Tap = line =>
        {
            // Only cfg_check_state lines are kept, already flattened to string fields.
            if (line.Contains("\"cfg_check_state\"")) wireSaid.Enqueue(Flat(line));
        } };
        var roster = new FollowerRoster(cfg, cfgPath, new RequestMeter(), wire, cts.Token);
        var engine = new CopyEngine(cfg, () => roster.Followers, wire) { Roster = roster };
        roster.Started += engine.OnFollowerStarted;
        // Short timings keep each Check inside the test's waits. The 2 s reply timeout makes
        // QUIET-1's unanswered login end well before RunCheckAsync's 30 s limit.
        engine.Checks.PasswordPoll = System.TimeSpan.FromMilliseconds(20);
        engine.Checks.ReplyTimeout = System.TimeSpan.FromSeconds(2);
        var runEngine = engine.RunAsync(cts.Token);
        int n = 0;
        // The states a Check can end in. RunCheckAsync waits for any of them.
        string[] ends = { "saved", "failed", "refused", "cancelled", "pick_account" };

        // one connection's Check to its end, command and answer caught wherever they land:
        // the connection's own wire in the file (the editor's channel) or the broadcast (a
        // saved follower's channel)
        async Task<(string State, string Text)> RunCheckAsync(string name, string user, string system,
            string gateway, string password)
        {
            // The id is unique per Check, so earlier Checks' lines never match a later one.
            string id = "se" + (++n).ToString(System.Globalization.CultureInfo.InvariantCulture);
            engine.Post(new LeaderMessage { Type = "cfg_check", Name = name, Broker = "rithmic",
                Enabled = false, Multiplier = 1, OrderEntry = "Automated", SystemName = system,
                Gateway = gateway, User = user, AccountId = "", Check = id, Accounts = "" });
            // The password is handed over only after the Check reaches the "password" state for
            // this id.
            await SelfTestCopyFixes.Until(() => wireSaid.Any(d =>
                d.GetValueOrDefault("check") == id && d.GetValueOrDefault("state") == "password"), 8000);
            Secrets.SetPending(name, id, password);
            await SelfTestCopyFixes.Until(() => wireSaid.Any(d => d.GetValueOrDefault("check") == id
                && Array.Exists(ends, e => e == d.GetValueOrDefault("state"))), 30000);
            // This takes the last terminal state for this id. "(none)" means nothing ended within
            // 30 s, and that fails the caller's check with a readable value.
            var last = wireSaid.LastOrDefault(d => d.GetValueOrDefault("check") == id
                && Array.Exists(ends, e => e == d.GetValueOrDefault("state")));
            return (last?.GetValueOrDefault("state") ?? "(none)", last?.GetValueOrDefault("text") ?? "");
        }

        // the systems a User ID's logins went to, in order
        List<string> tried(string user) =>
            m.OrderLoginsTried.Where(t => t.Item1 == user).Select(t => t.Item2).ToList();

        try
        {
            var r = await RunCheckAsync("Lucid-1", "LT-77", "Rithmic Test", "", "lt-pw");
            check("e2: the system picked does not know the User ID (Rithmic: \"user not found\"): "
                  + "the search tries the firm's own system next, Rithmic accepts, it stops there "
                  + "and saves THAT system; the answer says what was tried and Rithmic's words there",
                r.State == "saved" && tried("LT-77").SequenceEqual(new[] { "Rithmic Test", "Lucid Trading" })
                && File.ReadAllText(cfgPath).Contains("\"Lucid Trading\"")
                && r.Text.Contains("Tried first: Rithmic Test: Rithmic says \"7; user not found\""));
            // a wrong password stops the search: one login, nothing else tried, nothing saved
            r = await RunCheckAsync("RT-A", "RT-1", "Rithmic Test", "", "not-the-pw");
            check("e3: a wrong password (\"invalid login\") stops the search at once: one login "
                  + "only, nothing else tried, nothing saved",
                r.State == "refused" && tried("RT-1").Count == 1 && !File.ReadAllText(cfgPath).Contains("RT-A"));
            // "13; permission denied" does too
            r = await RunCheckAsync("NA-A", "NOAPI-1", "Rithmic Test", "", "na-pw");
            check("e4: \"13; permission denied\" stops the search at once (one login)",
                r.State == "refused" && tried("NOAPI-1").Count == 1);
            // a login request sent with no answer: may have counted, do only that login
            r = await RunCheckAsync("QU-A", "QUIET-1", "Rithmic 01", "", "q-pw");
            check("e5: a login request sent with no answer stops the search (it may have counted "
                  + "against the login): one login, nothing else tried",
                r.State == "failed" && tried("QUIET-1").Count == 1);
            // no system knows the User ID: the system picked, then the other systems that fit,
            // each once (Rithmic Paper Trading, then Rithmic 01; never another firm's system)
            r = await RunCheckAsync("Nobody-1", "ZZ-9", "Rithmic Test", "", "zz-pw");
            check("e6: a User ID no system knows: the system picked, then only the systems that "
                  + "fit (Rithmic Paper Trading, Rithmic 01), each once; never another firm's "
                  + "system; the answer lists each place and Rithmic's words",
                r.State == "refused" && tried("ZZ-9").SequenceEqual(new[] { "Rithmic Test", "Rithmic Paper Trading", "Rithmic 01" })
                && r.Text.Contains("Rithmic Test: Rithmic says") && r.Text.Contains("Rithmic Paper Trading: Rithmic says"));
            // and never more than 6 in one Check (seven systems fit; six are tried)
            r = await RunCheckAsync("Firm-1", "FF-1", "Firm Alpha", "", "ff-pw");
            check("...and never more than 6 places in one Check and save (seven \"Firm\" systems "
                  + "fit; six are tried)",
                r.State == "refused" && tried("FF-1").Count == 6
                && tried("FF-1").Distinct().Count() == 6);
            // the directory is read once before the gateway search; the first gateway then
            // refuses every login request, so the system's other gateway has to be tried
            await RithmicDirectory.ListAsync(new Uri(m.Uri), "Rithmic Gateways", "Chicago Area", CancellationToken.None);
            chicago.AcceptNoMore = true;
            r = await RunCheckAsync("GW-A", "GW-1", "Rithmic Gateways", "Chicago Area", "gw-pw");
            check("e7: the gateway picked cannot be reached (no login request could be sent): the "
                  + "system's other gateway is tried, accepts, and is saved",
                r.State == "saved" && chicago.OrderLoginsTried.IsEmpty
                && europe.OrderLoginsTried.Count(t => t.Item1 == "GW-1") == 1
                && File.ReadAllText(cfgPath).Contains("\"Europe\"")
                && r.Text.Contains("Rithmic Gateways, Chicago Area: could not be reached"));
        }
        finally
        {
            // The order matters. Cancel the engine and wait at most 3 s, stop the roster's
            // followers, then restore the shared statics. The temp directory is deleted last, and
            // a failed delete is ignored.
            cts.Cancel();
            try { await runEngine.WaitAsync(System.TimeSpan.FromSeconds(3)); }
            catch { }
            await roster.StopAllAsync();
            Secrets.Memory = memory;
            RithmicDirectory.RecheckMissing = missing;
            RithmicDirectory.Forget();
            try { Directory.Delete(dir, recursive: true); } catch { }
        }
    }

    /// <summary>A wire line's fields as strings (the editor's check_state lines).</summary>
    static Dictionary<string, string> Flat(string line)
    {
        var d = new Dictionary<string, string>();
        using var doc = JsonDocument.Parse(line);
        foreach (var p in doc.RootElement.EnumerateObject())
            d[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.ToString();
        return d;
    }
}
