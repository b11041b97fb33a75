namespace SolviVel;

/// <summary>
/// How the bridge plays the Radio: one track, looped.
/// </summary>
public interface IRadioOutput
{
    /// <summary>Plays <paramref name="url"/> looping until <paramref name="ct"/> is cancelled.
    /// Calls <paramref name="started"/> once when audio actually reaches an output device.</summary>
    Task RunAsync(string url, Action started, CancellationToken ct);

    /// <summary>Why nothing plays on this machine, "" when it can play.</summary>
    string Problem { get; }
}
