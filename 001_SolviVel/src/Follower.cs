using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SolviVel.Brokers;

namespace SolviVel;

/// <summary>
/// Keeps one follower account flat where the leader is flat and at a scaled size where the leader has a position.
/// </summary>
public sealed class Follower
{
    /// <summary>Identifies this bridge run in order tags.</summary>
    private static readonly string RunId = Guid.NewGuid().ToString("N")[..4];
    private static long tagSeq;

    public FollowerConfig Config { get; }
    public IBrokerSession Broker { get; }
    public string Name => Config.Name;

    private readonly RequestMeter meter;

    public Follower(FollowerConfig config, IBrokerSession broker, RequestMeter? meter = null)
    {
        Config = config;
        Broker = broker;
        this.meter = meter ?? new RequestMeter(0, null);
        // Broker order events go through the same queue as copying, so a fill is never applied
        // while a Steer is running.
        Broker.OrderChanged += o => Post(ct => OnBrokerOrder(o, ct));
    }

    /// <summary>Names this follower's requests are counted under: the login, so two followers on one login add up.</summary>
    public string Login => Config.Login.Length > 0 ? Config.Login : Config.Name;

    public int RequestsLastHour => meter.InLastHour(Login);

    /// <summary>True once connected; the only state in which this follower takes part.</summary>
    public bool Usable => available && Broker.IsConnected;
    private volatile bool available;

    private long placed;
    private long rejected;
    public long Placed => Interlocked.Read(ref placed);
    public long Rejected => Interlocked.Read(ref rejected);

    /// <summary>Circumstance the user should see; empty when fine.</summary>
    public string Warning => warning;
    /// <summary>Why the last copy went wrong: the newest copy outcome when it is a failure; empty once a newer one is not.</summary>
    public string LastError => lastCopy is { Kind: "fail" } news ? news.Text : "";
    /// <summary>
    /// A single reader runs every piece of work in order.
    /// </summary>
    private readonly Channel<Func<CancellationToken, Task>> queue =
        Channel.CreateUnbounded<Func<CancellationToken, Task>>(new UnboundedChannelOptions { SingleReader = true });
    private volatile bool queueRunning;

    private readonly ConcurrentDictionary<string, Book> books = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Sent> sentById = [];
    /// <summary>Orders we left on our own (cancel or reject), kept so a fill that shows up later is not lost.</summary>
    private readonly Dictionary<string, Sent> endedUnfilled = [];
    /// <summary>Why a leader move was missed while this follower could not trade, by market.</summary>
    private readonly ConcurrentDictionary<string, string> missedWhy = new(StringComparer.Ordinal);
    private string session = "";
    private volatile string warning = "";

    /// <summary>Set when the last reply carried the wrong account: its positions decide nothing, and this says so.</summary>
    public string ParityWarning
    {
        get => parityWarning;
        set => parityWarning = value;
    }
    private volatile string parityWarning = "";

    /// <summary>A note on slow responses, shown in the headline.</summary>
    public string SlowNote
    {
        get => slowNote;
        set => slowNote = value;
    }
    private volatile string slowNote = "";

    /// <summary>The generation this follower's book was last reconciled at; lags until the next correction runs.</summary>
    public int ReconciledGeneration => reconciledGeneration;
    private volatile int reconciledGeneration = -1;

    /// <summary>True while this follower is not selected and holds nothing copied.</summary>
    public bool Excluded => !selected && !HoldsAnything;

    /// <summary>Whether this follower is selected in the plan.</summary>
    public bool Selected => selected;
    private volatile bool selected = true;

    /// <summary>Contract roots this follower is not ticked for.</summary>
    private volatile IReadOnlySet<string> offRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Takes the plan's view of this follower: whether it is selected and the roots it is not ticked for.</summary>
    public void SetPlanView(bool isSelected, IReadOnlySet<string> notTickedFor)
    {
        selected = isSelected;
        offRoots = notTickedFor;
    }

    /// <summary>True when a leader change arrived while this follower could not trade; the next reconciliation clears it.</summary>
    public bool MissedWhileDown => missedWhileDown;
    private volatile bool missedWhileDown;

    /// <summary>True while a copied position is booked here, held or on its way.</summary>
    public bool HoldsAnything => books.Values.Any(b => b.Expected != 0 || b.Held != 0);

    /// <summary>True while an order of this follower's is out.</summary>
    public bool HasOrdersInFlight => books.Values.Any(b => b.Pending != 0);

    private double lastLatencyMs = -1;

    /// <summary>TickCount64 when the oldest order still unanswered was sent (0 when nothing is out).</summary>
    public long OldestWaitingSentMs
    {
        get
        {
            long oldest = 0;
            foreach (var book in books.Values)
            {
                if (book.Pending == 0) continue;
                var sent = Interlocked.Read(ref book.LastSentMs);
                // Books with no send time are skipped, and the earliest nonzero send time wins.
                if (sent != 0 && (oldest == 0 || sent < oldest)) oldest = sent;
            }
            return oldest;
        }
    }
    /// <summary>Milliseconds from the leader's fill stamp to the last order sent for it (-1 when none yet).</summary>
    public double LastLatencyMs => Volatile.Read(ref lastLatencyMs);
    private volatile bool linked;
    /// <summary>True once this follower is being changed or removed: it takes no new entries.</summary>
    private volatile bool retiring;
    /// <summary>The leader's fill stamp for the move being copied, for the latency of the orders it sends.</summary>
    private DateTime leaderStamp;
    /// <summary>An exit owed to the leader but not sent: position unverified.</summary>
    public bool OwesExit => books.Values.Any(b => b.ExitOwed);

    /// <summary>Whether this account holds a copied trade, and whether orders or owed exits are outstanding; asked on the queue.</summary>
    public async Task<(bool Copies, bool Busy)> CopiesAsync(CancellationToken ct)
    {
        // With no queue reading, nothing could have been copied or sent, so the answer is "holds
        // nothing, not busy."
        if (!queueRunning) return (false, false);
        var done = new TaskCompletionSource<(bool, bool)>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(_ =>
        {
            done.TrySetResult((HoldsAnything, HasOrdersInFlight || OwesExit));
            return Task.CompletedTask;
        });
        // If the queue does not answer within 5 seconds, the follower is assumed to hold a copy
        // and be busy.
        try { return await done.Task.WaitAsync(TimeSpan.FromSeconds(5), ct); }
        catch (TimeoutException) { return (true, true); }
    }
    /// <summary>Signed holding the bridge believes this account has in <paramref name="symbol"/>.</summary>
    public int Holding(string symbol) => books.TryGetValue(symbol, out var b) ? b.Expected : 0;

    /// <summary>The signed position this account was told to hold in <paramref name="symbol"/>: 0 with a true result when asked to be flat there, false when nothing was ever asked.</summary>
    public bool TryTarget(string symbol, out int target)
    {
        target = books.TryGetValue(symbol, out var b) ? b.Target : 0;
        // Nothing found leaves b null, so false means this market was never asked for.
        return b is not null;
    }

    /// <summary>Symbols on this account's books whose copied trade has not closed.</summary>
    public IReadOnlyList<string> HeldSymbols() =>
        books.Values.Where(b => b.Expected != 0 || b.Held != 0).Select(b => b.Symbol).ToList();

    /// <summary>False while this book is not exactly copying the leader's positions.</summary>
    public bool InStep(string symbol) => !books.TryGetValue(symbol, out var b) || b.InStep;

    /// <summary>Why this follower is not copying right now, for the headline (empty when it is fine).</summary>
    public string Headline
    {
        get
        {
            // Order of precedence: an account mismatch, then slowness, then the broker's note,
            // then markets out of step, then the request allowance, then the warning.
            if (parityWarning.Length > 0) return "MISMATCH " + parityWarning;
            if (slowNote.Length > 0) return slowNote;
            // A follower left out of the plan shows the broker's note meant for an unarmed
            // account.
            var note = Excluded ? Broker.NoteWithoutArming : Broker.StatusNote;
            if (note.Length > 0) return note;
            var step = StepNote;
            if (step.Length > 0) return step;
            var cap = meter.Note(Login);
            return cap.Length > 0 ? cap : warning;
        }
    }

    /// <summary>Markets this follower has books for.</summary>
    public IReadOnlyList<string> BookSymbols => [.. books.Keys];

    /// <summary>Copied holdings as signed counts per market, ordered by symbol.</summary>
    public string CopiedText => string.Join(" ", books.Values
        .Where(b => b.Expected != 0 || b.Held != 0)
        .OrderBy(b => b.Symbol, StringComparer.Ordinal)
        .Select(b => $"{b.Symbol}:{(b.Expected != 0 ? b.Expected : b.Held):+0;-0;0}"));

    /// <summary>The last copy outcome reported; a newer one replaces it.</summary>
    public CopyNews? LastCopy => lastCopy;
    private volatile CopyNews? lastCopy;
    private static long newsSeq;

    /// <summary>One trade's state on this account; <see cref="Exists"/> is false when nothing was ever copied there.</summary>
    public readonly record struct BookView(bool Exists, int Target, int Held, int Pending, bool InStep,
        bool StepFailed, string StepWhy, long LastFillMs, long LastSentMs, bool InFlight);

    public BookView ViewOf(string symbol)
    {
        // The default view has Exists false and every count at 0.
        if (!books.TryGetValue(symbol, out var b)) return default;
        return new BookView(true, b.Target, b.Held, b.Pending, b.InStep, b.StepFailed, b.StepWhy,
            Interlocked.Read(ref b.LastFillMs), Interlocked.Read(ref b.LastSentMs),
            b.Pending != 0 || Volatile.Read(ref b.Sending) > 0);
    }

    /// <summary>Raised for each copy outcome that is logged.</summary>
    public event Action<Follower, CopyNews>? CopyReported;

    private void Report(string symbol, string kind, string text, bool log)
    {
        // The sequence is shared by all followers, so outcomes are ordered across accounts.
        var news = new CopyNews(Interlocked.Increment(ref newsSeq), DateTime.Now, symbol, kind, text, log);
        lastCopy = news;
        // An unlogged outcome still replaces LastCopy but raises no event.
        if (!news.Logged) return;
        try { CopyReported?.Invoke(this, news); }
        catch (Exception ex) { Log.Warn($"{Name}: the copy's outcome could not be passed on ({ex.Message})."); }
    }

    /// <summary>
    /// The channel is unbounded, so writing never waits and only fails once the channel is
    /// completed.
    /// </summary>
    public void Post(Func<CancellationToken, Task> work) => queue.Writer.TryWrite(work);

    /// <summary>True when this call queues a reconciliation for the follower; false when one is already queued.</summary>
    public bool TryQueueReconcile() => Interlocked.CompareExchange(ref reconcileQueued, 1, 0) == 0;
    private int reconcileQueued;

    /// <summary>
    /// Connects, then serializes everything that changes this follower's position: entries and exits from
    /// copying, reconciliation, and the owed-exit retry. One at a time means no two operations can race
    /// on the same orders, and everything that trades the account does so from one place.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            await Broker.ConnectAsync(ct);
            // Readiness is set only after a successful connect. A failed connect still runs the
            // queue below, so posted work is drained, and moves are recorded as missed because
            // Usable stays false.
            available = true;
            Log.Good($"{Name}: follower ready (x{Config.Multiplier:0.##}).");
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            // A follower that cannot connect must not drag the others down.
            available = false;
            warning = "not connected: " + ex.Message;
            Log.Warn($"{Name}: {ex.Message} This follower is skipped.");
        }

        try
        {
            queueRunning = true;
            await foreach (var work in queue.Reader.ReadAllAsync(ct))
            {
                // A failing piece of work is logged and shown as the warning. The queue goes on
                // with the next one.
                try { await work(ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex)
                {
                    warning = ex.Message;
                    Log.Error($"{Name}: {ex.Message}");
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Gives this follower a new order session; orders left from the previous one are not cancelled.</summary>
    public Task ResetSession(string newSession)
    {
        // The new session only changes the tag prefix of orders sent after this.
        session = newSession;
        return Task.CompletedTask;
    }

    public Task OnLinkDown()
    {
        // While unlinked, owed-exit retries and steering after fills stop until Reconcile links
        // the account again.
        linked = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Marks this follower as retiring, on its own queue, so it takes no new entries.
    /// Returns false if the queue is running but did not answer in time.
    /// </summary>
    public async Task<bool> RetireAsync(CancellationToken ct)
    {
        // Whichever side claims first decides: the queue task sets retiring, or this caller gives up waiting.
        var claim = new StrongBox<int>(); // 1 = the queue task, 2 = this caller
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(_ =>
        {
            // Only the queue task claiming first sets retiring. If the caller timed out or was
            // cancelled and claimed first, a late run of this task changes nothing.
            if (Interlocked.CompareExchange(ref claim.Value, 1, 0) == 0) retiring = true;
            done.TrySetResult();
            return Task.CompletedTask;
        });
        try
        {
            await done.Task.WaitAsync(TimeSpan.FromSeconds(5), ct);
            return true;
        }
        catch (TimeoutException)
        {
            // A failed claim here means the queue task already set retiring, so retiring is
            // reported as done.
            if (Interlocked.CompareExchange(ref claim.Value, 2, 0) != 0) return true;
            // With no queue reading, nothing would ever run the posted work, so the flag is set
            // from here instead.
            if (!queueRunning)
            {
                retiring = true;
                return true;
            }
            return false;
        }
        catch (OperationCanceledException)
        {
            // The claim stops a queue task that runs after cancellation from retiring the follower
            // behind the caller's back.
            Interlocked.CompareExchange(ref claim.Value, 2, 0);
            throw;
        }
    }

    /// <summary>Lets this follower take new entries again.</summary>
    public void Unretire() => retiring = false;

    /// <summary>Order tag prefix carrying up to 8 characters of the session.</summary>
    private string TagPrefix => "SP:" + (session.Length > 8 ? session[..8] : session) + ":";

    /// <summary>
    /// Compares this follower's positions to the leader's and issues whatever exits and entries close the gap.
    /// Runs on connect and again after any lost link, so events dropped during the gap cannot leave silent drift.
    /// </summary>
    public Task Reconcile(IReadOnlyDictionary<string, LeaderPosition> leader, int generation, CancellationToken ct) =>
        Reconcile(leader,
            leader.ToDictionary(kv => kv.Key, kv => CopyTarget.Of(Target(kv.Value.Signed)), StringComparer.Ordinal),
            generation, ct);

    /// <param name="targets">Exact target counts by market; other markets use the multiple.</param>
    /// <param name="adoptable">Markets a held position may still be adopted on; null adopts any.</param>
    public async Task Reconcile(IReadOnlyDictionary<string, LeaderPosition> leader,
        IReadOnlyDictionary<string, CopyTarget> targets, int generation, CancellationToken ct,
        ISet<string>? adoptable = null)
    {
        // The flag is cleared first, so a request made while this runs queues a fresh
        // reconciliation rather than being lost.
        Interlocked.Exchange(ref reconcileQueued, 0);
        if (!Usable)
        {
            // Recorded rather than dropped: the next successful connect reconciles against whatever the leader holds then.
            missedWhileDown = true;
            return;
        }
        missedWhileDown = false;
        linked = true;
        var actual = Broker.Positions();

        // A position the account already holds at exactly the copied size, in a market of the plan, is taken over
        // as this follower's own (the bridge restarted mid-trade).
        int adopted = 0;
        foreach (var lp in leader.Values)
        {
            // Adoption is only tried for markets with no book yet. An existing book keeps its own
            // count.
            if (books.ContainsKey(lp.Symbol)) continue;
            var book = NewBook(lp);
            var want = TargetFor(lp, targets);
            bool planned = !offRoots.Contains(RootOf(lp.Symbol));
            // Only an exact size match is adopted. Otherwise the book starts at Held 0, and since
            // reconciliation never allows growth, the market goes out of step until the leader is
            // flat.
            if (want != 0 && planned && (adoptable is null || adoptable.Contains(lp.Symbol))
                && actual.TryGetValue(lp.Symbol, out var held) && held == want)
            {
                book.Held = held;
                adopted++;
            }
            books[lp.Symbol] = book;
        }

        foreach (var book in books.Values.ToList())
        {
            var lp = leader.TryGetValue(book.Symbol, out var found) ? found : null;
            if (lp is not null) Refresh(book, lp);
            // A move missed while this follower could not trade is named as the reason if it cannot be lined up now.
            var missed = missedWhy.TryRemove(book.Symbol, out var why) ? why : "";
            bool planned = !offRoots.Contains(RootOf(book.Symbol));
            // Nothing held here and nothing to hold: out of the plan is invisible on this account, no caption, no note.
            bool excluded = !planned && book.Expected == 0 && book.Held == 0;
            // A sit-out lasts only while the leader holds the market. Once the leader is flat or
            // gone there, it is lifted.
            if (lp is null || lp.Signed == 0) book.SitOut = false;
            else if (!planned) SitOutHere(book, excluded ? NotTickedNote : UntickedDuringTradeNote);
            if (!planned) NoteClosing(book, "lining up");
            var cause = book.SitOut ? book.SitOutWhy : excluded ? NotTickedNote : missed;
            // Growth is never allowed here, so reconciliation only sends exits. The target is 0
            // where the leader holds nothing or the market is out of the plan.
            var (reason, first) = await Steer(book, lp is null || !planned ? 0 : TargetFor(lp, targets), false,
                planned ? "lining up after connecting" : "not ticked in Quataro: closing what the bridge copied",
                ct, cause, excluded, failed: !excluded && !book.SitOut && missed.Length > 0);
            if (excluded) continue;
            // The user sees the copy did not go through, said once.
            if (first && lp is not null) Report(book.Symbol, missed.Length > 0 ? "fail" : "note",
                $"{book.Symbol}: the leader holds {lp.Signed:+0;-0;0}: not copied: {reason}; it follows the leader out and copies again from the next trade", true);
        }

        missedWhy.Clear();
        var resting = 0;
        foreach (var o in Broker.OpenOrders())
            if (o.ClientTag.StartsWith("SP:", StringComparison.Ordinal) && !sentById.ContainsKey(o.Id))
            {
                resting++;
                Log.Warn($"{Name}: resting copied order {o.Side} {o.Type} {o.Qty} {o.Symbol} found. Copies are market orders now; it is left untouched - check it.");
            }
        warning = resting > 0 ? $"{resting} resting copied order(s) left from before" : "";
        reconciledGeneration = generation;
        if (adopted > 0) Log.Info($"{Name}: took over {adopted} position(s) that match the leader's (the bridge restarted mid-trade).");
    }

    public const string NotTickedNote = "it was not ticked in Quataro when the leader's trade started";
    public const string NotTickedAnyMoreNote = "not ticked in Quataro any more: what the bridge copied here is closed at once, then it follows nothing";
    /// <summary>Said once, for one that was flattened and had no copied trade left to take back.</summary>
    public const string FlattenedDuringTradeNote = "it was flattened by itself (its Flatten button) during the leader's trade";
    /// <summary>Taken back during the leader's own live trade: what the bridge copied here was closed, and it follows nothing until it is ticked again.</summary>
    public const string UntickedDuringTradeNote = "it was unticked in Quataro during the leader's trade (what the bridge copied was closed)";
    /// <summary>Said once so the log explains why an otherwise-unchanged position dropped.</summary>
    public const string PausedWhenMovedNote = "copying was PAUSED (the COPYING light) when the leader moved";

    /// <summary>
    /// Copies one leader position change.
    /// </summary>
    public Task OnLeaderPosition(LeaderPosition lp, int generation, string timing, CancellationToken ct) =>
        OnLeaderPosition(lp, CopyTarget.Of(Target(lp.Signed)), copies: true, generation, timing, ct);

    /// <summary>
    /// The same copy, with this account's target resolved. <paramref name="copies"/> is whether this account is ticked now:
    /// an account ticked off during the trade closes what the bridge copied and follows nothing more.
    /// </summary>
    /// <param name="usableWhenQueued">Readiness sampled when this leader move was received, so it is still acted on if a drop clears readiness while it waits behind concurrent work.</param>
    /// <param name="armedWhenQueued">Whether the account was armed when the leader moved.</param>
    /// <param name="unusableWhy">Why the account could not trade when the move was queued (disconnect/login reason), reused for the missed-move record.</param>
    /// <param name="pausedWhy">Friendly reason copying paused, carried so the queued headline reuses it.</param>
    public async Task OnLeaderPosition(LeaderPosition lp, CopyTarget target, bool copies, int generation, string timing,
        CancellationToken ct, bool usableWhenQueued = true, bool armedWhenQueued = true, string unusableWhy = "", string pausedWhy = "")
    {
        if (!Usable || !usableWhenQueued)
        {
            // Lost mid-flight: the move is recorded for reconciliation, so no change here can trade while the account is down.
            missedWhileDown = true;
            // A miss is reported only when this account would have copied the move or still holds
            // something there.
            if ((copies && lp.Signed != 0) || Holding(lp.Symbol) != 0)
            {
                // The reason is taken from the caller's reason first, then the broker's note, then
                // the warning, and "not connected" only as a last resort.
                var unusable = unusableWhy.Length > 0 ? unusableWhy
                    : Broker.NoteWithoutArming.Length > 0 ? Broker.NoteWithoutArming : warning.Length > 0 ? warning : "not connected";
                var missed = "not connected when the leader moved (" + unusable.TrimEnd('.') + ")";
                missedWhy[lp.Symbol] = missed;
                Report(lp.Symbol, "fail", $"{lp.Symbol}: the leader went {lp.Signed:+0;-0;0}: NOT copied: {missed}; it lines up once it can trade (exits only)", true);
                Log.Warn($"{Name}: {lp.Symbol} NOT copied: {missed}. It lines up once it can trade (exits only).");
            }
            return;
        }
        // While a missed move is on record, the market waits for reconciliation, which takes the
        // position from the account.
        if (missedWhileDown) return; // reconciliation picks the market up from the account's own position
        // A move queued under an older generation is dropped, because the reconciliation that
        // bumped the generation already lines the market up.
        if (generation != reconciledGeneration) return; // queued before a lost link; reconciliation takes it over

        if (!books.TryGetValue(lp.Symbol, out var book))
            books[lp.Symbol] = book = NewBook(lp);
        else
            Refresh(book, lp);

        // Ticked off while the leader is in this market: what the bridge copied here is closed now, and this follows nothing more.
        bool excludedHere = !copies && book.Expected == 0 && book.Held == 0;
        if (lp.Signed == 0) book.SitOut = false;
        else if (!copies) SitOutHere(book, excludedHere ? NotTickedNote : UntickedDuringTradeNote);
        if (!copies) NoteClosing(book, "the leader moved");

        // The reason is the sit-out reason, else "not ticked", else the pause reason, else empty,
        // so Steer names its own.
        var cause = book.SitOut ? book.SitOutWhy : !copies ? NotTickedNote
            : !armedWhenQueued ? (pausedWhy.Length > 0 ? pausedWhy : PausedWhenMovedNote)
            : ""; // the reason Steer surfaces if it must stop
        var targetNow = copies ? target.Resolve(book.Expected) : 0;
        var before = book.Target; // to tell "this account has nothing here" from a growth Steer turned away
        var sentBefore = sentById.Count;
        // The stamp is set only around this Steer, so Send measures latency for these orders
        // alone, not for fills or retries.
        leaderStamp = lp.Stamp;
        (string Reason, bool First) done;
        // Growth is allowed only when the account is ticked and copying was armed when the leader
        // moved.
        try { done = await Steer(book, targetNow, copies && armedWhenQueued, timing, ct, cause, excludedHere); }
        finally { leaderStamp = default; }
        // A market this account was never ticked in for, and never copied on, is none of this account's business.
        if (excludedHere) return;
        if (done.Reason.Length > 0)
        {
            // A note is logged only the first time. When copying was merely unarmed, it is logged
            // only if the pause carried a reason.
            var failedCopy = (book.StepFailed && !book.InStep) || pausedWhy.Length > 0;
            var log = failedCopy ? done.First : done.First && (armedWhenQueued || pausedWhy.Length != 0);
            Report(lp.Symbol, failedCopy ? "fail" : "note", $"{lp.Symbol}: the leader went {lp.Signed:+0;-0;0}: not copied: {done.Reason}", log);
        }
        else if (copies && lp.Signed != 0 && targetNow == 0 && book.Expected == 0 && sentById.Count == sentBefore)
        {
            Report(lp.Symbol, "note", $"{lp.Symbol}: the leader went {lp.Signed:+0;-0;0}: nothing to copy: this account's size works out to 0 contracts", before == 0);
            if (before == 0) Log.Info($"{Name}: {lp.Symbol}: the leader holds {lp.Signed:+0;-0;0}; this account's size works out to 0 contracts, so nothing is copied.");
        }
    }

    private static void SitOutHere(Book book, string why)
    {
        // A not-ticked note never replaces a reason already given.
        if (book.SitOut && book.SitOutWhy.Length > 0 && why == NotTickedNote) return;
        book.SitOut = true;
        book.SitOutWhy = why;
    }

    private void NoteClosing(Book book, string when)
    {
        // With nothing copied here, there is nothing to close and the flag is lowered.
        if (book.Expected == 0 && book.Held == 0) { book.Closing = false; return; }
        // The closing notice is said once per close, not on every move.
        if (book.Closing) return;
        book.Closing = true;
        var held = book.Expected != 0 ? book.Expected : book.Held;
        Log.Warn($"{Name}: {book.Symbol}: not ticked in Quataro: closing the {held:+0;-0;0} the bridge copied here at market ({when}); it follows nothing more.");
        Report(book.Symbol, "note", $"{book.Symbol}: not ticked in Quataro: closing the {held:+0;-0;0} the bridge copied here at market", true);
    }

    /// <summary>
    /// Closes every position and cancels every working order on this account. A follower that is not selected and
    /// holds nothing copied is left alone. A failed close reports "failed", and the bridge's own count is kept so a
    /// copied trade still follows the leader out.
    /// </summary>
    public async Task<FlattenOutcome> FlattenAll(CancellationToken ct, bool usableWhenQueued = true, bool selected = true)
    {
        // Whether anything was copied is taken before flattening, so a follower that is not
        // selected but holds a copy is still flattened.
        var copied = HoldsAnything || HasOrdersInFlight || OwesExit;
        if (!selected && !copied)
        {
            Log.Info($"{Name}: Flatten All leaves it alone: not selected in Quataro, left alone (nothing copied there).");
            if (Broker is NtBrokerSession nt && Usable)
                try { await nt.AckFlattenAsync(ct); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { Log.Warn($"{Name}: the flatten ack could not be sent ({ex.Message})."); }
            return new("alone", "not selected in Quataro, left alone");
        }
        var what = selected ? "" : " (not selected in Quataro, but it holds a copied trade: " + CopiedText + ")";
        if (!Usable || !usableWhenQueued)
        {
            warning = "Flatten All: not connected" + (Usable ? " when it was pressed" : "") + ", so this account was NOT flattened";
            Log.Error($"{Name}: {warning}{what}. CHECK THIS ACCOUNT.");
            return new("failed", "NOT flattened: not connected" + (Usable ? " when Flatten All was pressed" : "") + what + ". CHECK THIS ACCOUNT.");
        }
        try
        {
            await Broker.FlattenAsync(ct);
            // After a confirmed flatten the bridge forgets all of its own counts and records,
            // including orders it was still waiting on.
            books.Clear();
            sentById.Clear();
            endedUnfilled.Clear();
            warning = "";
            if (Broker is not NtBrokerSession) Log.Warn(Name + ": flattened (Flatten All)" + what + ".");
            return new("flattened", "flattened (every position closed, every working order on it cancelled)" + what);
        }
        catch (FlattenSkippedException kept)
        {
            // A skip on an account with nothing copied is reported as left alone, not kept.
            if (!copied) return new("alone", "not selected in Quataro, left alone");
            Log.Warn($"{Name}: NinjaTrader left it alone ({kept.Message}); the bridge's copied trade there ({CopiedText}) follows the leader out.");
            return new("kept", $"left alone by NinjaTrader ({kept.Message}); its copied trade ({CopiedText}) follows the leader out");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            warning = "Flatten All did not finish: " + ex.Message;
            Log.Error($"{Name}: {warning}. CHECK THIS ACCOUNT.");
            return new("failed", "NOT flattened: " + ex.Message + ". CHECK THIS ACCOUNT.");
        }
    }

    /// <summary>
    /// Flattens this account only, leaving its ticks and settings alone. The markets the leader holds now
    /// (<paramref name="leaderNow"/>) sit out the leader's current trade (<see cref="FlattenedDuringTradeNote"/>),
    /// and copying resumes from the leader's next trade.
    /// </summary>
    public async Task<FlattenOutcome> FlattenOneAsync(CancellationToken ct, bool usableWhenQueued,
        IReadOnlyCollection<LeaderPosition> leaderNow)
    {
        if (!Usable || !usableWhenQueued)
        {
            var why = "NOT flattened: not connected" + (Usable ? " when Flatten was pressed" : "") + ". CHECK THIS ACCOUNT.";
            warning = "Flatten: " + why;
            Log.Error($"{Name}: Flatten (this account): {why}");
            Report("", "fail", "Flatten (this account): " + why, false);
            return new("failed", why);
        }
        // On failure the books are not cleared, so the copied count still follows the leader out.
        try { await Broker.FlattenAsync(ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The bridge's own count is kept where the account could not be confirmed closed, so a copied trade still follows the leader out.
            var why = "NOT flattened: " + ex.Message.TrimEnd('.') + ". CHECK THIS ACCOUNT.";
            warning = "Flatten: " + why;
            Log.Error($"{Name}: Flatten (this account): {why} The bridge keeps its count here, so a copied trade still follows the leader.");
            Report("", "fail", "Flatten (this account): " + why, false);
            return new("failed", why);
        }
        books.Clear();
        sentById.Clear();
        endedUnfilled.Clear();
        warning = "";
        var sitting = new List<string>();
        // Each market the leader holds sits out the trade, so no entry is sent until the leader is
        // flat there.
        foreach (var p in leaderNow.Where(p => p.Signed != 0))
        {
            var book = NewBook(p);
            book.SitOut = true;
            book.SitOutWhy = FlattenedDuringTradeNote;
            books[p.Symbol] = book;
            sitting.Add(p.Symbol);
        }
        var tail = sitting.Count > 0
            ? "; it sits out the leader's current trade (" + string.Join(", ", sitting) + ") and copies again from the leader's next trade" : "";
        var outcome = "flattened (every position closed, every working order on it cancelled)" + tail;
        Log.Warn(Name + ": Flatten (this account): " + outcome + ".");
        Report(sitting.Count > 0 ? sitting[0] : "", "ok", "Flatten (this account): " + outcome, false);
        return new("flattened", outcome);
    }

    /// <summary>Re-sends exits whose positions could not be checked against the account when the leader first sent them: posted by a timer, never by a fill.</summary>
    public async Task RetryOwedExits(CancellationToken ct)
    {
        // Nothing is retried until the account is linked, reconciled and able to check exits.
        if (!Usable || !linked || missedWhileDown || !Broker.CanCheckExits) return;
        var now = Environment.TickCount64;
        // Only owed exits whose wait has passed are retried on this pass.
        foreach (var book in books.Values.Where(b => b.ExitOwed && now >= b.OwedDueMs).ToList())
        {
            // The owed flag is cleared before the retry. If the retry still cannot check the
            // position, Owe sets it again with the next, longer wait.
            book.ExitOwed = false;
            // Past the table's tries, a retry within QuietFor of the last logged one stays quiet.
            book.QuietRetry = book.LastRetryQuiet = book.OwedTries > OwedWaits.Length && now - book.OwedLoudMs < QuietFor;
            if (!book.QuietRetry) { book.OwedLoudMs = now; Log.Info($"{Name}: {book.Symbol}: sending the exit that was held back (try {book.OwedTries + 1})."); }
            try { await Steer(book, book.Target, false, "an exit held back until the position could be checked", ct); }
            finally { book.QuietRetry = false; }
        }
    }

    /// <summary>How long, in milliseconds, repeated retries stay quiet after one was logged.</summary>
    private const long QuietFor = 900000L;

    /// <summary>Forgets the retry backoff, then retries whatever is owed now: called by the broker session once the account answers again.</summary>
    public Task RetryOwedExitsNow(CancellationToken ct)
    {
        // A due time of 0 is always past, so every owed exit goes on the call below.
        foreach (var book in books.Values.Where(b => b.ExitOwed)) book.OwedDueMs = 0;
        return RetryOwedExits(ct);
    }

    /// <summary>Lets a session that can size orders against the last price the leader's own fills showed.</summary>
    public Task OnLeaderExec(LeaderMessage m)
    {
        // Only sessions that size from leader fills get the price, and only for contracts Symbols
        // can map.
        if (Broker is ILeaderDrivenFills leaderDriven && Symbols.TryMap(m.Root, m.Expiry, out var symbol, out _))
            leaderDriven.LastPrice(symbol, m.Price);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends whatever moves the book to <paramref name="target"/>: exits before entries, a flip as two clean orders.
    /// Returns why this market could not be lined up (empty when nothing stopped it), and whether that was said for the first time.
    /// </summary>
    private async Task<(string Reason, bool First)> Steer(Book book, int target, bool allowGrowth, string timing, CancellationToken ct, string whyNot = "", bool quiet = false, bool failed = false)
    {
        book.Target = target;
        // A book already at its target is in step. Any owed exit and its backoff are forgotten
        // then.
        if (book.Expected == target)
        {
            // Being at the target clears any earlier failure reason.
            BackInStep(book);
            book.ExitOwed = false;
            book.OwedTries = 0;
            book.LastRetryQuiet = false; // a copy settled on its own: the next retry back is fresh, not a quiet repeat
            return ("", false);
        }

        var before = book.Expected;
        // Exits first, and a flip is split: the old position is out before the new one goes in.
        var exitSigned = 0;
        // A change only needs an exit when the book holds something and the target shrinks it or
        // lies on the other side. Shrinking exits the difference, for example +3 to +1 gives -2. A
        // flip or going flat exits the whole position, for example +3 to -2 gives -3, and the -2
        // entry follows later.
        if (before != 0 && (Math.Sign(target) != Math.Sign(before) || Math.Abs(target) < Math.Abs(before)))
            exitSigned = Math.Sign(target) == Math.Sign(before) ? target - before : -before;

        if (exitSigned != 0)
        {
            // Capped to the open position: a partial fill can leave more exiting than is open, and a too-large
            // exit would be refused.
            var openNow = book.Held + InFlight(book, exits: true);
            // Only a position on the side the exit closes can be closed. For example, Held +3 with
            // an unfilled -2 exit still working leaves +1 closable, so a new -3 exit is cut to -1.
            // If the position is already on the exit's own side, nothing is closable and nothing
            // is sent.
            var closable = Math.Sign(openNow) == -Math.Sign(exitSigned) ? Math.Abs(openNow) : 0;
            if (exitSigned != 0) { var s = Math.Sign(exitSigned); var n = Math.Min(Math.Abs(exitSigned), closable); var capped = n == 0 ? 0 : s * n; if (capped != 0) await Send(book, capped, exit: true, timing, ct); }
        }

        var expected = book.Expected;

        // Growth toward the target is an entry.
        var grows = target != 0 && Math.Sign(expected) != -Math.Sign(target) && Math.Abs(target) > Math.Abs(expected);

        var blocked = "";
        var first = false;
        if (grows)
        {
            // Growth is refused while unarmed, retiring, when the broker takes no new orders, when
            // the book is out of step, or when the market sits out. Once a book is out of step,
            // only reaching the target puts it back.
            if (!allowGrowth || retiring || !Broker.AcceptsNewOrders || !book.InStep || book.SitOut)
            {
                if (book.InStep) // said once, not every time the bridge re-checks
                {
                    book.InStep = false;
                    bool needsArming = Broker is IArmable lamp && !lamp.Armed;
                    var why = book.SitOut && book.SitOutWhy.Length > 0 ? book.SitOutWhy
                        : !allowGrowth ? (whyNot.Length > 0 ? whyNot : "the leader's position changed while this follower was not lined up")
                        : retiring ? "this follower is being changed or removed, or a Connections check is logging in with its User ID"
                        : Broker.StatusNote.Length > 0 ? Broker.StatusNote
                        : "it takes no new orders right now";
                    book.StepWhy = why;
                    // Whether this counts as a failure is fixed when the book first drops out of
                    // step. Later attempts only repeat the kept reason.
                    book.StepFailed = !book.SitOut && (failed || (allowGrowth && !retiring && !needsArming)); // losing an asked-for copy is the failure; taking nothing (paused) or carrying nothing over (out of the plan) is not
                    if (!quiet) Log.Warn($"{Name}: {book.Symbol} not copied ({why}). It follows the leader out, and copies again once both are flat.");
                    blocked = why;
                    first = true;
                }
                else
                {
                    // Not new: named again with the reason kept.
                    blocked = "it is not copying " + book.Symbol + " until the leader is flat there" + (book.StepWhy.Length > 0 ? " (" + book.StepWhy + ")" : "");
                }
            }
            else if (InFlight(book, exits: true) == 0)
            {
                await Send(book, target - expected, exit: false, timing, ct);
            }
        }

        // An exit that filled at once, or a target the sends reached, puts the book back in step
        // here.
        if (book.Expected == target) BackInStep(book);
        // The close of an unticked market is reported done once nothing is held or pending there.
        if (book.Closing && book.Expected == 0 && book.Held == 0) { book.Closing = false; Log.Good($"{Name}: {book.Symbol}: the copied position is closed (not ticked in Quataro)."); }
        return (blocked, first);
    }

    /// <summary>Marks this market back in step with the leader and forgets why it was not.</summary>
    private static void BackInStep(Book book)
    {
        book.InStep = true;
        book.StepFailed = false;
        book.StepWhy = "";
    }

    /// <summary>Why a market is out of step when the parity check found the account holding other than the bridge's own orders filled.</summary>
    private const string MismatchNote = "POSITION MISMATCH: the account holds other than the bridge's own orders filled";

    /// <summary>
    /// Takes the parity check's POSITION MISMATCH: each market in step whose account position differs from the bridge's own
    /// count goes out of step, so nothing is added there until the leader is flat; once the mismatch clears they are back in step.
    /// </summary>
    public Task OnMismatch(bool mismatch)
    {
        var actual = Broker.Positions();
        foreach (var book in books.Values)
        {
            if (!mismatch) { if (!book.InStep && book.StepWhy == MismatchNote) BackInStep(book); }
            else if (book.InStep && book.Pending == 0 && actual.GetValueOrDefault(book.Symbol) != book.Held)
            {
                book.InStep = false;
                book.StepFailed = false;
                book.StepWhy = MismatchNote;
            }
        }
        return Task.CompletedTask;
    }

    private async Task Send(Book book, int signed, bool exit, string timing, CancellationToken ct)
    {
        var side = signed > 0 ? Side.Buy : Side.Sell;
        var qty = Math.Abs(signed);
        var what = exit ? "exit" : "entry";
        var order = $"{side} {qty} {book.Symbol} {what}";

        // Without an exchange the order is not sent at all, and it counts as a failed send.
        if (Broker.RequiresExchange && book.Exchange.Length == 0)
        {
            // An unknown route must never make an order that might open the wrong market somewhere else.
            Fail(book, exit, $"{book.Symbol} {what} not sent: no exchange known for this contract", null, news: order + ": NOT sent: no exchange known for this contract");
            return;
        }

        // The side is spelled in exit and entry terms: a buying exit is BuyToCover, and a selling
        // entry is SellShort.
        var ntAction = exit ? (signed > 0 ? "BuyToCover" : "Sell") : (signed > 0 ? "Buy" : "SellShort");
        // A tag is "SP:", up to 8 characters of the session, ":", the four-character run id, then
        // a sequence number shared by all followers. Reconcile recognizes the bridge's orders by
        // the "SP:" prefix.
        var request = new OrderRequest(TagPrefix + RunId + Interlocked.Increment(ref tagSeq).ToString(System.Globalization.CultureInfo.InvariantCulture),
            book.Symbol, book.Exchange, side, BrokerOrderType.Market, qty, 0, 0, "DAY", book.Instrument, ntAction, Exit: exit);

        var sentMs = Environment.TickCount64;
        // LastFillMs is also set at send, so a book's last activity counts from the send until a
        // fill arrives.
        Interlocked.Exchange(ref book.LastSentMs, sentMs);
        Interlocked.Exchange(ref book.LastFillMs, sentMs);
        // Sending covers the time before the broker returns an id. During that time there is no
        // Pending yet, but ViewOf and CloseLeftoverAsync still see an order in progress.
        Interlocked.Increment(ref book.Sending);
        try
        {
            string id;
            try { id = await Broker.PlaceAsync(request, ct); }
            finally { Interlocked.Decrement(ref book.Sending); }
            // Pending and the record change only once the broker accepted the order. A failed
            // placement leaves the book's count as it was.
            book.Pending += signed;
            sentById[id] = new Sent { Book = book, Signed = signed, Exit = exit, SentMs = sentMs, LeaderStamp = leaderStamp };
            Interlocked.Increment(ref placed);
            // Latency runs from the leader's stamp to this send, measured against UtcNow, and is
            // never below 0.
            if (leaderStamp != default) lastLatencyMs = Math.Max(0, (DateTime.UtcNow - leaderStamp).TotalMilliseconds);
            CountRequest();
            // A quiet retry does not log again.
            if (!book.QuietRetry) { Log.Info($"{Name}: {what} sent: {side} {qty} {book.Symbol} at market ({timing})."); Report(book.Symbol, "wait", $"{order} sent at market, waiting for the fill", false); }
        }
        catch (ExitRefusedException ex)
        {
            Fail(book, exit, $"{book.Symbol} {what} {side} {qty} not sent: {ex.Message}", ex.RealPosition, news: order + ": NOT sent: " + ex.Message);
        }
        catch (ExitUncheckedException ex) when (exit)
        {
            // A close that could not be checked is held back here and retried once it can be checked.
            Owe(book);
            Fail(book, exit, $"{book.Symbol} exit {side} {qty} not sent: {ex.Message}; it goes as soon as the position can be checked", null, owed: true, news: order + ": not sent yet: " + ex.Message + "; it goes as soon as the position can be checked");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Fail(book, exit, $"{book.Symbol} {what} {side} {qty} not sent: {ex.Message}", null, news: order + ": NOT sent: " + ex.Message);
        }
    }

    /// <summary>
    /// Closes, at market, any position this account still holds in <paramref name="symbol"/> while the leader is flat there.
    /// A close already working on this market is left alone.
    /// </summary>
    public async Task CloseLeftoverAsync(string symbol, CancellationToken ct)
    {
        if (!Usable) return;
        if (!Broker.Positions().TryGetValue(symbol, out var has) || has == 0) return;
        // A market with an order pending or being placed is left to that order.
        if (books.TryGetValue(symbol, out var book) && (book.Pending != 0 || Volatile.Read(ref book.Sending) > 0)) return;
        var exchange = book?.Exchange ?? "";
        // A missing route may be filled in from the Rithmic session's own lookup before the order
        // is refused.
        if (exchange.Length == 0 && Broker is RithmicSession r) exchange = r.ExchangeOf(symbol);
        if (Broker.RequiresExchange && exchange.Length == 0)
        {
            // Without a route nothing is sent; the user is told to check the account.
            Log.Warn($"{Name}: {symbol}: the leader is flat but this account holds {has:+0;-0;0}, and no exchange is known for it: NOT closed. CHECK THIS ACCOUNT.");
            return;
        }
        var side = has > 0 ? Side.Sell : Side.Buy;
        var qty = Math.Abs(has);
        var request = new OrderRequest(TagPrefix + RunId + Interlocked.Increment(ref tagSeq).ToString(System.Globalization.CultureInfo.InvariantCulture),
            symbol, exchange, side, BrokerOrderType.Market, qty, 0, 0, "DAY", book?.Instrument ?? "", has > 0 ? "Sell" : "BuyToCover", Exit: true);
        Log.Warn($"{Name}: {symbol}: the leader is flat but this account still holds {has:+0;-0;0}: closing all of it at market ({side} {qty}; " +
            "setting \"Close what followers still hold when the leader is flat\").");
        try
        {
            await Broker.PlaceAsync(request, ct);
            CountRequest();
            // The book is counted as closed as soon as the close is placed. No record is kept, so
            // this order's later reports find nothing in sentById.
            if (book != null) { book.Held = 0; book.Pending = 0; book.Target = 0; book.ExitOwed = false; }
            Report(symbol, "note", $"{symbol}: the leader is flat: the {has:+0;-0;0} still held here is closed at market (leader-flat setting)", true);
        }
        catch (ExitRefusedException ex)
        {
            Log.Info($"{Name}: {symbol}: leftover close not sent: {ex.Message}.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error($"{Name}: {symbol}: the leader is flat but the {has:+0;-0;0} still held here could NOT be closed: {ex.Message}. CHECK THIS ACCOUNT.");
            Report(symbol, "fail", $"{symbol}: leftover {has:+0;-0;0} NOT closed: {ex.Message}. CHECK THIS ACCOUNT", true);
        }
    }

    private static string Price(double p) => p.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>How long a timed step took, in words: under a second in ms, under a minute in tenths, longer in minutes and seconds.</summary>
    internal static string Took(double ms) => ms < 1000 ? $"{Math.Max(0, ms):0} ms" : ms < 60000 ? $"{ms / 1000:0.0} s" : $"{(int)(ms / 60000)} min {(int)((ms % 60000) / 1000)} s";

    private async Task OnBrokerOrder(BrokerOrder o, CancellationToken ct)
    {
        // A report for an order with no live record may still be a late fill on one that ended
        // earlier.
        if (!sentById.TryGetValue(o.Id, out var sent))
        {
            // An order that ended without full size is kept on record, because the broker can still fill the rest.
            var late = LateFill(o);
            // Steering after a late fill waits until the account is linked and reconciled. Growth
            // is never allowed here.
            if (late is not null && linked && !missedWhileDown && Usable)
                await Steer(late, late.Target, allowGrowth: false, timing: "after a late fill report", ct);
            return;
        }
        var book = sent.Book;
        var order = $"{(sent.Signed > 0 ? Side.Buy : Side.Sell)} {Math.Abs(sent.Signed)} {o.Symbol} {(sent.Exit ? "exit" : "entry")}";

        if (o.OutcomeUnknown)
        {
            // With the outcome lost, the order's record is settled in one step and no longer waits
            // for a report.
            Settle(o, sent);
            Interlocked.Exchange(ref book.LastFillMs, Environment.TickCount64);
            Report(o.Symbol, "fail", $"{order}: " +
                $"its report was lost ({o.Reason}); the bridge now counts {book.Held:+0;-0;0} from the account's position. Check this account.", true);
            if (linked && !missedWhileDown && Usable)
                await Steer(book, book.Target, allowGrowth: false, timing: "after a settled report", ct);
            return;
        }

        var total = Math.Abs(sent.Signed);
        var direction = Math.Sign(sent.Signed);
        // A Filled state counts the whole order. Any other state's fill count is held between 0
        // and the order's size.
        var filled = o.State == BrokerOrderState.Filled ? total : Math.Clamp(o.Filled, 0, total);
        var now = Environment.TickCount64;

        // Only a rise in the fill count is applied, so a repeated or older report changes nothing.
        if (filled > sent.Filled)
        {
            var gained = (filled - sent.Filled) * direction;
            book.Held += gained;
            book.Pending -= gained;
            sent.Filled = filled;
            Interlocked.Exchange(ref book.LastFillMs, now);
            if (o.State != BrokerOrderState.Filled) Report(o.Symbol, "wait", $"{order}: {filled} of {total} filled so far @ {Price(o.AvgFill)}, waiting for the rest", false);
        }

        if (o.State is BrokerOrderState.Filled or BrokerOrderState.Cancelled or BrokerOrderState.Rejected)
        {
            // On a final state, whatever did not fill leaves Pending. For a Filled order Remaining
            // is already 0.
            book.Pending -= sent.Remaining;
            sentById.Remove(o.Id);

            if (o.State == BrokerOrderState.Filled)
            {
                var took = Took(now - sent.SentMs);
                var time = sent.LeaderStamp != default ? ", " + Took((DateTime.UtcNow - sent.LeaderStamp).TotalMilliseconds) + " after the leader" : "";
                Log.Good($"{Name}: FILLED {o.Side} {total} {o.Symbol} @ {o.AvgFill} in {took}{time}. Holds {book.Held:+0;-0;0}.");
                Report(o.Symbol, "ok", $"{order}: filled {total} @ {Price(o.AvgFill)} in {took}{time}", true);
                // Growth is allowed after a fill, which is how the entry half of a flip goes out
                // once its exit has filled.
                if (linked && !missedWhileDown && Usable)
                    await Steer(book, book.Target, allowGrowth: true, timing: "after a fill", ct);
            }
            else
            {
                if (o.State == BrokerOrderState.Rejected) Interlocked.Increment(ref rejected);
                // Kept on record so a fill that still arrives afterwards is found by LateFill.
                RememberUnfilled(o.Id, sent);
                var why = o.Reason.Length > 0 ? ": " + o.Reason : "";
                // A rejected exit whose position could not be checked is owed and retried.
                var retry = sent.Exit && o.State == BrokerOrderState.Rejected && o.Unchecked;
                if (retry) Owe(book);
                Fail(book, sent.Exit, $"{o.Symbol} {(sent.Exit ? "exit" : "entry")} {o.State.ToString().ToUpperInvariant()}{why}", o.RealPosition, retry,
                    news: $"{order}: NOT filled" +
                        (sent.Filled > 0 ? $" (only {sent.Filled} of {Math.Abs(sent.Signed)} filled)" : "") + $": {o.State.ToString().ToUpperInvariant()}{why}" +
                        (retry ? "; it is sent again in a moment (exits only)" : ""));
            }
        }
    }

    private void Settle(BrokerOrder o, Sent s)
    {
        var book = s.Book;
        sentById.Remove(o.Id);
        var remaining = s.Remaining;
        book.Pending -= remaining;

        // The account's position, when known, decides where this order ended within what it could have filled;
        // otherwise the larger of the two possible positions is counted, and the market is marked out of step.
        var lower = book.Held + Math.Min(0, remaining);
        var upper = book.Held + Math.Max(0, remaining);
        var before = book.Held;
        // The order could have filled anywhere between none and all of its remainder. For example,
        // Held +2 with -3 remaining gives a range of -1 to +2. A known account position of +5 is
        // clamped to +2. With no position known, the bound of larger size is counted (+2), and
        // when both bounds are the same size, the lower one is counted.
        book.Held = o.RealPosition is int rp ? Math.Clamp(rp, lower, upper) : Math.Abs(lower) < Math.Abs(upper) ? upper : lower;
        warning = $"{o.Symbol} {(s.Exit ? "exit" : "entry")}: its report was lost ({o.Reason}); counted from the account's position";
        Log.Warn($"{Name}: {warning}: the bridge now counts {book.Held:+0;-0;0} as its own (was {before:+0;-0;0}" +
            (o.RealPosition is int real ? $", the account holds {real:+0;-0;0})." : ", the account's position was not known)."));
        book.InStep = book.Expected == book.Target;
        if (!book.InStep) { book.StepFailed = true; book.StepWhy = $"a copy {(s.Exit ? "exit" : "entry")}'s report was lost ({o.Reason})"; }
    }

    /// <summary>Applies whatever fill a remembered order picked up after it ended, and returns its book when it did.</summary>
    private Book? LateFill(BrokerOrder o)
    {
        if (!endedUnfilled.TryGetValue(o.Id, out var sent)) return null;
        var total = Math.Abs(sent.Signed);
        var filled = o.State == BrokerOrderState.Filled ? total : Math.Clamp(o.Filled, 0, total);
        // Only a rise over the fill already counted is applied. Otherwise the report is ignored
        // and no book is returned.
        if (filled <= sent.Filled) return null;
        var gained = (filled - sent.Filled) * Math.Sign(sent.Signed);
        sent.Filled = filled;
        sent.Book.Held += gained;
        // The book counts as in step only if the late fill happens to bring Expected back to the
        // target.
        sent.Book.InStep = sent.Book.Expected == sent.Book.Target;
        Interlocked.Exchange(ref sent.Book.LastFillMs, Environment.TickCount64);
        warning = $"{o.Symbol}: an order reported as {(sent.Exit ? "exit" : "entry")} not done FILLED after all";
        Log.Error($"{Name}: {warning}; the bridge now counts {sent.Book.Held:+0;-0;0}. Check this account.");
        Report(o.Symbol, "ok", $"{(sent.Signed > 0 ? Side.Buy : Side.Sell)} {total} {o.Symbol} {(sent.Exit ? "exit" : "entry")}: first reported not done, then FILLED " +
            $"after all @ {Price(o.AvgFill)}; the bridge now counts {sent.Book.Held:+0;-0;0}. Check this account.", true);
        return sent.Book;
    }

    private void RememberUnfilled(string id, Sent s)
    {
        // At 200 ended orders the whole record is dropped. After that, a late fill for one of the
        // dropped orders is not found.
        if (endedUnfilled.Count >= 200) endedUnfilled.Clear();
        endedUnfilled[id] = s;
    }

    /// <summary>
    /// Seconds to wait before each retry of an owed exit, one per try; the last value repeats.
    /// </summary>
    private static readonly int[] OwedWaits = [1, 1, 2, 5, 10, 30];

    /// <summary>
    /// Marks an exit as owed and schedules its retry, waiting longer with each try.
    /// </summary>
    private static void Owe(Book book)
    {
        book.ExitOwed = true;
        // The wait comes from OwedWaits by try count, capped at the last entry. Tries 0 and 1 wait
        // 1 s, then 2, 5 and 10 s, and from the sixth try on it is 30 s. The count rises only
        // after the wait is chosen.
        book.OwedDueMs = Environment.TickCount64 + 1000L * OwedWaits[Math.Min(book.OwedTries, OwedWaits.Length - 1)];
        book.OwedTries++;
    }

    /// <summary>
    /// Records why an order could not be sent or did not fill. A rejected exit that carries the account's
    /// position also corrects the bridge's own count, so copying stops building on a position it never knew about.
    /// </summary>
    /// <param name="owed">
    /// True when the close could not be sent because the position could not be checked against the account.
    /// Those are retried by a timer (<see cref="RetryOwedExits"/>), never by a fill.
    /// </param>
    private void Fail(Book book, bool exit, string text, int? realPosition, bool owed = false, string news = "")
    {
        // A failure stays out of the log only when it is an owed exit and the retry was quiet, and
        // the text matches the last one word for word. Any new wording is logged.
        var quietRetry = owed && book.LastRetryQuiet && text == book.OwedLastText;
        if (exit && book.Closing && !owed) // a not-ticked close that did not happen is said as what it is, not as an ordinary failed exit
        {
            text = text.TrimEnd('.') + ": the close of the copied trade (not ticked in Quataro) did NOT go through. CHECK THIS ACCOUNT";
            if (news.Length > 0) news = news.TrimEnd('.') + ". The close (not ticked in Quataro) did NOT go through: CHECK THIS ACCOUNT.";
        }
        if (!quietRetry) { Log.Error($"{Name}: {text.TrimEnd('.')}. {(owed ? "The exit is sent again in a moment (exits only, checked against the account each time)." : "Not retried.")}"); if (news.Length > 0) Report(book.Symbol, "fail", news, true); }
        if (owed) book.OwedLastText = text;
        // Any failure puts the book out of step. The check at the end puts it back only if
        // Expected still equals the target.
        book.InStep = false;
        var prefix = book.Symbol + " ";
        book.StepWhy = text.StartsWith(prefix, StringComparison.Ordinal)
            ? "the copy " + text[prefix.Length..].TrimEnd('.') // the market name is the ring's to carry, left out here
            : text.TrimEnd('.');
        book.StepFailed = true;

        if (exit && realPosition is int real)
        {
            // Any other exit still sitting on the books is already answered by this: the account settles once, not once per order.
            foreach (var kv in sentById.Where(kv => kv.Value.Book == book && kv.Value.Exit).ToList())
            {
                book.Pending -= kv.Value.Remaining;
                sentById.Remove(kv.Key);
            }

            // Ended orders for this book are forgotten too, so a late fill cannot add to a count
            // the account has just corrected.
            foreach (var id in endedUnfilled.Where(kv => kv.Value.Book == book).Select(kv => kv.Key).ToList())
                endedUnfilled.Remove(id);

            var before = book.Held;
            // Only what the account still holds on the same side is kept as the bridge's own.
            book.Held = Math.Sign(real) == Math.Sign(book.Held) ? Math.Sign(book.Held) * Math.Min(Math.Abs(book.Held), Math.Abs(real)) : 0;
            if (book.Held != before)
            {
                Log.Warn($"{Name}: {book.Symbol}: the account holds {real:+0;-0;0}, so the bridge now counts {book.Held:+0;-0;0} as its own (was {before:+0;-0;0}).");
                // What still stands beyond the leader's position is owed as an exit.
                if (book.Held != 0 && (Math.Sign(book.Target) != Math.Sign(book.Held) || Math.Abs(book.Target) < Math.Abs(book.Held)))
                {
                    Owe(book);
                    Log.Info($"{Name}: {book.Symbol}: the leader holds {book.Target:+0;-0;0}: the rest follows it out now (exits only).");
                }
            }
        }

        if (book.Expected == book.Target) book.InStep = true;
        warning = text;
    }

    /// <summary>
    /// Signed unfilled remainders of this book's exits, or of its entries, summed together.
    /// </summary>
    private int InFlight(Book book, bool exits) =>
        sentById.Values.Where(s => s.Book == book && s.Exit == exits).Sum(s => s.Remaining);

    /// <summary>Counts one broker request and warns once when the bridge nears the hourly allowance on this follower's login.</summary>
    private void CountRequest()
    {
        if (!meter.Record(Login, out var count)) return;
        Log.Warn($"{Name}: the bridge has sent {count} requests on login \"{Login}\" in the last hour. " +
            "Tradovate allows 5,000 an hour per login, shared with NinjaTrader itself.");
    }

    /// <summary>Markets out of step with the leader, for the headline.</summary>
    private string StepNote
    {
        get
        {
            // Not one of the plan's markets and nothing here: no caption. What is held here is said.
            var off = offRoots;
            // A market out of the plan shows only while the bridge still counts something there.
            var outOfStep = books.Values.Where(b => !b.InStep && (!off.Contains(RootOf(b.Symbol)) || b.Expected != 0 || b.Held != 0))
                .OrderBy(b => b.Symbol, StringComparer.Ordinal).ToList();
            if (outOfStep.Count == 0) return "";
            // A reason is added only when exactly one market is out of step.
            var reason = outOfStep.Count == 1 && outOfStep[0].StepWhy.Length > 0 ? " (" + outOfStep[0].StepWhy + ")" : "";
            return "not copying " + string.Join(", ", outOfStep.Select(b => b.Symbol)) + " until the leader is flat there" + reason;
        }
    }

    /// <summary>The contract's base symbol: the symbol without its last two characters.</summary>
    private static string RootOf(string symbol) => symbol.Length > 2 ? symbol[..^2] : symbol;

    /// <summary>A new, empty book for the leader position's market.</summary>
    private static Book NewBook(LeaderPosition lp) =>
        new() { Symbol = lp.Symbol, Exchange = lp.Exchange, Instrument = lp.Instrument };

    /// <summary>Takes the leader's exchange and instrument where it has them, without overwriting with empty ones.</summary>
    private static void Refresh(Book book, LeaderPosition lp)
    {
        if (lp.Exchange.Length > 0) book.Exchange = lp.Exchange;
        if (lp.Instrument.Length > 0) book.Instrument = lp.Instrument;
    }

    /// <summary>This follower's signed size for a leader position, scaled by the multiple.</summary>
    private int Target(int leaderSigned) => Math.Sign(leaderSigned) * Scale(Math.Abs(leaderSigned));

    /// <summary>The account's own target for <paramref name="lp"/>'s market where one is given, else the multiple of the leader's position.</summary>
    private int TargetFor(LeaderPosition lp, IReadOnlyDictionary<string, CopyTarget> targets) =>
        targets.TryGetValue(lp.Symbol, out var own)
            ? own.Resolve(books.TryGetValue(lp.Symbol, out var b) ? b.Expected : 0)
            : Target(lp.Signed);

    /// <summary>This follower's whole-contract size for <paramref name="leaderQty"/> contracts: the multiple rounded to the nearest contract, halves away from zero.</summary>
    public int Scale(int leaderQty) => leaderQty > 0
        ? (int)Math.Round(leaderQty * Config.Multiplier, MidpointRounding.AwayFromZero)
        : 0;

    private sealed class Book
    {
        public string Symbol = "";
        public string Exchange = "";
        public string Instrument = "";
        public int Held;       // filled position, signed
        public int Pending;    // signed size of orders placed but not yet settled
        /// <summary>
        /// Filled plus still-working orders: the position the bridge expects once everything
        /// settles.
        /// </summary>
        public int Expected => Held + Pending;
        public bool InStep = true;
        public int Target;     // last scaled position the leader asked for on this follower
        public bool ExitOwed;  // an exit that could not be checked against the position and was not sent
        public bool StepFailed; public string StepWhy = "";
        public bool SitOut;    // this market sits out the leader's current trade
        public string SitOutWhy = "";
        public bool Closing;   // ticked off in Quataro while copied here: every exit for it is on that reason
        public string OwedLastText = "";
        // Consecutive times this exit could not be checked; the retry waits longer each time.
        public int OwedTries;
        public long OwedDueMs;
        public long OwedLoudMs;
        public bool QuietRetry;
        public bool LastRetryQuiet;
        public long LastFillMs;  // TickCount64 of this book's most recent fill (or send)
        public long LastSentMs;  // TickCount64 when the last order for this book was sent
        public int Sending;      // orders being placed on this book right now
    }

    private sealed class Sent
    {
        public Book Book = null!;
        public int Signed;
        public int Filled;
        public bool Exit;
        /// <summary>Environment.TickCount64 at send, to report how long the fill took.</summary>
        public long SentMs;
        /// <summary>When the leader's fill was stamped, to report how long after the leader this filled.</summary>
        public DateTime LeaderStamp;
        /// <summary>
        /// The signed unfilled part, for example Signed -5 with 2 filled gives -3.
        /// </summary>
        public int Remaining => (Math.Abs(Signed) - Filled) * Math.Sign(Signed);
    }
}
