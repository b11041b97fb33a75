/*
 * Sends lines over an optional pipe link after handing each line to an optional tap; with no link
 * set, sending yields false.
 */
namespace SolviVel;

public sealed class BridgeWire
{
    public PipeLink? Link { get; set; }
    public bool IsUp => Link is { IsConnected: true };
    public Action<string>? Tap { get; set; }

    public Task<bool> SendAsync(string line, CancellationToken ct)
    {
        Tap?.Invoke(line);
        return Link?.SendAsync(line, ct) ?? Task.FromResult(false);
    }
}
