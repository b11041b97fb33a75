/*
 * Two optional broker abilities: holding manual orders disarmed until the operator arms them, and
 * filling manual trades on prices the leader passes in.
 */
namespace SolviVel.Brokers;

/// <summary>A broker whose manual (lead-free) orders stay disarmed until the operator arms them.</summary>
public interface IArmable
{
    bool Armed { get; }
    void SetArmed(bool value);
}

/// <summary>A broker whose manual trades fill themselves on prices handed to it from the leader.</summary>
public interface ILeaderDrivenFills
{
    void LastPrice(string symbol, double price);
}
