using System;

namespace SolviVel.Brokers.Rithmic;

/// <summary>Rithmic refused a plant's login: not a network fault, so the login is not simply tried again.
/// Carries what a <see cref="Refusal"/> remembers of it; the message is the user's line for it.</summary>
public sealed class RithmicLoginRefusedException : Exception
{
    public RithmicLoginRefusedException(string message, string plant, string words, bool reject, long atTicks)
        : base(message)
    {
        Plant = plant;
        Words = words;
        Reject = reject;
        AtTicks = atTicks;
    }

    /// <summary>Which plant refused the login (its <see cref="RithmicPlant.Kind"/>, e.g. "order").</summary>
    public string Plant { get; }

    /// <summary>Rithmic's own words, cleaned and without the typed password; empty when it gave none.</summary>
    public string Words { get; }

    /// <summary>True when the answer was a Reject (template 75), not a login answer.</summary>
    public bool Reject { get; }

    /// <summary>When Rithmic refused it, UTC ticks.</summary>
    public long AtTicks { get; }
}
