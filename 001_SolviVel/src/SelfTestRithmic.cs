using System;
using System.Collections.Concurrent;
using System.IO;
using Rti;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SolviVel.Brokers;
using SolviVel.Brokers.Rithmic;

namespace SolviVel {
// Exercises the Rithmic follower end to end against a stand-in for the R|Protocol
// server (MockRithmic): the login handshake, entries, adds, exits, reversals, rejects,
// reconnects, the leader-flat setting, Flatten All, a dropped PnL or order connection,
// and how refused logins are remembered.
public static partial class SelfTestRithmic
{
    /// <summary>
    /// Runs every step in sequence against one mock and one session; later steps rely on the
    /// positions, armed state, order counts and mock flags that earlier steps leave behind. check
    /// receives a label and whether it passed.
    /// </summary>
    public static async Task RunAsync(Action<string, bool> check)
    {
        await using var mock = new MockRithmic();
        mock.Start();
        // Clears the cached directory and makes a missing system be asked about again at once, so
        // the hidden-system case retries within its wait. Both are restored at the end.
        RithmicDirectory.Forget();
        var keepRecheck = RithmicDirectory.RecheckMissing;
        RithmicDirectory.RecheckMissing = TimeSpan.Zero;
        var bridge = new BridgeConfig { RithmicEntryUri = mock.Uri };
        var cfg = new FollowerConfig
                  { Name = "R-1", Broker = "rithmic", SystemName = "Rithmic Test",
                    User = "mockuser", Multiplier = 1, OrderEntry = "Automated" };
        // The password is read from an environment variable named after the follower, so each
        // follower name below sets its own.
        Environment.SetEnvironmentVariable(Secrets.EnvName("R-1"), "mockpass");
        var session = new RithmicSession(cfg, bridge);
        var follower = new Follower(cfg, session);
        using var cts = new CancellationTokenSource();
        var run = follower.RunAsync(cts.Token);
        var engine = new CopyEngine(bridge, new[] { follower }, new BridgeWire());
        var engineRun = engine.RunAsync(cts.Token);
        var parityRun = engine.RunParityAsync(cts.Token);

        // Both helpers give 0 for a symbol with no row.
        int Position(string symbol) => session.Positions().GetValueOrDefault(symbol);
        int Cached(string symbol) => session.Positions().TryGetValue(symbol, out var p) ? p : 0;

        try {
            // --- the login handshake ---
            check("Rithmic follower logs in, finds its account and a trade route",
                await Until(() => session.IsConnected, 8000));
            check("login carried your app name and both plants were opened",
                mock.LastAppName == "LockoutSync" && mock.Logins.Contains(2) && mock.Logins.Contains(4));
            engine.Post(Hello(false, "Sim101"));
            engine.Post(SnapEnd());
            check("a connected Rithmic follower takes nothing new until copying is armed",
                await Until(() => session.StatusNote.Contains("not copying yet"), 3000)
                && !session.AcceptsNewOrders
                && session.StatusNote.Contains("not copying yet: NinjaTrader is starting or not linked"));
            engine.Post(Leader(1, "NQ"));
            // An order that is never sent cannot be waited for, so these checks pause briefly and
            // then read the count.
            await Task.Delay(150);
            check("while disarmed, a leader entry sends nothing to Rithmic", mock.NewOrders.Count == 0);
            engine.Post(Leader(0, "NQ"));
            await Task.Delay(150);
            check("...and its exit sends nothing either (nothing was copied, so nothing can flip)",
                mock.NewOrders.Count == 0);

            // --- the NinjaTrader switch ---
            engine.Post(Armed(true));
            check("turning copying on in NinjaTrader arms the Rithmic follower too",
                await Until(() => session.AcceptsNewOrders, 3000));

            // --- leader goes long 1 -> the follower buys its own 1 ---
            engine.Post(Leader(1, "NQ"));
            check("leader goes long 1: one market buy reaches Rithmic",
                await Until(() => mock.NewOrders.Count == 1, 3000));
            // Order checks index mock.NewOrders by absolute position. Those indices and counts (1,
            // 2, ... 12) build up across every step above, so adding or removing a step that sends
            // an order shifts every later index and count.
            var first = mock.NewOrders[0];
            check("...with the right symbol, exchange, size, side, type and duration, and no price fields",
                first.Symbol == "NQZ6" && first.Exchange == "CME" && IsBuy(first, 1)
                && first.PriceType == RequestNewOrder.Types.PriceType.Market
                && first.Duration == RequestNewOrder.Types.Duration.Day
                && !first.HasPrice && !first.HasTriggerPrice);
            check("...routed on the login's own trade route, flagged as automated, and tagged",
                first.TradeRoute == "simulator"
                && first.ManualOrAuto == RequestNewOrder.Types.OrderPlacement.Auto
                && first.UserTag.StartsWith("SP:01234567:"));
            check("it fills, and the position arrives from the PnL plant (+1 NQZ6)",
                await Until(() => session.Positions().TryGetValue("NQZ6", out var p) && p == 1, 3000));

            // --- leader adds 2 more -> one more market order for the difference ---
            engine.Post(Leader(3, "NQ"));
            check("leader adds 2: the follower buys 2 more",
                await Until(() => mock.NewOrders.Count == 2 && mock.NewOrders[1].Quantity == 2, 3000));

            // --- copying switch in NinjaTrader turned back off: disarm ---
            engine.Post(Armed(false));
            check("pausing copying in NinjaTrader disarms the Rithmic follower",
                await Until(() => !session.AcceptsNewOrders, 3000));
            engine.Post(Leader(4, "NQ"));
            await Task.Delay(150);
            check("while disarmed, the leader adding sends nothing", mock.NewOrders.Count == 2);

            // --- exits are sent while disarmed too ---
            int snapshotsBefore = mock.PnlSnapshots;
            // PnlSnapshots growing shows the exit re-read the position instead of relying on the
            // cache.
            engine.Post(Leader(0, "NQ"));
            check("while disarmed, the leader's exit is still copied in full (sell 3)",
                await Until(() => mock.NewOrders.Count == 3 && mock.NewOrders[2].Quantity == 3, 3000));
            check("...after re-reading the real position from Rithmic first (rule 10)",
                mock.PnlSnapshots > snapshotsBefore);

            engine.Post(Armed(true));
            await Until(() => session.AcceptsNewOrders, 3000);

            // --- an exit never goes out as more than the account really has ---
            mock.PnlUpdatesPaused = true;
            engine.Post(Leader(2, "NQ"));
            await Until(() => mock.NewOrders.Count == 4, 3000);
            check("(with position updates held back, the cached position lags the fill)",
                Cached("NQZ6") == 0);
            engine.Post(Leader(0, "NQ"));
            check("the exit re-reads the real position and goes out in full anyway (sell 2)",
                await Until(() => mock.NewOrders.Count == 5 && mock.NewOrders[4].Quantity == 2, 3000));
            mock.PnlUpdatesPaused = false;
            await mock.PublishPositionsAsync();
            engine.Post(Leader(1, "NQ"));
            await Until(() => mock.NewOrders.Count == 6 && Position("NQZ6") == 1, 3000);
            // Sets the real position to 0 behind the follower while it still holds +1, so an exit
            // of 1 sent below would open a short. The check expects it to be refused.
            mock.SetRealPosition("NQZ6", 0, "DEMO1");  // closed outside the bridge
            await mock.PublishPositionsAsync();
            engine.Post(Leader(0, "NQ"));
            check("an exit larger than the real position at Rithmic is refused: no order, no flip",
                await Until(() => follower.Holding("NQZ6") == 0 && follower.InStep("NQZ6"), 3000)
                && mock.NewOrders.Count == 6 && Position("NQZ6") == 0 && follower.Holding("NQZ6") == 0);

            // --- flips are two orders: exit the whole count, then enter the other way ---
            engine.Post(Leader(1, "NQ"));
            await Until(() => mock.NewOrders.Count == 7, 3000);
            engine.Post(Leader(-1, "NQ"));
            check("leader reverses long 1 to short 1: an exit (sell 1) then an entry (sell 1)",
                await Until(() => mock.NewOrders.Count == 9, 3000)
                && IsSell(mock.NewOrders[7], 1) && IsSell(mock.NewOrders[8], 1));
            engine.Post(Leader(0, "NQ"));
            check("...and back to flat with one buy",
                await Until(() => mock.NewOrders.Count == 10 && IsBuy(mock.NewOrders[9], 1), 3000));

            // --- an order Rithmic refuses is recorded as rejected, not retried ---
            engine.Post(Leader(1, "MNQ"));
            check("an entry the exchange rejects is flagged as REJECTED",
                await Until(() => follower.Rejected == 1, 3000));
            engine.Post(Leader(2, "MNQ"));
            await Task.Delay(150);
            check("...not retried, and the follower does not join halfway",
                mock.NewOrders.Count == 11 && !follower.InStep("MNQZ6"));
            engine.Post(Leader(0, "MNQ"));

            // The mock refuses a 60-lot. It is sent once (count 12), and the add to 61 must not
            // send it again.
            engine.Post(Leader(60, "NQ"));
            check("an entry Rithmic refuses is reported with Rithmic's own wording",
                await Until(() => follower.Rejected == 2 && !string.IsNullOrEmpty(follower.LastError), 3000)
                && mock.NewOrders.Count == 12);
            engine.Post(Leader(61, "NQ"));
            await Task.Delay(150);
            check("...and not retried", mock.NewOrders.Count == 12);
            engine.Post(Leader(0, "NQ"));

            // --- no trade route for the exchange ---
            engine.Post(Leader(1, "GC"));
            check("no trade route for the exchange -> nothing sent, and it says why",
                await Until(() => !follower.InStep("GCZ6") && !string.IsNullOrEmpty(follower.LastError), 3000)
                && mock.NewOrders.Count == 12);
            engine.Post(Leader(0, "GC"));
            await Until(() => follower.InStep("GCZ6"), 3000);
            engine.Post(Leader(1, "NQ"));
            await Until(() => Position("NQZ6") == 1, 3000);

            // --- a connection Rithmic closes is noticed and reconnected, and what went by
            //     while it was down is copied once it is back ---
            int loginsBefore = mock.Logins.Count;
            mock.DropAll();
            check("a connection Rithmic closes is noticed",
                await Until(() => !session.IsConnected, 4000));
            // Posted while disconnected, so this exit can only be carried out after the reconnect.
            engine.Post(Leader(0, "NQ"));
            check("...it reconnects on its own",
                await Until(() => mock.Logins.Count > loginsBefore && session.IsConnected, 12000));
            check("...still armed: the switch is NinjaTrader's, a Rithmic reconnect does not change it",
                session.AcceptsNewOrders);
            check("...and the leader exit it missed is done once it is back",
                await Until(() => follower.Holding("NQZ6") == 0, 5000));
            await Until(() => session.IsConnected, 3000);
            engine.Post(Leader(2, "NQ"));
            await Until(() => follower.Holding("NQZ6") == 2, 3000);

            // --- leftover: a position snapshot that names no row for the held contract ---
            int leftBefore = mock.NewOrders.Count;
            int leftSnaps = mock.PnlSnapshots;
            // The mock's position snapshot leaves out the NQZ6 row. The check expects at least two
            // snapshots (the second look) and a full sell of 2.
            mock.SnapshotLeavesOut = true;
            engine.Post(Leader(0, "NQ"));
            check("leftover: a position snapshot that names no row for the held contract does not block the exit: Rithmic's live position (+2) is used after a second look, the exit goes in full and the account is flat",
                await Until(() => mock.NewOrders.Count == leftBefore + 1
                                  && IsSell(mock.NewOrders[leftBefore], 2), 5000)
                && mock.PnlSnapshots >= leftSnaps + 2 && follower.Holding("NQZ6") == 0);
            await mock.PublishPositionsAsync();
            engine.Post(Leader(1, "NQ"));
            await Until(() => follower.Holding("NQZ6") == 1, 3000);
            mock.SetRealPosition("NQZ6", 0, "DEMO1");  // closed outside the bridge
            await mock.PublishPositionsAsync();
            int flatBefore = mock.NewOrders.Count;
            engine.Post(Leader(0, "NQ"));
            await Task.Delay(800);
            check("leftover: ...while Rithmic's live updates say the account is flat (closed outside the bridge), the exit is still refused: no flip",
                mock.NewOrders.Count == flatBefore && Position("NQZ6") == 0);
            mock.SnapshotLeavesOut = false;
            await Until(() => session.PositionsKnown, 3000);

            // --- the leader-flat setting ---
            int flatRuleBefore = mock.NewOrders.Count;
            // Raises the real position to +2 while the leader is flat. The mismatch may take up to
            // 25 s to be flagged, and the 1.5 s pause confirms that no order went out.
            mock.SetRealPosition("NQZ6", 2, "DEMO1");
            await mock.PublishPositionsAsync();
            bool flagged = await Until(() => !follower.InStep("NQZ6"), 25000);
            await Task.Delay(1500);
            check("leader-flat setting OFF (turned off, or an older add-on that never sends it): a follower holding +2 while the leader is flat is only flagged (POSITION MISMATCH), nothing sent",
                flagged && mock.NewOrders.Count == flatRuleBefore && Position("NQZ6") == 2
                && !engine.FlatWhenLeaderFlat);
            engine.Post(new LeaderMessage { Type = "flat_rule", FlatWhenLeaderFlat = true });
            check("leader-flat setting ON: the +2 is closed at market, all of it (manual contracts too), once, after re-reading Rithmic; the account is flat",
                await Until(() => mock.NewOrders.Count == flatRuleBefore + 1 && Position("NQZ6") == 0, 8000)
                && engine.FlatWhenLeaderFlat);
            await Task.Delay(1500);
            check("...and nothing more is sent once it is flat (no flip, no second close)",
                mock.NewOrders.Count == flatRuleBefore + 1 && Position("NQZ6") == 0);
            engine.Post(Leader(1, "NQ"));
            await Until(() => follower.Holding("NQZ6") == 1, 3000);
            await Task.Delay(1500);
            check("...while the leader holds a position, the setting closes nothing (copying as usual)",
                Position("NQZ6") == 1 && mock.NewOrders.Count == flatRuleBefore + 2);
            engine.Post(Leader(0, "NQ"));
            await Until(() => follower.Holding("NQZ6") == 0, 3000);
            // Turned off again so the later sections are not closed out by the leader-flat
            // setting.
            engine.Post(new LeaderMessage { Type = "flat_rule", FlatWhenLeaderFlat = false });
            await Until(() => !engine.FlatWhenLeaderFlat, 3000);

            // --- a silent line ---
            mock.Silent = true;
            check("a line that goes silent is detected by unanswered heartbeats",
                await Until(() => !session.IsConnected, 8000));
            mock.Silent = false;
            check("...and the follower reconnects once Rithmic answers again",
                await Until(() => session.IsConnected, 30000));

            // --- the order connection dropping while a reconnect opens the PnL connection ---
            int orderBefore = mock.Logins.Count(l => l == 2);
            // Holds the PnL login for 3 s so that the order plant drop below lands while a
            // reconnect is still under way. The delay is cleared before waiting, so the recovery
            // login is not slowed.
            mock.PnlLoginDelayMs = 3000;
            mock.DropAll();
            await Until(() => !session.IsConnected, 4000);
            bool orderBack = await Until(() => mock.Logins.Count(l => l == 2) > orderBefore, 15000);
            await Task.Delay(300);
            mock.DropOrderPlant();
            mock.PnlLoginDelayMs = 0;
            int orderAfterDrop = mock.Logins.Count(l => l == 2);
            check("the order connection dropping while a reconnect opens the PnL connection does not leave the follower down: it logs in again by itself",
                orderBack && await Until(() => mock.Logins.Count(l => l == 2) > orderAfterDrop
                                               && session.IsConnected, 30000));

            // --- losing NinjaTrader ---
            engine.PostLinkDown("");
            check("losing NinjaTrader disarms the Rithmic follower",
                await Until(() => !session.AcceptsNewOrders, 3000));
            engine.Post(Hello(true, "Sim101"));
            engine.Post(SnapEnd());
            check("...and NinjaTrader reconnecting with copying armed arms it again",
                await Until(() => session.AcceptsNewOrders, 3000));

            // --- moving and cancelling a resting order ---
            string basket = await session.PlaceAsync(new OrderRequest("SP:x:r1", "NQZ6", "CME", Side.Buy,
                  BrokerOrderType.Limit, 1, 19000, 0, "GTC", "", "", Exit: false), cts.Token);
            await session.ModifyAsync(basket, 1, 19010, 0, cts.Token);
            check("a resting order can be moved, naming the right order and price",
                await Until(() => { lock (mock.Modifies) return mock.Modifies.Any(modify => modify.BasketId == basket); }, 3000)
                && mock.Modifies.Count == 1 && mock.Modifies[0].BasketId == basket && mock.Modifies[0].Price == 19010);
            await session.CancelAsync(basket, cts.Token);
            check("...and cancelled",
                await Until(() => { lock (mock.Cancels) return mock.Cancels.Any(c => c.BasketId == basket); }, 3000));

            // --- Flatten All ---
            engine.Post(Leader(2, "NQ"));
            await Until(() => follower.Holding("NQZ6") == 2, 3000);
            // Tagged without the "SP:" prefix of the bridge's orders, so the cancel below shows
            // that Flatten All also reaches orders the bridge did not place.
            string manualBasket = await session.PlaceAsync(new OrderRequest("manual-1", "NQZ6", "CME", Side.Buy,
                  BrokerOrderType.Limit, 1, 19000, 0, "GTC", "", "", Exit: false), cts.Token);
            int newBefore = mock.NewOrders.Count;
            int snapsBefore = mock.PnlSnapshots;
            engine.Post(new LeaderMessage { Type = "flatten_all" });
            check("Flatten All cancels every order on the Rithmic account, your manual ones included",
                await Until(() => { lock (mock.Cancels) return mock.Cancels.Any(c => c.BasketId == manualBasket); }, 3000));
            check("...re-reads the real position and closes it at market (sell 2): flat",
                await Until(() => mock.NewOrders.Count == newBefore + 1 && IsSell(mock.NewOrders[newBefore], 2)
                                  && Position("NQZ6") == 0, 3000)
                && mock.PnlSnapshots > snapsBefore);
            check("...and copying stays on (29 Oct 2026, decision 32: Flatten All no longer pauses copying)",
                await Until(() => session.AcceptsNewOrders, 3000));
            engine.Post(Leader(0, "NQ"));
            await Task.Delay(150);
            check("...the leader going flat afterwards sends nothing more (no second exit)",
                mock.NewOrders.Count == newBefore + 1);
            engine.Post(Armed(true));
            await Until(() => session.AcceptsNewOrders, 3000);
            engine.Post(Leader(1, "NQ"));
            await Until(() => follower.Holding("NQZ6") == 1, 3000);

            // --- the PnL connection drops ---
            int orderLogins = mock.Logins.Count(l => l == 2);
            // PnlDown keeps the PnL plant from coming back until it is cleared below. The order
            // plant's login count is taken first so the check can show it was not logged in again.
            mock.PnlDown = true;
            mock.DropPnl();
            check("when the PnL connection drops, positions count as unknown and nothing new is opened",
                await Until(() => !session.PositionsKnown, 4000)
                && session.StatusNote.Contains("positions unknown"));
            int sentNow = mock.NewOrders.Count;
            engine.Post(Leader(2, "NQ"));
            await Task.Delay(200);
            check("...a leader add sends nothing", mock.NewOrders.Count == sentNow);
            engine.Post(Leader(0, "NQ"));
            await Task.Delay(300);
            check("...an exit that cannot be checked is not sent, and the count is not guessed down (it stays +1)",
                mock.NewOrders.Count == sentNow && follower.Holding("NQZ6") == 1 && Position("NQZ6") == 1);
            mock.PnlDown = false;
            check("the PnL connection comes back on its own",
                await Until(() => session.PositionsKnown, 15000));
            check("...without logging the order connection in again",
                mock.Logins.Count(l => l == 2) == orderLogins && session.IsConnected);
            check("...and the exit that was held back goes by itself, with no new move from you (Lorleza, 3 Oct 2026)",
                await Until(() => follower.Holding("NQZ6") == 0, 5000));

            // --- a position snapshot Rithmic refuses ---
            engine.Post(Leader(1, "NQ"));
            await Until(() => follower.Holding("NQZ6") == 1, 3000);
            // The mock refuses the snapshot after sending a partial ESZ6 row. That row must not
            // reach the cache, and the earlier +1 must stay.
            mock.SnapshotFails = true;
            sentNow = mock.NewOrders.Count;
            engine.Post(Leader(0, "NQ"));
            check("a position snapshot Rithmic refuses is not taken as flat: the exit is not sent and the count stays +1",
                await Until(() => !session.PositionsKnown, 3000)
                && mock.NewOrders.Count == sentNow && follower.Holding("NQZ6") == 1 && !session.PositionsKnown);
            check("...the half picture that came before the refusal is not used, and the last good one is kept (+1, not emptied)",
                !session.Positions().ContainsKey("ESZ6") && Cached("NQZ6") == 1);
            mock.SnapshotFails = false;
            check("...the positions are read again on their own",
                await Until(() => session.PositionsKnown, 15000));
            check("...and the exit that was held back goes by itself",
                await Until(() => follower.Holding("NQZ6") == 0, 5000));

            // --- orders Rithmic never answers for ---
            session.ReplyTimeout = TimeSpan.FromSeconds(1);
            session.UnansweredPatience = TimeSpan.FromSeconds(1);
            // The mock carries out the next order but withholds its reply, so the fill can only be
            // matched to the order by its tag.
            mock.SwallowReplies = 1;
            engine.Post(Leader(1, "NQ"));
            check("an order Rithmic carried out but never answered for is followed by its tag: its fill is counted (+1)",
                await Until(() => follower.Holding("NQZ6") == 1, 6000));
            engine.Post(Leader(0, "NQ"));
            await Until(() => follower.Holding("NQZ6") == 0, 3000);
            // The mock drops the next order entirely. It must be settled against the real position
            // (0), with an error recorded.
            mock.IgnoreOrders = 1;
            engine.Post(Leader(1, "NQ"));
            check("an order that vanished without a trace is settled against the real position (0), not left on its way",
                await Until(() => follower.Holding("NQZ6") == 0 && !string.IsNullOrEmpty(follower.LastError), 8000)
                && Position("NQZ6") == 0);
            session.ReplyTimeout = TimeSpan.FromSeconds(15);
            engine.Post(Leader(0, "NQ"));
            await Until(() => follower.InStep("NQZ6"), 3000);

            // --- a fill reported only as "complete, reason F" ---
            mock.TerseFills = true;
            engine.Post(Leader(1, "NQ"));
            check("a fill Rithmic reports only as \"complete, reason F\" (no fill sizes) still counts as filled, not as a rejection",
                await Until(() => follower.Holding("NQZ6") == 1, 3000) && follower.Rejected == 2L);
            mock.TerseFills = false;
            engine.Post(Leader(0, "NQ"));
            await Until(() => follower.Holding("NQZ6") == 0, 3000);

            // --- the exit check counts the bridge's exits already working ---
            engine.Post(Leader(1, "NQ"));
            await Until(() => follower.Holding("NQZ6") == 1, 3000);
            // A sell limit far above the market stays working as a pending exit of 1 against a
            // holding of 1. A further reduce-only sell of 1 would then go beyond what the account
            // holds.
            string resting = await session.PlaceAsync(new OrderRequest("SP:x:w1", "NQZ6", "CME", Side.Sell,
                  BrokerOrderType.Limit, 1, 25000, 0, "DAY", "", "", Exit: false), cts.Token);
            string refusedExit = "";
            try { await session.PlaceAsync(new OrderRequest("SP:x:w2", "NQZ6", "CME", Side.Sell,
                      BrokerOrderType.Market, 1, 0, 0, "DAY", "", "", Exit: true), cts.Token); }
            catch (ExitRefusedException ex) { refusedExit = ex.Message; }
            check("the exit check counts the bridge's exits already working, so two exits cannot flip the account",
                refusedExit.Contains("already on its way out"));
            await session.CancelAsync(resting, cts.Token);
            int cancelsNow;
            await Until(() => { lock (mock.Cancels) return mock.Cancels.Any(c => c.BasketId == resting); }, 3000);
            lock (mock.Cancels) cancelsNow = mock.Cancels.Count;
            // The order is already cancelled at this point, so the cancel count taken above must
            // not grow.
            await session.CancelAsync(resting, cts.Token);
            await Task.Delay(200);
            int cancelsAfter;
            lock (mock.Cancels) cancelsAfter = mock.Cancels.Count;
            check("28 Oct 2026: an order already cancelled (finished) gets no second cancel: nothing is sent to Rithmic",
                cancelsAfter == cancelsNow);
            engine.Post(Leader(0, "NQ"));
            await Until(() => follower.Holding("NQZ6") == 0, 3000);

            // --- an order that finished while the line was down ---
            var settled = new ConcurrentQueue<BrokerOrder>();
            session.OrderChanged += order => settled.Enqueue(order);
            string gone = await session.PlaceAsync(new OrderRequest("SP:x:gone", "NQZ6", "CME", Side.Buy,
                  BrokerOrderType.Limit, 1, 19000, 0, "DAY", "", "", Exit: false), cts.Token);
            mock.DropAll();
            await Until(() => !session.IsConnected, 4000);
            // Fills the order at the mock while the session is disconnected, so the session can
            // only learn of the fill on reconnect.
            await mock.FillAsync(gone, 19000);
            check("an order that finished while the Rithmic line was down is settled on reconnect, with the real position (+1)",
                await Until(() => session.IsConnected, 12000)
                && await Until(() => settled.Any(o => o.Id == gone) && Cached("NQZ6") == 1, 5000));

            // --- a follower whose account is the leader's own ---
            mock.SetRealPosition("NQZ6", 0, "DEMO1");
            await mock.PublishPositionsAsync();
            engine.Post(Hello(true, "DEMO1"));
            engine.Post(SnapEnd());
            check("a Rithmic follower whose account IS the leader's receives nothing (rule 2)",
                await Until(() => !session.AcceptsNewOrders, 3000));
            sentNow = mock.NewOrders.Count;
            engine.Post(Leader(1, "NQ"));
            await Task.Delay(200);
            check("...a leader entry sends nothing to it", mock.NewOrders.Count == sentNow);
            engine.Post(Leader(0, "NQ"));
            engine.Post(Hello(true, "Sim101"));
            engine.Post(SnapEnd());
            await Until(() => session.AcceptsNewOrders, 3000);

            // --- a directory that does not list the system right now ---
            RithmicDirectory.Forget();
            Environment.SetEnvironmentVariable(Secrets.EnvName("R-dir"), "mockpass");
            var dirSession = new RithmicSession(new FollowerConfig
                { Name = "R-dir", Broker = "rithmic", SystemName = "Rithmic Test", User = "mockuser" }, bridge);
            mock.HideSystem = true;
            int asked = mock.GatewayQuestions;
            string dirError = "";
            try { await dirSession.ConnectAsync(cts.Token); }
            catch (Exception ex) { dirError = ex.Message; }
            check("a directory that does not list the system right now is not a refusal: no error, it keeps trying",
                dirError == "" && !dirSession.IsConnected && mock.GatewayQuestions > asked);
            mock.HideSystem = false;
            check("...and it connects once the system is listed again",
                await Until(() => dirSession.IsConnected, 12000));
            await dirSession.DisposeAsync();

            // --- a refused login is not tried again by a second follower ---
            Environment.SetEnvironmentVariable(Secrets.EnvName("R-bad1"), "wrong2");
            Environment.SetEnvironmentVariable(Secrets.EnvName("R-bad2"), "wrong2");
            var bad1 = new RithmicSession(new FollowerConfig
                { Name = "R-bad1", Broker = "rithmic", SystemName = "Rithmic Test", User = "mockuser" }, bridge);
            var bad2 = new RithmicSession(new FollowerConfig
                { Name = "R-bad2", Broker = "rithmic", SystemName = "Rithmic Test", User = "mockuser" }, bridge);
            int tries = mock.LoginAttempts;
            string second = "";
            try { await bad1.ConnectAsync(cts.Token); }
            catch (InvalidOperationException) { }
            try { await bad2.ConnectAsync(cts.Token); }
            catch (InvalidOperationException ex) { second = ex.Message; }
            check("a login Rithmic refused is not tried again by a second follower on the same login (one attempt, not two)",
                mock.LoginAttempts == tries + 1 && second.Contains("already refused"));
            await bad1.DisposeAsync();
            await bad2.DisposeAsync();

            // --- a wrong password ---
            var badCfg = new FollowerConfig
                { Name = "R-bad", Broker = "rithmic", SystemName = "Rithmic Test", User = "mockuser" };
            Environment.SetEnvironmentVariable(Secrets.EnvName("R-bad"), "wrong");
            var bad = new RithmicSession(badCfg, bridge);
            int attempts = mock.LoginAttempts;
            bool threw = false;
            try { await bad.ConnectAsync(cts.Token); }
            catch (InvalidOperationException) { threw = true; }
            // Waits long enough that an automatic retry would show up in LoginAttempts.
            await Task.Delay(4000);
            check("a wrong password is refused and NOT retried (retries can lock a login)",
                threw && mock.LoginAttempts == attempts + 1 && !bad.IsConnected);
            await bad.DisposeAsync();

            // --- Rithmic's 13 "permission denied" ---
            Environment.SetEnvironmentVariable(Secrets.EnvName("R-noapi"), "mockpass");
            var noApi = new RithmicSession(new FollowerConfig
                { Name = "R-noapi", Broker = "rithmic", SystemName = "Rithmic Test", User = "mocknoapi" }, bridge);
            int before13 = mock.LoginAttempts;
            string said13 = "";
            try { await noApi.ConnectAsync(cts.Token); }
            catch (InvalidOperationException ex) { said13 = ex.Message; }
            await Task.Delay(3000);
            check("Rithmic's 13 'permission denied' says what to do (R|Trader Pro, API access) and keeps Rithmic's words",
                said13.Contains("13; permission denied") && said13.Contains("R|Trader Pro")
                && said13.Contains("API access") && said13.Contains("\"Rithmic Test\""));
            check("...and it is tried once, not again", mock.LoginAttempts == before13 + 1 && !noApi.IsConnected);
            string again13 = "";
            try { await noApi.ConnectAsync(cts.Token); }
            catch (InvalidOperationException ex) { again13 = ex.Message; }
            check("...pressing Connect again says why it is not retried and what allows one more try",
                mock.LoginAttempts == before13 + 1 && again13.Contains("already refused")
                && again13.Contains("restart of the bridge"));
            await noApi.DisposeAsync();

            // --- refused logins are kept across a bridge restart ---
            string refusedFile = Path.Combine(Path.GetTempPath(),
                "quataro-selftest-refused-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".bin");
            RithmicSession.RefusedFile = refusedFile;
            Environment.SetEnvironmentVariable(Secrets.EnvName("R-bad3"), "wrong3");
            var bad3 = new RithmicSession(new FollowerConfig
                { Name = "R-bad3", Broker = "rithmic", SystemName = "Rithmic Test", User = "mockuser" }, bridge);
            int tries3 = mock.LoginAttempts;
            try { await bad3.ConnectAsync(cts.Token); }
            catch (InvalidOperationException) { }
            await bad3.DisposeAsync();
            bool written = File.Exists(refusedFile);
            // Clears only the in-memory list. The file written above stays, and LoadRefused
            // returns how many entries it read back.
            RithmicSession.ForgetRefusedForTest();
            bool forgotten = !RithmicSession.IsRefused("mockuser", "Rithmic Test", "wrong3");
            int loaded = RithmicSession.LoadRefused();
            var bad4 = new RithmicSession(new FollowerConfig
                { Name = "R-bad4", Broker = "rithmic", SystemName = "Rithmic Test", User = "mockuser" }, bridge);
            Environment.SetEnvironmentVariable(Secrets.EnvName("R-bad4"), "wrong3");
            string said4 = "";
            try { await bad4.ConnectAsync(cts.Token); }
            catch (InvalidOperationException ex) { said4 = ex.Message; }
            await bad4.DisposeAsync();
            check("a refused login is kept in the bridge's refused-logins file and known again at the next bridge start: not sent again (rule 9 across an automatic restart)",
                written && forgotten && loaded >= 1
                && RithmicSession.IsRefused("mockuser", "Rithmic Test", "wrong3")
                && mock.LoginAttempts == tries3 + 1 && said4.Contains("already refused"));
            if (!written || !forgotten || loaded < 1 || mock.LoginAttempts != tries3 + 1)
                Console.WriteLine($"        written {written}, forgotten {forgotten}, loaded {loaded}, attempts {mock.LoginAttempts - tries3}, said: {said4}");
            RithmicSession.ForgetRefusedForTest();
            // A keep time of zero makes every stored refusal too old to load.
            RithmicSession.RefusedKeep = TimeSpan.Zero;
            int oldLoaded = RithmicSession.LoadRefused();
            check("...but not for ever: a refusal older than the keep time (24 h; 0 here) is not loaded, and no file means none",
                oldLoaded == 0 && !RithmicSession.IsRefused("mockuser", "Rithmic Test", "wrong3")
                && (RithmicSession.RefusedFile = refusedFile + ".none") != null
                && RithmicSession.LoadRefused() == 0);
            // Restores the 24 h keep time and the empty file path so later sections do not use the
            // test file.
            RithmicSession.RefusedKeep = TimeSpan.FromHours(24);
            RithmicSession.RefusedFile = "";
            File.Delete(refusedFile);

            // --- two logins refused at the same moment are both kept ---
            string pairDir = Path.Combine(Path.GetTempPath(),
                "quataro-selftest-refused2-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(pairDir);
            int lost = 0;
            int notKept = 0;
            var tapBefore = Log.Tap;
            // Chains the previous tap so other listeners still see every line, and counts "could
            // not be kept" lines from any thread. The finally below puts the old tap back even if
            // a round throws.
            Log.Tap = line =>
            {
                if (line.Contains("could not be kept")) Interlocked.Increment(ref notKept);
                tapBefore?.Invoke(line);
            };
            try {
                // A hundred rounds, each with its own file. The event releases both tasks at once
                // so their NoteRefused calls overlap. Clearing memory and reloading the file must
                // then give both entries (2); otherwise one write replaced the other.
                for (int i = 0; i < 100; i++) {
                    RithmicSession.ForgetRefusedForTest();
                    RithmicSession.RefusedFile = Path.Combine(pairDir, "refused-" + i + ".bin");
                    using var go = new ManualResetEventSlim(false);
                    var pair = new[] { "a", "b" }.Select(s => Task.Run(() =>
                    {
                        go.Wait();
                        RithmicSession.NoteRefused("mockuser-" + s, "Rithmic Test", "wrong-" + s);
                    })).ToArray();
                    go.Set();
                    Task.WaitAll(pair);
                    RithmicSession.ForgetRefusedForTest();
                    if (RithmicSession.LoadRefused() != 2) lost++;
                }
            } finally {
                Log.Tap = tapBefore;
                RithmicSession.ForgetRefusedForTest();
                RithmicSession.RefusedFile = "";
                try { Directory.Delete(pairDir, true); } catch { }
            }
            check("two logins refused at the same moment are both kept in the refused-logins file: the next start knows both (100 pairs, none lost, none 'could not be kept')",
                lost == 0 && notKept == 0);
            if (lost != 0 || notKept != 0)
                Console.WriteLine($"        lost one of the pair {lost} time(s); 'could not be kept' {notKept} time(s)");

            await RefusalAnswersAsync(check, mock, bridge, cts.Token);

            // --- the credentials: a login with no stored password ---
            var nopwSession = new RithmicSession(new FollowerConfig
                { Name = "R-nopw", Broker = "rithmic", SystemName = "Rithmic Test", User = "mockuser" }, bridge);
            string said = "";
            try { await nopwSession.ConnectAsync(cts.Token); }
            catch (InvalidOperationException ex) { said = ex.Message; }
            check("a follower with no stored password says how to store one (Refresh opens the password window)",
                said.Contains("Refresh"));

            // --- manual order entry, and a disarmed session asked directly ---
            var manualCfg = new FollowerConfig
                { Name = "R-manual", Broker = "rithmic", SystemName = "Rithmic Test",
                  User = "mockuser", OrderEntry = "Manual" };
            Environment.SetEnvironmentVariable(Secrets.EnvName("R-manual"), "mockpass");
            // This session is not attached to the engine, so it stays disarmed until SetArmed
            // below.
            var manual = new RithmicSession(manualCfg, bridge);
            await manual.ConnectAsync(cts.Token);
            int sentBefore = mock.NewOrders.Count;
            string refusedWith = "";
            try { await manual.PlaceAsync(new OrderRequest("SP:x:0", "NQZ6", "CME", Side.Buy,
                      BrokerOrderType.Market, 1, 0, 0, "DAY", "", "", Exit: false), cts.Token); }
            catch (InvalidOperationException ex) { refusedWith = ex.Message; }
            check("a disarmed Rithmic session refuses an entry even when asked directly",
                refusedWith.Contains("not copying yet: NinjaTrader is starting or not linked")
                && mock.NewOrders.Count == sentBefore);
            refusedWith = "";
            try { await manual.PlaceAsync(new OrderRequest("SP:x:e", "NQZ6", "CME", Side.Sell,
                      BrokerOrderType.Market, 1, 0, 0, "DAY", "", "", Exit: true), cts.Token); }
            catch (InvalidOperationException ex) { refusedWith = ex.Message; }
            check("...and an exit with nothing to exit, so it cannot open a short",
                refusedWith.Contains("larger than the real position") && mock.NewOrders.Count == sentBefore);
            manual.SetArmed(true);
            await manual.PlaceAsync(new OrderRequest("SP:x:1", "NQZ6", "CME", Side.Buy,
                  BrokerOrderType.Limit, 1, 19000, 0, "DAY", "", "", Exit: false), cts.Token);
            check("orderEntry \"Manual\" is sent as manual, and DAY as day",
                mock.NewOrders[^1].ManualOrAuto == RequestNewOrder.Types.OrderPlacement.Manual
                && mock.NewOrders[^1].Duration == RequestNewOrder.Types.Duration.Day);
            await manual.DisposeAsync();

            // --- Rithmic forces a logout ---
            int loginsNow = mock.Logins.Count;
            await mock.ForceLogoutAsync(null);
            check("when Rithmic forces a logout, the follower stops and says why",
                await Until(() => session.StatusNote.Contains("logged this session out"), 3000));
            check("...the row says when, that the User ID is probably in use elsewhere, that copying to it is STOPPED, and to press Connect",
                Regex.IsMatch(session.StatusNote, "logged this session out at \\d\\d:\\d\\d:\\d\\d")
                && session.StatusNote.Contains("in use elsewhere")
                && session.StatusNote.Contains("STOPPED")
                && session.StatusNote.Contains("press Connect"));
            // Long enough for a login attempt to appear in Logins.
            await Task.Delay(4500);
            check("...and does not log straight back in (that would throw your other platform out)",
                mock.Logins.Count == loginsNow && !session.IsConnected);
        } catch (Exception ex) {
            // Any exception ends the run as one failed check; the teardown below still runs.
            check("Rithmic self-test crashed: " + ex.Message, false);
        }
        // Stops the follower, engine and parity loops, allowing them 2 s. Errors from the
        // cancelled tasks are ignored.
        cts.Cancel();
        try { await Task.WhenAll(run, engineRun, parityRun).WaitAsync(TimeSpan.FromSeconds(2)); }
        catch { }
        await session.DisposeAsync();
        await ProductionDirectoryAsync(check);
        // Restored only after ProductionDirectoryAsync has run.
        RithmicDirectory.RecheckMissing = keepRecheck;
        RithmicDirectory.Forget();
    }
}
}
