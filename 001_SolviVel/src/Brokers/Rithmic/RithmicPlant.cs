/*
 * Manages one Rithmic WebSocket connection end to end. OpenAsync connects and starts the receive
 * loop; LoginAsync must come next, and only an accepted login starts the heartbeat loop. A request
 * registers its collector first, keyed by user_msg token (RequestAsync) or by response template id
 * (RequestRowsAsync), then sends. The receive loop joins frames into messages, and Dispatch adds
 * each to its collector, finishing it on the first message carrying an RpCode; unmatched messages
 * go to Unsolicited. When the loop ends, every waiting request fails with IOException and Closed
 * fires once, preferring deadReason when a stuck send or missed keep-alive set it.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using Google.Protobuf;
using Rti;
namespace SolviVel.Brokers.Rithmic;
/// <summary>One WebSocket connection (a "plant"): login, keep-alive, send, receive, return rows.</summary>
sealed class RithmicPlant : IAsyncDisposable
{
    /// <summary>A send that is neither done nor refused after this long is taken for stuck.</summary>
    internal static TimeSpan SendTimeout = TimeSpan.FromSeconds(15);
    private readonly ClientWebSocket ws = new();
    /// <summary>
    /// Serializes sends, so a frame never interleaves with another one. SendAsync holds it from
    /// before the write until its finally block.
    /// </summary>
    private readonly SemaphoreSlim sendGate = new(1, 1);
    /// <summary>
    /// Held for the whole of one RequestRowsAsync, so at most one row request per plant is in
    /// flight, and a collector under a template id is never replaced by a second request.
    /// </summary>
    private readonly SemaphoreSlim rowGate = new(1, 1);
    /// <summary>
    /// Requests waiting on an answer, keyed by the token placed in user_msg; Dispatch looks here
    /// only when no row collector claims the template id.
    /// </summary>
    private readonly ConcurrentDictionary<string, RowCollector> pending = new();
    /// <summary>
    /// Row requests keyed by response template id. While one is registered, every message of that
    /// template goes to it, whatever its token.
    /// </summary>
    private readonly ConcurrentDictionary<int, RowCollector> collectors = new();
    /// <summary>
    /// Cancelled only by DisposeAsync. It ends the receive loop and the heartbeat loop, and cancels
    /// their sends.
    /// </summary>
    private readonly CancellationTokenSource life = new();
    private long tokenSeq;
    private volatile bool loggedIn;
    /// <summary>
    /// 0 while the receive loop runs, set to 1 once when it ends. Both the once-only Closed event
    /// and ThrowIfDropped read it.
    /// </summary>
    private int closedRaised;
    /// <summary>
    /// UTC ticks of the last whole message received. The receive loop writes it and the heartbeat
    /// loop reads it, both through Interlocked, so the long is never torn.
    /// </summary>
    private long lastRxTicks = DateTime.UtcNow.Ticks;
    /// <summary>
    /// Empty unless a stuck send or a missed keep-alive killed the connection. The receive loop's
    /// finally then reports it instead of the socket error the abort causes.
    /// </summary>
    private volatile string deadReason = "";
    /// <summary>
    /// The receive loop's task. DisposeAsync waits on it for at most 3 s, so a clean close can
    /// finish.
    /// </summary>
    private Task receiving = Task.CompletedTask;
    public string Kind { get; }
    /// <summary>
    /// Stays 60 until a login answer supplies a positive interval. The heartbeat loop reads it
    /// once, when it starts.
    /// </summary>
    public double HeartbeatSeconds { get; private set; } = 60;
    public bool IsUp => loggedIn && ws.State == WebSocketState.Open;

    private RithmicPlant(string kind) => Kind = kind;

    /// <summary>Fired (and only once) when this connection dies: keep-alive missed, Rithmic closed it, network error.</summary>
    public event Action<RithmicPlant, string>? Closed;

    /// <summary>
    /// Connects within 15 s or the caller's cancellation, whichever comes first. The filter lets
    /// the caller's own cancellation escape as OperationCanceledException; the 15 s timeout and
    /// every connect error become an IOException naming the host, with the socket disposed.
    /// </summary>
    public static async Task<RithmicPlant> OpenAsync(Uri uri, string kind, CancellationToken ct)
    {
        var plant = new RithmicPlant(kind);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            await plant.ws.ConnectAsync(uri, timeout.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            plant.ws.Dispose();
            throw new IOException($"Could not reach Rithmic at {uri.Host}: {Flatten(ex)}");
        }
        // The receive loop starts before login, so the login answer can be dispatched to its
        // waiter.
        plant.receiving = Task.Run(plant.ReceiveLoopAsync);
        return plant;
    }

    /// <summary>Fresh user_msg token, used to match the answer to its request.</summary>
    public string NextToken() => "sp" + Interlocked.Increment(ref tokenSeq);

    /// <summary>Sends one message; sends on this connection go one at a time. A send that has not finished
    /// within <see cref="SendTimeout"/> (its wait for a turn included) takes the connection for stuck: it is
    /// aborted and every request waiting on it fails at once, with the reason.</summary>
    public async Task SendAsync(IMessage message, CancellationToken ct)
    {
        byte[] bytes = message.ToByteArray();
        // The timer and the finished send race for "finished": only the first one counts, so a deadline
        // that comes after the send is done cancels nothing.
        long finished = 0;
        using var limit = new CancellationTokenSource();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, limit.Token);
        // A one-shot timer started before the wait for the gate, so queueing behind another send
        // counts toward SendTimeout too.
        using var clock = new Timer(_ => RaiseDeadline(), null, SendTimeout, Timeout.InfiniteTimeSpan);
        try
        {
            // Cancelling the caller's token throws as usual; only the timer's own cancellation is
            // turned into a stuck connection. The gate was not taken here, so nothing is released.
            await sendGate.WaitAsync(linked.Token);
        }
        catch (OperationCanceledException) when (limit.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw SendStuck();
        }
        // Runs on a timer thread. It moves finished from 0 to 1 only if the send has not claimed
        // it first; a timer racing SendAsync's disposal of limit is swallowed.
        void RaiseDeadline()
        {
            try
            {
                if (Interlocked.CompareExchange(ref finished, 1, 0) != 0) return;  // the send was there
                deadReason = StuckReason;
                limit.Cancel();
            }
            catch (ObjectDisposedException) { }                                    // SendAsync is gone
        }
        try
        {
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, linked.Token);
        }
        catch (OperationCanceledException) when (limit.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw SendStuck();
        }
        catch when (limit.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // Any other failure after the deadline fired, such as the socket error that follows an
            // abort, is also reported as the stuck send.
            throw SendStuck();
        }
        finally
        {
            Interlocked.CompareExchange(ref finished, 2, 0);   // from here on the timer does nothing
            sendGate.Release();
        }
    }

    private static string StuckReason =>
        $"a send to Rithmic did not finish within {SendTimeout.TotalSeconds:0} s (the connection looked open but took nothing)";

    /// <summary>The send we gave up on may have left a partial frame in the connection: it must die, and
    /// say why rather than read as a network error (the reason a request fails is the reason).</summary>
    private IOException SendStuck()
    {
        deadReason = StuckReason;
        try { ws.Abort(); } catch { }
        return new IOException($"The {Kind} plant connection is closed: {deadReason}.");
    }

    /// <summary>A waiter registered after the connection dropped is failed by nobody: the request fails now
    /// instead of waiting out its time for an answer that cannot come. Read with a full fence: the waiter
    /// is registered before the look, as the receive loop marks the drop before it fails the waiters.</summary>
    private void ThrowIfDropped()
    {
        if (Interlocked.CompareExchange(ref closedRaised, 0, 0) != 0) throw new IOException($"The {Kind} plant connection dropped.");
    }

    /// <summary>Returns the messages answering this token, up to and including the one carrying an RpCode.</summary>
    public async Task<List<byte[]>> RequestAsync(string token, IMessage message, TimeSpan timeout, CancellationToken ct)
    {
        // Registered before the send, so an answer that arrives before the await still finds its
        // waiter. An entry with the same token is overwritten.
        var waiter = new RowCollector();
        pending[token] = waiter;
        try
        {
            ThrowIfDropped();
            await SendAsync(message, ct);
            // Ends on the first message with an RpCode for this token. All earlier messages for it
            // are in the list too, in arrival order.
            return await waiter.Done.Task.WaitAsync(timeout, ct);
        }
        catch (TimeoutException)
        {
            throw new TimeoutException($"Rithmic did not answer on the {Kind} plant within {timeout.TotalSeconds:0} s.");
        }
        finally { pending.TryRemove(token, out _); }
    }

    /// <summary>Returns every message of an asynchronous request, up to and including the RpCode one.</summary>
    public async Task<List<byte[]>> RequestRowsAsync(IMessage message, int responseTemplateId, TimeSpan timeout, CancellationToken ct)
    {
        // Taken before anything is registered. A cancelled wait throws before the try, so the gate
        // is released only when it was taken.
        await rowGate.WaitAsync(ct);                                       // one such request at a time per plant
        var collector = new RowCollector();
        collectors[responseTemplateId] = collector;
        try
        {
            ThrowIfDropped();
            await SendAsync(message, ct);
            return await collector.Done.Task.WaitAsync(timeout, ct);
        }
        catch (TimeoutException)
        {
            throw new TimeoutException($"Rithmic did not finish its answer on the {Kind} plant within {timeout.TotalSeconds:0} s.");
        }
        finally { collectors.TryRemove(responseTemplateId, out _); rowGate.Release(); }
    }

    public async Task<ResponseLogin> LoginAsync(string user, string password, string systemName,
        string appName, string appVersion, RequestLogin.Types.SysInfraType infra, CancellationToken ct)
    {
        var token = NextToken();
        var login = new RequestLogin
        {
            TemplateId = 10, TemplateVersion = "3.9",
            User = user, Password = password, AppName = appName, AppVersion = appVersion,
            SystemName = systemName, InfraType = infra,
        };
        login.UserMsg.Add(token);
        var outcome = await RequestAsync(token, login, TimeSpan.FromSeconds(15), ct);
        // The last row is the one carrying the RpCode; its envelope tells a Reject (template 75)
        // from a login answer.
        var raw = outcome[^1];
        if (QuataroEnvelope.Parser.ParseFrom(raw).TemplateId == 75)     // login refused outright
        {
            var rejected = Reject.Parser.ParseFrom(raw);
            throw Refused(user, systemName, RithmicRefusal.Words(rejected.RpCode, password), reject: true);
        }
        var response = ResponseLogin.Parser.ParseFrom(raw);
        // Only "0" as the first code accepts the login; an answer without any code counts as
        // refused.
        string rp = response.RpCode.Count > 0 ? response.RpCode[0] : "";
        if (rp != "0") throw Refused(user, systemName, RithmicRefusal.Words(response.RpCode, password), reject: false);
        HeartbeatSeconds = response.HasHeartbeatInterval && response.HeartbeatInterval > 0 ? response.HeartbeatInterval : 60;
        loggedIn = true;
        // Started only after login is accepted, for as long as this plant's connection lives: an answer
        // to the heartbeat, any tick or quote, an order answer - any of them keeps the wait quiet.
        _ = Task.Run(HeartbeatLoopAsync);
        return response;
    }

    /// <summary>A refusal of this connection, stamped at the moment it happened.</summary>
    private RithmicLoginRefusedException Refused(string user, string systemName, string words, bool reject)
    {
        var now = DateTime.UtcNow;
        return new RithmicLoginRefusedException(
            RithmicRefusal.Fresh(Kind, user, systemName, words, reject, now.ToLocalTime()),
            Kind, words, reject, now.Ticks);
    }

    /// <summary>Keeps the connection alive on a quiet market: after half the heartbeat interval without any
    /// frame received, sends a heartbeat; after 1.5x the interval without one, takes the connection for
    /// dead and aborts it.</summary>
    private async Task HeartbeatLoopAsync()
    {
        // Example: a 60 s interval gives 30,000 ms of quiet before a heartbeat and a check every
        // 15 s; the connection is declared dead after 90 s of silence.
        double quietAfterMs = Math.Max(1_000, HeartbeatSeconds * 1000 / 2);
        try
        {
            while (!life.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(500, quietAfterMs / 2)), life.Token);
                double quiet = (DateTime.UtcNow.Ticks - Interlocked.Read(ref lastRxTicks)) / 10_000.0;
                if (quiet < quietAfterMs) continue;                        // the wait is quiet: no frame needed
                // Nothing received for 1.5x the interval: the connection is taken for dead.
                if (quiet >= HeartbeatSeconds * 1500)
                {
                    deadReason = $"no answer from Rithmic for {quiet / 1000:0} s";
                    ws.Abort();                                            // the socket dies, waiters fail at once
                    return;
                }
                // Any message counts as traffic, and the answer to this heartbeat updates
                // lastRxTicks through the receive loop.
                await SendAsync(new RequestHeartbeat { TemplateId = 18 }, life.Token);
            }
        }
        catch { /* connection gone: the receive loop says why */ }
    }

    private async Task ReceiveLoopAsync()
    {
        // Messages larger than the 64 KiB buffer arrive in several reads and are joined in the
        // stream before dispatch.
        var buffer = new byte[64 * 1024];
        using var assembled = new MemoryStream();
        string reason = "connection closed";
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                assembled.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), life.Token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        reason = string.IsNullOrEmpty(result.CloseStatusDescription)
                            ? "closed by Rithmic" : "closed by Rithmic: " + result.CloseStatusDescription;
                        return;
                    }
                    assembled.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                Interlocked.Exchange(ref lastRxTicks, DateTime.UtcNow.Ticks);
                // Dispatch runs on this loop, so a slow Unsolicited handler holds up every later
                // message and the keep-alive clock.
                Dispatch(assembled.ToArray());
            }
        }
        catch (OperationCanceledException) { reason = "closed by the bridge"; }
        catch (Exception ex) { reason = Flatten(ex); }
        finally
        {
            loggedIn = false;
            if (deadReason.Length > 0) reason = deadReason;    // say WHY a request gets nothing
            // Marked before the waiters fail, so a request made from here on fails at once (ThrowIfDropped).
            var first = Interlocked.Exchange(ref closedRaised, 1) == 0;
            // TrySetException leaves requests that already completed untouched.
            foreach (var kv in pending) kv.Value.Done.TrySetException(new IOException($"The {Kind} plant connection dropped."));
            foreach (var kv in collectors) kv.Value.Done.TrySetException(new IOException($"The {Kind} plant connection dropped."));
            if (first) Closed?.Invoke(this, reason);
        }
    }

    private void Dispatch(byte[] bytes)
    {
        QuataroEnvelope env;
        try { env = QuataroEnvelope.Parser.ParseFrom(bytes); }
        catch (InvalidProtocolBufferException) { return; }
        int templateId = env.TemplateId;

        if (collectors.TryGetValue(templateId, out var collector))
        {
            lock (collector.Rows) collector.Rows.Add(bytes);
            if (env.RpCode.Count > 0) collector.Done.TrySetResult(collector.Rows);
            return;
        }

        string? token = env.UserMsg.Count > 0 ? env.UserMsg[0] : null;
        if (token != null && pending.TryGetValue(token, out var waiter))
        {
            lock (waiter.Rows) waiter.Rows.Add(bytes);
            if (env.RpCode.Count > 0) waiter.Done.TrySetResult(waiter.Rows);
            return;
        }

        // Messages of template 19 never reach Unsolicited.
        if (templateId == 19) return;
        // A throwing handler is logged, so it cannot end the receive loop.
        try { Unsolicited?.Invoke(templateId, bytes); }
        catch (Exception ex) { Log.Error("Rithmic " + Kind + " plant handler: " + ex.Message); }
    }

    public event Action<int, byte[]>? Unsolicited;

    /// <summary>The rows of one request, and the moment its last row arrived.</summary>
    private sealed class RowCollector
    {
        public readonly List<byte[]> Rows = new();
        /// <summary>
        /// Continuations run asynchronously, so a requester resumed by TrySetResult never runs on
        /// the receive loop.
        /// </summary>
        public readonly TaskCompletionSource<List<byte[]>> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Best effort. The logout (template 12) and the close share one 2 s budget, then the receive
    /// loop gets up to 3 s; life is cancelled and the socket disposed whatever happened.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        loggedIn = false;
        try
        {
            if (ws.State == WebSocketState.Open)
            {
                using var quick = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                var logout = new RequestLogout { TemplateId = 12 };
                try { await SendAsync(logout, quick.Token); }
                catch { }
                try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", quick.Token); }
                catch { }
                try { await Task.WhenAny(receiving, Task.Delay(TimeSpan.FromSeconds(3))); }
                catch { }
            }
        }
        finally
        {
            life.Cancel();
            ws.Dispose();
        }
    }

    /// <summary>The full exception message: plant-level layers like "Unable to read data from the transport
    /// connection" are bare; the real cause (connection reset, handshake 400...) sits in InnerException.</summary>
    internal static string Flatten(Exception ex)
    {
        // Example: "Unable to read data from the transport connection" with an inner "Connection
        // reset by peer" reads "Unable to read data from the transport connection (Connection
        // reset by peer)". An inner message already in the text is not added again.
        string msg = ex.Message;
        for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
            if (!msg.Contains(inner.Message)) msg += " (" + inner.Message + ")";
        return msg;
    }
}
