using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SolviVel.Brokers;

/// <summary>
/// One account the add-on has confirmed it can see, armed or not.
/// </summary>
public sealed class NtBrokerSession : IBrokerSession, IAsyncDisposable, IArmable
{
    /// <summary>
    /// Returns false when the message could not be written; PlaceAsync and FlattenAsync turn that
    /// into an IOException.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<bool>> send;
    private readonly Func<bool> linkUp;
    private readonly string orderEntry;
    private volatile bool watched;
    private volatile bool armed;

    /// <summary>What a follower's caption says when the operator has not allowed it to copy yet.</summary>
    public const string PausedNote = "not copying yet: NinjaTrader is starting or not linked";

    // Flatten is not an order, so the answer has to be remembered or it is lost.
    private (bool ok, string error, bool skipped)? flattenResult;
    /// <summary>
    /// Created by BeginFlatten, or by FlattenAsync when no wait exists yet.
    /// RunContinuationsAsynchronously keeps the waiter's continuation from running inside
    /// flattenGate when OnFlattenResult completes it.
    /// </summary>
    private TaskCompletionSource<(bool ok, string error, bool skipped)>? flattenTcs;

    // Set while a watch is in progress, so a second one is not begun on top of it.
    private volatile bool watchAsked;

    // A watch that was begun as a resync rather than on connecting.
    private volatile bool resyncing;
    private readonly object gate = new();

    // Keyed by the tag. Only ever touched under gate.
    private readonly Dictionary<string, BrokerOrder> orders = new();

    // Orders that were working and that the add-on has not confirmed since the watch
    // began. Whatever is still here once the watch has finished is not in NinjaTrader
    // any more. Only ever touched under gate.
    private readonly Dictionary<string, BrokerOrder> unresolved = new();
    /// <summary>
    /// Keyed by symbol. Long is positive and short negative, and only non-zero positions are kept.
    /// averages always gets the same keys, set and removed together.
    /// </summary>
    private readonly Dictionary<string, int> positions = new();
    private readonly Dictionary<string, double> averages = new();
    /// <summary>
    /// An empty string means not blocked. Any other value is the reason shown to the operator.
    /// </summary>
    private volatile string blockReason = "";
    private readonly object flattenGate = new();

    /// <summary>
    /// Never fired while <see cref="gate"/> is held.
    /// </summary>
    public event Action<BrokerOrder>? OrderChanged;

    public NtBrokerSession(FollowerConfig config,
                           Func<string, CancellationToken, Task<bool>> send,
                           Func<bool> linkUp)
    {
        Name = config.Name;
        Account = config.Account;
        orderEntry = config.OrderEntry;
        this.send = send;
        this.linkUp = linkUp;
    }

    public string Name { get; }
    public string Account { get; }
    public bool Watched { get { return watched; } }
    /// <summary>
    /// Arming is not part of this. A connected but unarmed account still counts as connected, and
    /// only AcceptsNewOrders looks at armed.
    /// </summary>
    public bool IsConnected { get { return linkUp() && watched && blockReason.Length == 0; } }
    public bool AcceptsNewOrders { get { return armed; } }
    public bool RequiresExchange { get { return false; } }

    public string StatusNote
    {
        get
        {
            // A block or link problem is shown ahead of the pause note, so the paused text appears
            // only when the account is otherwise usable.
            string block = NoteWithoutArming;
            if (block.Length > 0) return block;
            return armed ? "" : PausedNote;
        }
    }

    public string NoteWithoutArming
    {
        get
        {
            // Checked in order: the link, then the block, then the confirmation.
            if (!linkUp()) return "NinjaTrader link down";
            if (blockReason.Length > 0) return blockReason;
            return watched ? "" : "waiting for NinjaTrader to confirm account " + Account;
        }
    }

    /// <summary>Whether the operator has let this account copy.</summary>
    public bool Armed { get { return armed; } }

    /// <summary>
    /// Nothing to open here, since being connected depends only on linkUp, the watch and the block.
    /// </summary>
    public Task ConnectAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Asks the add-on for a snapshot of this account.
    /// </summary>
    public Task RequestWatchAsync(CancellationToken ct)
    {
        // This only sends. Setting aside what was known is done by BeginWatch or BeginResync.
        return send(Json(
            ("type", "cmd_watch"),
            ("account", Account)), ct);
    }

    public async Task<string> PlaceAsync(OrderRequest r, CancellationToken ct)
    {
        // IsConnected is false here, so NoteWithoutArming is non-empty and the message names the
        // cause, not the pause note.
        if (!IsConnected) throw new InvalidOperationException(StatusNote);

        var order = new BrokerOrder(r.ClientTag, r.ClientTag, r.Symbol, r.Exchange,
            r.Side, r.Type, r.Qty, 0, r.Limit, r.Stop, 0, BrokerOrderState.Working, "");
        // Recorded before sending, so the order is open from the moment it goes out and a watch
        // begun meanwhile sets it aside.
        lock (gate) orders[r.ClientTag] = order;

        // If the message cannot be written the order is forgotten again.
        bool sent = await send(Json(
            ("type", "cmd_place"),
            ("account", Account),
            ("tag", r.ClientTag),
            ("instrument", r.NtInstrument),
            ("action", r.NtAction),
            ("orderType", r.Type.ToString()),
            ("tif", r.Tif == "GTC" ? "Gtc" : "Day"),
            ("orderEntry", orderEntry),
            ("qty", r.Qty),
            ("limit", r.Limit),
            ("stop", r.Stop),
            ("exit", r.Exit)), ct);
        if (!sent)
        {
            lock (gate) orders.Remove(r.ClientTag);
            throw new IOException("the link to NinjaTrader dropped; the order was not sent");
        }
        // The client tag is also the order id the add-on reports back.
        return r.ClientTag;
    }

    public Task ModifyAsync(string orderId, int qty, double limit, double stop,
                            CancellationToken ct)
    {
        // The local order is not changed here. The new values arrive with the add-on's next update
        // for the tag.
        return send(Json(
            ("type", "cmd_change"),
            ("account", Account),
            ("tag", orderId),
            ("qty", qty),
            ("limit", limit),
            ("stop", stop)), ct);
    }

    public Task CancelAsync(string orderId, CancellationToken ct)
    {
        // The order stays Working locally until the add-on reports it cancelled.
        return send(Json(
            ("type", "cmd_cancel"),
            ("account", Account),
            ("tag", orderId)), ct);
    }

    /// <summary>
    /// A new wait for the add-on's answer, before the demand it will be answering is
    /// sent. An answer already here is cleared too.
    /// </summary>
    public void BeginFlatten()
    {
        lock (flattenGate)
        {
            flattenResult = null;
            flattenTcs = new TaskCompletionSource<(bool, string, bool)>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    public void OnFlattenResult(bool ok, string error, bool skipped = false)
    {
        // Keeping the answer is what saves it when FlattenAsync has not started waiting
        // for it yet.
        lock (flattenGate)
        {
            flattenResult = (ok, error, skipped);
            // A second answer for the same wait does not change the task, but flattenResult keeps
            // the latest one.
            flattenTcs?.TrySetResult((ok, error, skipped));
        }
    }

    public async Task AckFlattenAsync(CancellationToken ct) =>
        // No answer is waited for: the add-on sends nothing back for an acknowledgement.
        await send(Json(
            ("type", "flatten_ack"),
            ("account", Account)), ct);

    public async Task FlattenAsync(CancellationToken ct)
    {
        Task<(bool, string, bool)> answer;
        lock (flattenGate)
        {
            // Without a BeginFlatten, an answer already kept with a non-null error completes the
            // wait at once.
            if (flattenTcs is null)
            {
                flattenTcs = new TaskCompletionSource<(bool, string, bool)>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                if (flattenResult is { } r && r.error is not null) flattenTcs.TrySetResult(r);
            }
            // Taken before the message goes out, so an answer arriving quickly is not missed.
            answer = flattenTcs.Task;
        }

        if (!await send(Json(
            ("type", "flatten_ack"),
            ("account", Account)), ct))
            throw new IOException("the link to NinjaTrader dropped before the add-on could be told");

        // After 10 seconds WaitAsync throws TimeoutException. ct cancels only the wait, not the
        // task.
        var (ok, error, skipped) = await answer.WaitAsync(TimeSpan.FromSeconds(10), ct);
        // Skipped is checked before ok, so a skipped account throws FlattenSkippedException
        // whatever ok says.
        if (skipped)
            throw new FlattenSkippedException(error.Length > 0 ? error : "not selected in Quataro, left alone");
        if (!ok)
            throw new IOException("the add-on could not flatten this account: " + error);
    }

    public void SetArmed(bool value) => armed = value;

    /// <summary>
    /// Stops this account trading without touching the link.
    /// </summary>
    public void Block(string reason) => blockReason = reason;

    /// <summary>
    /// Block("") therefore acts as Unblock.
    /// </summary>
    public bool Blocked { get { return blockReason.Length > 0; } }

    public void Unblock() => blockReason = "";

    /// <summary>The link dropped: the account is no longer confirmed and no watch is in progress.</summary>
    public void OnLinkDown()
    {
        // Clearing watchAsked lets the next BeginWatch start. Orders already set aside stay in
        // unresolved until a watch ends.
        watched = false;
        watchAsked = false;
        resyncing = false;
    }

    /// <summary>Starts a watch: the answer replaces whatever was known. Does nothing while one is already in progress.</summary>
    public void BeginWatch()
    {
        // Cleared even when a watch is already in progress and the rest is skipped.
        watched = false;
        lock (gate)
        {
            if (watchAsked) return;
            watchAsked = true;
            positions.Clear();
            averages.Clear();
            // What was working is set aside, not deleted, and the stream empties the set
            // as the snapshot names them.
            foreach (var order in orders.Values)
                if (order.IsOpen) unresolved[order.Id] = order;
            // Closed orders are dropped outright. Open ones wait in unresolved, which is added to
            // rather than cleared, so leftovers from an unfinished watch carry over.
            orders.Clear();
        }
    }

    /// <summary>
    /// Starts a watch while the link is up and the account already confirmed. False when
    /// there is nothing to ask or a watch is already in progress.
    /// </summary>
    public bool BeginResync()
    {
        // Refused until a first watch has ended, since watched is set only by OnWatchEnd.
        if (!watched || !linkUp()) return false;
        lock (gate)
        {
            if (watchAsked) return false;
            watchAsked = true;
            resyncing = true;
            positions.Clear();
            averages.Clear();
            foreach (var order in orders.Values)
                if (order.IsOpen) unresolved[order.Id] = order;
            orders.Clear();
        }
        return true;
    }

    /// <summary>Whether the watch last ended was a resync.</summary>
    public bool WasResync { get; private set; }

    /// <summary>
    /// The snapshot is complete, so what was working before and has not been named since
    /// is no longer in NinjaTrader: it is reported as cancelled with an unknown outcome.
    /// </summary>
    public void OnWatchEnd()
    {
        // Copied before it is reset, so WasResync describes the watch that is ending.
        WasResync = resyncing;
        resyncing = false;
        List<BrokerOrder> stranded;
        lock (gate)
        {
            // ToList runs inside the lock because Select is lazy and reads positions. A symbol
            // missing from the snapshot counts as flat.
            stranded = unresolved.Values.Select(o => o with
            {
                State = BrokerOrderState.Cancelled,
                OutcomeUnknown = true,
                RealPosition = positions.TryGetValue(o.Symbol, out var p) ? p : 0,
                Reason = "NinjaTrader no longer knows it after the link dropped",
            }).ToList();
            unresolved.Clear();
            watchAsked = false;
        }
        // Set before the stranded orders are reported, so handlers see the account as confirmed.
        // The events go out after gate is released.
        watched = true;

        // Once the whole answer is in.
        foreach (var order in stranded) OrderChanged?.Invoke(order);
    }

    public void OnOrder(LeaderMessage m)
    {
        // Updates without a tag cannot be matched to an order and are dropped.
        if (m.Tag.Length == 0) return;

        // Any state not named here counts as Working.
        var state = m.State switch
        {
            "Filled" => BrokerOrderState.Filled,
            "Cancelled" => BrokerOrderState.Cancelled,
            "Rejected" => BrokerOrderState.Rejected,
            "PartFilled" => BrokerOrderState.PartFilled,
            _ => BrokerOrderState.Working,
        };
        // The result is ignored, so the order is kept even when the symbol cannot be mapped, with
        // whatever TryMap leaves in the outputs.
        Symbols.TryMap(m.Root, m.Expiry, out var symbol, out var exchange);
        // Every other action, SellShort included, is a sell.
        var side = m.Action is "Buy" or "BuyToCover" ? Side.Buy : Side.Sell;
        var type = m.OrderType switch
        {
            "Limit" => BrokerOrderType.Limit,
            "StopMarket" => BrokerOrderType.StopMarket,
            "StopLimit" => BrokerOrderType.StopLimit,
            _ => BrokerOrderType.Market,
        };

        // An update that repeats what is already known is not passed on.
        var next = new BrokerOrder(m.Tag, m.Tag, symbol, exchange, side, type, m.Qty,
            m.Filled, m.Limit, m.Stop, m.AvgFill, state,
            state == BrokerOrderState.Rejected ? m.Error : "");

        var changed = true;
        lock (gate)
        {
            // Any update, whatever its state, means the tag still exists, so it is no longer
            // stranded.
            unresolved.Remove(m.Tag);
            // BrokerOrder is a record, so == compares every field.
            if (orders.TryGetValue(m.Tag, out var before) && before == next) changed = false;
            // Replaces a Rejected state set locally by OnCommandFailed as well.
            orders[m.Tag] = next;
        }
        if (changed) OrderChanged?.Invoke(next);
    }

    public void OnPosition(LeaderMessage m)
    {
        // A symbol the bridge cannot name is ignored: the positions it already knew stay
        // where they are.
        if (!Symbols.TryMap(m.Root, m.Expiry, out var symbol, out _)) return;

        // Anything but Long or Short is flat, which removes the symbol and its average.
        var signed = m.MarketPosition switch
        {
            "Long" => m.Qty,
            "Short" => -m.Qty,
            _ => 0,
        };
        lock (gate)
        {
            if (signed == 0)
            {
                positions.Remove(symbol);
                averages.Remove(symbol);
                return;
            }
            positions[symbol] = signed;
            averages[symbol] = m.AvgPrice;
        }
    }

    public IReadOnlyList<PositionDetail> PositionDetails()
    {
        // The average is 0 only if the two dictionaries ever disagree. OnPosition keeps them in
        // step.
        lock (gate)
            return positions.Select(p => new PositionDetail(
                p.Key, p.Value,
                averages.TryGetValue(p.Key, out var avg) ? avg : 0,
                null)).ToList();  // the add-on's stream carries no P&L to mirror
    }

    public void OnCommandFailed(LeaderMessage m)
    {
        // A watch that did not take has to be begun again instead of being taken for
        // granted.
        if (m.Cmd == "cmd_watch")
        {
            // unresolved is left as it is, so orders set aside are settled when the next watch
            // ends.
            watched = false;
            watchAsked = false;
            resyncing = false;
            return;
        }

        // Failures of other commands change nothing here.
        if (m.Cmd != "cmd_place") return;

        // A place command that failed is answered nowhere else, so without this the order
        // would stay Working here forever.
        BrokerOrder? failed = null;
        lock (gate)
        {
            // A tag that is unknown or already closed is left alone and no event fires.
            if (orders.TryGetValue(m.Tag, out var o) && o.IsOpen)
            {
                // When the add-on did not know the real position, RealPosition stays null, not 0.
                failed = o with { State = BrokerOrderState.Rejected, Reason = m.Error,
                    RealPosition = m.RealKnown ? m.Real : null, Unchecked = m.Code == "unchecked" };
                orders[m.Tag] = failed;
            }
        }
        if (failed is not null) OrderChanged?.Invoke(failed);
    }

    public IReadOnlyList<BrokerOrder> OpenOrders()
    {
        lock (gate) return orders.Values.Where(o => o.IsOpen).ToList();
    }

    public IReadOnlyDictionary<string, int> Positions()
    {
        // A copy, so callers can read it without holding gate.
        lock (gate) return new Dictionary<string, int>(positions);
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>One flat JSON object from the given fields, in the order given.</summary>
    public static string Json(params (string key, object value)[] fields)
    {
        // Keys are written as given and not escaped. Example: ("type","cmd_cancel"),("qty",2)
        // gives {"type":"cmd_cancel","qty":2}.
        var sb = new StringBuilder(200);
        sb.Append('{');
        bool first = true;
        foreach (var (key, value) in fields)
        {
            if (!first) sb.Append(',');
            first = false;
            sb.Append('"').Append(key).Append("\":");
            switch (value)
            {
                case bool b: sb.Append(b ? "true" : "false"); break;
                // Invariant culture so numbers never pick up a locale's separators.
                case int i: sb.Append(i.ToString(CultureInfo.InvariantCulture)); break;
                case long l: sb.Append(l.ToString(CultureInfo.InvariantCulture)); break;
                // "R" round-trips, so 1.25 is written as 1.25 in any culture, and a NaN stop is
                // sent as 0.
                case double d:
                    // JSON has no infinities or NaN.
                    sb.Append(double.IsFinite(d)
                        ? d.ToString("R", CultureInfo.InvariantCulture) : "0");
                    break;
                // Strings, enums and anything else go through ToString and are quoted.
                default: sb.Append('"').Append(Escape(value.ToString() ?? "")).Append('"'); break;
            }
        }
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Single-line values only: a newline would split one message into two on the other
    /// side.
    /// </summary>
    private static string Escape(string s) =>
        s.Replace("\\", "\\\\").Replace("\"", "\\\"")
         .Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
}
