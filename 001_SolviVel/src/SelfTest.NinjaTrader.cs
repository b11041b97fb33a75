using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using SolviVel.Brokers;

namespace SolviVel;

/// <summary>
/// The behaviour of a NinjaTrader follower: an order that cannot be written is not counted, the fills
/// coming back settle what is held, an order whose report was lost in a link drop is settled from the
/// account's position, a fill that happens while the link is down is counted when the link comes back,
/// and refused exits are recounted, kept or sent again as the refusal allows. These run the real
/// follower, against what the add-on would say: a test stands in for the add-on, which cannot be run here.
/// </summary>
public static class SelfTestNinja
{
    /// <summary>
    /// Runs one follower through every case in order. Each case starts from where the last one left
    /// it (flat or holding, in step or not), and the Placed() counts add up across all of them, so
    /// moving or removing a case shifts every count after it.
    /// </summary>
    public static async Task RunAsync(Action<string, bool> check)
    {
        var linkUp = true;
        var writes = true;
        var sent = new ConcurrentQueue<string>();
        var cfg = new FollowerConfig { Name = "NT-1", Broker = "ninjatrader", Account = "APEX-1", Multiplier = 1 };
        // the add-on's link: a line only goes out while the bridge can write to it
        var nt = new NtBrokerSession(cfg, (line, _) =>
        {
            // Returning false while linkUp stays true stands for a link that reports itself up but
            // will not take the line.
            if (!writes) return Task.FromResult(false);
            sent.Enqueue(line);
            return Task.FromResult(true);
        }, () => linkUp);
        var f = new Follower(cfg, nt);
        using var cts = new CancellationTokenSource();
        var run = f.RunAsync(cts.Token);

        // the leader's position moves to the given size
        async Task SendStepAsync(int signed)
        {
            f.Post(ct => f.OnLeaderPosition(LeaderAt(signed), 1, "test", ct));
            // Post only queues the step, so this pause gives the follower's loop time to act.
            // Checks that must hold use Until instead.
            await Task.Delay(50);
        }

        // Only cmd_place lines are counted, so cmd_watch and other traffic never move these
        // counts.
        List<Dictionary<string, JsonElement>> Placed() =>
            sent.Select(l => JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(l)!)
                .Where(d => d["type"].GetString() == "cmd_place").ToList();

        // [^1] throws when nothing has been placed, so this is only called after a count has been
        // awaited.
        string LastTag() => Placed()[^1]["tag"].GetString()!;

        // what the add-on reports for an order
        void Report(string tag, string action, int qty, string state) =>
            nt.OnOrder(new LeaderMessage { Type = "f_order", Account = "APEX-1", Tag = tag, Root = "NQ", Expiry = "2026-12", Instrument = "NQ 12-26",
                Action = action, OrderType = "Market", Qty = qty, Filled = state == "Filled" ? qty : 0, State = state, AvgFill = 20000 });

        // what the add-on reports the account holds
        void AccountHolds(int signed) =>
            nt.OnPosition(new LeaderMessage { Type = "f_position", Account = "APEX-1", Root = "NQ", Expiry = "2026-12", Instrument = "NQ 12-26",
                MarketPosition = signed > 0 ? "Long" : (signed < 0 ? "Short" : "Flat"), Qty = Math.Abs(signed) });

        // the link drops and comes back: the account is read again, and the leader's snapshot follows
        async Task LoseLinkAsync(int realPosition, int leaderNow)
        {
            linkUp = false;
            // The session is told first, and the follower's own link-down goes through Post so it
            // runs in order with the other queued steps.
            nt.OnLinkDown();
            f.Post(_ => f.OnLinkDown());
            linkUp = true;
            nt.BeginWatch();
            // A flat account sends no position line, so 0 means nothing is reported before the
            // watch ends.
            if (realPosition != 0) AccountHolds(realPosition);
            nt.OnWatchEnd();
            // Reconcile takes the leader's snapshot with generation 1, the same as the first read.
            f.Post(ct => f.Reconcile(new Dictionary<string, LeaderPosition> { ["NQZ6"] = LeaderAt(leaderNow) }, 1, ct));
            await Task.Delay(60);
        }

        try
        {
            nt.SetArmed(true);
            nt.BeginWatch();
            nt.OnWatchEnd();
            // An empty leader snapshot: the follower is usable only once this first reconcile has
            // run.
            f.Post(ct => f.Reconcile(new Dictionary<string, LeaderPosition>(), 1, ct));
            await Until(() => f.ReconciledGeneration == 1 && f.Usable);

            // an order the add-on's link would not take
            writes = false;
            await SendStepAsync(1);
            check("an order the bridge could not write to NinjaTrader is not counted as on its way",
                await Until(() => f.Warning.Contains("dropped")) && !f.HasOrdersInFlight && f.Holding("NQZ6") == 0 && !f.InStep("NQZ6"));
            writes = true;
            // Held is 0 and the leader goes to 0, so this only brings the follower back in step.
            // No order goes out, which is why the next entry is Placed() number 1.
            await SendStepAsync(0);
            await Until(() => f.InStep("NQZ6"));

            // an entry whose report is lost in a link drop
            await SendStepAsync(1);
            check("(an entry is sent and waits for its report)", Placed().Count == 1 && f.HasOrdersInFlight);
            await LoseLinkAsync(1, 1);
            check("an entry whose report was lost in a link drop is settled from the account's position (it filled: +1)",
                await Until(() => f.Holding("NQZ6") == 1 && !f.HasOrdersInFlight));
            await SendStepAsync(0);
            await Until(() => Placed().Count == 2);
            Report(LastTag(), "Sell", 1, "Filled");
            AccountHolds(0);
            await Until(() => f.Holding("NQZ6") == 0 && !f.HasOrdersInFlight);

            // an entry that never reached the account before the link dropped
            await SendStepAsync(1);
            await Until(() => Placed().Count == 3);
            // realPosition 0: the account reports nothing, so the order in flight must settle as
            // unfilled.
            await LoseLinkAsync(0, 1);
            check("...and one that never reached NinjaTrader is settled as not filled (0), so nothing is exited that was never there",
                await Until(() => !f.HasOrdersInFlight) && f.Holding("NQZ6") == 0);

            // a fill that happens while the link is down, re-sent by the add-on once it is back
            await SendStepAsync(0);
            await SendStepAsync(1);
            await Until(() => Placed().Count == 4);
            var downTag = LastTag();
            // Unlike LoseLinkAsync, the follower is not told of the drop. The re-sent fill arrives
            // inside the new watch, between BeginWatch and OnWatchEnd.
            linkUp = false;
            nt.OnLinkDown();
            linkUp = true;
            nt.BeginWatch();
            AccountHolds(1);
            Report(downTag, "Buy", 1, "Filled");
            nt.OnWatchEnd();
            check("a fill that happened while the link was down is counted from the add-on's re-sent report",
                await Until(() => f.Holding("NQZ6") == 1 && !f.HasOrdersInFlight));

            // an exit the add-on refuses after checking the account, which is already flat
            AccountHolds(0);
            await SendStepAsync(0);
            await Until(() => Placed().Count == 5);
            nt.OnCommandFailed(new LeaderMessage { Type = "cmd_result", Cmd = "cmd_place", Account = "APEX-1",
                Tag = LastTag(), Error = "Refused: exit of 1 is larger than the position (0).", Real = 0, RealKnown = true });
            check("an exit the add-on refuses after checking the account is recounted from the position it saw (0)",
                await Until(() => f.Holding("NQZ6") == 0 && f.InStep("NQZ6")));
            await SendStepAsync(1);
            await Until(() => Placed().Count == 6);
            Report(LastTag(), "Buy", 1, "Filled");
            AccountHolds(1);
            await Until(() => f.Holding("NQZ6") == 1 && !f.HasOrdersInFlight);

            // an exit refused for a reason that says nothing about the position: what is held does
            // not change, and no exit is sent again on its own account
            await SendStepAsync(0);
            await Until(() => Placed().Count == 7);
            // The flat report here must not lower the count. The refusal carries no Real, so
            // holding stays +1.
            AccountHolds(0);
            nt.OnCommandFailed(new LeaderMessage { Type = "cmd_result", Cmd = "cmd_place", Account = "APEX-1",
                Tag = LastTag(), Error = "Refused: Flatten All is in progress on this account." });
            check("an exit refused for another reason keeps the count (+1): it is not guessed down from an unconfirmed position",
                await Until(() => f.Warning.Contains("Flatten All")) && f.Holding("NQZ6") == 1 && !f.InStep("NQZ6"));
            // Retrying here must send nothing. The refusal was not owed.
            f.Post(ct => f.RetryOwedExits(ct)); await Task.Delay(150);
            check("...and a refusal like that (checked, deliberate) is not sent again by itself",
                Placed().Count == 7 && !f.OwesExit);

            // a failure while the order was being created, before the account was checked: nothing
            // was sent, so the exit is owed and goes once more after a moment
            await SendStepAsync(1);
            await SendStepAsync(0);
            await Until(() => Placed().Count == 8);
            var failedTag = LastTag();
            nt.OnCommandFailed(new LeaderMessage { Type = "cmd_result", Cmd = "cmd_place", Account = "APEX-1",
                Tag = failedTag, Code = "unchecked", Error = "NinjaTrader failed while creating the order (NinjaTrader's Account.CreateOrder) on APEX-1 (nothing was sent): System.NullReferenceException: Object reference not set to an instance of an object." });
            check("0.7.1: an exit NinjaTrader failed on before checking the account is owed, not dropped (the follower must not stay in)",
                await Until(() => f.OwesExit) && Placed().Count == 8 && f.Holding("NQZ6") == 1);
            f.Post(ct => f.RetryOwedExits(ct)); await Task.Delay(150);
            check("...it is not sent again at once (it waits a moment)", Placed().Count == 8);
            await Task.Delay(1000);
            f.Post(ct => f.RetryOwedExits(ct));
            // A fresh tag: the failed order is not reused.
            check("...and goes again a second later: one more exit of 1, the same size, nothing more",
                await Until(() => Placed().Count == 9) && LastTag() != failedTag &&
                Placed()[^1]["qty"].GetInt32() == 1 && Placed()[^1]["exit"].GetBoolean());
            Report(LastTag(), "Sell", 1, "Filled");
            AccountHolds(0);
            check("...and once it fills the follower is flat and in step",
                await Until(() => f.Holding("NQZ6") == 0 && f.InStep("NQZ6") && !f.OwesExit));

            // a failure inside the submit itself: the order may have gone, so it is not sent again
            await SendStepAsync(1);
            await Until(() => Placed().Count == 10);
            Report(LastTag(), "Buy", 1, "Filled");
            AccountHolds(1);
            await Until(() => f.Holding("NQZ6") == 1 && !f.HasOrdersInFlight);
            await SendStepAsync(0);
            await Until(() => Placed().Count == 11);
            var maybeTag = LastTag();
            nt.OnCommandFailed(new LeaderMessage { Type = "cmd_result", Cmd = "cmd_place", Account = "APEX-1",
                Tag = maybeTag, Code = "maybe_sent", Error = "NinjaTrader failed while submitting the order (NinjaTrader's Account.Submit) on APEX-1 (the order MAY have reached the broker: check the account): System.NullReferenceException" });
            await Until(() => f.Warning.Contains("MAY have reached"));
            // Waits past the retry delay, so an owed exit would have gone by the retry.
            await Task.Delay(1100);
            f.Post(ct => f.RetryOwedExits(ct)); await Task.Delay(300);
            check("0.7.1 review: an exit that failed inside NinjaTrader's Submit (it may have gone) is never sent again by itself",
                Placed().Count == 11 && !f.OwesExit);
            // the order did reach the account and filled
            Report(maybeTag, "Sell", 1, "Filled");
            AccountHolds(0);
            await Until(() => f.Holding("NQZ6") == 0 && f.InStep("NQZ6"));

            // a partial close made by hand on the account while the leader exits: the exit of 3 is
            // refused as larger than the 1 left, and one for the 1 really left follows
            await SendStepAsync(3);
            await Until(() => Placed().Count == 12);
            Report(LastTag(), "Buy", 3, "Filled");
            AccountHolds(3);
            await Until(() => f.Holding("NQZ6") == 3 && !f.HasOrdersInFlight);
            // A close made by hand: the account says +1 while the follower counts +3.
            AccountHolds(1);
            await SendStepAsync(0);
            await Until(() => Placed().Count == 13);
            // Real=1 recounts to +1. The leader is at 0, so an exit of 1 is owed.
            nt.OnCommandFailed(new LeaderMessage { Type = "cmd_result", Cmd = "cmd_place", Account = "APEX-1",
                Tag = LastTag(), Error = "Refused: exit Sell 3 is larger than the position (+1).", Real = 1, RealKnown = true });
            await Until(() => f.Holding("NQZ6") == 1);
            // Longer than the retry delay.
            await Task.Delay(1100);
            f.Post(ct => f.RetryOwedExits(ct));
            check("after a partial close outside the bridge, the exit refused as too large (Sell 3, account +1) is followed by one for the 1 really left",
                await Until(() => Placed().Count == 14) &&
                Placed()[^1]["qty"].GetInt32() == 1 && Placed()[^1]["exit"].GetBoolean() &&
                Placed()[^1]["action"].GetString() == "Sell");
            Report(LastTag(), "Sell", 1, "Filled");
            AccountHolds(0);
            check("...and the follower ends flat and in step, never short",
                await Until(() => f.Holding("NQZ6") == 0 && f.InStep("NQZ6") && !f.OwesExit));

            // the same partial close, but the leader still holds what is left
            await SendStepAsync(3);
            await Until(() => Placed().Count == 15);
            Report(LastTag(), "Buy", 3, "Filled");
            AccountHolds(3);
            await Until(() => f.Holding("NQZ6") == 3 && !f.HasOrdersInFlight);
            AccountHolds(1);
            // The leader is at +1, so the exit is Sell 2. After the recount to +1 the follower
            // matches the leader and owes nothing.
            await SendStepAsync(1);
            await Until(() => Placed().Count == 16);
            nt.OnCommandFailed(new LeaderMessage { Type = "cmd_result", Cmd = "cmd_place", Account = "APEX-1",
                Tag = LastTag(), Error = "Refused: exit Sell 2 is larger than the position (+1).", Real = 1, RealKnown = true });
            await Until(() => f.Holding("NQZ6") == 1);
            await Task.Delay(1100);
            f.Post(ct => f.RetryOwedExits(ct));
            await Task.Delay(500);
            check("...when the leader still holds what is left (+1), nothing more is sent: the follower is where the leader is",
                Placed().Count == 16 && f.Holding("NQZ6") == 1 && f.InStep("NQZ6") && !f.OwesExit);

            // a watch asked again while the answer to the first is still arriving keeps what was
            // already reported; one asked after that answer ended, after a refusal, or after the
            // link was lost starts from nothing
            var watch = new NtBrokerSession(new FollowerConfig { Name = "NT-W", Broker = "ninjatrader", Account = "APEX-W" },
                (_, _) => Task.FromResult(true), () => true);
            void Reported(int signed) =>
                watch.OnPosition(new LeaderMessage { Type = "f_position", Account = "APEX-W", Root = "NQ", Expiry = "2026-12", Instrument = "NQ 12-26",
                    MarketPosition = signed > 0 ? "Long" : "Flat", Qty = Math.Abs(signed) });
            // A missing key counts as 0.
            int Held() => watch.Positions().TryGetValue("NQZ6", out var held) ? held : 0;

            watch.BeginWatch();
            Reported(2);
            // Asked again before OnWatchEnd: the +2 already reported must survive.
            watch.BeginWatch();
            watch.OnWatchEnd();
            check("a watch asked again while the add-on's answer to the first is still arriving clears nothing: the position already reported (+2) is kept",
                watch.Watched && Held() == 2);
            // Asked after the answer ended: this starts from nothing.
            watch.BeginWatch();
            var clearedAfterEnd = Held() == 0;
            Reported(2);
            // A refused cmd_watch: the next request starts from nothing.
            watch.OnCommandFailed(new LeaderMessage { Type = "cmd_result", Cmd = "cmd_watch", Account = "APEX-W",
                Error = "Account 'APEX-W' is not connected in NinjaTrader." });
            watch.BeginWatch();
            var clearedAfterRefusal = Held() == 0;
            Reported(2);
            watch.OnLinkDown();
            // After a link loss there is no OnWatchEnd, so Watched stays false.
            watch.BeginWatch();
            check("...a request after that answer has ended, after a refusal, or after the link was lost starts a fresh picture again",
                clearedAfterEnd && clearedAfterRefusal && Held() == 0 && !watch.Watched);
        }
        catch (Exception ex)
        {
            // A crash is reported as a failed check, and the stale-order test still runs.
            check("NinjaTrader follower self-test crashed: " + ex.Message, false);
        }
        cts.Cancel();
        // The loop ends on cancellation, and whatever it throws doesn't matter here. The wait is
        // capped at 2 s.
        try { await run.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }

        await StaleOrderAsync(check);
    }

    private static async Task StaleOrderAsync(Action<string, bool> check)
    {
        var sent = new ConcurrentQueue<string>();
        var cfg = new FollowerConfig { Name = "NT-S", Broker = "ninjatrader", Account = "APEX-S", Multiplier = 1 };
        // the add-on keeps the link up: a queued order is simply never answered
        var nt = new NtBrokerSession(cfg, (line, _) => { sent.Enqueue(line); return Task.FromResult(true); }, () => true);
        var f = new Follower(cfg, nt);
        // Zero grace and settle times, so parity checks add no delay.
        var engine = new CopyEngine(new BridgeConfig { ParityGraceSeconds = 0, ParitySettleSeconds = 0 },
            new List<Follower> { f }, new BridgeWire());

        List<Dictionary<string, JsonElement>> Messages(string type) =>
            sent.Select(l => JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(l)!)
                .Where(d => d["type"].GetString() == type).ToList();

        using var cts = new CancellationTokenSource();
        var run = f.RunAsync(cts.Token);
        var engineRun = engine.RunAsync(cts.Token);
        // SlowOrderSeconds is static and shared, so it is restored in finally, or later tests
        // would run with 1 s.
        var slowBefore = CopyEngine.SlowOrderSeconds;
        CopyEngine.SlowOrderSeconds = 1;   // one second is a while over loopback
        try
        {
            // the leader is in; the account is read once: nothing is held that it does not say
            engine.Post(new LeaderMessage { Type = "hello", Session = "s1", Leader = "Sim101", Armed = true, App = "selftest" });
            await Until(() => Messages("cmd_watch").Count == 1);
            engine.Post(new LeaderMessage { Type = "f_watch_end", Account = "APEX-S" });
            engine.Post(new LeaderMessage { Type = "snap_end" });
            await Until(() => f.Usable && f.ReconciledGeneration > 0);
            // a copy order goes out, and its report never comes back ...
            engine.Post(StalePosition(1));
            await Until(() => Messages("cmd_place").Count == 1);
            // 1200 ms is past the 1 s slow-order time.
            await Task.Delay(1200);          // ... for longer than the slow-order time
            // _tick is what drives the slow-order check.
            engine.Post(new LeaderMessage { Type = "_tick" });
            check("a NinjaTrader copy order with no report for the slow-order time makes the bridge read that account again (cmd_watch), the account staying usable",
                await Until(() => Messages("cmd_watch").Count == 2) && f.Usable);
            // ... but only once: the account needs a moment to answer, and asking it again on every
            // tick would only pile requests up behind it
            engine.Post(new LeaderMessage { Type = "_tick" });
            await Task.Delay(100);
            check("...once, not on every tick", Messages("cmd_watch").Count == 2);
            // the account says what it actually holds: the order is settled against that, and the
            // leader's next step is no longer held behind it
            engine.Post(new LeaderMessage { Type = "f_position", Account = "APEX-S", Root = "NQ", Expiry = "2026-12", Instrument = "NQ 12-26", MarketPosition = "Long", Qty = 1 });
            engine.Post(new LeaderMessage { Type = "f_watch_end", Account = "APEX-S" });
            check("...the order NinjaTrader does not know is settled against the account's real position (+1): nothing is left on its way",
                await Until(() => !f.HasOrdersInFlight && f.Holding("NQZ6") == 1));
            engine.Post(StalePosition(0));
            check("...so the leader's exit reaches the account again (a Sell 1 exit), where before nothing was ever sent",
                await Until(() => Messages("cmd_place").Count == 2) && Messages("cmd_place")[^1]["exit"].GetBoolean() &&
                    Messages("cmd_place")[^1]["qty"].GetInt32() == 1);
        }
        catch (Exception ex)
        {
            check("stale NinjaTrader order self-test crashed: " + ex.Message, false);
        }
        finally
        {
            CopyEngine.SlowOrderSeconds = slowBefore;
        }
        cts.Cancel();
        // Both loops are awaited together, capped at 2 s.
        try { await Task.WhenAll(run, engineRun).WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
    }

    private static async Task<bool> Until(Func<bool> condition, int timeoutMs = 2500)
    {
        var sw = Stopwatch.StartNew();
        // Polls every 2 ms until the timeout.
        while (sw.ElapsedMilliseconds < timeoutMs) { if (condition()) return true; await Task.Delay(2); }
        // One last look after the timeout, so a condition that turns true at the deadline still
        // counts. A timeout returns false rather than throwing, so the check fails and the run
        // goes on.
        return condition();
    }

    // A position as the leader's own snapshot reports it
    internal static LeaderPosition LeaderAt(int signed) =>
        new("NQZ6", "CME", "NQ 12-26", signed, default);

    // A position as the leader reports it over the wire
    internal static LeaderMessage StalePosition(int signed) => new()
    {
        Type = "position", Account = "Sim101", Root = "NQ", Expiry = "2026-12", Instrument = "NQ 12-26",
        MarketPosition = signed > 0 ? "Long" : (signed < 0 ? "Short" : "Flat"), Qty = Math.Abs(signed),
    };
}
