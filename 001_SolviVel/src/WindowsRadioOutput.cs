using System.Runtime.Versioning;

namespace SolviVel;

// Windows' own media player, used to play the radio squawk's stream.
public sealed class WindowsRadioOutput : IRadioOutput
{
    /// <summary>The player's playState values that matter here (WMPPlayState).</summary>
    const int Stopped = 1, Playing = 3, Ready = 10;

    /// <summary>How often the player is asked how it is doing: it is reached late-bound, without its events.</summary>
    static readonly TimeSpan LookEvery = TimeSpan.FromMilliseconds(250);

    private dynamic? player;                   // WMPlayer.OCX, reached late-bound (no COM interop to build)
    private readonly object gate = new();
    private string problem = "";

    public string Problem
    {
        get { Ensure(); return problem; }
    }

    public async Task RunAsync(string url, Action started, CancellationToken ct)
    {
        if (!Ensure()) throw new InvalidOperationException(problem);
        dynamic p = player!;
        lock (gate)
        {
            p.error.clearErrorQueue();
            p.settings.setMode("loop", true);        // a stream that ends is opened again by the player itself
            p.URL = url;
            p.controls.play();
        }
        try
        {
            var heard = false;
            while (true)
            {
                try { await Task.Delay(LookEvery, ct); }
                catch (OperationCanceledException) { return; }
                int state, errors;
                lock (gate) { state = (int)p.playState; errors = (int)p.error.errorCount; }
                if (errors > 0) throw new IOException("Windows' media player could not play it");
                if (state == Playing && !heard) { heard = true; started(); }
                // Once heard, a player back at rest has lost the stream.
                else if (heard && state is Stopped or Ready) throw new IOException("Windows' media player lost the stream");
            }
        }
        finally
        {
            lock (gate)
            {
                try { p.controls.stop(); } catch { }
            }
        }
    }

    // Creates the player once; a failure is remembered and not retried. The bridge's threads are all MTA,
    // so Windows keeps the player in an apartment of its own that runs its messages; nothing here pumps them.
    bool Ensure()
    {
        lock (gate)
        {
            if (player != null) return true;
            if (problem.Length > 0) return false;
            if (!OperatingSystem.IsWindows()) { problem = "the radio squawk needs Windows (it plays through Windows' media player)"; return false; }
            try
            {
                player = Create();
                player!.settings.volume = 100;
                return true;
            }
            catch (Exception ex)
            {
                problem = "Windows' media player is not available: " + ex.Message;
                return false;
            }
        }
    }

    [SupportedOSPlatform("windows")]
    private static object Create() => Activator.CreateInstance(Type.GetTypeFromProgID("WMPlayer.OCX", true)!)!;
}
