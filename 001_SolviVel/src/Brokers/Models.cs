using System;

namespace SolviVel.Brokers;

/// <summary>
/// A broker-neutral order request. Mirrors the fields every per-broker
/// OrderRouter already reads from the shared ORDERS.tsv (ClientTag:Symbol:
/// Exchange:Side:Type:Qty:Limit:Stop:Tif) plus NT8's instrument/action
/// override columns.
/// </summary>
public sealed record OrderRequest(
    string ClientTag,
    string Symbol,
    string Exchange,
    Side Side,
    BrokerOrderType Type,
    int Qty,
    double Limit,
    double Stop,
    string Tif,
    string NtInstrument = "",
    string NtAction = "",
    // Final exit intent, set explicitly by the caller rather than inferred
    // from the sign or the price of the order.
    bool Exit = false)
{
};

/// <summary>
/// A broker-neutral view of one order as returned by that broker's session.
/// States are strict enumerations; the broker's own values are mapped in,
/// not passed through.
/// </summary>
public sealed record BrokerOrder(
    string Id,
    string ClientTag,
    string Symbol,
    string Exchange,
    Side Side,
    BrokerOrderType Type,
    int Qty,
    int Filled,
    double Limit,
    double Stop,
    double AvgFill,
    BrokerOrderState State,
    string Reason)
{
    /// <summary>Working/Activated orders. Mirrors IsOpen() in every
    /// OrderRouter stub's ReadOrders.</summary>
    public bool IsOpen => State is BrokerOrderState.Working or BrokerOrderState.Activated;

    /// <summary>REAL signed position behind a blocked/foreign exit, carried
    /// back on the reply. Null when not reported.</summary>
    public int? RealPosition { get; init; }

    /// <summary>Bridge-private, request-scoped flag for an exit request whose
    /// real-position verdict could not be checked.</summary>
    public bool Unchecked { get; init; }

    /// <summary>Request-scoped twin of Unchecked for the OUTCOME-UNKNOWN
    /// class of exit requests.</summary>
    public bool OutcomeUnknown { get; init; }
};

/// <summary>One non-flat position with its real avg entry and open P&amp;L.
/// OpenPnl is null when the broker cannot quote it.</summary>
public sealed record PositionDetail(
    string Symbol,
    int Signed,
    double AvgPrice,
    double? OpenPnl);
