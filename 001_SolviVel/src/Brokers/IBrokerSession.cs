using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolviVel.Brokers;

/// <summary>
/// The broker-neutral account surface the bridge drives. Each account type
/// implements this over its own API. OrdersPanel flattens, cancels, and
/// tracks through this interface alone.
/// </summary>
public interface IBrokerSession : System.IAsyncDisposable
{
    /// <summary>Display name, e.g. "IB Gateway".</summary>
    string Name { get; }

    /// <summary>
    /// Link state only, and true here does not mean orders will be taken: AcceptsNewOrders can be
    /// false while the API link is up, so placing code should check both. The default members below
    /// (CanCheckExits, PositionsKnown, PositionDetails) answer true or zero-filled detail unless a
    /// session overrides them, so a session that cannot confirm positions must override them for
    /// exit checks to fail closed.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>False once the broker declares itself not accepting new
    /// orders even while the API link is up.</summary>
    bool AcceptsNewOrders { get; }

    /// <summary>True when this broker stamps a real exchange on its
    /// orders. False for brokers that never write one.</summary>
    bool RequiresExchange { get; }

    /// <summary>One-line status for the panel header, e.g. "15s timeout".</summary>
    string StatusNote { get; }

    /// <summary>Raised whenever the broker reports a change to an order.</summary>
    event System.Action<BrokerOrder> OrderChanged;

    /// <summary>Opens the session and blocks until it is usable.</summary>
    Task ConnectAsync(CancellationToken ct);

    /// <summary>Places one order. Returns the broker order id.</summary>
    Task<string> PlaceAsync(OrderRequest request, CancellationToken ct);

    /// <summary>Modifies qty/limit/stop of a live order.</summary>
    Task ModifyAsync(string orderId, int qty, double limit, double stop, CancellationToken ct);

    /// <summary>Cancels by broker order id.</summary>
    Task CancelAsync(string orderId, CancellationToken ct);

    /// <summary>Flattens the whole account to zero, awaited.</summary>
    Task FlattenAsync(CancellationToken ct);

    /// <summary>Every live order on the account.</summary>
    IReadOnlyList<BrokerOrder> OpenOrders();

    /// <summary>symbol -> signed net position.</summary>
    IReadOnlyDictionary<string, int> Positions();

    /// <summary>StatusNote without arming — the shape callers use to just
    /// read the note. Defaults to StatusNote.</summary>
    string NoteWithoutArming => StatusNote;

    /// <summary>Whether this broker can give exit-on-close protection a real
    /// answer. False means an exit-on-close order fails CLOSED via
    /// ExitRefusedException rather than silently passing.</summary>
    bool CanCheckExits => true;

    /// <summary>Whether a position-table snapshot currently covers this
    /// broker. False means the exit check fails CLOSED instead of passing.</summary>
    bool PositionsKnown => true;

    /// <summary>Per-contract detail behind Positions(): real signed count, the
    /// avg entry, and the broker-side open P&amp;L when available. The default
    /// reports no avg entry and no open P&amp;L.</summary>
    IReadOnlyList<PositionDetail> PositionDetails()
        => Positions()
            .Select(p => new PositionDetail(p.Key, p.Value, 0.0, null))
            .ToList();
}
