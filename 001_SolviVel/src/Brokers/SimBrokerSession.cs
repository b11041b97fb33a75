using System.Globalization;

namespace SolviVel.Brokers;

/// <summary>
/// In-memory session for tests: no network, fills market orders at a test-set price.
/// Tests inject it and assert on what was sent, without ever connecting.
/// </summary>
public sealed class SimBrokerSession : IBrokerSession, ILeaderDrivenFills
{
    /// <summary>
    /// Guards orders, positions, lastPrice, heldReports and nextId. Reports are always raised after
    /// the lock is let go.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<string, BrokerOrder> orders = new();
    /// <summary>
    /// Signed net quantity per symbol; a symbol whose position reaches zero is removed, never
    /// stored as 0.
    /// </summary>
    private readonly Dictionary<string, int> positions = new();
    private readonly Dictionary<string, double> lastPrice = new();
    /// <summary>
    /// Ids run S1, S2, and so on, shared by PlaceAsync and Rest.
    /// </summary>
    private int nextId;

    public SimBrokerSession(string name) => Name = name;

    public string Name { get; }
    public bool IsConnected { get; private set; }
    public bool AcceptsNewOrders => true;
    /// <summary>Pinned like the real sessions: orders carry an exchange.</summary>
    public bool RequiresExchange => true;
    public string StatusNote => "";

    /// <summary>Raised for every report, as if it arrived from the server (a fill, cancel
    /// or rejection).</summary>
    public event Action<BrokerOrder>? OrderChanged;

    /// <summary>When true, reports queue up instead of being delivered until
    /// <see cref="ReleaseReports"/> (test seam).</summary>
    public bool HoldReports { get; set; }

    /// <summary>Deliver every held report (test seam).</summary>
    public void ReleaseReports()
    {
        List<BrokerOrder> queued;
        // Copy and clear under the lock, then deliver outside it, so handlers never run while gate
        // is held.
        lock (gate) { queued = new List<BrokerOrder>(heldReports); heldReports.Clear(); }
        foreach (var order in queued) OrderChanged?.Invoke(order);
    }

    private readonly List<BrokerOrder> heldReports = new();

    private void Report(BrokerOrder o)
    {
        lock (gate) { if (HoldReports) { heldReports.Add(o); return; } }
        OrderChanged?.Invoke(o);
    }

    /// <summary>When true, <see cref="ConnectAsync"/> waits here until
    /// <see cref="ReleaseConnect"/> is called, as if the broker were slow to
    /// sign in (test seam).</summary>
    public bool HoldConnect { get; set; }
    /// <summary>
    /// Single use: once released it stays done, so a later HoldConnect no longer waits.
    /// Continuations run asynchronously, so ConnectAsync never resumes on the thread that calls
    /// ReleaseConnect.
    /// </summary>
    private readonly TaskCompletionSource connectHeld =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    public void ReleaseConnect() => connectHeld.TrySetResult();

    public async Task ConnectAsync(CancellationToken ct)
    {
        // If ct cancels the wait, this throws and IsConnected stays false.
        if (HoldConnect) await connectHeld.Task.WaitAsync(ct);
        IsConnected = true;
    }

    /// <summary>Test seam: market orders fill at this price.</summary>
    public void LastPrice(string symbol, double price)
    {
        lock (gate) lastPrice[symbol] = price;
    }

    public Task<string> PlaceAsync(OrderRequest r, CancellationToken ct)
    {
        BrokerOrder order;
        string reject;
        lock (gate)
        {
            // An exit never grows the position: sent more than what is open would flip it
            // onto the other side.
            if (r.Exit)
            {
                positions.TryGetValue(r.Symbol, out var pos);
                // pos is 0 with no position, so any exit is refused then. Example: at +2, a sell
                // exit of 3 is refused (2 < 3); at -1, a buy exit of 1 passes (1 < 1 is false).
                if (r.Side == Side.Sell ? pos < r.Qty : -pos < r.Qty)
                    throw new ExitRefusedException(
                        $"exit of {r.Qty} is larger than the position ({pos:+0;-0;0})", pos);
            }
            var id = "S" + (++nextId).ToString(CultureInfo.InvariantCulture);
            order = new BrokerOrder(id, r.ClientTag, r.Symbol, r.Exchange, r.Side, r.Type, r.Qty,
                0, r.Limit, r.Stop, 0, BrokerOrderState.Working, "");
            orders[id] = order;
            // Consumed by exactly one placement, whether or not it was set.
            reject = RejectNext;
            RejectNext = "";
        }
        // Working is always reported first, then the rejection or fill. Limit and stop orders stay
        // working.
        Report(order);
        if (reject.Length > 0)
            Finish(order.Id, o => o with { State = BrokerOrderState.Rejected, Reason = reject });
        else if (r.Type == BrokerOrderType.Market)
            Fill(order.Id);
        return Task.FromResult(order.Id);
    }

    /// <summary>Test seam: the next placement is rejected with this reason (empty: none).</summary>
    public string RejectNext { get; set; } = "";

    public Task ModifyAsync(string orderId, int qty, double limit, double stop, CancellationToken ct)
    {
        BrokerOrder? reported = null;
        lock (gate)
        {
            // An unknown or closed order, or a quantity not above what has filled, is dropped
            // silently with no report.
            if (orders.TryGetValue(orderId, out var o) && o.IsOpen && qty > o.Filled)
                orders[orderId] = reported = o with { Qty = qty, Limit = limit, Stop = stop };
        }
        if (reported != null) Report(reported);
        return Task.CompletedTask;
    }

    public Task CancelAsync(string orderId, CancellationToken ct)
    {
        Finish(orderId, o => o with { State = BrokerOrderState.Cancelled });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancels go first so no working order can fill against the closing market orders. The
    /// exchange is always CME and the tag is "SP:flatten:" plus the symbol.
    /// </summary>
    public async Task FlattenAsync(CancellationToken ct)
    {
        // Every order and every position, in one go.
        foreach (var o in OpenOrders()) await CancelAsync(o.Id, ct);
        foreach (var (symbol, signed) in Positions())
            await PlaceAsync(new OrderRequest("SP:flatten:" + symbol, symbol, "CME",
                signed > 0 ? Side.Sell : Side.Buy, BrokerOrderType.Market, Math.Abs(signed),
                0, 0, "DAY", "", "", true), ct);
    }

    /// <summary>Test seam: the order filled somewhere the import was not watching.
    /// Fills it now, at the symbol's last price.</summary>
    public void LateFillOf(string orderId)
    {
        BrokerOrder? reported = null;
        lock (gate)
        {
            if (!orders.TryGetValue(orderId, out var o)) return;
            // Unlike Fill there is no IsOpen check: even a cancelled or rejected order is marked
            // filled and moves the position.
            lastPrice.TryGetValue(o.Symbol, out var price);
            reported = o with { Filled = o.Qty, AvgFill = price,
                State = BrokerOrderState.Filled, Reason = "" };
            orders[orderId] = reported;
            positions.TryGetValue(o.Symbol, out var pos);
            // Example: at +1, a filled sell of 3 leaves -2.
            var next = pos + (o.Side == Side.Buy ? o.Qty : -o.Qty);
            if (next == 0) positions.Remove(o.Symbol); else positions[o.Symbol] = next;
        }
        Report(reported);
    }

    /// <summary>Test seam: set the account's position in one symbol directly, with no
    /// order and no report.</summary>
    public void SetPosition(string symbol, int signed)
    {
        lock (gate)
        {
            if (signed == 0) positions.Remove(symbol);
            else positions[symbol] = signed;
        }
    }

    private void Fill(string orderId)
    {
        BrokerOrder? reported;
        lock (gate)
        {
            // A rejected, cancelled or already filled order is left as it is.
            if (!orders.TryGetValue(orderId, out var o) || !o.IsOpen) return;
            lastPrice.TryGetValue(o.Symbol, out var price);
            reported = o with { Filled = o.Qty, AvgFill = price, State = BrokerOrderState.Filled };
            orders[orderId] = reported;
            positions.TryGetValue(o.Symbol, out var pos);
            var next = pos + (o.Side == Side.Buy ? o.Qty : -o.Qty);
            if (next == 0) positions.Remove(o.Symbol); else positions[o.Symbol] = next;
        }
        Report(reported);
    }

    /// <summary>Applies a change to an open order and reports it.</summary>
    private void Finish(string orderId, Func<BrokerOrder, BrokerOrder> change)
    {
        BrokerOrder? reported = null;
        lock (gate)
        {
            // A change to a closed order is ignored and reports nothing, so cancelling a filled
            // order does nothing.
            if (orders.TryGetValue(orderId, out var o) && o.IsOpen)
                orders[orderId] = reported = change(o);
        }
        if (reported != null) Report(reported);
    }

    public IReadOnlyList<BrokerOrder> OpenOrders()
    {
        lock (gate) return orders.Values.Where(o => o.IsOpen).ToList();
    }

    public IReadOnlyDictionary<string, int> Positions()
    {
        // A copy, so callers can iterate it while fills change the position.
        lock (gate) return new Dictionary<string, int>(positions);
    }

    /// <summary>Test seam — every order right now, open and done.</summary>
    public IReadOnlyList<BrokerOrder> AllOrders()
    {
        lock (gate) return orders.Values.ToList();
    }

    /// <summary>
    /// Test seam — an order resting at the account on its own, unreported, as the
    /// next sweep would find it.
    /// </summary>
    public string Rest(string tag, string symbol, Side side, BrokerOrderType type, int qty,
        double limit, double stop)
    {
        lock (gate)
        {
            // No report is raised; the order is found only through OpenOrders or AllOrders.
            var id = "S" + (++nextId).ToString(CultureInfo.InvariantCulture);
            orders[id] = new BrokerOrder(id, tag, symbol, "CME", side, type, qty, 0,
                limit, stop, 0, BrokerOrderState.Working, "");
            return id;
        }
    }

    public ValueTask DisposeAsync()
    {
        // Only clears the flag; orders and positions are kept.
        IsConnected = false;
        return ValueTask.CompletedTask;
    }
}
