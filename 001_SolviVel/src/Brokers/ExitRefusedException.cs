using System;

namespace SolviVel.Brokers;

/// <summary>An exit-on-close order the bridge REFUSED to forward because the
/// broker's real position count could not be confirmed.</summary>
public sealed class ExitRefusedException : InvalidOperationException
{
    /// <summary>
    /// Pass 0 when no confirmed count exists; the value alone cannot tell that apart from a truly
    /// flat position.
    /// </summary>
    public ExitRefusedException(string message, int realPosition) : base(message)
        => RealPosition = realPosition;

    /// <summary>Real signed position behind the blocked exit (0 when the
    /// bridge could not learn a confirmed count).</summary>
    public int RealPosition { get; }
}
