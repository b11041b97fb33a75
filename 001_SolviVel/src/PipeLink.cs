/*
 * Connects as a client to a local named pipe and exchanges newline-delimited JSON with the
 * strategy on the other end. RunAsync loops until cancelled. Each pass tries to connect, sends a
 * hello, then reads lines under a silence deadline and posts each parsed message to the engine.
 * When a session ends for any reason, the pipe is disposed, the engine gets PostLinkDown with the
 * recorded reason, and the loop retries. SendAsync can run from other tasks: it writes through
 * whichever pipe is current, one write at a time.
 */
using System.Text;
using System.IO.Pipes;
using SolviVel.Brokers;

namespace SolviVel;

/// <summary>
/// The pipe to the NinjaTrader strategy. So the ONE bridge can serve several NinjaTrader instances
/// one after another: the NinjaTrader side just reconnects later.
///
/// One JSON object per line in each direction. Each line read from the strategy is handed to the engine.
/// </summary>
public sealed class PipeLink
{
    public static string ConfigFile { get; set; } = "";
    /// <summary>
    /// Floor for the silence deadline, applied in the constructor: a requested 3000 becomes 8000,
    /// while 12000 stays 12000.
    /// </summary>
    internal static int MinSilenceMs = 8000;

    private readonly string pipeName;
    private readonly int timeoutMs;
    private readonly CopyEngine engine;
    /// <summary>
    /// Set only after a successful connect and cleared in RunAsync's finally. SendAsync reads it
    /// without the gate, so a send that overlaps a teardown returns false.
    /// </summary>
    private NamedPipeClientStream? current;
    private readonly SemaphoreSlim writeGate = new(1, 1);
    /// <summary>
    /// Reason handed to PostLinkDown. It is reset to "the pipe broke" on each connect, so a session
    /// that ends in an IOException reports that text.
    /// </summary>
    private string lostWhy = "";
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

    public PipeLink(string pipeName, int timeoutMs, CopyEngine engine)
    {
        this.pipeName = pipeName;
        this.timeoutMs = Math.Max(MinSilenceMs, timeoutMs);
        this.engine = engine;
    }

    public bool IsConnected => current is { IsConnected: true };
    /// <summary>
    /// How long NinjaTrader may go silent before we give up and say the link is lost.
    /// </summary>
    public int SilenceMs => timeoutMs;

    public async Task RunAsync(CancellationToken ct)
    {
        // Reset to false after each connect, so the waiting message is logged again once per
        // disconnect. The reminder then repeats every five minutes.
        var announced = false;
        var waitingSince = DateTime.UtcNow;
        var lastStillWaiting = DateTime.UtcNow;
        var lastDenied = DateTime.MinValue;

        while (!ct.IsCancellationRequested)
        {
            var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous);
            try
            {
                if (!announced)
                {
                    Log.Info($"Waiting for NinjaTrader on pipe '{pipeName}': NinjaTrader must be open with " +
                        "Quataro started (it starts by itself once its leader account is connected).");
                    announced = true;
                    waitingSince = lastStillWaiting = DateTime.UtcNow;
                }
                else if (DateTime.UtcNow - lastStillWaiting >= TimeSpan.FromMinutes(5))
                {
                    lastStillWaiting = DateTime.UtcNow;
                    Log.Info($"Still waiting for NinjaTrader ({(int)(DateTime.UtcNow - waitingSince).TotalMinutes} min): is NinjaTrader open, and its Quataro leader account connected?");
                }

                try
                {
                    // A TimeoutException retries at once because this call already waited a
                    // second. The continue statements still run the finally block, which disposes
                    // the unconnected pipe but skips the 300 ms pause below.
                    await pipe.ConnectAsync(1000, ct);
                }
                catch (TimeoutException) { continue; }
                catch (IOException)
                {
                    await Task.Delay(500, ct);
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    // Admin mismatch: an elevated bridge and a NinjaTrader started WITHOUT elevation cannot see
                    // the same pipe. Say it once a minute instead of hammering Windows.
                    if (DateTime.UtcNow - lastDenied >= TimeSpan.FromMinutes(1))
                    {
                        lastDenied = DateTime.UtcNow;
                        Log.Error("NinjaTrader refused this bridge (access denied). Run NinjaTrader and the " +
                            "bridge the same way: both as administrator, or (better) neither.");
                    }
                    await Task.Delay(2000, ct);
                    continue;
                }

                // Must be set before the hello, because SendAsync returns false while current is
                // null.
                current = pipe;
                announced = false;
                await SendAsync(NtBrokerSession.Json(
                    ("type", "bridge_hello"), ("name", "SolviVel"),
                    ("dir", AppContext.BaseDirectory), ("config", ConfigFile),
                    ("version", Updater.RunningVersion), ("beats", true)), ct);

                using var reader = new StreamReader(pipe, Utf8NoBom, false, 4096, leaveOpen: true);
                lostWhy = "the pipe broke";
                while (!ct.IsCancellationRequested)
                {
                    string? rawLine;
                    try
                    {
                        // The deadline restarts for every line, so any line, even an empty one,
                        // keeps the link alive. With timeoutMs 8000 and no complete line for 8000
                        // ms, this throws TimeoutException.
                        rawLine = await reader.ReadLineAsync(ct).AsTask()
                            .WaitAsync(TimeSpan.FromMilliseconds(timeoutMs), ct);
                    }
                    catch (TimeoutException)
                    {
                        Log.Warn($"No heartbeat from NinjaTrader for {timeoutMs} ms.");
                        // 12500 ms is shown as "12.5 s" and 8000 ms as "8 s".
                        lostWhy = $"no heartbeat from NinjaTrader for {timeoutMs / 1000.0:0.#} s";
                        break;
                    }
                    if (rawLine == null)
                    {
                        lostWhy = "NinjaTrader closed the pipe";
                        break;
                    }
                    if (rawLine.Length == 0) continue;
                    var msg = LeaderMessage.TryParse(rawLine);
                    if (msg == null)
                    {
                        Log.Warn("Unreadable line from NinjaTrader ignored.");
                        continue;
                    }
                    engine.Post(msg);
                }
            }
            catch (OperationCanceledException) { return; }
            catch (IOException) { }
            catch (Exception e)
            {
                Log.Error("Pipe: " + e.Message);
            }
            finally
            {
                // Failed connect attempts never set current, so only real sessions post a
                // link-down to the engine.
                var wasConnected = current != null;
                current = null;
                await pipe.DisposeAsync();
                if (wasConnected) engine.PostLinkDown(lostWhy);
            }

            // Short pause before reconnecting after a session; cancellation during it ends
            // RunAsync quietly.
            try { await Task.Delay(300, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// Sends one JSON line (without \n - added here) to the strategy. Returns false if there is no
    /// connection or writing failed.
    /// </summary>
    public async Task<bool> SendAsync(string line, CancellationToken ct)
    {
        var pipe = current;
        if (pipe is not { IsConnected: true }) return false;
        // The line is encoded before taking the gate, so the semaphore is held only for the write
        // itself.
        var bytes = Utf8NoBom.GetBytes(line + "\n");
        // The one-slot semaphore keeps lines from concurrent callers from interleaving on the
        // pipe. If cancelled while waiting, this throws before the try block, so Release is not
        // called for a slot that was never taken.
        await writeGate.WaitAsync(ct);
        try
        {
            await pipe.WriteAsync(bytes, ct);
            return true;
        }
        catch (IOException) { return false; }
        catch (ObjectDisposedException) { return false; }
        finally { writeGate.Release(); }
    }
}
