using System;

namespace SolviVel.Brokers;

/// <summary>A barrier-exiting order whose real-position verdict was
/// UNCHECKED. Refusing is the fail-CLOSED side.</summary>
public sealed class ExitUncheckedException : InvalidOperationException
{
    /// <summary>
    /// Carries only a message, with no position count, unlike ExitRefusedException.
    /// </summary>
    public ExitUncheckedException(string message) : base(message) { }
}
