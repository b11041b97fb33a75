using System;

namespace SolviVel.Brokers;

/// <summary>A flatten the broker REFUSED to run. Surfaced as an exception so
/// the control surface rejects instead of acknowledging a close that never
/// happened.</summary>
public sealed class FlattenSkippedException : InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException, so handlers catching that base type also catch this.
    /// </summary>
    public FlattenSkippedException(string message) : base(message) { }
}
