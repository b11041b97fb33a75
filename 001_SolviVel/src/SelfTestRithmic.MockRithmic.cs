using Google.Protobuf;
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using Rti;

namespace SolviVel;

public static partial class SelfTestRithmic
{
    /// <summary>
    /// A local Rithmic test server: accepts the bridge's websocket connections, replies to
    /// every request_* envelope with the template_id the bridge expects, and broadcasts
    /// pushed updates asynchronously, just as the real server does.
    /// </summary>
    internal sealed partial class MockRithmic : IAsyncDisposable
    {
        /// <summary>
        /// Only this class can set it, so it reads empty until this class assigns it.
        /// </summary>
        public string Uri { get; private set; } = "";
        private readonly HttpListener listener = new();
        private int nextBasket = 1000;
        /// <summary>
        /// State kept for one accepted websocket; Gate is a one-slot semaphore, so at most one
        /// holder enters it at a time.
        /// </summary>
        private sealed class Conn
        {
            public WebSocket Ws = null!;
            public SemaphoreSlim Gate = new(1, 1);
            public int Infra;
            public string User = "";
            /// <summary>
            /// A value above zero marks a logged-in connection; LogOutAsync resets it to 0, which
            /// keeps PublishAccountUpdateAsync from sending to it afterwards.
            /// </summary>
            public long Since;
            public bool OrderUpdates, Pnl;
            public ConcurrentDictionary<string, bool> OrderAccounts = new();
            public ConcurrentDictionary<string, bool> PnlAccounts = new();
        }
        /// <summary>
        /// Only the keys are read here, so it works as a thread-safe set of live connections.
        /// </summary>
        private readonly ConcurrentDictionary<Conn, bool> conns = new();
        /// <summary>
        /// In FillAsync, Side 1 adds the filled size to the net position and any other side
        /// subtracts it; Open turns false once the order is fully filled.
        /// </summary>
        private sealed class MockOrder
        {
            public int Qty, Filled, PriceType, Side;
            public double Price, Trigger;
            public string Account = "DEMO1", Basket = "", Tag = "", Symbol = "", Exchange = "";
            public bool Open = true;
        }
        /// <summary>
        /// Keyed by basket id; FillAsync uses the indexer, so an unknown basket throws
        /// KeyNotFoundException.
        /// </summary>
        private readonly ConcurrentDictionary<string, MockOrder> orders = new();
        /// <summary>
        /// Signed net quantity per Key(account, symbol); SetRealPosition can also write it
        /// directly.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> positions = new();
        /// <summary>
        /// Cancelled first in DisposeAsync.
        /// </summary>
        private readonly CancellationTokenSource life = new();

        public string[] Systems = { "Rithmic Test" };
        public readonly Dictionary<string, List<(string, string)>> Gateways = new();
        public readonly ConcurrentDictionary<string, string[]> Users = new() { ["mockuser"] = new[] { "mockpass" } };
        public readonly ConcurrentDictionary<string, bool> NoApiUsers = new() { ["mocknoapi"] = true };
        public readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string[]>> UsersBySystem = new(StringComparer.OrdinalIgnoreCase);
        public readonly ConcurrentDictionary<string, bool> SilentLoginUsers = new();
        public readonly ConcurrentDictionary<string, string[]> RejectUsers = new();
        public readonly ConcurrentDictionary<string, bool> EchoPasswordUsers = new();
        public readonly ConcurrentDictionary<string, string[]> AccountsOf = new();
        public readonly ConcurrentDictionary<string, (string, string)> AccountFirm = new();
        /// <summary>
        /// The one seeded entry is keyed by the default firm pair "F" and "I", joined with a bar,
        /// which PublishAccountUpdateAsync falls back to for accounts missing from AccountFirm.
        /// </summary>
        public readonly ConcurrentDictionary<string, List<(string, string)>> FirmRoutes = new()
        {
            ["F|I"] = new List<(string, string)> { ("CME", "simulator") },
        };
        public readonly ConcurrentDictionary<string, bool> RejectSubscriptionFor = new();
        public readonly ConcurrentDictionary<string, bool> NoDataShowOrdersFor = new();
        public readonly ConcurrentDictionary<string, bool> SilentOrderUpdatesFor = new();
        public readonly ConcurrentDictionary<string, bool> SilentPnlUpdatesFor = new();
        public readonly ConcurrentDictionary<string, int> SnapshotDelayFor = new();
        public readonly ConcurrentDictionary<string, (string Symbol, int Net)> LiveRowBeforeSnapshotEnd = new();
        public readonly List<string> SnapshotAccounts = new();
        public readonly ConcurrentDictionary<string, int> OrderSubscriptions = new();
        /// <summary>
        /// Recording lists and counters that tests read back after driving the bridge.
        /// </summary>
        public readonly List<(string User, int Infra)> LoginLog = new();
        public string LastAppName = "";
        public readonly ConcurrentDictionary<string, int> AttemptsByUser = new();
        public readonly ConcurrentQueue<(string, string)> OrderLoginsTried = new();
        public readonly List<int> Logins = new();
        public readonly List<RequestNewOrder> NewOrders = new();
        public readonly List<RequestModifyOrder> Modifies = new();
        public readonly List<RequestCancelOrder> Cancels = new();
        public readonly ConcurrentDictionary<string, int> PnlSubscriptions = new();

        /// <summary>
        /// Builds one template-76 update and sends it in turn to each logged-in connection of user.
        /// An empty status or about leaves that field unset, and a type such as "REMOVE" (matched
        /// case-insensitively as a substring) also drops the account from each such connection's
        /// PnlAccounts before the send.
        /// </summary>
        public async Task PublishAccountUpdateAsync(string user, string account, string updateType, string status = "", string about = "")
        {
            var u = new UserAccountUpdate { TemplateId = 76, AccountId = account, UpdateType = updateType };
            if (status.Length > 0) u.AccountStatus = status;
            if (about.Length > 0) u.User = about;
            var (fcm, ib) = AccountFirm.TryGetValue(account, out var f) ? f : ("F", "I");
            u.FcmId = fcm; u.IbId = ib;
            foreach (var c in conns.Keys.Where(c => c.User == user && c.Since > 0))
            {
                if (updateType.Contains("remove", StringComparison.OrdinalIgnoreCase))
                    c.PnlAccounts.TryRemove(account, out _);
                await SendAsync(c, u);
            }
        }

        /// <summary>
        /// An account never subscribed reads as 0, not as an error.
        /// </summary>
        public int PnlSubscriptionsOf(string account) =>
            PnlSubscriptions.TryGetValue(account, out var n) ? n : 0;

        /// <summary>
        /// Fills whatever is left in one step: with Qty 5 and Filled 2, size is 3 and Filled
        /// becomes 5. TerseFills picks a bare completion notice or a fill report followed by a
        /// priced completion notice.
        /// </summary>
        public async Task FillAsync(string basket, double price)
        {
            var o = orders[basket];
            // Taken before Filled is overwritten; in the other order, size would always be 0.
            int size = o.Qty - o.Filled;
            o.Filled = o.Qty;
            o.Open = false;
            if (TerseFills)
            {
                // The terse variant: a bare completion notice, with no fill report and no fill price.
                var complete = new RithmicOrderNotification
                {
                    TemplateId = 351, NotifyType = RithmicOrderNotification.Types.NotifyType.Complete,
                    Status = "complete", AccountId = o.Account, BasketId = o.Basket,
                    UserTag = o.Tag, Symbol = o.Symbol, Exchange = o.Exchange,
                    CompletionReason = "F",
                };
                await BroadcastAsync(complete);
            }
            else
            {
                // The callback fills the report with this fill's size and the order's running
                // totals, and leaves nothing unfilled.
                var fill = Exchange(o, ExchangeOrderNotification.Types.NotifyType.Fill, n =>
                {
                    n.FillPrice = price; n.FillSize = size; n.AvgFillPrice = price;
                    n.TotalFillSize = o.Filled; n.TotalUnfilledSize = 0;
                });
                await BroadcastAsync(fill);
                var complete = Notify(o, RithmicOrderNotification.Types.NotifyType.Complete, "complete", false);
                // The completion notice carries the fill price and completion reason "F".
                complete.CompletionReason = "F"; complete.AvgFillPrice = price;
                await BroadcastAsync(complete);
            }
            // The PnL row goes out for the order's account only.
            int net = positions.AddOrUpdate(Key(o.Account, o.Symbol), o.Side == 1 ? size : -size,
                (_, held) => held + (o.Side == 1 ? size : -size));
            // The position is already updated, so a paused PnL feed only skips the row, not the
            // state change.
            if (PnlUpdatesPaused) return;
            await BroadcastAsync(Row(o.Account, o.Symbol, o.Exchange, net, false), o.Account);
        }

        /// <summary>The position the server actually holds.</summary>
        public int RealPosition(string symbol, string account = "DEMO1")
            => positions.TryGetValue(Key(account, symbol), out var n) ? n : 0;
        /// <summary>Install a holding out of band — the state from before the bridge started.</summary>
        public void SetRealPosition(string symbol, int net, string account = "DEMO1")
            => positions[Key(account, symbol)] = net;

        /// <summary>
        /// Push every holding the server keeps to the subscribers of its account.
        /// </summary>
        public async Task PublishPositionsAsync()
        {
            // Every row is sent with exchange "CME", whatever exchange the fill used.
            foreach (var (key, net) in positions)
            {
                var (account, symbol) = Split(key);
                await BroadcastAsync(Row(account, symbol, "CME", net, false), account);
            }
        }

        /// <summary>
        /// Matching connections are logged out one after another, each awaited before the next.
        /// </summary>
        public async Task ForceLogoutAsync(string? user = null)
        {
            // Forcibly log out the order-plant connections, of one user or of all.
            foreach (var c in conns.Keys.Where(c => c.Infra == 2 && (user == null || c.User == user)))
                await LogOutAsync(c);
        }

        private async Task LogOutAsync(Conn c)
        {
            // Cleared before the notice is sent, so an account update racing with this logout
            // already skips the connection.
            c.Since = 0;
            await SendAsync(c, new ForcedLogout { TemplateId = 77 });
            // Only the output side is closed; failures are ignored so one dead socket does not
            // stop ForceLogoutAsync's loop.
            try { await c.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "forced logout", CancellationToken.None); }
            catch { }
        }

        /// <summary>
        /// These select connections flagged for PnL, order-plant connections (Infra 2), or all of
        /// them.
        /// </summary>
        public void DropPnl() => DropAll(c => c.Pnl);
        public void DropOrderPlant() => DropAll(c => c.Infra == 2);
        public void DropAll() => DropAll(_ => true);

        /// <summary>
        /// Returns at once: each close runs on its own task, so sockets may still be open when the
        /// caller continues.
        /// </summary>
        private void DropAll(Func<Conn, bool> which)
        {
            // Each connection is closed off the caller's path, then aborted.
            foreach (var c in conns.Keys.Where(which))
                _ = Task.Run(async () =>
                {
                    // The close handshake gets at most 1000 ms before its token cancels.
                    try { using var quick = new CancellationTokenSource(1000); await c.Ws.CloseAsync(WebSocketCloseStatus.EndpointUnavailable, "maintenance", quick.Token); }
                    catch { }
                    // Aborted even after a clean close, so a peer that never answers the handshake
                    // is still cut off.
                    try { c.Ws.Abort(); } catch { }
                });
        }

        /// <summary>
        /// Runs synchronously and returns a completed task, while the drops started by DropAll may
        /// still be running.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            life.Cancel();
            DropAll();
            try { listener.Stop(); } catch { }
            return ValueTask.CompletedTask;
        }
    }
}
