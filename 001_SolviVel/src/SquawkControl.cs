using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace SolviVel;

/// <summary>
/// The squawk. Source chooses the engine: radio: plays the configured stream, headlines: reads the
/// feed aloud in this process, and page: drives the separate QuataroSquawk.exe window over a named pipe.
/// An unknown source falls back to radio.
/// </summary>
public sealed class SquawkControl
{
    readonly BridgeConfig config;
    readonly Func<string, Task> toAddOn;
    readonly HeadlineSquawk headlines;
    readonly RadioSquawk radio;

    NamedPipeClientStream? pipe;
    readonly SemaphoreSlim gate = new(1, 1);
    volatile string lastState = "";

    public SquawkControl(BridgeConfig config, Func<string, Task> toAddOn,
                         IHeadlineVoice? voice = null, IRadioOutput? radioOutput = null)
    {
        this.config = config;
        this.toAddOn = toAddOn;
        headlines = new HeadlineSquawk(config.Squawk.Feed, PollEvery(), voice ?? new WindowsVoice(100),
            Report);
        radio = new RadioSquawk(
            config.Squawk.RadioUrl,
            config.Squawk.RadioName,
            radioOutput ?? new WindowsRadioOutput(),
            Report,
            null);
    }

    public string LastState => lastState;
    public HeadlineSquawk Headlines => headlines;
    public RadioSquawk Radio => radio;

    /// <summary>
    /// Trimmed and lower-cased, so " Page " selects page; null, empty or any unknown value selects
    /// radio. Exactly one of the three Uses* flags is therefore true.
    /// </summary>
    string Source => (config.Squawk.Source ?? "").Trim().ToLowerInvariant() switch
    {
        "page" => "page",
        "headlines" => "headlines",
        _ => "radio",
    };

    /// <summary>True when the squawk source is the headline speaker.</summary>
    bool UsesHeadlines => Source == "headlines";

    /// <summary>True when the squawk source is the radio player.</summary>
    bool UsesRadio => Source == "radio";

    /// <summary>True when the squawk source is the page window.</summary>
    bool UsesPage => Source == "page";

    /// <summary>When set, replaces the poll interval that squawk.pollSeconds gives.</summary>
    public TimeSpan? PollOverride { get; set; }

    /// <summary>
    /// The floor only applies to the configured value: pollSeconds 30 gives 90 s, 120 gives 120 s.
    /// An override is used as is, even below 90 s.
    /// </summary>
    public TimeSpan PollEvery() =>
        PollOverride ?? TimeSpan.FromSeconds(Math.Max(SquawkConfig.MinPollSeconds, config.Squawk.PollSeconds));

    /// <summary>
    /// Play or stop through whichever engine the source selects; the other engines are stopped first.
    /// </summary>
    public async Task PlayAsync(bool play)
    {
        // A page window left playing is stopped too; it never starts the player.
        if (!UsesPage) await SendAsync(Json(("cmd", "stop")), startPlayer: false);
        if (UsesRadio)
        {
            if (headlines.Playing) await headlines.StopAsync();
            if (play)
            {
                // Station and feed are re-read from config on every PLAY, so edited settings take
                // effect without rebuilding this object.
                radio.SetStation(config.Squawk.RadioUrl, config.Squawk.RadioName);
                await radio.PlayAsync();
            }
            else await radio.StopAsync();
            return;
        }
        // Radio is stopped before either other engine runs, so only one engine sounds at a time.
        if (radio.Playing) await radio.StopAsync();
        if (UsesHeadlines)
        {
            // The speaker lives in this process; QuataroSquawk.exe has no window for the headlines.
            if (play)
            {
                headlines.SetFeed(config.Squawk.Feed, PollEvery());
                await headlines.PlayAsync();
            }
            else await headlines.StopAsync();
            return;
        }
        // PAGE: the separate window. If the headline speaker was left on when the mode changed, it goes quiet.
        if (headlines.Playing) await headlines.StopAsync();
        await SendAsync(play
            ? Json(("cmd", "play"), ("url", config.Squawk.Url))
            : Json(("cmd", "stop")), startPlayer: true);
    }

    /// <summary>
    /// Bring the squawk window on screen. Radio and headlines have no window, so they only report their state.
    /// </summary>
    public Task ShowAsync() => UsesRadio
        ? Report(radio.Playing, config.Squawk.RadioName + " has no window: press PLAY to listen, live")
        : UsesHeadlines
            ? Report(headlines.Playing, "the headline squawk has no window: it reads the headlines aloud "
                                        + "when you press PLAY")
            : SendAsync(Json(("cmd", "show"), ("url", config.Squawk.Url)), startPlayer: true);

    /// <summary>
    /// Stops whatever plays, and never starts the player.
    /// </summary>
    public async Task StopIfRunningAsync()
    {
        if (radio.Playing) await radio.StopAsync();
        if (headlines.Playing) await headlines.StopAsync();
        await SendAsync(Json(("cmd", "stop")), startPlayer: false);
    }

    /// <summary>
    /// Stops whatever plays and tells a running player to quit.
    /// </summary>
    public async Task QuitAsync()
    {
        if (radio.Playing) await radio.StopAsync();
        if (headlines.Playing) await headlines.StopAsync();
        await SendAsync(Json(("cmd", "quit")), startPlayer: false);
    }

    /// <summary>
    /// Write one command to the player, one write at a time. A dead pipe is dropped and rebuilt on the
    /// next command.
    /// </summary>
    async Task SendAsync(string line, bool startPlayer)
    {
        // Serialises writes so two commands never interleave on the pipe, and ensures only one
        // caller can connect or start the player.
        await gate.WaitAsync();
        try
        {
            var p = pipe;
            if (p == null || !p.IsConnected)
            {
                // Stop and quit with no live pipe return quietly; launching the player only to
                // stop it would open a window.
                if (!startPlayer) return;               // nothing to stop -- and nothing to start
                var error = await ConnectAsync();
                if (error.Length > 0) { await Report(false, error); return; }
                p = pipe;
            }
            // One JSON object per line, UTF-8 without a byte-order mark; the newline ends the
            // command.
            await p!.WriteAsync(Utf8NoBom.GetBytes(line + "\n"));
            await p.FlushAsync();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            Drop(pipe);
            await Report(false, "the squawk player went away: " + ex.Message);
        }
        finally { gate.Release(); }
    }

    void Drop(NamedPipeClientStream? p)
    {
        if (p == null) return;
        // Clears and disposes only if the field still holds p, so a late drop for an old pipe
        // never closes a newer connection.
        if (Interlocked.CompareExchange(ref pipe, null, p) == p) p.Dispose();
    }

    /// <summary>
    /// Connect to the player, starting it first if it does not answer. "" on success, otherwise what is
    /// wrong in one line.
    /// </summary>
    async Task<string> ConnectAsync()
    {
        // A short probe first, for a player that is already running, before starting another
        // process.
        if (await TryConnectAsync(150)) return "";

        var helper = HelperPath();
        if (!File.Exists(helper)) return $"the squawk player was not found at {helper} "
            + "(build QuataroSquawk, or set squawk.helper in bridge.json)";
        try
        {
            Process.Start(new ProcessStartInfo(helper) { UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(helper) })?.Dispose();
        }
        catch (Exception ex) { return "the squawk player could not start: " + ex.Message; }

        // Each attempt waits up to 500 ms, for about 15 s in all; the last attempt can run
        // slightly past that.
        var waited = Stopwatch.StartNew();
        while (waited.ElapsedMilliseconds < 15_000)
            if (await TryConnectAsync(500)) return "";
        return "the squawk player started but did not answer";
    }

    async Task<bool> TryConnectAsync(int timeoutMs)
    {
        var candidate = new NamedPipeClientStream(".", config.Squawk.Pipe, PipeDirection.InOut,
            PipeOptions.Asynchronous);
        try { await candidate.ConnectAsync(timeoutMs); }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        { await candidate.DisposeAsync(); return false; }

        // The new pipe becomes current and any earlier one is disposed; each connection gets its
        // own relay.
        Interlocked.Exchange(ref pipe, candidate)?.Dispose();
        _ = Task.Run(() => RelayAsync(candidate));
        return true;
    }

    /// <summary>
    /// The reverse direction: the player's own state lines, relayed to the add-on.
    /// </summary>
    async Task RelayAsync(NamedPipeClientStream p)
    {
        try
        {
            // leaveOpen keeps the reader from closing the pipe; Drop owns its disposal.
            using var reader = new StreamReader(p, Utf8NoBom, false, 4096, leaveOpen: true);
            while (await reader.ReadLineAsync() is { } line)
            {
                // Blank lines are skipped so lastState never becomes empty from the relay.
                if (line.Length == 0) continue;
                lastState = line;
                await toAddOn(line);
            }
        }
        catch { }                                   // the player went away

        // A newer connection replaced this one; reporting "closed" now would wrongly tell the
        // add-on the fresh player stopped.
        if (pipe != p) return;                      // already replaced by a fresh connection
        Drop(p);
        await Report(false, "the squawk player closed");
    }

    /// <summary>One state line, for the add-on.</summary>
    Task Report(bool playing, string note)
    {
        var url = UsesRadio ? config.Squawk.RadioUrl : UsesHeadlines ? config.Squawk.Feed : config.Squawk.Url;
        var line = Json(("type", "squawk_state"), ("playing", playing),
            ("audio", playing && !UsesPage), ("url", url), ("note", note));
        lastState = line;
        // Player closes are reported to the add-on but not logged.
        if (note.Length > 0 && !note.StartsWith("the squawk player closed")) Log.Info("Squawk: " + note);
        return toAddOn(line);
    }

    /// <summary>
    /// QuataroSquawk.exe: squawk.helper when set, else squawk\ beside the bridge's folder, else the
    /// dev tree.
    /// </summary>
    string HelperPath()
    {
        if (config.Squawk.Helper.Length > 0) return config.Squawk.Helper;
        // First choice: squawk\QuataroSquawk.exe in the parent of the bridge's folder.
        var next = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "squawk", "QuataroSquawk.exe"));
        if (File.Exists(next)) return next;
        // Returned even when missing, so ConnectAsync can name this path in its error.
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..",
            "QuataroSquawk", "bin", "Release", "net8.0-windows", "QuataroSquawk.exe"));
    }

    static string Json(params (string K, object V)[] fields)
    {
        var d = new Dictionary<string, object?>();
        // A repeated key keeps its last value.
        foreach (var (k, v) in fields) d[k] = v;
        return JsonSerializer.Serialize(d);
    }

    static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
}
