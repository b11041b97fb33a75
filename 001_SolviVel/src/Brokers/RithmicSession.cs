using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using SolviVel.Brokers.Rithmic;

namespace SolviVel.Brokers;

/// <summary>
/// An account at Rithmic, our follower broker. The account rides a <see cref="RithmicLogin"/>:
/// either one of its own, or one shared with the other accounts of the same login.
/// </summary>
public sealed class RithmicSession : IBrokerSession, IArmable
{
    /// <summary>The login at Rithmic this account rides, possibly shared by every account on it.</summary>
    private readonly RithmicLogin login;
    /// <summary>
    /// The handle returned by Attach; every call into the login passes it to pick out this account.
    /// </summary>
    private readonly RithmicLogin.Acct acct;
    private readonly FollowerConfig config;
    /// <summary>
    /// Only the public constructor sets this; it decides whether DisposeAsync also disposes the
    /// login and whether CheckOnceAsync may run.
    /// </summary>
    private volatile bool ownsLogin;
    /// <summary>Shown from Rithmic only: this version reads but does not trade.</summary>
    private readonly bool readOnly;

    /// <summary>
    /// True once NinjaTrader's real-money account list has named this one.
    /// </summary>
    private volatile bool armed;

    /// <summary>Said once when an order is refused for being read only.</summary>
    public const string ReadOnlyNote = "shown from Rithmic, not copied in this version";

    /// <summary>
    /// Why this account is closed; empty while it is open.
    /// </summary>
    private volatile string blockReason = "";

    /// <summary>
    /// True for an account we bought login time for (see <see cref="IsOwn"/>).
    /// </summary>
    private readonly bool own = true;

    /// <summary>
    /// Builds a single-account login of its own. The password is read through a function, by
    /// default from Secrets under the follower's name, only when the login asks for it.
    /// </summary>
    public RithmicSession(FollowerConfig config, BridgeConfig bridge,
        Func<string>? password = null)
    {
        this.config = config;
        login = new RithmicLogin(config, bridge, password ?? (() => Secrets.Get(config.Name)),
            RithmicLogin.Mode.Single, false, false);
        // Set before Attach, so the session counts as owner as soon as the login holds it.
        ownsLogin = true;
        acct = login.Attach(this, config.AccountId);
    }

    /// <summary>
    /// An account on a login that another session already holds. A read-only account is
    /// watched only: its orders and positions are shown and nothing is sent to it.
    /// </summary>
    /// <remarks><paramref name="own"/>: an account we bought login time for; when not given,
    /// every account that is not read only.</remarks>
    internal RithmicSession(RithmicLogin login, FollowerConfig followerConfig, string accountId,
        bool readOnly, bool? own = null)
    {
        // ownsLogin stays false here, so disposing this session only detaches its account and
        // leaves the shared login standing.
        this.login = login;
        config = followerConfig;
        this.readOnly = readOnly;
        // When not given, a read-only account is never counted as own, and any other account
        // always is.
        this.own = own ?? !readOnly;
        acct = login.Attach(this, accountId);
    }

    /// <summary>True for an account we bought login time for.</summary>
    public bool IsOwn => own;

    /// <summary>The login this account rides.</summary>
    internal RithmicLogin Login => login;

    /// <summary>
    /// Hands this session's login over to someone else: disposing the session then no longer
    /// disposes the login.
    /// </summary>
    internal void HandOverLogin() => ownsLogin = false;

    /// <summary>True while the login has parked this account.</summary>
    internal bool Parked => login.IsParked(acct);

    /// <summary>What Rithmic said about this account, last
    /// (<see cref="RithmicLogin.Acct.RithmicSays"/>).</summary>
    internal string RithmicSays => acct.RithmicSays;

    /// <summary>
    /// What the follower card puts under this account: what Rithmic said about it, or the note
    /// that Rithmic no longer lists it; else empty.
    /// </summary>
    public string NotActive => acct.RithmicSays.Length > 0 ? acct.RithmicSays
        : (login.LoggedIn && !acct.Listed
           && acct.Note.StartsWith("Rithmic no longer lists this account", StringComparison.Ordinal) ? acct.Note
           : "");

    public string Name => config.Name;
    /// <summary>
    /// A block reason also makes the account read as disconnected, which in turn turns off
    /// CanRoute, CanCheckExits and AcceptsNewOrders.
    /// </summary>
    public bool IsConnected => login.LoggedIn && acct.Listed && acct.Unavailable.Length == 0
                               && blockReason.Length == 0;

    /// <summary>True while the login stands.</summary>
    public bool LoggedIn => login.LoggedIn;

    /// <summary>Logged in, this account usable and its positions read.</summary>
    internal bool Ready => IsConnected && PositionsKnown;

    /// <summary>True when the login we had was forced out
    /// (<see cref="RithmicLogin.ForcedOut"/>).</summary>
    public bool ForcedOut => login.ForcedOut;

    /// <summary>What the login's listing shows (Rithmic's own account names).</summary>
    public IReadOnlyList<string> ListedAccounts => login.ListedAccounts;
    /// <summary>What is sent for this account: Rithmic's name once resolved, else the
    /// configured one.</summary>
    public string AccountId => acct.Id.Length > 0 ? acct.Id : acct.Wanted;
    /// <summary>True for accounts NinjaTrader already trades: watched, not copied into.</summary>
    public bool ReadOnly => readOnly;
    /// <summary>
    /// A login with no trade routes leaves the account connected but unable to route.
    /// </summary>
    public bool CanRoute => IsConnected && login.RoutesOf(acct).Count > 0;
    /// <summary>False while this account's positions are not known or the PnL connection is
    /// down (<see cref="RithmicLogin.PnlUp"/>): then nothing new is opened.</summary>
    public bool PositionsKnown => acct.PositionsKnown && login.PnlUp;
    /// <summary>Balance and cash left for new orders (<see cref="RithmicLogin.ValuesOf"/>).</summary>
    public (double Balance, double CashInHand)? AccountValues => login.ValuesOf(acct);
    /// <summary>The liquidation level the login knows for this account, or null.</summary>
    public double? LiquidationLevel => login.MinBalanceOf(acct);
    /// <summary>Day and running PnL from the login (<see cref="RithmicLogin.PnlOf"/>).</summary>
    public (double Day, double Running) Pnl => login.PnlOf(acct);

    /// <summary>Rithmic's exchange code for a symbol, as the login knows it.</summary>
    public string ExchangeOf(string symbol) => login.ExchangeOf(acct, symbol);

    /// <summary>
    /// True when this account takes new orders: not read only, armed, routable and with its
    /// positions known.
    /// </summary>
    public bool AcceptsNewOrders => !readOnly && armed && CanRoute && PositionsKnown;

    /// <summary>Exits are checked only while the account is connected and its positions are
    /// known.</summary>
    public bool CanCheckExits => IsConnected && PositionsKnown;
    /// <summary>Rithmic always needs an exchange on an order.</summary>
    public bool RequiresExchange => true;
    public bool Blocked => blockReason.Length > 0;

    /// <summary>What the follower's card shows: a block (said first), else why Rithmic
    /// cannot be used right now.</summary>
    public string StatusNote => Note(true);

    /// <summary>
    /// Like <see cref="StatusNote"/>, without the read-only and arming notes.
    /// </summary>
    public string ConnectionNote => Note(false);

    /// <summary>Test seam: <see cref="ConnectionNote"/>.</summary>
    public string NoteWithoutArming => ConnectionNote;

    /// <summary>Whether NinjaTrader's real-money account list has named this account
    /// (see <see cref="AcceptsNewOrders"/>; <see cref="SetArmed"/>).</summary>
    public bool Armed => armed;

    /// <summary>
    /// The order of the checks sets which single reason the card shows. With includeArming false,
    /// the read-only and not-armed notes are never returned, so an account that is otherwise fine
    /// gives an empty string.
    /// </summary>
    private string Note(bool includeArming)
    {
        if (blockReason.Length > 0) return blockReason;
        // Checked before the login state, so a parked account keeps its own note even while the
        // login is down.
        if (acct.Note.Length > 0 && login.IsParked(acct)) return acct.Note;   // a parking wins a login's say-so
        if (!login.LoggedIn) return login.Note.Length > 0 ? login.Note : "Rithmic connection is down";
        if (acct.Note.Length > 0) return acct.Note;
        if (acct.Unavailable.Length > 0) return acct.Unavailable;
        if (login.RoutesOf(acct).Count <= 0) return "this Rithmic login has no trade routes, so nothing can be placed";
        if (!PositionsKnown)
            return "positions unknown (the Rithmic PnL connection is down): nothing new is opened, and exits wait until it is back";
        // Reached only once routes and positions are fine; an earlier problem hides what Rithmic
        // said.
        if (acct.RithmicSays.Length > 0) return acct.RithmicSays;
        if (includeArming && readOnly) return ReadOnlyNote;
        if (includeArming && !armed) return "not copying yet: NinjaTrader is starting or not linked";
        return "";
    }

    /// <summary>
    /// Only PlaceAsync and AcceptsNewOrders read this; modify, cancel and flatten ignore it.
    /// </summary>
    public void SetArmed(bool value) => armed = value;

    /// <summary>True when the name is this account's Rithmic id or its configured one.</summary>
    public bool IsAccount(string name) =>
        name.Length > 0 && (String.Equals(acct.Id, name, StringComparison.OrdinalIgnoreCase)
            || String.Equals(config.AccountId, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Closes this account (and shows why).</summary>
    public void Block(string reason) => blockReason = reason;

    /// <summary>
    /// Clears the reason only; whether orders flow again still depends on the other checks.
    /// </summary>
    public void Unblock() => blockReason = "";

    // ----- order reports -----

    /// <summary>A report about one of this account's orders, handed over by the login.</summary>
    public event Action<BrokerOrder>? OrderChanged;

    /// <summary>
    /// Raises <see cref="OrderChanged"/> for this account.
    /// </summary>
    internal void Raise(BrokerOrder o) => OrderChanged?.Invoke(o);

    // ----- timings -----

    /// <summary>
    /// How long a request waits for the reply it is about.
    /// </summary>
    public TimeSpan ReplyTimeout
    {
        // The timings live on the login, so setting one here changes it for every account that
        // shares that login.
        get => login.ReplyTimeout;
        set => login.ReplyTimeout = value;
    }

    // ----- connection -----

    /// <summary>
    /// How long an order may stand un-answered before it is treated as answered.
    /// </summary>
    public TimeSpan UnansweredPatience
    {
        get => login.UnansweredPatience;
        set => login.UnansweredPatience = value;
    }

    /// <summary>
    /// How long a flatten waits between the cancel and the market close.
    /// </summary>
    public TimeSpan FlattenCancelWait
    {
        get => login.FlattenCancelWait;
        set => login.FlattenCancelWait = value;
    }

    /// <inheritdoc/>
    public Task ConnectAsync(CancellationToken ct)
        => login.IsParked(acct) ? Task.CompletedTask : login.ConnectOnceAsync(ct);

    /// <summary>Logs back in after a forced logout (<see cref="ForcedOut"/>).</summary>
    internal bool LogInAgainAfterForcedOut(string why) => login.LogInAgainAfterForcedOut(why);

    // ----- pickup checks (probe sessions) -----

    /// <summary>One connect-check round trip on this session's own login.</summary>
    internal Task<LoginCheck> CheckOnceAsync(
        Func<RithmicSession, CancellationToken, Task>? whileConnected, CancellationToken ct)
    {
        // A session on a shared login would run the check on a login that other accounts depend
        // on, so only the owning session may do it.
        if (!ownsLogin)
            throw new InvalidOperationException(Name + ": a check makes its own login");
        return login.CheckOnceAsync(whileConnected == null
            ? null : (_, c) => whileConnected(this, c), ct);
    }

    internal sealed record LoginCheck(
        CheckOutcome Outcome, string Text,
        string Account = "", int Routes = 0, string Gateway = "",
        IReadOnlyList<string>? Accounts = null,
        bool PositionsRead = false, bool FreshRefusal = false,
        bool? RowIds = null,
        bool LoginSent = false, bool LoginAccepted = false,
        string Words = "");

    internal enum CheckOutcome { Accepted, Refused, PickAccount, Failed }

    /// <summary>Test seams for the refused-username memory.</summary>
    internal static string RefusedFile { get => RithmicLogin.RefusedFile; set => RithmicLogin.RefusedFile = value; }
    internal static TimeSpan RefusedKeep { get => RithmicLogin.RefusedKeep; set => RithmicLogin.RefusedKeep = value; }
    internal static int LoadRefused() => RithmicLogin.LoadRefused();
    internal static void ForgetRefusedForTest() => RithmicLogin.ForgetRefusedForTest();
    /// <summary>Seeds one refusal entry straight (no sign-in needed).</summary>
    internal static void RefuseForTest(string loginKey, string follower,
        string plant = "", string words = "", bool reject = false)
        => RithmicLogin.RefuseForTest(loginKey, follower, plant, words, reject);
    internal static string KeyOf(string user, string system, string password)
        => RithmicLogin.KeyOf(user, system, password);
    /// <summary>Remembers a refusal of this login (kept in the refused-logins file like any other).</summary>
    internal static void NoteRefused(string user, string system, string password)
        => RithmicLogin.RefuseForTest(KeyOf(user, system, password), user);

    /// <summary>Whether an earlier run refused this login.</summary>
    internal static bool IsRefused(string user, string system, string password)
        => RithmicLogin.IsRefused(user, system, password);
    internal static Refusal? RefusalOf(string user, string system, string password)
        => RithmicLogin.RefusalOf(user, system, password);
    internal static string AlreadyRefused(Refusal r, string system)
        => RithmicLogin.AlreadyRefused(r, system);

    // ----- trading -----

    private string ReadOnlyRefusal =>
        Name + " is shown read only (an account of the Rithmic login " + login.Name +
        "): nothing is sent to it in this version";

    /// <summary>
    /// Checks run in this order: block, read only, arming, positions. An exit passes the last two,
    /// so it can go out before arming and while the PnL connection is down.
    /// </summary>
    public Task<string> PlaceAsync(OrderRequest r, CancellationToken ct)
    {
        if (blockReason.Length > 0) throw new InvalidOperationException(blockReason);
        if (readOnly) throw new InvalidOperationException(ReadOnlyRefusal);
        if (!armed && !r.Exit)
            throw new InvalidOperationException("not copying yet: NinjaTrader is starting or not linked");
        // A new order needs known positions; an exit is still permitted while the PnL
        // connection is down.
        if (!r.Exit && !PositionsKnown)
            throw new InvalidOperationException(
                "positions at Rithmic are unknown (the PnL connection is down), so nothing new is opened");
        return login.PlaceAsync(acct, r, config.OrderEntry, ct);
    }

    /// <summary>
    /// Only read only stops a modify here; a block, missing arming or unknown positions do not.
    /// </summary>
    public Task ModifyAsync(string orderId, int qty, double limit, double stop, CancellationToken ct)
    {
        if (readOnly) throw new InvalidOperationException(ReadOnlyRefusal);
        return login.ModifyAsync(acct, orderId, qty, limit, stop, config.OrderEntry, ct);
    }

    public Task CancelAsync(string orderId, CancellationToken ct)
    {
        if (readOnly) throw new InvalidOperationException(ReadOnlyRefusal);
        return login.CancelAsync(acct, orderId, config.OrderEntry, ct);
    }

    /// <summary>
    /// A block refuses a flatten too, while arming and known positions are not required.
    /// </summary>
    public Task FlattenAsync(CancellationToken ct)
    {
        if (blockReason.Length > 0) throw new InvalidOperationException(blockReason);
        if (readOnly) throw new InvalidOperationException(ReadOnlyRefusal);
        return login.FlattenAsync(acct, config.OrderEntry, ct);
    }

    public IReadOnlyList<BrokerOrder> OpenOrders() => login.OpenOrders(acct);

    public IReadOnlyDictionary<string, int> Positions() => login.Positions(acct);

    /// <summary>Per-symbol position details as the login holds them for this account
    /// (<see cref="IBrokerSession.PositionDetails"/>; the net side is <see cref="Positions"/>).</summary>
    public IReadOnlyList<PositionDetail> PositionDetails() => login.PositionDetails(acct);

    /// <summary>
    /// Detach comes first so the account leaves the login before an owned login is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        login.Detach(acct);
        if (ownsLogin) await login.DisposeAsync();
    }
}
