/*
 * Speech for headlines: Speak replaces any current utterance, Stop silences it, and Problem says
 * why nothing is heard.
 */
namespace SolviVel;

/// <summary>
/// How the bridge speaks a headline aloud on this machine.
/// </summary>
public interface IHeadlineVoice
{
    /// <summary>One utterance, cut off by the next call or by Stop.</summary>
    void Speak(string text);

    void Stop();

    /// <summary>Why Speak stays silent, for the bridge's log; "" when none.</summary>
    string Problem { get; }
}
