using System.Net;
using System.Net.Http.Headers;
using System.Runtime.Versioning;
using System.Xml.Linq;
using System.Threading.Channels;
using System.Text.Json;

namespace SolviVel;

// Windows' own voice (SAPI), used to read the headline squawk aloud.
public sealed class WindowsVoice : IHeadlineVoice
{
    /// <summary>
    /// Stop combines these flags: an empty text with PurgeBeforeSpeak drops whatever is queued or
    /// being read.
    /// </summary>
    const int Async = 1, PurgeBeforeSpeak = 2;  // SAPI's SVSFlagsAsync and SVSFPurgeBeforeSpeak

    private readonly int volume;
    private dynamic? voice;                    // SAPI's SpVoice, reached late-bound (no COM interop to build)
    private readonly object gate = new();
    private string problem = "";

    public WindowsVoice(int volume = 100) { this.volume = volume; }

    public string Problem
    {
        get { Ensure(); return problem; }
    }

    public void Speak(string text)
    {
        lock (gate)
        {
            if (!Ensure()) return;
            // Async makes Speak return at once, so headlines queue inside SAPI rather than
            // blocking the squawk loop.
            try { voice!.Speak(text, Async); }
            catch (Exception ex) { problem = "Windows' voice failed: " + ex.Message; }
        }
    }

    public void Stop()
    {
        lock (gate)
        {
            if (voice == null) return;
            try { voice.Speak("", Async | PurgeBeforeSpeak); }
            catch { }
        }
    }

    public bool WaitUntilDone(int ms)
    {
        lock (gate)
        {
            // With no voice ever created, nothing can be speaking, so there is nothing to wait
            // for.
            if (voice == null) return true;
            try { return (bool)voice.WaitUntilDone(ms); }
            catch { return false; }
        }
    }

    // Creates the voice once; a failure is remembered and not retried. Rates run -10..10, 0 in the middle.
    bool Ensure()
    {
        // Speak already holds this gate when it calls here; Monitor locks are re-entrant, so this
        // does not deadlock.
        lock (gate)
        {
            if (voice != null) return true;
            if (problem.Length > 0) return false;
            if (!OperatingSystem.IsWindows()) { problem = "the spoken squawk needs Windows"; return false; }
            try
            {
                voice = Create();
                voice!.Rate = 1;
                voice.Volume = volume;
                return true;
            }
            catch (Exception ex)
            {
                problem = "Windows' voice is not available: " + ex.Message;
                return false;
            }
        }
    }

    [SupportedOSPlatform("windows")]
    private static object Create() => Activator.CreateInstance(Type.GetTypeFromProgID("SAPI.SpVoice", true)!)!;
}

// FinancialJuice's news, read aloud — nothing to do with the trading. It polls the public live
// feed and speaks what is new with Windows' own voice, one headline at a time.
public sealed class HeadlineSquawk
{
    const int MaxPerRound = 4;

    readonly System.Net.Http.HttpClient http;
    readonly IHeadlineVoice voice;
    readonly Func<bool, string, Task> report;
    readonly object gate = new();
    readonly HashSet<string> seen = new();
    CancellationTokenSource? running;
    string feed;
    TimeSpan every;
    string etag = "";
    List<(string Key, string Title)>? lastItems;
    long lastAskedMs;
    DateTime quietUntil = DateTime.MinValue;          // when the feed last asked us to wait
    TimeSpan backoff = TimeSpan.Zero;                 // our own pause, used when the feed names none

    public List<string> Spoken { get; } = new();
    public TimeSpan BusyWait { get; set; } = TimeSpan.FromSeconds(90);
    public DateTime QuietUntil { get { lock (gate) return quietUntil; } }

    public HeadlineSquawk(string feedUrl, TimeSpan every, IHeadlineVoice voice, Func<bool, string, Task> report)
    {
        feed = feedUrl;
        this.every = every;
        this.voice = voice;
        this.report = report;
        http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Quataro/" + Updater.RunningVersion + " (personal RSS reader)");
    }

    public bool Playing { get { lock (gate) return running != null; } }
    public void SetFeed(string feedUrl, TimeSpan pollEvery)
    {
        lock (gate)
        {
            if (feed != feedUrl) { etag = ""; lastItems = null; }   // a different feed, so the old copy no longer applies
            feed = feedUrl;
            every = pollEvery;
        }
    }

    public async Task PlayAsync()
    {
        string problem = voice.Problem;                  // asked before taking the lock
        if (problem.Length > 0) { await report(false, problem); return; }

        CancellationTokenSource cts;
        lock (gate)
        {
            if (running != null) return;                 // already playing
            cts = running = new CancellationTokenSource();
            seen.Clear();                                // the first reading speaks only its first headline; the rest is what comes after
        }
        await report(true, "starting: reading FinancialJuice's live headlines aloud");
        // The loop runs detached; it catches its own failures and ends only through the token.
        _ = Task.Run(() => LoopAsync(cts.Token));
    }

    public async Task StopAsync()
    {
        CancellationTokenSource? cts;
        lock (gate)
        {
            cts = running;
            running = null;
        }
        // This is called even when not playing, so the voice is silenced either way, but only a
        // real stop is reported.
        voice.Stop();                                    // a headline already being read is cut off
        if (cts == null) return;
        cts.Cancel();
        await report(false, "stopped");
    }

    async Task LoopAsync(CancellationToken ct)
    {
        var first = true;
        var saidPlaying = false;
        string? lastProblem = null;
        while (!ct.IsCancellationRequested)
        {
            TimeSpan? nextIn = null;
            try
            {
                TimeSpan hold;
                // Before any refusal quietUntil is DateTime.MinValue, so hold is negative and
                // nothing waits.
                lock (gate) hold = quietUntil - DateTime.UtcNow;
                if (hold > TimeSpan.Zero)                 // the feed asked us to wait; what was heard before stays, and the next reading comes late
                {
                    if (!saidPlaying) { saidPlaying = true; await report(true, "playing: FinancialJuice's headlines, read aloud"); }
                    Log.Info($"Squawk: the headline feed asked to wait; it is asked again in {hold.TotalSeconds:0} s.");
                    await Task.Delay(hold, ct);            // no fetch while told to wait — that would only be refused again
                }
                List<(string Key, string Title)>? headlines;
                TimeSpan since, interval;
                // TickCount64 is monotonic, so a wall-clock change cannot fake the gap; zero means
                // the feed was never asked.
                lock (gate) { headlines = lastItems; since = lastAskedMs == 0 ? TimeSpan.MaxValue : TimeSpan.FromMilliseconds(Environment.TickCount64 - lastAskedMs); interval = every; }
                // Only the first round after Play reuses the copy. With every 60 s and the last
                // ask 20 s ago, that copy is spoken and the next fetch comes 40 s later.
                if (first && headlines != null && since.TotalMilliseconds < interval.TotalMilliseconds)
                {
                    // the feed was read this recently already — speak that copy rather than ask again
                    nextIn = TimeSpan.FromMilliseconds(interval.TotalMilliseconds - since.TotalMilliseconds);
                }
                else
                    headlines = await FetchAsync(ct);
                if (headlines != null)
                {
                    var news = new List<string>();
                    foreach (var (id, title) in headlines)
                    {
                        bool fresh;
                        // Keys are the seen set's entries, so a repeated key is read at most once
                        // per play.
                        lock (gate) fresh = seen.Add(id);
                        if (!fresh) continue;
                        news.Add(title);
                    }
                    if (first)
                    {
                        // Everything else from this reading is already in seen, so it is never
                        // read later.
                        news = news.Take(1).ToList();     // on starting, only the first headline is read
                        first = false;
                    }
                    // At most four headlines per round. Surplus new ones were already added to
                    // seen, so they are skipped for good.
                    foreach (var title in news.Take(MaxPerRound).Reverse())   // oldest first
                    {
                        if (ct.IsCancellationRequested) return;
                        voice.Speak(title);
                        // Spoken is public and read from other threads, so every add is made under
                        // its own lock.
                        lock (Spoken) Spoken.Add(title);
                        Log.Info("Squawk: " + title);
                    }
                }
                if (!saidPlaying && !ct.IsCancellationRequested)
                {
                    saidPlaying = true;
                    lastProblem = null;
                    await report(true, "playing: FinancialJuice's headlines, read aloud");
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (FeedBusyException busy)              // the feed asked to wait; logged, not reported
            {
                if (!ct.IsCancellationRequested) Log.Info("Squawk: " + busy.Message);
            }
            catch (Exception ex)
            {
                // A failure is reported once, not every round; a success after it reports itself again.
                var problem = "the headline feed did not answer (" + ex.Message + "); trying again";
                // The text includes the exception message, so a different failure is reported
                // again.
                if (problem != lastProblem && !ct.IsCancellationRequested)
                {
                    lastProblem = problem;
                    saidPlaying = false;         // a success after this reports itself, however short the gap
                    await report(true, problem);
                }
            }
            TimeSpan wait;
            lock (gate) wait = every;
            // nextIn is only ever set on the first round; later rounds wait the full interval.
            if (nextIn is { } when) wait = when;         // the first round: off however long the last reading left
            try { await Task.Delay(wait, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    async Task<List<(string Key, string Title)>?> FetchAsync(CancellationToken ct)
    {
        string url;
        lock (gate) url = feed;
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        string? tag;
        lock (gate) { tag = etag; lastAskedMs = Environment.TickCount64; }   // asked before the answer, so a refusal spaces the asks too
        if (tag.Length > 0) request.Headers.TryAddWithoutValidation("If-None-Match", tag);
        using var response = await http.SendAsync(request, ct);
        if (response.StatusCode == HttpStatusCode.TooManyRequests)    // the feed has had enough of us for now
        {
            // Retry-After may be a delay or a date. A date already past gives a negative pause and
            // falls through to our own backoff.
            TimeSpan pause = response.Headers.RetryAfter?.Delta
                ?? (response.Headers.RetryAfter?.Date is { } when ? when - DateTimeOffset.UtcNow : default);
            if (pause <= TimeSpan.Zero)                 // and one that names none is the backoff we keep for ourselves
            {
                TimeSpan floor;
                lock (gate) floor = every > BusyWait ? every : BusyWait;       // never shorter than the poll interval
                // With BusyWait 90 s and a shorter interval, pauses run 90 s, 180 s, then 300 s,
                // where BusyWaitMax stops them.
                pause = backoff = backoff == TimeSpan.Zero ? floor : TimeSpan.FromTicks(Math.Min(BusyWaitMax.Ticks, backoff.Ticks * 2));
            }
            // Whatever the source, the pause is held between 1 s and 30 min.
            if (pause < TimeSpan.FromSeconds(1)) pause = TimeSpan.FromSeconds(1);
            if (pause > TimeSpan.FromMinutes(30)) pause = TimeSpan.FromMinutes(30);
            lock (gate) quietUntil = DateTime.UtcNow + pause;
            throw new FeedBusyException("the headline feed asks to wait (too many requests): it is asked again in " + pause.TotalSeconds.ToString("0") + " s");
        }
        if (response.StatusCode == HttpStatusCode.NotModified)    // the same page as last time: nothing new
        {
            backoff = TimeSpan.Zero;                     // the feed answers again, so the backoff starts over
            lock (gate) return lastItems;                // the last copy; what was already spoken is filtered out
        }
        response.EnsureSuccessStatusCode();
        backoff = TimeSpan.Zero;
        // The ETag is kept verbatim, quotes and any W/ prefix included, and sent back as
        // If-None-Match.
        string tagNew = response.Headers.ETag?.ToString() ?? "";
        // Malformed XML throws here and is reported by the loop like any other failure.
        var doc = XDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        var items = new List<(string Key, string Title)>();
        foreach (var item in doc.Descendants("item"))
        {
            var title = Clean((string?)item.Element("title") ?? "");
            if (title.Length == 0) continue;
            // The key falls back from guid to link to title. Items with the same title and neither
            // guid nor link share one key, so only one is read.
            var guid = (string?)item.Element("guid") ?? (string?)item.Element("link") ?? title;
            items.Add((guid, title));
        }
        lock (gate)
        {
            if (feed == url) { etag = tagNew; lastItems = items; }    // a copy of a feed since replaced is not kept
        }
        return items;
    }

    // The feed prefixes its headlines with "FinancialJuice:", which is no news.
    public static string Clean(string title)
    {
        var t = WebUtility.HtmlDecode(title).Trim();
        if (t.StartsWith("FinancialJuice:", StringComparison.OrdinalIgnoreCase))
            t = t[15..].Trim();
        return t;
    }

    // With no pause named by the feed, our own backoff doubles up to this.
    static readonly TimeSpan BusyWaitMax = TimeSpan.FromMinutes(5);
    sealed class FeedBusyException : System.IO.IOException
    {
        public FeedBusyException(string message) : base(message) { }
    }
}
