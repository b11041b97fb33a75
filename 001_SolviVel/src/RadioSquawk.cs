using System.Net;

namespace SolviVel;

/// <summary>
/// The radio squawk: a station's live stream, played in the bridge. The station's standing address is
/// followed through its redirect to the stream itself, which the output plays until STOP; a stream that
/// drops is joined again by itself. An address that is gone, or that answers with a web page, is said
/// plainly and nothing plays.
/// </summary>
public sealed class RadioSquawk
{
    /// <summary>How long a dropped stream rests before it is joined again.</summary>
    static readonly TimeSpan RejoinAfter = TimeSpan.FromSeconds(2);

    readonly IRadioOutput output;
    readonly Func<bool, string, Task> report;
    readonly HttpClient http;
    // PLAY and STOP are not awaited by their sender, so they take turns here: a STOP that lands while
    // the stream is still opening waits for that open, and the PLAY after it never sounds beside it.
    readonly SemaphoreSlim turn = new(1, 1);
    readonly object gate = new();
    string url;
    string name;
    CancellationTokenSource? running;
    Task loop = Task.CompletedTask;

    /// <param name="http">Asks the station's address where its stream is; null for a client of its own.</param>
    public RadioSquawk(string url, string name, IRadioOutput output, Func<bool, string, Task> report,
                       HttpClient? http)
    {
        this.url = url;
        this.name = name;
        this.output = output;
        this.report = report;
        this.http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>True from PLAY until STOP, or until the station turned out not to be one.</summary>
    public bool Playing { get { lock (gate) return running != null; } }

    /// <summary>The station the next join uses; one already playing stays until it is joined again.</summary>
    public void SetStation(string url, string name)
    {
        lock (gate) { this.url = url; this.name = name; }
    }

    public async Task PlayAsync()
    {
        string problem = output.Problem;
        if (problem.Length > 0) { await report(false, problem); return; }

        await turn.WaitAsync();
        try
        {
            CancellationTokenSource cts;
            string called;
            lock (gate)
            {
                if (running != null) return;             // already playing
                cts = running = new CancellationTokenSource();
                called = name;
            }
            await report(true, $"starting: joining {called}, live");
            // The loop runs detached; it ends through the token, or by itself when the address is no station.
            loop = Task.Run(() => LoopAsync(cts));
        }
        finally { turn.Release(); }
    }

    public async Task StopAsync()
    {
        await turn.WaitAsync();
        try
        {
            CancellationTokenSource? cts;
            lock (gate) { cts = running; running = null; }
            if (cts == null) return;
            cts.Cancel();
            try { await loop; } catch { }               // the output lets go before "stopped" is said
            cts.Dispose();
            await report(false, "stopped");
        }
        finally { turn.Release(); }
    }

    async Task LoopAsync(CancellationTokenSource cts)
    {
        var ct = cts.Token;
        string? said = null;                            // a failure is said once; a join that plays says the next one again
        while (!ct.IsCancellationRequested)
        {
            string station, called;
            lock (gate) { station = url; called = name; }
            string? stream = null;
            string why;
            try
            {
                // Asked again on every join: the redirect may send a listener to another server each time.
                (stream, var problem) = await FindStreamAsync(station, called, ct);
                if (problem.Length > 0)
                {
                    lock (gate) if (running == cts) running = null;
                    if (!ct.IsCancellationRequested) await report(false, problem);
                    return;
                }
                await output.RunAsync(stream!, () =>
                {
                    said = null;
                    if (!ct.IsCancellationRequested) _ = report(true, $"playing: {called}, live");
                }, ct);
                why = $"{called}'s stream ended";
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                why = stream == null ? $"{called} did not answer ({ex.Message})" : $"{called}'s stream dropped ({ex.Message})";
            }
            if (ct.IsCancellationRequested) return;
            if (why != said) await report(true, (said = why) + $"; joining it again in {RejoinAfter.TotalSeconds:0} s");
            try { await Task.Delay(RejoinAfter, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// Where the station's address leads, after its redirects: the stream, or what is wrong with the
    /// address in one line. Only the answer's headers are read; the output opens the stream itself.
    /// </summary>
    async Task<(string? Stream, string Problem)> FindStreamAsync(string station, string called, CancellationToken ct)
    {
        using var response = await http.GetAsync(station, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return (null, $"{called} is not at {station}: not found (404); the address may have moved");
        if (!response.IsSuccessStatusCode)
            return (null, $"{called} is not at {station}: it answered {(int)response.StatusCode} {response.ReasonPhrase}");
        if (response.Content.Headers.ContentType?.MediaType is "text/html" or "application/xhtml+xml")
            return (null, $"{station} answers with a web page, not {called}'s stream: nothing to play");
        return (response.RequestMessage!.RequestUri!.ToString(), "");
    }
}
