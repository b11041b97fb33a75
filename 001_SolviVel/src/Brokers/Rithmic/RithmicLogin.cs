using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Google.Protobuf;
using Rti;

namespace SolviVel.Brokers.Rithmic;

/// <summary>
/// One login at Rithmic: its order plant and its PnL plant (<see cref="RithmicPlant"/>), and the accounts
/// that ride it (<see cref="Acct"/>, one per <see cref="RithmicSession"/>). A login of one account
/// (<see cref="Mode.Single"/>) stops when its account is not on the login; a login of several
/// (<see cref="Mode.Multi"/>) stays up and shows such an account unavailable. It keeps itself logged in
/// after a drop, but never after a refusal (retries can lock a login) or a forced logout.
/// </summary>
internal sealed class RithmicLogin : IAsyncDisposable
{
    internal enum Mode { Single, Multi }

    /// <summary>The name Rithmic is told the orders come from.</summary>
    private const string AppName = "LockoutSync";
    private static readonly string AppVersion = typeof(RithmicLogin).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>One account on this login, as one session sees it.</summary>
    internal sealed class Acct
    {
        internal Acct(RithmicSession session, string wanted) { Session = session; Wanted = wanted; }
        internal readonly RithmicSession Session;
        /// <summary>The account id the follower was configured with ("" = the login's only account).</summary>
        public string Wanted { get; }
        /// <summary>Rithmic's own id for it, once a listing named it.</summary>
        public string Id { get; internal set; } = "";
        internal string FcmId = "", IbId = "";
        /// <summary>True while Rithmic lists this account on the login.</summary>
        public bool Listed { get; internal set; }
        /// <summary>Why the account is not usable as Rithmic lists it (not listed, parked); else empty.</summary>
        public string Note { get; internal set; } = "";
        /// <summary>A status Rithmic gives the account that reads inactive; else empty.</summary>
        public string RithmicSays { get; internal set; } = "";
        /// <summary>Why Rithmic's updates for this account cannot be had right now; else empty.</summary>
        public string Unavailable => OrderTrouble.Length > 0 ? OrderTrouble : PnlTrouble;
        internal volatile string OrderTrouble = "", PnlTrouble = "";
        /// <summary>True once a position snapshot of this PnL connection was read for it.</summary>
        public bool PositionsKnown { get; internal set; }
        internal volatile bool Parked;
        internal readonly ConcurrentDictionary<string, int> Positions = new(StringComparer.Ordinal);
        internal readonly ConcurrentDictionary<string, string> Exchanges = new(StringComparer.Ordinal);
        internal double? Balance, Cash, MinBalance;
        internal double DayPnl = double.NaN, OpenPnl = double.NaN;
        /// <summary>The order and PnL sessions its updates were asked for on (0 = none).</summary>
        internal long OrdersAskedOn, PnlAskedOn;
        internal DateTime PnlRetryAt, RereadAt;
        internal string Name => Session.Name;
    }

    /// <summary>One order on this login, placed here or reported by Rithmic.</summary>
    private sealed class Order
    {
        public string Id = "", Basket = "", Tag = "", Symbol = "", Exchange = "", Reason = "";
        public Acct? Acct;
        public Side Side;
        public BrokerOrderType Type;
        public int Qty, Filled;
        public double Limit, Stop, AvgFill;
        public BrokerOrderState State = BrokerOrderState.Working;
        public bool Finished, CancelSent, News;
        public long SeenOn;
        public (BrokerOrderState, int) Raised = (BrokerOrderState.Working, -1);
    }

    private readonly FollowerConfig config;
    private readonly BridgeConfig bridge;
    private readonly Func<string> password;
    /// <summary>A login made for a Refresh: its refusal is remembered as the check's.</summary>
    private readonly bool check;
    /// <summary>Routine steps are not logged.</summary>
    private readonly bool quiet;
    private volatile Mode mode;
    private readonly List<Acct> accts = new();
    private readonly object gate = new();
    private readonly SemaphoreSlim setup = new(1, 1);
    private readonly SemaphoreSlim snapGate = new(1, 1);
    private readonly CancellationTokenSource life = new();
    private Task keeper = Task.CompletedTask;
    private volatile RithmicPlant? orderPlant, pnlPlant;
    private volatile bool ready, pnlReady, pnlStale, narrowed, accountStop, disposed, checking;
    /// <summary>This login's accounts are matched to its listing: an account attached from then on is matched at once.</summary>
    private bool chosen;
    private long orderSession, pnlSession;
    private Uri? host;
    private string gatewayName = "", loginPassword = "";
    private volatile IReadOnlyList<string> listed = Array.Empty<string>();
    private readonly Dictionary<string, (string Fcm, string Ib)> firms = new(StringComparer.Ordinal);
    private readonly HashSet<string> inactive = new(StringComparer.Ordinal);
    private volatile IReadOnlyList<(string Fcm, string Ib, string Exchange, string Route)> routes = Array.Empty<(string, string, string, string)>();
    private volatile HashSet<string> pnlAccounts = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Order> orders = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Order> byTag = new(StringComparer.Ordinal);
    private Acct? reading;
    private Dictionary<string, (int Net, string Exchange)>? readingRows;
    private bool? rowsCarryIds;
    private bool loginSent, loginAccepted, freshRefusal;
    private string refusalWords = "", refusedKey = "";
    /// <summary>The account that copies: the entry's Account id, or the one a login of one account logged in on.</summary>
    private string own;
    private long flattenSeq;

    public RithmicLogin(FollowerConfig config, BridgeConfig bridge, Func<string> password, Mode mode, bool check, bool quiet)
    {
        this.config = config;
        this.bridge = bridge;
        this.password = password;
        this.mode = mode;
        this.check = check;
        this.quiet = quiet;
        narrowed = mode == Mode.Multi && config.RowsWithoutAccountIds;
        own = config.AccountId.Trim();
    }

    public string Name => config.Name;
    public Mode LoginMode => mode;
    /// <summary>Why the login is down or stopped; empty while it stands.</summary>
    public string Note { get; private set; } = "";
    /// <summary>True once Rithmic refused this login, or the login stopped on the choice of its account:
    /// it is not logged in again by itself.</summary>
    public bool Refused { get; private set; }
    /// <summary>True after Rithmic logged this session out (the User ID logged in elsewhere).</summary>
    public bool ForcedOut { get; private set; }
    public bool LoggedIn => ready && orderPlant?.IsUp == true;
    public bool PnlUp => pnlReady && pnlPlant?.IsUp == true;
    /// <summary>The accounts Rithmic lists on this login, in its order.</summary>
    public IReadOnlyList<string> ListedAccounts => listed;

    public TimeSpan ReplyTimeout { get; set; } = TimeSpan.FromSeconds(15);
    public TimeSpan UnansweredPatience { get; set; } = TimeSpan.FromSeconds(10);
    public TimeSpan FlattenCancelWait { get; set; } = TimeSpan.FromSeconds(3);
    /// <summary>How often the position updates Rithmic did not answer for an account are asked again.</summary>
    public TimeSpan UnavailableRetry { get; set; } = TimeSpan.FromSeconds(60);

    // ----- accounts -----

    public Acct Attach(RithmicSession session, string accountId)
    {
        var a = new Acct(session, (accountId ?? "").Trim());
        lock (gate)
        {
            accts.Add(a);
            if (chosen) Resolve(a, listed);
        }
        return a;
    }

    public void Detach(Acct a)
    {
        lock (gate) accts.Remove(a);
    }

    public bool IsParked(Acct a) => a.Parked;

    private Acct[] All() { lock (gate) return accts.ToArray(); }

    /// <summary>The entry's own account: the one a narrowed login keeps.</summary>
    private bool IsOwn(Acct a) => mode == Mode.Single
        || (own.Length > 0 && (string.Equals(a.Wanted, own, StringComparison.Ordinal) || string.Equals(a.Id, own, StringComparison.Ordinal)));

    private Acct? ById(string id) => id.Length == 0 ? null
        : All().FirstOrDefault(a => string.Equals(a.Id.Length > 0 ? a.Id : a.Wanted, id, StringComparison.Ordinal));

    public IReadOnlyDictionary<string, string> RoutesOf(Acct a)
    {
        var mine = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (a.Id.Length == 0) return mine;
        foreach (var r in routes)
            if (r.Fcm == a.FcmId && r.Ib == a.IbId) mine.TryAdd(r.Exchange, r.Route);
        return mine;
    }

    public string ExchangeOf(Acct a, string symbol) =>
        a.Exchanges.TryGetValue(symbol, out var x) ? x
        : orders.Values.FirstOrDefault(o => o.Acct == a && o.Symbol == symbol && o.Exchange.Length > 0)?.Exchange ?? "";

    public (double Balance, double CashInHand)? ValuesOf(Acct a) =>
        a.Balance is double b && a.Cash is double c ? (b, c) : null;

    public double? MinBalanceOf(Acct a) => a.MinBalance;

    /// <summary>Day (closed) and running (open) PnL; NaN while Rithmic has not said.</summary>
    public (double Day, double Running) PnlOf(Acct a) => (a.DayPnl, a.OpenPnl);

    public IReadOnlyDictionary<string, int> Positions(Acct a) =>
        a.Parked ? new Dictionary<string, int>() : a.Positions.Where(p => p.Value != 0).ToDictionary(p => p.Key, p => p.Value);

    public IReadOnlyList<PositionDetail> PositionDetails(Acct a) =>
        Positions(a).Select(p => new PositionDetail(p.Key, p.Value, 0.0, null)).ToList();

    public IReadOnlyList<BrokerOrder> OpenOrders(Acct a) =>
        orders.Values.Distinct().Where(o => o.Acct == a && !o.Finished && o.Id.Length > 0).Select(View).ToList();

    // ----- logging in -----

    /// <summary>Logs in once when the login is not up, and keeps it up from then on. A refusal throws
    /// (and is never tried again by itself); a network or directory trouble does not: it is said on the
    /// login's note and tried again.</summary>
    public async Task ConnectOnceAsync(CancellationToken ct)
    {
        if (disposed) throw new ObjectDisposedException(Name);
        if (Refused && !accountStop && RefusalByKey(refusedKey) is { } r) Note = AlreadyRefused(r, config.SystemName);
        if (Refused || ForcedOut) throw new InvalidOperationException(Note);
        if (LoggedIn) return;
        try { await ConnectCoreAsync(ct); }
        catch (Exception x) when (x is not InvalidOperationException and not OperationCanceledException)
        {
            Down("could not log in: " + RithmicPlant.Flatten(x) + "; trying again");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            Down("could not log in in time; trying again");
        }
        finally
        {
            lock (gate) if (keeper.IsCompleted && !disposed && !Refused) keeper = Task.Run(KeepUpAsync);
        }
    }

    private void Down(string why)
    {
        if (LoggedIn) { Log.Warn($"{Name}: {why}."); return; }
        if (Note != "Rithmic connection is down: " + why) Log.Warn($"{Name}: Rithmic connection is down: {why}.");
        Note = "Rithmic connection is down: " + why;
    }

    private string ReadPassword()
    {
        string pw;
        try { pw = password() ?? ""; }
        catch (Exception x) { throw new InvalidOperationException($"{Name}: the password could not be read ({x.Message}): press Refresh to type it (Refresh opens the password window)."); }
        if (pw.Length == 0)
            throw new InvalidOperationException($"{Name}: no password is stored for this Rithmic login: press Refresh to type it (Refresh opens the password window).");
        return pw;
    }

    /// <summary>The order plant (login, accounts, trade routes, order updates), then the PnL plant.</summary>
    private async Task ConnectCoreAsync(CancellationToken ct)
    {
        await setup.WaitAsync(ct);
        try
        {
            if (LoggedIn) { if (!PnlUp || pnlStale) await ConnectPnlAsync(ct); return; }
            var pw = ReadPassword();
            if (RefusalOf(config.User, config.SystemName, pw) is { } earlier)
            {
                Refused = true;
                refusedKey = KeyOf(config.User, config.SystemName, pw);
                freshRefusal = false;
                refusalWords = earlier.Words;
                Note = AlreadyRefused(earlier, config.SystemName);
                throw new InvalidOperationException(Note);
            }
            if (!Uri.TryCreate(bridge.RithmicEntryUri, UriKind.Absolute, out var entry))
                throw new IOException("rithmicEntryUri in bridge.json is not a valid address");
            var (at, gw) = await RithmicDirectory.ResolveAsync(entry, config.SystemName, config.Gateway, ct);
            await CloseAsync();
            RithmicPlant plant;
            try { plant = await RithmicPlant.OpenAsync(at, "order", ct); }
            catch (IOException) { RithmicDirectory.Distrust(entry, config.SystemName, at); throw; }
            var session = Interlocked.Increment(ref orderSession);
            plant.Unsolicited += (t, b) => OnOrderNews(plant, session, t, b);
            plant.Closed += OnClosed;
            try
            {
                loginSent = true;
                await plant.LoginAsync(config.User, pw, config.SystemName, AppName, AppVersion,
                    RequestLogin.Types.SysInfraType.OrderPlant, ct);
                loginAccepted = true;
            }
            catch (RithmicLoginRefusedException x)
            {
                await plant.DisposeAsync();
                Refuse(pw, x.Plant, x.Words, x.Reject, x.AtTicks);
                Note = x.Message;
                throw new InvalidOperationException(x.Message, x);
            }
            catch { await plant.DisposeAsync(); throw; }
            host = at;
            gatewayName = gw;
            loginPassword = pw;
            orderPlant = plant;
            ForcedOut = false;
            try
            {
                await ReadAccountsAsync(plant, ct);
                await ReadRoutesAsync(plant, ct);
                if (!Choose()) { await CloseAsync(); throw new InvalidOperationException(Note); }
                foreach (var a in All().Where(Usable)) await AskOrdersAsync(plant, session, a, ct);
                Note = "";
                // The login counts as up once its positions are read too (or their connection failed:
                // it is made again by itself, the orders connection standing meanwhile).
                try { await ConnectPnlAsync(ct); }
                catch (Exception x) when (x is not OperationCanceledException and not InvalidOperationException)
                {
                    Log.Warn($"{Name}: the PnL connection could not be made ({RithmicPlant.Flatten(x)}); it is tried again in a moment.");
                }
                ready = true;
                if (!quiet) Log.Good($"{Name}: logged in at Rithmic ({config.SystemName}{(gw.Length > 0 ? ", " + gw : "")}); accounts: {string.Join(", ", listed)}.");
                await SettleVanishedAsync(session, ct);
            }
            catch (Exception) when (orderPlant == plant && !ready) { await CloseAsync(); throw; }
        }
        finally { setup.Release(); }
    }

    private bool Usable(Acct a) => a.Listed && !a.Parked;

    private async Task ReadAccountsAsync(RithmicPlant plant, CancellationToken ct)
    {
        var req = new RequestAccountList { TemplateId = 302 };
        req.UserMsg.Add(plant.NextToken());
        var rows = await plant.RequestRowsAsync(req, 303, ReplyTimeout, ct);
        var end = ResponseAccountList.Parser.ParseFrom(rows[^1]);
        if (end.RpCode.Count > 0 && end.RpCode[0] != "0")
            throw new IOException("Rithmic would not list the accounts: " + RithmicRefusal.Words(end.RpCode));
        var ids = new List<string>();
        var named = new List<string>();
        lock (gate)
        {
            foreach (var raw in rows)
            {
                var row = ResponseAccountList.Parser.ParseFrom(raw);
                if (row.AccountId.Length == 0 || ids.Contains(row.AccountId)) continue;
                firms[row.AccountId] = (row.FcmId, row.IbId);
                // An account Rithmic called inactive stays out until Rithmic says otherwise.
                if (inactive.Contains(row.AccountId)) { named.Add(row.AccountId); continue; }
                ids.Add(row.AccountId);
            }
            listed = ids;
        }
        if (named.Count > 0)
            Log.Info($"{Name}: Rithmic lists {ids.Count + named.Count} account(s); not shown: {string.Join(", ", named)} (Rithmic said {(named.Count == 1 ? "it is" : "they are")} inactive).");
    }

    private async Task ReadRoutesAsync(RithmicPlant plant, CancellationToken ct)
    {
        var req = new RequestTradeRoutes { TemplateId = 310 };
        req.UserMsg.Add(plant.NextToken());
        var rows = await plant.RequestRowsAsync(req, 311, ReplyTimeout, ct);
        var found = new List<(string, string, string, string)>();
        foreach (var raw in rows)
        {
            var r = ResponseTradeRoutes.Parser.ParseFrom(raw);
            if (r.TradeRoute.Length == 0 || r.Exchange.Length == 0) continue;
            if (r.Status.Length > 0 && !r.Status.Equals("UP", StringComparison.OrdinalIgnoreCase)) continue;
            found.Add((r.FcmId, r.IbId, r.Exchange, r.TradeRoute));
        }
        routes = found;
    }

    /// <summary>Matches every account to the listing. A login of one account stops (and says why)
    /// when its account is not listed or it names none of several; a login of several shows such an
    /// account unavailable and goes on.</summary>
    private bool Choose()
    {
        var now = listed;
        accountStop = false;
        Acct[] all;
        lock (gate) { chosen = true; all = accts.ToArray(); }
        foreach (var a in all)
        {
            // The account it logged in on stays its account, also when it was configured with none.
            var id = a.Id.Length > 0 ? a.Id : a.Wanted;
            if (id.Length == 0 && now.Count == 1) id = now[0];
            if (id.Length == 0 && mode == Mode.Single && now.Count > 1)
                return Stop($"Rithmic lists {now.Count} accounts on this login ({string.Join(", ", now)}) and {a.Name} names none of them: pick one in Account id and press Refresh.");
            if (id.Length > 0 && now.Contains(id)) { lock (gate) Resolve(a, now); continue; }
            if (mode == Mode.Single)
                return Stop(id.Length == 0 ? "Rithmic lists no account on this login."
                    : $"Rithmic no longer lists {id} on this login; it lists {(now.Count > 0 ? string.Join(", ", now) : "none")} now (account \"{id}\" is not on this login): pick one in Account id and press Refresh.");
            lock (gate) Resolve(a, now);
        }
        return true;
    }

    private bool Stop(string why)
    {
        accountStop = true;
        Refused = true;
        Note = why;
        Log.Warn($"{Name}: {why}");
        return false;
    }

    /// <summary>Takes Rithmic's id and firm for an account, or says it is not listed; parks it while the
    /// login is narrowed to its own account.</summary>
    private void Resolve(Acct a, IReadOnlyList<string> now)
    {
        var id = a.Id.Length > 0 ? a.Id : a.Wanted.Length > 0 ? a.Wanted : now.Count == 1 ? now[0] : "";
        if (narrowed && !IsOwn(a)) Park(a, RithmicAccounts.NoIdsNote);
        if (id.Length > 0 && now.Contains(id))
        {
            a.Id = id;
            (a.FcmId, a.IbId) = firms.TryGetValue(id, out var f) ? f : ("", "");
            if (!a.Listed && a.Note == NotListedNote) a.Note = "";
            a.Listed = true;
            return;
        }
        var wasListed = a.Listed || a.Id.Length == 0;
        a.Listed = false;
        if (a.Parked) return;
        a.Note = NotListedNote;
        if (!wasListed) return;
        if (IsOwn(a)) Log.Error($"{a.Name}: Rithmic no longer lists account {id} on this login: it stays unavailable, nothing is sent to it, until Rithmic lists it again.");
    }

    /// <summary>An account's note while Rithmic does not list it (RithmicSession reads it by its start).</summary>
    private const string NotListedNote = "Rithmic no longer lists this account on this login: nothing is sent to it until Rithmic lists it again.";

    private void Park(Acct a, string why)
    {
        a.Parked = true;
        a.Note = why;
        a.OrderTrouble = why;
        a.PositionsKnown = false;
        a.Positions.Clear();
    }

    private async Task AskOrdersAsync(RithmicPlant plant, long session, Acct a, CancellationToken ct)
    {
        a.OrdersAskedOn = session;
        var sub = new RequestSubscribeForOrderUpdates { TemplateId = 308, AccountId = a.Id, FcmId = a.FcmId, IbId = a.IbId };
        var words = await AskAsync(plant, sub, ct);
        if (words == null)
        {
            a.OrderTrouble = $"Rithmic did not answer this account's order-update subscription within {ReplyTimeout.TotalSeconds:0.#} s: it is shown unavailable, and asked again at the next login";
            Log.Warn($"{a.Name}: {a.OrderTrouble}.");
            return;
        }
        if (words.Length > 0)
        {
            a.OrderTrouble = $"Rithmic refused this account's order updates: \"{words}\"";
            Log.Warn($"{a.Name}: {a.OrderTrouble}.");
            return;
        }
        if (!a.Parked) a.OrderTrouble = "";
        // The answer to the list of working orders comes after every order Rithmic re-sends on subscribing.
        var show = new RequestShowOrders { TemplateId = 320, AccountId = a.Id, FcmId = a.FcmId, IbId = a.IbId };
        var shown = await AskAsync(plant, show, ct);
        if (shown is { Length: > 0 } && !shown.Contains("no data", StringComparison.OrdinalIgnoreCase))
            Log.Warn($"{a.Name}: Rithmic would not show the working orders: \"{shown}\".");
    }

    /// <summary>Sends one request with a fresh token: "" when Rithmic answered "0", its words when it
    /// answered otherwise, null when it did not answer in time.</summary>
    private async Task<string?> AskAsync(RithmicPlant plant, IMessage request, CancellationToken ct, TimeSpan? timeout = null)
    {
        var token = plant.NextToken();
        // Every request carries user_msg: the answer names the token back.
        ((System.Collections.IList)request.Descriptor.FindFieldByName("user_msg").Accessor.GetValue(request)).Add(token);
        List<byte[]> rows;
        try { rows = await plant.RequestAsync(token, request, timeout ?? ReplyTimeout, ct); }
        catch (TimeoutException) { return null; }
        var end = QuataroEnvelope.Parser.ParseFrom(rows[^1]);
        return end.RpCode.Count > 0 && end.RpCode[0] == "0" ? "" : RithmicRefusal.Words(end.RpCode).Length > 0 ? RithmicRefusal.Words(end.RpCode) : "(no code)";
    }

    private async Task ConnectPnlAsync(CancellationToken ct)
    {
        pnlStale = false;
        pnlReady = false;
        var old = pnlPlant;
        pnlPlant = null;
        if (old != null) await old.DisposeAsync();
        if (host == null || orderPlant == null) return;
        var plant = await RithmicPlant.OpenAsync(host, "pnl", ct);
        var session = Interlocked.Increment(ref pnlSession);
        plant.Unsolicited += (t, b) => OnPnlNews(plant, t, b);
        plant.Closed += OnPnlClosed;
        try
        {
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            wait.CancelAfter(PnlLoginWait);
            try
            {
                await plant.LoginAsync(config.User, loginPassword, config.SystemName, AppName, AppVersion,
                    RequestLogin.Types.SysInfraType.PnlPlant, wait.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException($"Rithmic did not answer the PnL plant's login within {PnlLoginWait.TotalSeconds:0} s");
            }
        }
        catch (RithmicLoginRefusedException x)
        {
            await plant.DisposeAsync();
            Refuse(loginPassword, x.Plant, x.Words, x.Reject, x.AtTicks);
            Note = x.Message;
            await CloseAsync();
            throw new InvalidOperationException(x.Message, x);
        }
        catch { await plant.DisposeAsync(); throw; }
        pnlAccounts = new HashSet<string>(StringComparer.Ordinal);
        rowsCarryIds = null;
        pnlPlant = plant;
        var now = DateTime.UtcNow;
        var asked = All().Where(a => Usable(a) && a.OrderTrouble.Length == 0 && (a.PnlTrouble.Length == 0 || a.PnlRetryAt <= now)).ToList();
        foreach (var a in All()) a.PositionsKnown = false;
        var subscribed = new List<Acct>();
        foreach (var a in asked)
            if (!a.Parked && await AskPnlAsync(plant, session, a, ct)) subscribed.Add(a);
        pnlReady = true;
        foreach (var a in subscribed)
        {
            if (pnlPlant != plant) return;
            try { await SnapshotAsync(plant, a, ct); }
            catch (TimeoutException) when (!IsOwn(a) && subscribed.Count > 1)
            {
                // Its late rows would come in the middle of what is read next: this connection goes,
                // and the next one leaves the account out until it is asked again.
                a.PnlTrouble = $"Rithmic did not answer this account's position snapshot within {ReplyTimeout.TotalSeconds:0.#} s: it is shown unavailable, and asked again in {UnavailableRetry.TotalSeconds:0} s";
                a.PnlRetryAt = DateTime.UtcNow + UnavailableRetry;
                Log.Warn($"{a.Name}: {a.PnlTrouble}.");
                pnlStale = true;
                return;
            }
            catch (Exception x) when (x is TimeoutException or IOException)
            {
                a.RereadAt = DateTime.UtcNow.AddSeconds(1);
                Log.Warn($"{a.Name}: the position snapshot could not be read ({x.Message}); read again in a moment.");
            }
        }
    }

    /// <summary>Asks for an account's position updates on this PnL connection; false when Rithmic
    /// did not answer or refused (the account is then shown unavailable and asked again later).</summary>
    private async Task<bool> AskPnlAsync(RithmicPlant plant, long session, Acct a, CancellationToken ct)
    {
        a.PnlAskedOn = session;
        lock (gate) pnlAccounts.Add(a.Id);
        var req = new RequestPnLPositionUpdates { TemplateId = 400, AccountId = a.Id, FcmId = a.FcmId, IbId = a.IbId };
        var words = await AskAsync(plant, req, ct);
        if (words is { Length: 0 })
        {
            if (a.PnlTrouble.Length > 0) Log.Info($"{a.Name}: Rithmic answers this account's position updates again.");
            a.PnlTrouble = "";
            return true;
        }
        var was = a.PnlTrouble;
        a.PnlTrouble = words == null
            ? $"Rithmic did not answer this account's position-update subscription within {ReplyTimeout.TotalSeconds:0.#} s: it is shown unavailable, and asked again every {UnavailableRetry.TotalSeconds:0} s"
            : $"Rithmic refused this account's position updates: \"{words}\"";
        a.PnlRetryAt = DateTime.UtcNow + UnavailableRetry;
        if (a.PnlTrouble != was) Log.Warn($"{a.Name}: {a.PnlTrouble}.");
        return false;
    }

    /// <summary>Reads one account's positions afresh (402) and, unless the account is parked meanwhile,
    /// takes them as its positions. A refused or unanswered snapshot leaves the last good picture alone.</summary>
    private async Task<Dictionary<string, int>> SnapshotAsync(RithmicPlant plant, Acct a, CancellationToken ct)
    {
        await snapGate.WaitAsync(ct);
        var rows = new Dictionary<string, (int Net, string Exchange)>(StringComparer.Ordinal);
        try
        {
            lock (gate) { reading = a; readingRows = rows; }
            var clock = Stopwatch.StartNew();
            var req = new RequestPnLPositionSnapshot { TemplateId = 402, AccountId = a.Id, FcmId = a.FcmId, IbId = a.IbId };
            var words = await AskAsync(plant, req, ct);
            if (words == null)
            {
                a.PositionsKnown = false;
                throw new TimeoutException($"Rithmic did not answer the position snapshot within {ReplyTimeout.TotalSeconds:0.#} s");
            }
            if (words.Length > 0)
            {
                a.PositionsKnown = false;
                throw new IOException($"Rithmic refused the position snapshot: \"{words}\"");
            }
            lock (gate)
            {
                reading = null;
                if (!quiet) Log.Info($"{a.Name}: position snapshot read in {clock.ElapsedMilliseconds} ms ({rows.Count} row(s)).");
                if (!a.Parked)
                {
                    a.Positions.Clear();
                    foreach (var (sym, row) in rows)
                    {
                        if (row.Net != 0) a.Positions[sym] = row.Net;
                        if (row.Exchange.Length > 0) a.Exchanges[sym] = row.Exchange;
                    }
                    a.PositionsKnown = true;
                }
            }
            return rows.ToDictionary(r => r.Key, r => r.Value.Net);
        }
        finally
        {
            lock (gate) if (reading == a) { reading = null; readingRows = null; }
            snapGate.Release();
        }
    }

    /// <summary>How long a PnL plant's login may take: a connection that takes the login and never answers
    /// must not keep the positions unknown for long.</summary>
    private static readonly TimeSpan PnlLoginWait = TimeSpan.FromSeconds(5);

    /// <summary>Keeps the login up: logs in again after a drop, the PnL connection alone when only it
    /// went, and asks again for what Rithmic did not answer.</summary>
    private async Task KeepUpAsync()
    {
        var ct = life.Token;
        int fails = 0;
        var next = DateTime.MinValue;
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(250, ct); }
            catch (OperationCanceledException) { return; }
            if (Refused || ForcedOut || disposed || DateTime.UtcNow < next) continue;
            try
            {
                if (!LoggedIn) await ConnectCoreAsync(ct);
                else if (!PnlUp || pnlStale)
                {
                    await setup.WaitAsync(ct);
                    try { if (LoggedIn) await ConnectPnlAsync(ct); }
                    finally { setup.Release(); }
                }
                else await TendAsync(ct);
                fails = 0;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (InvalidOperationException) { }
            catch (Exception x)
            {
                fails++;
                next = DateTime.UtcNow.AddSeconds(Math.Min(3, fails));
                if (!LoggedIn) Down(RithmicPlant.Flatten(x) + "; trying again");
                else Log.Warn($"{Name}: {RithmicPlant.Flatten(x)}");
            }
        }
    }

    /// <summary>While both plants stand: asks for accounts that came in since (no new login), asks again
    /// for position updates Rithmic did not answer, and reads again positions that could not be read.</summary>
    private async Task TendAsync(CancellationToken ct)
    {
        var order = orderPlant;
        var pnl = pnlPlant;
        if (order == null || pnl == null) return;
        var now = DateTime.UtcNow;
        foreach (var a in All().Where(Usable))
        {
            if (a.OrdersAskedOn != orderSession) await AskOrdersAsync(order, orderSession, a, ct);
            // An account whose order updates Rithmic refused or left unanswered is not asked for positions.
            if (a.OrderTrouble.Length > 0) continue;
            if (a.PnlTrouble.Length > 0 && a.PnlRetryAt > now) continue;
            bool ask = a.PnlAskedOn != pnlSession || a.PnlTrouble.Length > 0;
            if (ask && !await AskPnlAsync(pnl, pnlSession, a, ct)) continue;
            if (a.PnlTrouble.Length > 0 || (!ask && (a.PositionsKnown || a.RereadAt > now))) continue;
            try { await SnapshotAsync(pnl, a, ct); }
            catch (Exception x) when (x is TimeoutException or IOException) { a.RereadAt = DateTime.UtcNow.AddSeconds(1); }
        }
    }

    /// <summary>Orders the login held as working that Rithmic no longer shows after a new login finished
    /// while the line was down: each is settled against the account's position, read afresh.</summary>
    private async Task SettleVanishedAsync(long session, CancellationToken ct)
    {
        var gone = orders.Values.Distinct().Where(o => !o.Finished && o.Id.Length > 0 && o.SeenOn != session && o.Acct != null).ToList();
        foreach (var o in gone)
        {
            int? real = null;
            var a = o.Acct!;
            if (PnlUp && Usable(a))
            {
                try { real = (await SnapshotAsync(pnlPlant!, a, ct)).GetValueOrDefault(o.Symbol); }
                catch (Exception x) when (x is TimeoutException or IOException) { }
            }
            o.Finished = true;
            o.Reason = "it finished while the line to Rithmic was down";
            a.Session.Raise(View(o) with { RealPosition = real, OutcomeUnknown = true });
        }
    }

    private void OnClosed(RithmicPlant plant, string why)
    {
        if (plant != orderPlant) return;
        ready = false;
        lock (gate) chosen = false;
        if (!ForcedOut && !disposed) Down(why + "; logging in again");
        var pnl = pnlPlant;
        if (ForcedOut && pnl != null) _ = pnl.DisposeAsync().AsTask();
    }

    private void OnPnlClosed(RithmicPlant plant, string why)
    {
        if (plant != pnlPlant) return;
        pnlReady = false;
        foreach (var a in All()) a.PositionsKnown = false;
        if (!disposed && !ForcedOut) Log.Warn($"{Name}: the PnL connection dropped ({why}): positions count as unknown until it is back.");
    }

    /// <summary>Logs in again after Rithmic's forced logout, when the user asks for it.</summary>
    public bool LogInAgainAfterForcedOut(string why)
    {
        if (!ForcedOut) return false;
        Log.Info($"{Name}: logging in again after Rithmic's forced logout ({why}).");
        ForcedOut = false;
        Note = "";
        lock (gate) if (keeper.IsCompleted && !disposed) keeper = Task.Run(KeepUpAsync);
        return true;
    }

    /// <summary>Turns this login into a login of several accounts. A login that stopped on the choice of
    /// its account is logged in again at once (Rithmic had accepted it).</summary>
    public async Task<bool> BecomeMultiAsync(CancellationToken ct)
    {
        lock (gate)
        {
            if (own.Length == 0 && accts.Count == 1) own = accts[0].Id.Length > 0 ? accts[0].Id : accts[0].Wanted;
            // What the login of one account learned about its rows goes with it.
            narrowed = config.RowsWithoutAccountIds;
            mode = Mode.Multi;
        }
        if (!accountStop) return !Refused;
        accountStop = false;
        Refused = false;
        Note = "";
        try { await ConnectOnceAsync(ct); }
        catch (Exception x) when (x is not OperationCanceledException)
        {
            Log.Warn($"{Name}: {x.Message}");
            return false;
        }
        return !Refused;
    }

    // ----- the check (Refresh) -----

    /// <summary>One login round trip for a check: logs in, reads the accounts, trade routes and positions,
    /// runs <paramref name="whileConnected"/> while it stands, and logs out again.</summary>
    public async Task<RithmicSession.LoginCheck> CheckOnceAsync(Func<RithmicLogin, CancellationToken, Task>? whileConnected, CancellationToken ct)
    {
        loginSent = loginAccepted = false;
        freshRefusal = false;
        checking = true;
        refusalWords = "";
        try
        {
            await ConnectCoreAsync(ct);
            if (!LoggedIn) throw new IOException(Note.Length > 0 ? Note : "the login did not stand");
            var a = All().FirstOrDefault();
            if (whileConnected != null) await whileConnected(this, ct);
            var gw = gatewayName;
            var id = a?.Id ?? "";
            var count = a == null ? 0 : RoutesOf(a).Count;
            return new(RithmicSession.CheckOutcome.Accepted,
                $"Rithmic accepted the login on {config.SystemName}{(gw.Length > 0 ? ", " + gw : "")}: account {id}, {count} trade route(s).",
                id, count, gw, listed, All().All(x => x.PositionsKnown), false, rowsCarryIds, true, true);
        }
        catch (InvalidOperationException x) when (accountStop)
        {
            return new(RithmicSession.CheckOutcome.PickAccount, x.Message, "", 0, gatewayName, listed,
                LoginSent: true, LoginAccepted: true);
        }
        catch (InvalidOperationException x) when (Refused)
        {
            return new(RithmicSession.CheckOutcome.Refused, x.Message, Gateway: gatewayName, FreshRefusal: freshRefusal,
                LoginSent: loginSent, LoginAccepted: loginAccepted, Words: refusalWords);
        }
        catch (Exception x) when (x is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new(RithmicSession.CheckOutcome.Failed, x is InvalidOperationException ? x.Message : RithmicPlant.Flatten(x),
                Gateway: gatewayName, LoginSent: loginSent, LoginAccepted: loginAccepted);
        }
        finally { checking = false; await CloseAsync(); }
    }

    // ----- what the plants say -----

    private void OnOrderNews(RithmicPlant plant, long session, int template, byte[] bytes)
    {
        switch (template)
        {
            case 351: OnOrder(RithmicOrderNotification.Parser.ParseFrom(bytes), session); break;
            case 352: OnExchange(ExchangeOrderNotification.Parser.ParseFrom(bytes), session); break;
            case 76: OnAccountUpdate(UserAccountUpdate.Parser.ParseFrom(bytes)); break;
            case 77:
                if (plant != orderPlant) return;
                ForcedOut = true;
                ready = false;
                Note = $"Rithmic logged this session out at {DateTime.Now.ToString("HH:mm:ss", Inv)}: this User ID is probably in use elsewhere (R|Trader Pro or another program). Copying to it is STOPPED and it does not log straight back in (that would throw the other one out): press Connect to log in again.";
                Log.Error($"{Name}: {Note}");
                _ = CloseAsync();
                break;
        }
    }

    /// <summary>The order a notification is about: by basket, else by the tag of an order still waiting
    /// for its answer, else a new record of an order placed elsewhere.</summary>
    private Order? Find(string basket, string tag, string account, string symbol, long session)
    {
        if (basket.Length > 0 && orders.TryGetValue(basket, out var o)) { o.SeenOn = session; return o; }
        if (tag.Length > 0 && byTag.TryGetValue(tag, out o))
        {
            if (basket.Length > 0) { o.Basket = basket; orders[basket] = o; }
            o.SeenOn = session;
            return o;
        }
        if (basket.Length == 0) return null;
        var acct = ById(account) ?? (account.Length == 0 && All() is { Length: 1 } one ? one[0] : null);
        o = new Order { Id = basket, Basket = basket, Tag = tag, Symbol = symbol, Acct = acct, SeenOn = session };
        orders[basket] = o;
        return o;
    }

    private void OnOrder(RithmicOrderNotification n, long session)
    {
        var o = Find(n.BasketId, n.UserTag, n.AccountId, n.Symbol, session);
        if (o == null) return;
        lock (o)
        {
            o.News = true;
            if (n.Exchange.Length > 0) o.Exchange = n.Exchange;
            if (n.Symbol.Length > 0) o.Symbol = n.Symbol;
            if (n.HasQuantity) o.Qty = n.Quantity;
            if (n.HasTransactionType) o.Side = n.TransactionType == RithmicOrderNotification.Types.TransactionType.Sell ? Side.Sell : Side.Buy;
            if (n.HasPriceType) o.Type = n.PriceType switch
            {
                RithmicOrderNotification.Types.PriceType.Limit => BrokerOrderType.Limit,
                RithmicOrderNotification.Types.PriceType.StopLimit => BrokerOrderType.StopLimit,
                RithmicOrderNotification.Types.PriceType.StopMarket => BrokerOrderType.StopMarket,
                _ => BrokerOrderType.Market,
            };
            if (n.HasPrice) o.Limit = n.Price;
            if (n.HasTriggerPrice) o.Stop = n.TriggerPrice;
            if (n.HasTotalFillSize) o.Filled = Math.Max(o.Filled, n.TotalFillSize);
            if (n.HasAvgFillPrice && n.AvgFillPrice != 0) o.AvgFill = n.AvgFillPrice;
            if (o.Finished) return;
            if (n.NotifyType == RithmicOrderNotification.Types.NotifyType.Complete)
            {
                o.Finished = true;
                o.State = n.CompletionReason switch
                {
                    "F" => BrokerOrderState.Filled,
                    "R" => BrokerOrderState.Rejected,
                    "C" => BrokerOrderState.Cancelled,
                    _ => n.HasTotalUnfilledSize && n.TotalUnfilledSize == 0 && o.Filled > 0 ? BrokerOrderState.Filled : BrokerOrderState.Cancelled,
                };
                if (o.State == BrokerOrderState.Filled) o.Filled = o.Qty;
                if (o.State == BrokerOrderState.Rejected && o.Reason.Length == 0) o.Reason = RithmicRefusal.Clean(n.Status);
            }
            else o.State = o.Filled > 0 ? BrokerOrderState.PartFilled : BrokerOrderState.Working;
        }
        Raise(o);
    }

    private void OnExchange(ExchangeOrderNotification n, long session)
    {
        var o = Find(n.BasketId, n.UserTag, n.AccountId, n.Symbol, session);
        if (o == null) return;
        lock (o)
        {
            o.News = true;
            if (n.Exchange.Length > 0) o.Exchange = n.Exchange;
            switch (n.NotifyType)
            {
                case ExchangeOrderNotification.Types.NotifyType.Fill:
                    o.Filled = Math.Max(o.Filled, n.HasTotalFillSize ? n.TotalFillSize : o.Filled + n.FillSize);
                    o.AvgFill = n.HasAvgFillPrice && n.AvgFillPrice != 0 ? n.AvgFillPrice : n.HasFillPrice ? n.FillPrice : o.AvgFill;
                    if (o.Qty == 0) o.Qty = o.Filled + n.TotalUnfilledSize;
                    if (!o.Finished)
                    {
                        bool all = n.HasTotalUnfilledSize ? n.TotalUnfilledSize == 0 : o.Filled >= o.Qty;
                        o.State = all ? BrokerOrderState.Filled : BrokerOrderState.PartFilled;
                        o.Finished = all;
                    }
                    break;
                case ExchangeOrderNotification.Types.NotifyType.Reject:
                    o.Reason = RithmicRefusal.Clean(n.Text);
                    return;
                default:
                    return;
            }
        }
        Raise(o);
    }

    private static BrokerOrder View(Order o) => new(o.Id, o.Tag, o.Symbol, o.Exchange, o.Side, o.Type, o.Qty, o.Filled,
        o.Limit, o.Stop, o.AvgFill, o.State, o.Reason);

    /// <summary>Hands a change of an order to its account's session, once per state and fill. An order
    /// whose placing has not returned yet is held until it has an id.</summary>
    private void Raise(Order o)
    {
        BrokerOrder view;
        lock (o)
        {
            if (o.Id.Length == 0 || o.Acct == null || o.Raised == (o.State, o.Filled)) return;
            o.Raised = (o.State, o.Filled);
            view = View(o);
        }
        o.Acct.Session.Raise(view);
    }

    private void OnAccountUpdate(UserAccountUpdate u)
    {
        if (u.HasUser && u.User.Length > 0 && !string.Equals(u.User, config.User, StringComparison.OrdinalIgnoreCase))
        {
            Log.Info($"{Name}: Rithmic's account update about another user ({u.User}, account {u.AccountId}) is not followed.");
            return;
        }
        var id = u.AccountId;
        if (id.Length == 0) return;
        var said = $"Rithmic says account {id}: {u.UpdateType}" + (u.AccountStatus.Length > 0 ? ", status " + u.AccountStatus : "");
        var a = ById(id);
        bool isOwn = a != null && IsOwn(a);
        List<string> now;
        lock (gate)
        {
            now = listed.ToList();
            if (u.FcmId.Length > 0 || u.IbId.Length > 0) firms[id] = (u.FcmId, u.IbId);
        }
        if (RithmicAccounts.IsRemoval(u.UpdateType) || (!isOwn && RithmicAccounts.IsInactive(u.AccountStatus)))
        {
            if (!RithmicAccounts.IsRemoval(u.UpdateType)) lock (gate) inactive.Add(id);
            now.Remove(id);
            listed = now;
            if (a != null)
            {
                a.Listed = false;
                if (!a.Parked) a.Note = NotListedNote;
                a.PositionsKnown = false;
            }
            if (isOwn) Log.Error($"{a!.Name}: {said}: Rithmic no longer lists account {id} on this login. It stays this connection's account that copies: unavailable, nothing sent to it, until Rithmic gives it back.");
            else Log.Warn($"{Name}: {said}: it is left out.");
            return;
        }
        if (isOwn && RithmicAccounts.IsInactive(u.AccountStatus))
        {
            a!.RithmicSays = $"Rithmic says its status is \"{u.AccountStatus}\"";
            Log.Error($"{a.Name}: {said}: {id}, the account that copies, has the status \"{u.AccountStatus}\"; it goes on copying. CHECK THIS ACCOUNT.");
            return;
        }
        lock (gate) inactive.Remove(id);
        if (!now.Contains(id)) { now.Add(id); listed = now; }
        Log.Info($"{Name}: {said}: it is listed.");
        if (a == null) return;
        a.RithmicSays = "";
        if (!a.Listed)
        {
            lock (gate) Resolve(a, now);
            // Asked again on the sessions that are up: Rithmic dropped its position updates with it.
            a.PnlAskedOn = 0;
        }
    }

    private void OnPnlNews(RithmicPlant plant, int template, byte[] bytes)
    {
        if (plant != pnlPlant) return;
        if (template == 451) { OnValues(AccountPnLPositionUpdate.Parser.ParseFrom(bytes)); return; }
        if (template != 450) return;
        var u = InstrumentPnLPositionUpdate.Parser.ParseFrom(bytes);
        bool hasId = u.AccountId.Length > 0;
        Acct? a;
        lock (gate)
        {
            rowsCarryIds = hasId && rowsCarryIds != false;
            // Kept on the entry: a login of several that it becomes is narrowed from the start.
            if (!hasId) config.RowsWithoutAccountIds = true;
            if (u.IsSnapshot)
            {
                // A snapshot's rows belong to the account whose snapshot is being read, and to no other.
                if (reading != null && readingRows != null && (!hasId || u.AccountId == reading.Id))
                    readingRows[u.Symbol] = (u.NetQuantity, u.Exchange);
                a = null;
            }
            else
            {
                a = hasId ? ById(u.AccountId) : pnlAccounts.Count == 1 ? ById(pnlAccounts.First()) : null;
                if (a != null && reading == a && readingRows != null) readingRows[u.Symbol] = (u.NetQuantity, u.Exchange);
            }
        }
        if (!hasId && mode == Mode.Multi && All().Count(x => !x.Parked) > 1) Narrow();
        if (u.IsSnapshot) return;
        if (a == null)
        {
            if (!hasId) Log.Warn($"{Name}: Rithmic sent a position row without an account id ({u.Symbol} {u.NetQuantity:+0;-0;0}) on a connection of several accounts: it is not counted.");
            return;
        }
        if (a.Parked) return;
        if (u.NetQuantity == 0) a.Positions.TryRemove(u.Symbol, out _);
        else a.Positions[u.Symbol] = u.NetQuantity;
        if (u.Exchange.Length > 0) a.Exchanges[u.Symbol] = u.Exchange;
    }

    /// <summary>Rows that do not say which account they are about, on a login of several: the login is
    /// narrowed to its own account, the others parked, and the PnL connection made again for it alone.</summary>
    private void Narrow()
    {
        lock (gate)
        {
            if (narrowed) return;
            narrowed = true;
            foreach (var a in accts.Where(x => !IsOwn(x))) Park(a, RithmicAccounts.NoIdsNote);
        }
        Log.Warn($"{Name}: PnL rows carry account ids: no. No row is counted for an account it might not be about.");
        Log.Warn($"{Name} is narrowed now to its own account ({config.AccountId}): every other account of this login is shown unavailable.");
        pnlStale = true;
        Log.Info($"{Name}: its PnL connection is logged in again now for the account that copies alone.");
    }

    private void OnValues(AccountPnLPositionUpdate u)
    {
        var a = ById(u.AccountId) ?? (u.AccountId.Length == 0 && pnlAccounts.Count == 1 ? ById(pnlAccounts.First()) : null);
        if (a == null || a.Parked) return;
        static double? Num(bool has, string s) =>
            has && double.TryParse(s, NumberStyles.Float, Inv, out var v) ? v : null;
        if (Num(u.HasAccountBalance, u.AccountBalance) is double b) a.Balance = b;
        if (Num(u.HasCashOnHand, u.CashOnHand) is double c) a.Cash = c;
        if (Num(u.HasMinAccountBalance, u.MinAccountBalance) is double m) a.MinBalance = m;
        if (Num(u.HasDayClosedPnl, u.DayClosedPnl) is double d) a.DayPnl = d;
        if (Num(u.HasOpenPositionPnl, u.OpenPositionPnl) is double o) a.OpenPnl = o;
    }

    // ----- orders -----

    private RithmicPlant PlantFor(Acct a)
    {
        var plant = orderPlant;
        if (!LoggedIn || plant == null) throw new InvalidOperationException(Note.Length > 0 ? Note : "Rithmic connection is down");
        if (a.Parked || !a.Listed) throw new InvalidOperationException(a.Note.Length > 0 ? a.Note : "Rithmic does not list this account now");
        if (a.OrderTrouble.Length > 0) throw new InvalidOperationException(a.OrderTrouble);
        return plant;
    }

    private string RouteFor(Acct a, string exchange) =>
        RoutesOf(a).TryGetValue(exchange, out var route) ? route
        : throw new InvalidOperationException($"this Rithmic login has no trade route for {(exchange.Length > 0 ? exchange : "this contract's exchange")}, so nothing is sent");

    public async Task<string> PlaceAsync(Acct a, OrderRequest r, string orderEntry, CancellationToken ct)
    {
        var plant = PlantFor(a);
        var route = RouteFor(a, r.Exchange);
        if (r.Exit) await CheckExitAsync(a, r, ct);
        var req = new RequestNewOrder
        {
            TemplateId = 312, UserTag = r.ClientTag, AccountId = a.Id, FcmId = a.FcmId, IbId = a.IbId,
            Symbol = r.Symbol, Exchange = r.Exchange, Quantity = r.Qty,
            TransactionType = r.Side == Side.Buy ? RequestNewOrder.Types.TransactionType.Buy : RequestNewOrder.Types.TransactionType.Sell,
            Duration = r.Tif.Equals("GTC", StringComparison.OrdinalIgnoreCase) ? RequestNewOrder.Types.Duration.Gtc : RequestNewOrder.Types.Duration.Day,
            PriceType = r.Type switch
            {
                BrokerOrderType.Limit => RequestNewOrder.Types.PriceType.Limit,
                BrokerOrderType.StopLimit => RequestNewOrder.Types.PriceType.StopLimit,
                BrokerOrderType.StopMarket => RequestNewOrder.Types.PriceType.StopMarket,
                _ => RequestNewOrder.Types.PriceType.Market,
            },
            TradeRoute = route,
            ManualOrAuto = orderEntry.Equals("Manual", StringComparison.OrdinalIgnoreCase)
                ? RequestNewOrder.Types.OrderPlacement.Manual : RequestNewOrder.Types.OrderPlacement.Auto,
        };
        if (r.Type is BrokerOrderType.Limit or BrokerOrderType.StopLimit) req.Price = r.Limit;
        if (r.Type is BrokerOrderType.StopMarket or BrokerOrderType.StopLimit) req.TriggerPrice = r.Stop;
        var o = new Order
        {
            Tag = r.ClientTag, Acct = a, Symbol = r.Symbol, Exchange = r.Exchange, Side = r.Side, Type = r.Type,
            Qty = r.Qty, Limit = r.Limit, Stop = r.Stop, SeenOn = orderSession,
        };
        // Known by its tag before it goes: its news may come before (or instead of) Rithmic's answer.
        if (r.ClientTag.Length > 0) byTag[r.ClientTag] = o;
        var token = plant.NextToken();
        req.UserMsg.Add(token);
        List<byte[]> rows;
        try { rows = await plant.RequestAsync(token, req, ReplyTimeout, ct); }
        catch (TimeoutException) when (r.ClientTag.Length > 0)
        {
            lock (o) o.Id = o.Basket.Length > 0 ? o.Basket : "tag:" + r.ClientTag;
            orders[o.Id] = o;
            Log.Warn($"{a.Name}: Rithmic did not answer the order {r.ClientTag} within {ReplyTimeout.TotalSeconds:0.#} s: it is followed by its tag.");
            _ = WatchUnansweredAsync(o);
            Raise(o);
            return o.Id;
        }
        catch { byTag.TryRemove(r.ClientTag, out _); throw; }
        var answer = ResponseNewOrder.Parser.ParseFrom(rows[^1]);
        lock (o)
        {
            if (answer.RpCode.Count == 0 || answer.RpCode[0] != "0")
            {
                // Refused by Rithmic: reported as a rejected order, in Rithmic's own words, as any broker does.
                o.Id = "rejected:" + token;
                o.State = BrokerOrderState.Rejected;
                o.Finished = true;
                o.Reason = $"Rithmic refused the order: \"{RithmicRefusal.Words(answer.RpCode)}\"";
            }
            else o.Id = o.Basket = answer.BasketId;
        }
        orders[o.Id] = o;
        byTag.TryRemove(r.ClientTag, out _);
        Raise(o);
        return o.Id;
    }

    /// <summary>An order Rithmic never answered for, and of which no news came either: once the patience
    /// is spent it is settled against the account's position, read afresh.</summary>
    private async Task WatchUnansweredAsync(Order o)
    {
        try { await Task.Delay(UnansweredPatience, life.Token); }
        catch (OperationCanceledException) { return; }
        byTag.TryRemove(o.Tag, out _);
        if (o.News || o.Finished || o.Acct is not { } a) return;
        int? real = null;
        try { if (pnlPlant is { } pnl && PnlUp) real = (await SnapshotAsync(pnl, a, life.Token)).GetValueOrDefault(o.Symbol); }
        catch (Exception x) when (x is TimeoutException or IOException or OperationCanceledException) { }
        lock (o)
        {
            if (o.News || o.Finished) return;
            o.Finished = true;
            o.State = BrokerOrderState.Cancelled;
            o.Reason = $"Rithmic never answered for it, and said nothing of it within {(ReplyTimeout + UnansweredPatience).TotalSeconds:0.#} s";
        }
        a.Session.Raise(View(o) with { RealPosition = real, OutcomeUnknown = true });
    }

    /// <summary>An exit goes only against the account's real position, read afresh from Rithmic:
    /// never more than it holds less what is already working to close it, so it can never open a position.</summary>
    private async Task CheckExitAsync(Acct a, OrderRequest r, CancellationToken ct)
    {
        var pnl = pnlPlant;
        if (!PnlUp || pnl == null)
            throw new ExitUncheckedException("the position at Rithmic cannot be re-read now (the PnL connection is down)");
        int cached = a.Positions.GetValueOrDefault(r.Symbol);
        Dictionary<string, int> read;
        try { read = await SnapshotAsync(pnl, a, ct); }
        catch (Exception x) when (x is TimeoutException or IOException)
        {
            a.RereadAt = DateTime.UtcNow.AddSeconds(1);
            throw new ExitUncheckedException($"the position at Rithmic could not be re-read ({x.Message})");
        }
        if (!read.TryGetValue(r.Symbol, out var real) && cached != 0)
        {
            // No row for a contract the live updates say is held: a second look before it counts as flat.
            try { read = await SnapshotAsync(pnl, a, ct); }
            catch (Exception x) when (x is TimeoutException or IOException)
            {
                throw new ExitUncheckedException($"the position at Rithmic could not be re-read ({x.Message})");
            }
            if (!read.TryGetValue(r.Symbol, out real))
            {
                real = cached;
                a.Positions[r.Symbol] = cached;
                Log.Warn($"{a.Name}: {r.Symbol}: Rithmic's position snapshot names no row for it twice; its live position ({cached:+0;-0;0}) is used.");
            }
        }
        int closable = r.Side == Side.Buy ? -real : real;
        int working = OpenOrders(a).Where(o => o.Symbol == r.Symbol && o.Side == r.Side).Sum(o => Math.Max(0, o.Qty - o.Filled));
        if (closable <= 0 || r.Qty > closable - working)
            throw new ExitRefusedException(working > 0 && closable > 0
                ? $"the real position at Rithmic is {real:+0;-0;0} and {working} of it is already on its way out in working orders: an exit {r.Side} {r.Qty} would go beyond it"
                : $"the exit {r.Side} {r.Qty} is larger than the real position at Rithmic ({real:+0;-0;0}): it would open a position", real);
    }

    private Order Known(string orderId) =>
        orders.TryGetValue(orderId, out var o) ? o : throw new InvalidOperationException($"order {orderId} is not known on this Rithmic login");

    public async Task ModifyAsync(Acct a, string orderId, int qty, double limit, double stop, string orderEntry, CancellationToken ct)
    {
        var plant = PlantFor(a);
        var o = Known(orderId);
        if (o.Basket.Length == 0) throw new InvalidOperationException($"Rithmic has not answered for order {orderId} yet, so it cannot be changed");
        var req = new RequestModifyOrder { TemplateId = 314, BasketId = o.Basket, AccountId = a.Id, FcmId = a.FcmId, IbId = a.IbId, Quantity = qty };
        if (limit > 0) req.Price = limit;
        if (stop > 0) req.TriggerPrice = stop;
        var words = await AskAsync(plant, req, ct);
        if (words == null) throw new TimeoutException($"Rithmic did not answer the change of order {orderId} within {ReplyTimeout.TotalSeconds:0.#} s");
        if (words.Length > 0) throw new InvalidOperationException($"Rithmic refused the change of order {orderId}: \"{words}\"");
    }

    public async Task CancelAsync(Acct a, string orderId, string orderEntry, CancellationToken ct)
    {
        var o = Known(orderId);
        // A finished order, or one whose cancel Rithmic already took, gets nothing more.
        if (o.Finished || o.CancelSent) return;
        var plant = PlantFor(a);
        if (o.Basket.Length == 0) throw new InvalidOperationException($"Rithmic has not answered for order {orderId} yet, so it cannot be cancelled");
        var req = new RequestCancelOrder { TemplateId = 316, BasketId = o.Basket, AccountId = a.Id, FcmId = a.FcmId, IbId = a.IbId };
        var words = await AskAsync(plant, req, ct);
        if (words == null) throw new TimeoutException($"Rithmic did not answer the cancel of order {orderId} within {ReplyTimeout.TotalSeconds:0.#} s");
        if (words.Length > 0) throw new InvalidOperationException($"Rithmic refused the cancel of order {orderId}: \"{words}\"");
        o.CancelSent = true;
    }

    /// <summary>Cancels every working order on the account (manual ones too), waits for them to end, then
    /// closes what the account really holds, read afresh, at market, and waits for it to read flat.</summary>
    public async Task FlattenAsync(Acct a, string orderEntry, CancellationToken ct)
    {
        PlantFor(a);
        var working = OpenOrders(a);
        foreach (var o in working)
        {
            try { await CancelAsync(a, o.Id, orderEntry, ct); }
            catch (Exception x) when (x is not OperationCanceledException) { Log.Warn($"{a.Name}: flatten: order {o.Id} not cancelled: {x.Message}"); }
        }
        var clock = Stopwatch.StartNew();
        while (working.Any(o => orders.TryGetValue(o.Id, out var k) && !k.Finished) && clock.Elapsed < FlattenCancelWait)
            await Task.Delay(50, ct);
        var pnl = pnlPlant;
        if (!PnlUp || pnl == null)
            throw new InvalidOperationException("positions at Rithmic cannot be read now (the PnL connection is down), so nothing was closed");
        Dictionary<string, int> held;
        try { held = await SnapshotAsync(pnl, a, ct); }
        catch (Exception x) when (x is TimeoutException or IOException)
        {
            throw new InvalidOperationException($"the position at Rithmic could not be re-read ({x.Message}), so nothing was closed");
        }
        var closing = held.Where(p => p.Value != 0).ToList();
        foreach (var (symbol, net) in closing)
        {
            var exchange = ExchangeOf(a, symbol);
            var close = new OrderRequest("FLAT:" + Interlocked.Increment(ref flattenSeq).ToString(Inv) + ":" + Name, symbol, exchange,
                net > 0 ? Side.Sell : Side.Buy, BrokerOrderType.Market, Math.Abs(net), 0, 0, "DAY");
            await PlaceAsync(a, close, orderEntry, ct);
        }
        clock.Restart();
        while (closing.Any(p => a.Positions.GetValueOrDefault(p.Key) != 0))
        {
            if (clock.Elapsed > ReplyTimeout)
                throw new InvalidOperationException("the closing orders went out, but the account did not read flat within " + ReplyTimeout.TotalSeconds.ToString("0", Inv) + " s");
            await Task.Delay(50, ct);
        }
    }

    // ----- ending -----

    private async Task CloseAsync()
    {
        ready = false;
        lock (gate) chosen = false;
        pnlReady = false;
        var order = orderPlant;
        var pnl = pnlPlant;
        orderPlant = null;
        pnlPlant = null;
        if (pnl != null) await pnl.DisposeAsync();
        if (order != null) await order.DisposeAsync();
    }

    public async ValueTask DisposeAsync()
    {
        if (disposed) return;
        disposed = true;
        life.Cancel();
        await CloseAsync();
    }

    // ----- refused logins, kept across bridge runs -----

    private static readonly object refusedGate = new();
    private static readonly Dictionary<string, Refusal> refused = new(StringComparer.Ordinal);

    /// <summary>The file refusals are kept in across bridge runs (refused-logins.bin); empty keeps them
    /// for this run only.</summary>
    internal static string RefusedFile { get; set; } = "";
    /// <summary>How long a kept refusal blocks its login.</summary>
    internal static TimeSpan RefusedKeep { get; set; } = TimeSpan.FromHours(24);

    /// <summary>Which login a refusal is about: the User ID, the system and the password, hashed, so the
    /// file never holds a password.</summary>
    internal static string KeyOf(string user, string system, string password) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            user.Trim().ToLowerInvariant() + "\n" + system.Trim().ToLowerInvariant() + "\n" + password)));

    internal static bool IsRefused(string user, string system, string password) => RefusalOf(user, system, password) != null;

    internal static Refusal? RefusalOf(string user, string system, string password) => RefusalByKey(KeyOf(user, system, password));

    private static Refusal? RefusalByKey(string key)
    {
        lock (refusedGate) return refused.TryGetValue(key, out var r) ? r : null;
    }

    internal static string AlreadyRefused(Refusal r, string system) => RithmicRefusal.Already(r, system, DateTime.Now);

    private void Refuse(string pw, string plant, string words, bool reject, long atTicks)
    {
        Refused = true;
        refusedKey = KeyOf(config.User, config.SystemName, pw);
        freshRefusal = true;
        refusalWords = words;
        Remember(refusedKey,
            new Refusal(check || checking ? Name + " (check)" : Name, atTicks, plant, words, reject));
    }

    internal static void RefuseForTest(string loginKey, string follower, string plant = "", string words = "", bool reject = false) =>
        Remember(loginKey, new Refusal(follower, DateTime.UtcNow.Ticks, plant, words, reject));

    internal static void ForgetRefusedForTest()
    {
        lock (refusedGate) refused.Clear();
    }

    /// <summary>Keeps a refusal in memory and writes every kept one to the file, whole: two refusals at
    /// the same moment are both kept.</summary>
    private static void Remember(string key, Refusal r)
    {
        lock (refusedGate)
        {
            refused[key] = r;
            var path = RefusedFile;
            if (path.Length == 0) return;
            var text = new StringBuilder();
            foreach (var (k, x) in refused)
                text.Append(x.AtTicks.ToString(Inv)).Append('\t').Append(k).Append('\t').Append(Field(x.Follower)).Append('\t')
                    .Append(Field(x.Plant)).Append(x.Reject ? ":reject" : "").Append('\t').Append(Field(x.Words)).Append('\n');
            try { Secrets.WriteProtectedText(path, text.ToString()); }
            catch (Exception x) { Log.Warn($"The refusal of \"{r.Follower}\" could not be kept in {path} ({x.Message}): it holds for this run only."); }
        }
    }

    private static string Field(string s) => s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');

    /// <summary>Reads the refusals an earlier run kept (each line: when, login key, follower, plant,
    /// Rithmic's words; an older bridge wrote the first three only). Returns how many are in force.</summary>
    internal static int LoadRefused()
    {
        var path = RefusedFile;
        if (path.Length == 0) return 0;
        var text = Secrets.ReadProtectedText(path);
        if (text == null) return 0;
        int count = 0;
        long now = DateTime.UtcNow.Ticks;
        lock (refusedGate)
        {
            foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var f = line.TrimEnd('\r').Split('\t');
                if (f.Length < 3 || !long.TryParse(f[0], NumberStyles.Integer, Inv, out var ticks)
                    || ticks < 0 || ticks > DateTime.MaxValue.Ticks || f[1].Length == 0) continue;
                // A line dated after now (the clock set back since) still holds.
                if (now - ticks >= RefusedKeep.Ticks) continue;
                var plant = f.Length > 3 ? f[3] : "";
                bool reject = plant.EndsWith(":reject", StringComparison.Ordinal);
                if (reject) plant = plant[..^":reject".Length];
                refused[f[1]] = new Refusal(f[2], ticks, plant, f.Length > 4 ? f[4] : "", reject, FromFile: true);
                count++;
            }
        }
        return count;
    }
}
