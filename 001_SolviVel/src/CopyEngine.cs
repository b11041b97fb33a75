using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Text;
using System.Threading.Channels;
using SolviVel.Brokers;

namespace SolviVel;

/// <summary>
/// The brain of this program: leader position in, follower orders out. It receives the
/// leader's full position table (and every change), plans a copy of it for each follower with
/// CopyPlanner.Targets, and hands each follower only its own view (PostReconcile).
/// Parity: every second each follower's actual positions are compared to the targets; a difference
/// is shown once it has lasted the configured grace time, and - only while the flat-when-flat
/// rule is on - a position the follower still holds where the leader is flat is closed.
/// </summary>
public sealed class CopyEngine
{
    private readonly BridgeConfig config;
    private readonly BridgeWire wire;
    private readonly System.Func<IReadOnlyList<Follower>> followers;
    // Which account leads which instrument, and each follower's sizing per instrument.
    private readonly CopyPlanner planner;
    // The "flat when flat" rule: set on every hello and changed live by flat_rule messages.
    private volatile bool flatWhenLeaderFlat;
    public bool FlatWhenLeaderFlat { get => flatWhenLeaderFlat; }
    private void SetFlatRule(bool on)
    {
        // The rule is only logged when it actually changes.
        if (flatWhenLeaderFlat == on) return;
        flatWhenLeaderFlat = on;
        if (on) Log.Warn("Setting on: what a ticked follower still holds in a contract once the leader is flat there is closed at market, all of it (manual contracts too).");
        else Log.Info("Setting off: a follower's leftover position when the leader is flat is only flagged (POSITION MISMATCH), not closed.");
    }
    // NinjaTrader's COPYING light, and when a flatten last ran.
    private volatile bool armedState;
    private long flattenMs;

    // Whether NinjaTrader wants copy news and flatten reports.
    private volatile bool addonNews;

    /// <summary>
    /// helloSeen is set by hello; snapshotDone by snap_end. Both are cleared on link down, and
    /// snapshotDone is also cleared on hello.
    /// </summary>
    private volatile bool helloSeen;
    private volatile bool snapshotDone;
    /// <summary>
    /// generation is bumped by snap_end and by PlanChanged. A follower's ReconciledGeneration is
    /// compared against it.
    /// </summary>
    private volatile int generation;
    /// <summary>
    /// leaderLinked turns on at snap_end and off on link down. Parity checks run only while it is
    /// on.
    /// </summary>
    private volatile bool leaderLinked;

    // Overrides for the licence check (tests).
    public string? LicensePublicKeyOverride { get; set; }
    public DateTime? LicenseTodayOverride { get; set; }
    public string? LicenseMachineOverride { get; set; }
    public LicenseStatus LicenseNow => licenseStatus;

    // Armed while NinjaTrader's COPYING light is on and the licence is valid.
    private bool EffectiveArmed => armedState && licenseStatus.Licensed;

    /// <summary>
    /// SingleReader holds because only RunAsync drains this channel, so Handle runs one message at
    /// a time. That is why the plain dictionaries below are touched without locks. Being unbounded,
    /// TryWrite in Post never drops a message for lack of room.
    /// </summary>
    private readonly Channel<LeaderMessage> inbox = Channel.CreateUnbounded<LeaderMessage>(new UnboundedChannelOptions { SingleReader = true });
    // The leader's positions by symbol, and every account's positions by "account|symbol".
    private readonly ConcurrentDictionary<string, LeaderPosition> leaderPositions = new();
    /// <summary>
    /// Keys are "account|symbol", compared without case.
    /// </summary>
    private readonly Dictionary<string, LeaderPosition> accountPositions = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, bool> unknownContracts = new();
    private readonly Dictionary<Follower, DateTime> mismatchSince = new();
    /// <summary>
    /// Last time a leftover close was asked, per follower and contract.
    /// </summary>
    private readonly Dictionary<(Follower, string), long> leftoverAskedMs = new();
    private readonly ConcurrentDictionary<string, long> leaderMovedMs = new(StringComparer.Ordinal);
    // The last size seen per follower and contract, and since when.
    private readonly Dictionary<(Follower, string), (int Have, long Since)> seenHave = new();
    /// <summary>
    /// Last time each NinjaTrader follower was read again for a slow order.
    /// </summary>
    private readonly Dictionary<Follower, long> resyncedAt = new();

    // The connection checks started from the Connections tab.
    public ConnectionCheck Checks { get; }
    public FollowerRoster? Roster
    {
        get => roster;
        set
        {
            // The old roster is unhooked, so it no longer triggers a resend.
            if (roster != null) roster.ListChanged -= ResendList;
            roster = value;
            if (roster != null) roster.ListChanged += ResendList;   // the roster starting adds followers afterwards
        }
    }
    private void ResendList()
    {
        // The account list changed: send the configuration again, in order with other changes.
        QueueConfigChange("accounts", _ => Task.FromResult(""), _ => Task.CompletedTask);
    }
    public SquawkControl? Squawk { get; set; }
    public Action<string>? QuitRequested { get; set; }
    public IReadOnlyList<Follower> Followers => followers();
    private FollowerRoster? roster;
    /// <summary>
    /// Until the first RefreshLicense, nothing is licensed, so EffectiveArmed stays false.
    /// </summary>
    private volatile LicenseStatus licenseStatus = new(LicenseState.Disabled, null, "licensing is not set up in this build");

    // The licence file, in the install's home folder.
    public string LicensePath { get; set; } = License.DefaultPath(InstallLayout.Default(null, null).Home);

    // Connections-page edits queue here, apply in order, and answer with what they found.
    private readonly object configGate = new();
    private Task configTail = Task.CompletedTask;
    // A licence re-check asked from outside runs on the engine thread.
    public void RecheckLicense() => Post(new LeaderMessage { Type = LicenseRecheck });
    // A follower whose session just came up is put in line with the current state on the
    // engine thread.
    public void OnFollowerStarted(Follower f) => Post(new LeaderMessage { Type = FollowerStarted, Name = f.Name });
    /// <summary>
    /// After hello, an empty name means NoLeader.
    /// </summary>
    private volatile string leaderName = "";     // "" until the first hello of this run
    // What we last sent NinjaTrader as commands went wrong, per account.
    private readonly Dictionary<string, string> lastCommandError = new();
    private string session = "";

    public CopyEngine(
        BridgeConfig config,
        IReadOnlyList<Follower> followers,
        BridgeWire wire)
        : this(config, () => followers, wire) { }

    // Live: the follower list is a function, so the Connections tab's added followers are copied
    // in their very first burst.
    public CopyEngine(
        BridgeConfig config,
        System.Func<IReadOnlyList<Follower>> followers,
        BridgeWire wire)
    {
        this.config = config; this.wire = wire; this.followers = followers;
        planner = new CopyPlanner(() => config.Copy);
        Checks = new ConnectionCheck(config,
            () => Roster,
            wire.SendAsync,
            (where, work, report) => QueueConfigChange(where, roster => work(roster), report));
        // Followers added later are wired by RefreshPlanViews or Introduce. WireNews ignores a
        // follower it has already seen.
        foreach (var f in followers()) WireNews(f);
    }

    // One copy's message to NinjaTrader's window: who has copied what, and what it is now.
    public static string CopyLine(string follower, CopyNews n)
    {
        return NtBrokerSession.Json(("type", "f_copy"), ("name", follower), ("symbol", n.Symbol),
            ("kind", n.Kind), ("text", n.Text), ("at", n.At.ToString("HH:mm:ss", CultureInfo.InvariantCulture)));
    }
    private void OnCopyNews(Follower f, CopyNews n)
    {
        // Copy news is sent only when NinjaTrader asked for it in its hello.
        if (!addonNews) return;
        wire.SendAsync(CopyLine(f.Name, n), CancellationToken.None);
    }
    // Each follower's copy news is wired once.
    private readonly ConditionalWeakTable<Follower, object> newsWired = new();
    private void WireNews(Follower f)
    {
        // Without this guard, each tick's RefreshPlanViews would add another handler and repeat
        // every copy message.
        if (newsWired.TryGetValue(f, out _)) return;
        newsWired.Add(f, this);
        f.CopyReported += OnCopyNews;
    }
    private void ViewPlan(Follower f)
    {
        f.SetPlanView(
            planner.Selected(f),
            planner.OffRoots(f, f.BookSymbols.Concat(leaderPositions.Keys)));
    }

    // ---- Configuration. Settings changes from the NinjaTrader window
    //      arrive as messages: this engine owns followers, config file and wire sends. ----
    private static FollowerConfig ToConfig(LeaderMessage m)
    {
        return new FollowerConfig
        {
            Name = m.Name.Trim(),
            Broker = m.Broker.Trim().ToLowerInvariant(),
            Enabled = m.Enabled,
            Multiplier = m.Multiplier,
            Account = m.Account.Trim(),
            OrderEntry = m.OrderEntry.Length > 0 ? m.OrderEntry : "Automated",
            Login = m.Login.Trim(),
            SystemName = m.SystemName.Trim(),
            Gateway = m.Gateway.Trim(),
            User = m.User.Trim(),
            AccountId = m.AccountId.Trim(),
            Accounts = m.Accounts?.Trim(),
        };
    }
    private void RunConfigChange(string name, Func<FollowerRoster, Task<string>> change)
    {
        QueueConfigChange(name, change);
    }

    // Queue a configuration change so cfg answers return in order.
    private Task QueueConfigChange(string name, Func<FollowerRoster, Task<string>> change,
        Func<string, Task>? report = null)
    {
        // The roster is read once, when the change is queued, and that instance is the one the
        // change works on.
        var roster = Roster;
        lock (configGate)
        {
            // Each change is chained onto the previous one, so changes run strictly in queue
            // order. ContinueWith runs whatever the previous change's outcome was. Unwrap makes
            // configTail wait for the async body to finish; without it, the next change would
            // start at this one's first await.
            configTail = configTail.ContinueWith(async _ =>
            {
                string problem;
                // A missing roster or a thrown exception becomes the problem text. An empty text
                // means success.
                try { problem = roster == null ? "the Connections tab is not available in this bridge" : await change(roster); }
                catch (Exception e) { problem = e.Message; }
                if (problem.Length > 0) Log.Warn("Connections: " + name + ": " + problem);
                try
                {
                    if (report == null)
                        await wire.SendAsync(NtBrokerSession.Json(
                            ("type", "cfg_result"), ("name", name), ("ok", problem.Length == 0), ("error", problem)), CancellationToken.None);
                    else
                        await report(problem);
                    // Every change, failed or not, is followed by the whole configuration, so the
                    // window always ends on the current state.
                    await SendConfigAsync();
                }
                // The queue is never awaited: a failed send is logged here.
                catch (Exception e) { Log.Warn($"Connections: {name}: the answer could not be sent ({e.Message})."); }
            }, TaskScheduler.Default).Unwrap();
            return configTail;
        }
    }

    // The form's initial state, NinjaTrader's side of a (re)connect: each follower and Squawk.
    private async Task SendConfigAsync()
    {
        var roster = Roster;
        if (roster is null) return;
        foreach (var f in roster.Configs)
            await wire.SendAsync(NtBrokerSession.Json(
                ("type", "cfg_follower"), ("name", f.Name), ("broker", f.Broker), ("enabled", f.Enabled),
                ("multiplier", f.Multiplier), ("account", f.Account), ("orderEntry", f.OrderEntry),
                ("login", f.Login), ("system", f.SystemName), ("gateway", f.Gateway), ("user", f.User),
                ("accountId", f.AccountId), ("accounts", f.Accounts ?? ""), ("seen", f.AccountsSeen),
                ("listed", string.Join(";", roster.RunningLogin(f.Name)?.ListedAccounts ?? Array.Empty<string>())),
                ("running", roster.IsRunning(f.Name)),
                ("password", !f.Broker.Equals("rithmic", StringComparison.OrdinalIgnoreCase) || Secrets.Has(f.Name))), CancellationToken.None);
        foreach (var line in roster.AccountLines())
            await wire.SendAsync(NtBrokerSession.Json(
                ("type", "cfg_account"), ("name", line.Name), ("connection", line.Connection),
                ("accountId", line.AccountId), ("defaultOn", line.DefaultOn), ("readOnly", line.ReadOnly),
                ("running", line.Running)), CancellationToken.None);
        await wire.SendAsync(NtBrokerSession.Json(
            ("type", "cfg_squawk"), ("url", config.Squawk.Url), ("source", config.Squawk.Source)), CancellationToken.None);
        // Per-instrument presets: one message per root, so the setting page's tab strip lists
        // the roots that are configured.
        foreach (var p in config.Copy)
            await wire.SendAsync(NtBrokerSession.Json(
                ("type", "cfg_plan"), ("root", p.Root), ("leader", p.Leader), ("method", p.Method),
                ("followers", p.EncodeFollowers())), CancellationToken.None);
        // cfg_end marks the end of one full configuration burst.
        await wire.SendAsync(NtBrokerSession.Json(("type", "cfg_end")), CancellationToken.None);
    }

    private IEnumerable<Follower> NtFollowers() => Followers.Where(f => f.Broker is NtBrokerSession);

    private Follower? NtFollower(string account)
        => Followers.FirstOrDefault(f => f.Broker is NtBrokerSession nt && nt.Account == account);

    public bool LeaderLinked => leaderLinked;
    public string LeaderName => leaderName;
    public IReadOnlyDictionary<string, LeaderPosition> LeaderPositions => leaderPositions;

    public void Post(LeaderMessage message) => inbox.Writer.TryWrite(message);

    public void PostLinkDown(string why = "") => inbox.Writer.TryWrite(new LeaderMessage { Type = LinkDown, Reason = why });

    // The bridge's heartbeat line to NinjaTrader, sent every BeatEveryTicks ticks.
    public const string BeatLine = "{\"type\":\"bridge_hb\"}";
    /// <summary>
    /// Example: two one-second ticks per beat.
    /// </summary>
    public const int BeatEveryTicks = 2;   // ticks arrive once a second
    private int beatTicks;

    // Posted when the link to NinjaTrader goes down.
    public const string LinkDown = "_link_down";
    /// <summary>
    /// Posted after a saved plan change. It rebuilds the leader book and reconciles every follower.
    /// </summary>
    public const string PlanChanged = "_plan_changed";
    public const string Tick = "_tick";

    private const string LeaderBlock = "this account is a leader - it cannot also be a follower";
    // A follower account that leads an instrument is blocked from copies; a Rithmic follower is
    // also blocked when the same account is already a NinjaTrader follower. An unblocked
    // NinjaTrader follower is asked to be read again once a leader is running.
    private void GuardLeader(Follower f, bool fresh)
    {
        var leaders = planner.Leaders(leaderName);
        if (f.Broker is NtBrokerSession nt)
        {
            if (leaders.Contains(nt.Account))
            {
                if (!nt.Blocked)
                {
                    nt.Block(LeaderBlock);
                    Log.Error(f.Name + ": account " + nt.Account + " is a leader. It will not receive copies.");
                }
            }
            else if (fresh || nt.Blocked)
            {
                nt.Unblock();
                if (!NoLeader) RequestWatch(nt);
            }
            return;
        }
        if (f.Broker is RithmicSession r)
        {
            var leader = leaders.FirstOrDefault(r.IsAccount);
            var ntFollower = leader == null ? NtFollowers().FirstOrDefault(x => r.IsAccount(((NtBrokerSession)x.Broker).Account)) : null;
            if (leader != null)
            {
                // The note is compared as well as the flag, so a follower blocked for another
                // reason gets the leader reason and its log line.
                if (!r.Blocked || r.StatusNote != LeaderBlock)
                {
                    r.Block(LeaderBlock);
                    Log.Error(f.Name + ": Rithmic account " + leader + " is a leader. It will not receive copies.");
                }
            }
            else if (ntFollower != null)
            {
                var alsoNtNote = "this account is also the NinjaTrader follower " + ntFollower.Name + ": one account, one follower";
                // A Rithmic account that is already a NinjaTrader follower is blocked, so one
                // account is not sent orders from two sessions.
                if (!r.Blocked || r.StatusNote != alsoNtNote)
                {
                    r.Block(alsoNtNote);
                    Log.Error($"{f.Name}: Rithmic account {r.AccountId} {alsoNtNote}. Nothing is sent to it from here.");
                }
            }
            else
            {
                r.Unblock();
            }
        }
    }

    // A read-only Rithmic follower is shown, never sent orders.
    private static bool ReadOnly(Follower f) => f.Broker is RithmicSession r && r.ReadOnly;

    // "" when the preset change is safe, else why not. A change of leader, method or sizes is
    // refused while any follower holds a symbol that the preset covers.
    private string PlanChangeProblem(string root, CopyPlanConfig? before, CopyPlanConfig? after)
    {
        var plans = config.Copy;
        // A root without its own preset is compared against the "*" preset, or a default one when
        // that is missing too.
        var wildcard = plans.FirstOrDefault(p => p.Root == "*") ?? new CopyPlanConfig();
        before ??= wildcard;
        after ??= wildcard;
        var all = Followers;
        // Only these three fields matter. Other edits to a preset pass even while followers hold
        // positions.
        var fieldChanged = !string.Equals(before.Leader, after.Leader, StringComparison.OrdinalIgnoreCase)
                           || before.Method != after.Method || Picks(before) != Picks(after);
        if (!fieldChanged) return "";
        foreach (var f in Followers)
        {
            var hit = f.HeldSymbols().FirstOrDefault(s => Matches(s));
            if (hit != null)
                return f.Name + " holds a position in " + hit + ": a tab's leader, method or sizes change only while its followers are flat";
        }
        return "";

        string Picks(CopyPlanConfig p)
        {
            // Sizes compare only for these methods; for any other method the picks are "".
            return p.Method is "ratio" or "pct" or "prealloc"
                ? string.Join(";", all.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).Select(f =>
                    {
                        var fp = p.Find(f.Name);
                        // Example: Factor 0 with multiplier 2 gives "NAME=2". "R" keeps the value
                        // exact for the comparison.
                        var v = fp is { Factor: > 0 } ? fp.Factor : f.Config.Multiplier;   // stored share or the multiplier fallback
                        return f.Name.ToUpperInvariant() + "=" + v.ToString("R", CultureInfo.InvariantCulture);
                    }))
                : "";
        }

        bool Matches(string symbol)
        {
            var r = RootOf(symbol);
            // The "*" preset covers only roots that have no preset of their own.
            return root == "*" ? !plans.Any(p => string.Equals(p.Root, r, StringComparison.OrdinalIgnoreCase)) : string.Equals(r, root, StringComparison.OrdinalIgnoreCase);
        }
    }

    // A symbol's root: the symbol without its two-character expiry.
    private static string RootOf(string symbol) => symbol.Length <= 2 ? symbol : symbol[..^2];

    // The leader book rebuilt from every account's positions, after an instrument's leader changed.
    private void RebuildLeaderPositions()
    {
        leaderPositions.Clear();
        foreach (var kv in accountPositions)
        {
            // The account is the text before the first '|' of the "account|symbol" key.
            var account = kv.Key[..kv.Key.IndexOf('|')];
            var p = kv.Value;
            if (string.Equals(account, planner.LeaderOf(RootOf(p.Symbol), leaderName), StringComparison.OrdinalIgnoreCase))
                leaderPositions[p.Symbol] = p;
        }
    }
    // One position update in its own account's table. Returns the leader's new position and its
    // size before, or null when the contract is unknown or the account does not lead the instrument.
    private (LeaderPosition Position, int Before)? SetLeaderPosition(LeaderMessage m)
    {
        // An update without an account is the leader's own.
        var account = m.Account.Length > 0 ? m.Account : leaderName;
        var isLeader = string.Equals(account, planner.LeaderOf(m.Root, leaderName), StringComparison.OrdinalIgnoreCase);
        if (!Symbols.TryMap(m.Root, m.Expiry, out var symbol, out var sign))
        {
            // The leader's flat reports for instruments we cannot copy are normal traffic;
            // only a real open position costs the log line.
            if (isLeader && m.MarketPosition is "Long" or "Short" && unknownContracts.TryAdd(m.Instrument, true))
                Log.Warn("Leader position in " + m.Instrument + " cannot be copied: the contract is not known to the bridge.");
            return null;
        }
        // Example: Short 3 gives -3. Anything other than Long or Short counts as flat.
        var signed = m.MarketPosition switch { "Long" => m.Qty, "Short" => -m.Qty, _ => 0 };
        var info = new LeaderPosition(symbol, sign, m.Instrument, signed, m.StampUtc());
        var key = account + "|" + symbol;
        // The table holds open positions only. A flat report removes the entry.
        if (signed == 0) accountPositions.Remove(key);
        else accountPositions[key] = info;
        // A non-leader's position is still kept above, so RebuildLeaderPositions can use it when
        // the instrument's leader changes.
        if (!isLeader) return null;
        var before = leaderPositions.TryGetValue(symbol, out var prev) ? prev.Signed : 0;
        if (signed == 0) leaderPositions.TryRemove(symbol, out _);
        else leaderPositions[symbol] = info;
        // The time of the leader's last move starts the settle time in Difference.
        if (before != signed) leaderMovedMs[symbol] = Environment.TickCount64;
        return (info, before);
    }

    public async Task RunParityAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Cancellation ends the delay with OperationCanceledException, which is caught
                // below.
                await Task.Delay(1000, ct);
                // The parity work runs as a message, so it never overlaps Handle.
                Post(new LeaderMessage { Type = Tick });
            }
        }
        catch (OperationCanceledException) { }
    }

    public const string LicenseRecheck = "_license_recheck";
    public const string FollowerStarted = "_follower_started";
    // What each follower's plan looks like, for NinjaTrader's window.
    private void RefreshPlanViews()
    {
        foreach (var f in Followers)
        {
            WireNews(f);
            ViewPlan(f);
        }
    }
    // A follower that just started: its news, its plan view, the armed state and the current
    // session, and the leader check once NinjaTrader has said hello.
    private void Introduce(Follower f)
    {
        WireNews(f);
        ViewPlan(f);
        if (f.Broker is IArmable a) a.SetArmed(EffectiveArmed);
        // The session is copied here so the queued reset uses the value current at introduction.
        var s = session;
        f.Post(_ => f.ResetSession(s));
        if (helloSeen) GuardLeader(f, fresh: true);
    }
    /// <summary>
    /// True only after hello, when that hello named no leader.
    /// </summary>
    private bool NoLeader => helloSeen && string.IsNullOrEmpty(leaderName);   // linked with nothing running yet

    private static bool LeadsSomething(Follower f, HashSet<string> leaders)
        => f.Broker is NtBrokerSession nt ? leaders.Contains(nt.Account)
           : f.Broker is RithmicSession r && leaders.Any(r.IsAccount);

    private void PostReconcile(Follower f)
    {
        if (ReadOnly(f)) return;                    // shown, never met with copy orders
        // At most one reconcile per follower is queued at a time.
        if (!f.TryQueueReconcile()) return;   // already in flight: the running call stamps its own generation
        ViewPlan(f);
        // The follower's queued work gets its own copy of the leader book, fixed at this moment.
        var positions = new Dictionary<string, LeaderPosition>(leaderPositions);
        var all = Followers;
        // Targets are computed once here for this follower from the current leader book.
        var targets = new Dictionary<string, CopyTarget>();
        foreach (var lp in positions.Values)
        {
            var root = RootOf(lp.Symbol);
            targets[lp.Symbol] = planner.LineUpTarget(f, root, lp.Signed, all, planner.LeaderOf(root, leaderName));
        }
        // The reconcile carries the generation it was planned for. A follower still on an older
        // one is picked up again by LineUpLateFollowers.
        var gen = generation;
        var adoptable = new HashSet<string>((
            from lp in positions.Values
            where planner.MayAdopt(f, RootOf(lp.Symbol))
            select lp.Symbol), StringComparer.Ordinal);
        f.Post(ct => f.Reconcile(positions, targets, gen, ct, adoptable));
    }
    // Ask NinjaTrader to read a follower account's orders and positions.
    private void RequestWatch(NtBrokerSession nt)
    {
        nt.BeginWatch();
        // The watch request is fire-and-forget; its answer arrives as f_watch_end or cmd_result.
        _ = nt.RequestWatchAsync(CancellationToken.None);
    }
    private int watchRetryTicks;

    // ---- Connection ----
    private void SetArmed(bool value, string why = "")
    {
        var was = armedState;
        armedState = value;
        ApplyArmed();
        // The arm state is always re-applied to followers, but logged only when it changed and a
        // reason is given.
        if (was != value && why.Length > 0)
        {
            LastArmChange = $"{DateTime.Now:HH:mm:ss} {(value ? "ON" : "OFF")}: {why}";
            if (value) Log.Good("COPYING ON: " + why + ".");
            else Log.Warn("NOT COPYING: " + why + ".");
        }
    }
    public string LastArmChange { get; private set; } = "";
    private void ApplyArmed()
    {
        var v = EffectiveArmed;
        foreach (var f in Followers)
            if (f.Broker is IArmable a) a.SetArmed(v);
    }
    // The licence is checked again every 300 ticks (five minutes).
    private int licenseTicks;
    // A valid licence whose file suddenly reads as missing or unreadable is kept: the check is
    // repeated on the next ticks, and only the third such read in a row counts.
    private int licenseStrikes;
    private void RefreshLicense()
    {
        var prev = licenseStatus;
        var fresh = License.Check(LicensePath, LicensePublicKeyOverride, LicenseTodayOverride, LicenseMachineOverride);
        // A valid licence survives a missing or unreadable file for two reads. Example: reads one
        // and two return early, each a tick apart. The third read replaces the status.
        if (prev.State == LicenseState.Valid
            && (fresh.State == LicenseState.Unreadable || fresh.State == LicenseState.Missing)
            && ++licenseStrikes < 3)
        {
            // The next Tick's ++licenseTicks reaches 300, so the retry comes one second later, not
            // five minutes.
            licenseTicks = 299;          // check again on the next tick
            if (licenseStrikes == 1) Log.Warn("Licence file could not be read (" + fresh.Message + "); keeping the last good check and retrying.");
            return;
        }
        // The strike count is reset whenever a result is accepted, so only consecutive bad reads
        // count.
        licenseStrikes = 0;
        licenseStatus = fresh;
        // Followers are re-armed only when the licensed flag flips, not on every check.
        if (fresh.Licensed != prev.Licensed)
        {
            ApplyArmed();
            if (!fresh.Licensed && armedState) Log.Warn("Copying is no longer licensed (" + fresh.Message + "). Followers are not put into new positions; they still follow the leader out.");
            else if (fresh.Licensed && prev.State != LicenseState.Disabled) Log.Good("Quataro is licensed again: " + fresh.Message);
        }
        // The window hears only changes; hello sends the licence state unconditionally.
        if (fresh.Message != prev.Message || fresh.State != prev.State) SendLicense();
    }
    // The licence state to the window; empty licensee/expires = nothing is licensed.
    private void SendLicense()
    {
        var s = licenseStatus;
        wire.SendAsync(NtBrokerSession.Json(
            ("type", "license"), ("ok", s.Licensed), ("state", s.State.ToString()), ("text", s.Message),
            ("licensee", s.Info?.Licensee ?? ""), ("expires", s.Info?.Expires ?? "")), CancellationToken.None);
    }

    private void Handle(LeaderMessage evt)
    {
        switch (evt.Type)
        {
            case Tick:
            {
                // With one tick a second, the heartbeat goes out every two seconds.
                if (++beatTicks >= BeatEveryTicks)
                {
                    beatTicks = 0;
                    wire.SendAsync(BeatLine, CancellationToken.None);
                }
                if (++licenseTicks >= 300)
                {
                    licenseTicks = 0;
                    RefreshLicense();
                }
                // The leader check runs only after hello, because leaderName and the plan's
                // leaders are known only then.
                if (helloSeen)
                    foreach (var f in Followers)
                        GuardLeader(f, fresh: false);
                // Plan views are refreshed before parity. This also wires news for followers that
                // appeared since the last tick.
                RefreshPlanViews();
                CheckParity();
                LineUpLateFollowers();
                RetryWatches();
                ResyncStaleOrders();
                foreach (var f in Followers.Where(x => x.OwesExit))
                    f.Post(ct => f.RetryOwedExits(ct));
                break;
            }

            case "hello":
                SetFlatRule(evt.FlatWhenLeaderFlat);   // the rule is decided again on every (re)start
                helloSeen = true;
                // Until snap_end, single position updates are only recorded, not copied (see
                // "position").
                snapshotDone = false;
                leaderName = evt.Leader;
                addonNews = evt.CopyNews;
                // Positions from a previous link are dropped. The snapshot that follows this hello
                // rebuilds both tables.
                leaderPositions.Clear();
                accountPositions.Clear();   // a new snapshot replaces the whole table below
                lastCommandError.Clear();   // a relaunch gets its own read of every account
                // Followers are reset only when NinjaTrader reports a different session, not on
                // every reconnect.
                if (session != evt.Session)
                {
                    session = evt.Session;
                    // The session is captured before the lambda, so each follower's queued reset
                    // sees this value even if a later hello changes the field.
                    var s = session;
                    foreach (var f in Followers)
                        f.Post(_ => f.ResetSession(s));
                }
                if (NoLeader)
                    Log.Good("NinjaTrader connected with no leader started yet (" + evt.App + "): the followers log in and Connections works; nothing is copied until Quataro starts with its leader.");
                else Log.Good($"NinjaTrader connected. Leader account: {evt.Leader}  ({evt.App})");
                // The licence is refreshed before SetArmed, so the armed state pushed to followers
                // already includes the current licence.
                RefreshLicense();
                SetArmed(evt.Armed, evt.Armed
                    ? "NinjaTrader is linked and its COPYING light is on"
                    : NoLeader
                        ? "NinjaTrader is linked with no leader started yet"
                        : "NinjaTrader is linked and copying is not on yet (the leader still settling after a start)");
                SendLicense();   // the window shows the licence state from this start on
                // fresh: true also unblocks and asks NinjaTrader to read every non-leader
                // NinjaTrader follower.
                foreach (var f in Followers)
                    GuardLeader(f, fresh: true);
                if (Followers.Any(f => f.Broker is IArmable))
                    Log.Info(evt.Armed ? "Copying to follower accounts is ON." : "Copying to follower accounts is not on yet: it comes on by itself once the leader has settled after a start.");
                if (!licenseStatus.Licensed) Log.Warn("Quataro is NOT licensed: " + licenseStatus.Message + ". Copying will not open positions; exits and Flatten All still work.");
                if (Squawk is { LastState.Length: > 0 } sq) wire.SendAsync(sq.LastState, CancellationToken.None);
                break;

            case "squawk":
                Squawk?.PlayAsync(evt.Play);
                break;

            case "squawk_show":
                Squawk?.ShowAsync();
                break;

            case "flat_rule":
                SetFlatRule(evt.FlatWhenLeaderFlat);
                break;

            case "armed":
                SetArmed(evt.Armed, evt.Armed
                    ? "copying in NinjaTrader turned on"
                    : "copying in NinjaTrader turned off" + (evt.Reason.Length > 0 ? " (" + evt.Reason + ")" : ""));
                if (evt.Armed)
                    Log.Good("Copying to follower accounts is now ON.");
                else
                    Log.Warn("Copying to follower accounts is OFF for now (Quataro starting or stopping in NinjaTrader). Followers are not put into new positions; they still follow the leader out.");
                break;

            case "snap_position":
                SetLeaderPosition(evt);   // no reconcile: the snapshot covers every position together
                break;

            case "position":
                // Any account's update is recorded; only the instrument leader's change is copied.
                // Copying needs a recorded leader change (not null), a hello, and a finished
                // snapshot.
                if (SetLeaderPosition(evt) is not { } pr || !helloSeen || !snapshotDone)
                    break;           // a snapshot follows and covers everything
                var info = pr.Position;
                var gen = generation;
                var timing = $"{evt.AgeMs():0.0} ms after the leader";
                var all = Followers;
                var root = evt.Root;
                // Targets are computed once for all followers, from the leader's size before and
                // after this update.
                var targets = planner.Targets(root, pr.Before, info.Signed, all, planner.LeaderOf(root, leaderName));
                var armed = EffectiveArmed;
                // This text is non-empty only when NinjaTrader's light is on but the licence stops
                // copying. The follower can then say why it opened nothing.
                var pausedWhy = armedState && !licenseStatus.Licensed ? "Quataro is not licensed (" + licenseStatus.Message + ")" : "";
                var leadersSet = planner.Leaders(leaderName);
                foreach (var f in all)
                {
                    if (ReadOnly(f)) continue;               // a read-only follower is shown, never met with copy orders
                    var target = targets[f];
                    var copies = planner.IsOn(f, root);
                    var usableNow = f.Usable;
                    var unusableWhy = usableNow ? "" : f.Broker.NoteWithoutArming;
                    // An unusable follower that is a leader's account copies nothing.
                    if (!usableNow && LeadsSomething(f, leadersSet)) copies = false;
                    // A follower whose broker has no armed state copies regardless of the COPYING
                    // light.
                    var armedForF = f.Broker is not IArmable || armed;
                    f.Post(ct => f.OnLeaderPosition(info, target, copies, gen, timing, ct, usableNow, armedForF, unusableWhy, pausedWhy));
                }
                break;

            case "acct":
                planner.SetValues(evt.Account, evt.NetLiq, evt.Cash);
                break;

            case PlanChanged:   // a root's leader or sizing changed
                RebuildLeaderPositions();
                foreach (var g in Followers)
                    GuardLeader(g, fresh: false);   // a changed leader can make or break a block
                RefreshPlanViews();
                if (!snapshotDone) break;   // the snapshot that follows settles everything
                // Bumping the generation makes every follower's last reconcile stale, so each one
                // is lined up with the new plan. LineUpLateFollowers repeats this for any follower
                // that misses it.
                generation++;
                foreach (var g in Followers)
                    PostReconcile(g);
                break;

            case "snap_end":
                if (!helloSeen) break;
                snapshotDone = true;
                // The generation is bumped here, not on hello. Followers reconciled against an
                // older snapshot count as late.
                generation++;
                foreach (var g in Followers)
                {
                    // A NinjaTrader follower is reconciled once its account has been read.
                    if (g.Broker is not NtBrokerSession n || n.Watched)
                        PostReconcile(g);
                }
                leaderLinked = true;
                Log.Info($"Snapshot received: {leaderPositions.Count} open leader position(s). Copying is live.");
                break;

            case "exec":
                if (!helloSeen) break;       // a leftover of this run's previous session
                foreach (var f in Followers)
                    f.Post(_ => f.OnLeaderExec(evt));
                break;

            case LinkDown:
                // The link died: nothing is copied or reconciled until NinjaTrader's next hello.
                if (helloSeen || leaderLinked)
                    Log.Warn("Link to NinjaTrader lost. Nothing is copied until it returns. Follower positions stay as they are.");
                helloSeen = false;
                leaderLinked = false;
                snapshotDone = false;
                SetArmed(false, "the link to NinjaTrader was lost" + (evt.Reason.Length > 0 ? " (" + evt.Reason + ")" : "") + "; it comes back with NinjaTrader's next hello");
                foreach (var f in NtFollowers())
                    ((NtBrokerSession)f.Broker).OnLinkDown();
                foreach (var f in Followers)
                    f.Post(_ => f.OnLinkDown());
                Squawk?.StopIfRunningAsync();
                Checks.CancelAll("The link to NinjaTrader was lost.");
                break;

            case "bridge_quit":
                // NinjaTrader asks this bridge to stop; whoever listens to QuitRequested ends the process.
                var why = evt.Reason == "restart" ? "NinjaTrader asked this bridge to restart (Restart the bridge)"
                    : evt.Reason == "not answering" ? "NinjaTrader asked this bridge to stop and start again: it heard no beat from it (the link was cut off for silence three times in a row)"
                    : "NinjaTrader asked this bridge to stop (a different Quataro version is in use)";
                Log.Warn(why + ". Follower positions stay as they are.");
                QuitRequested?.Invoke(why);
                break;

            case "flatten_all":
                // flattenMs counts as a last change in Difference. Differences right after a
                // flatten are treated as settling for the settle time.
                flattenMs = Environment.TickCount64;   // the parity check lets followers settle after this
                Log.Warn("FLATTEN ALL from NinjaTrader: every account selected in Quataro, and any that holds a copied trade, is being flattened (copying stays on).");
                // Every NinjaTrader follower enters flatten mode before any flatten work is
                // posted, read-only or not.
                foreach (var g in NtFollowers())
                    ((NtBrokerSession)g.Broker).BeginFlatten();
                foreach (var f in Followers)
                {
                    if (ReadOnly(f))
                    {
                        Log.Info(f.Name + ": shown read only (nothing is copied to it in this version), so Flatten All leaves it alone, like a NinjaTrader account that is no follower.");
                        continue;
                    }
                    // Selection and usability are read on the engine thread now, not later inside
                    // the follower's queued work.
                    var selectedNow = planner.Selected(f);
                    var usableNow = f.Usable;
                    f.Post(async ct =>
                    {
                        var o = await f.FlattenAll(ct, usableNow, selectedNow);
                        // A NinjaTrader follower reports here only when its outcome is "kept".
                        // Other followers always report.
                        if (addonNews && (f.Broker is not NtBrokerSession || o.Kind == "kept"))
                            await wire.SendAsync(NtBrokerSession.Json(
                                ("type", "flatten_report"), ("name", f.Name), ("kind", o.Kind), ("text", o.Text)), CancellationToken.None);
                    });
                }
                break;

            case "flatten_one":
            {
                // The name is matched case-insensitively first. Only when no name matches and an
                // account is given is the NinjaTrader follower on that account used.
                var target = Followers.FirstOrDefault(x => string.Equals(x.Name, evt.Name, StringComparison.OrdinalIgnoreCase))
                             ?? (evt.Account.Length > 0 ? NtFollower(evt.Account) : null);   // else the follower on that NinjaTrader account
                var refuse = target == null ? "no follower called \"" + evt.Name + "\" in the bridge"
                    : ReadOnly(target) ? "it is shown read only: nothing is sent to it"
                    : LeadsSomething(target, planner.Leaders(leaderName)) ? "it is a leader's account"
                    : "";
                if (refuse.Length > 0)
                {
                    Log.Warn($"Flatten {evt.Name}: refused: {refuse}.");
                    if (addonNews)
                        wire.SendAsync(NtBrokerSession.Json(
                            ("type", "flatten_report"), ("name", evt.Name), ("kind", "failed"),
                            ("text", "NOT flattened by the bridge: " + refuse), ("one", true)), CancellationToken.None);
                    break;
                }
                // The target is not null here: refuse is empty only when a target was found.
                var chosen = target!;
                if (chosen.Broker is NtBrokerSession tnt)
                    tnt.BeginFlatten();
                var usableOne = chosen.Usable;
                // The leader book is copied now, so the flatten works from the positions at the
                // moment of the request.
                var leadersNow = leaderPositions.Values.ToList();
                flattenMs = Environment.TickCount64;
                Log.Warn("FLATTEN " + chosen.Name + " from NinjaTrader (this account only; copying goes on for the others).");
                chosen.Post(async ct =>
                {
                    var o = await chosen.FlattenOneAsync(ct, usableOne, leadersNow);
                    if (addonNews)
                        await wire.SendAsync(NtBrokerSession.Json(
                            ("type", "flatten_report"), ("name", chosen.Name), ("kind", o.Kind), ("text", o.Text), ("one", true)), CancellationToken.None);
                });
                break;
            }

            // NinjaTrader's answers about its follower accounts.
            case "flatten_result":
                var fr = NtFollower(evt.Account);
                if (fr != null) ((NtBrokerSession)fr.Broker).OnFlattenResult(evt.Ok, evt.Error, evt.Skipped);
                break;

            case "f_order":
                var ford = NtFollower(evt.Account);
                if (ford != null) ((NtBrokerSession)ford.Broker).OnOrder(evt);
                break;

            case "f_position":
                var fpos = NtFollower(evt.Account);
                if (fpos != null) ((NtBrokerSession)fpos.Broker).OnPosition(evt);
                break;

            case "f_watch_end":
                var watched = NtFollower(evt.Account);
                if (watched == null) break;
                var watchedSession = (NtBrokerSession)watched.Broker;
                // OnWatchEnd must run before PostReconcile, because a reconcile of an unwatched
                // NinjaTrader follower is not posted at snap_end.
                watchedSession.OnWatchEnd();       // before the reconcile runs: its watched gate reads this
                // A successful read clears the remembered failure, so the next failure is logged
                // again.
                lastCommandError.Remove(watched.Name);
                if (watchedSession.WasResync)
                    Log.Good(watched.Name + ": NinjaTrader account " + evt.Account + " read again: every copy order it knows is reported, any it does not know is settled against the account's position.");
                else
                {
                    Log.Good(watched.Name + ": NinjaTrader account " + evt.Account + " found.");
                    if (!snapshotDone) break;   // the snapshot that follows reconciles everything
                    PostReconcile(watched);          // once the account is under watch
                }
                break;

            case "cmd_result":
                // A failed watch or unchecked command that repeats the last failure is not logged again.
                if (evt.Ok) break;
                var failedFollower = NtFollower(evt.Account);
                if (failedFollower == null) break;
                ((NtBrokerSession)failedFollower.Broker).OnCommandFailed(evt);
                var failLine = evt.Cmd + ": " + evt.Error;
                // Only watch commands and "unchecked" failures are de-duplicated. Any other
                // refused command is logged every time.
                if ((evt.Cmd == "cmd_watch" || evt.Code == "unchecked") && lastCommandError.TryGetValue(failedFollower.Name, out var prevFail) && prevFail == failLine)
                    break;
                Log.Warn(failedFollower.Name + ": NinjaTrader refused " + failLine);
                lastCommandError[failedFollower.Name] = failLine;
                break;

            case FollowerStarted:
                {
                    var f = Followers.FirstOrDefault(x => x.Name == evt.Name);
                    if (f == null) break;
                    Introduce(f);
                    break;
                }

            case LicenseRecheck:  // re-check now, not at the next scheduled check
                RefreshLicense();
                break;

            // ===== Configuration from the NinjaTrader window =====
            case "cfg_list":    // the window (re)opened: send the current tabs
                // The send is started without awaiting and outside the configuration queue.
                SendConfigAsync();
                break;
            case "cfg_save":    // one tab's settings; the worker replies with the same name
            {
                RunConfigChange(evt.Name, roster => roster.SaveAsync(ToConfig(evt)));
                break;
            }
            case "cfg_remove":  // the worker replies with the same name
                RunConfigChange(evt.Name, roster => roster.RemoveAsync(evt.Name));
                break;
            case "cfg_connect":
                RunConfigChange(evt.Name, roster => roster.ConnectAsync(evt.Name));
                break;
            case "cfg_check":   // connection check; the worker replies when it is done
                Checks.Begin(ToConfig(evt), evt.Check, evt.NewPassword, evt.Password, evt.FormBox);
                // Checks.Begin has been given the password, and the message's copy is blanked
                // after it.
                evt.Password = "";            // the password does not linger in the message
                break;
            case "cfg_check_cancel":   // the form closed: release the check
                Checks.Cancel(evt.Name, evt.Check);
                break;
            case "cfg_rithmic_dir":
                Checks.SendDirectoryAsync(evt.SystemName);
                break;
            case "cfg_plan":    // one per-instrument settings box: one root's leader, method and followers
                {
                    // An empty root or "*" is the all-instruments preset. Any other root is stored
                    // upper-cased.
                    var planRoot = evt.Root.Trim() is "" or "*" ? "*" : evt.Root.Trim().ToUpperInvariant();
                    var plan = new CopyPlanConfig
                    {
                        Root = planRoot,
                        Leader = evt.Leader.Trim(),
                        Method = evt.Method.Trim().ToLowerInvariant(),
                        Followers = CopyPlanConfig.DecodeFollowers(evt.Followers),
                    };
                    RunConfigChange(planRoot == "*" ? "copy: all instruments" : "copy: " + planRoot,
                        async roster =>
                        {
                            var problem = await roster.SavePlanAsync(plan, PlanChangeProblem);   // a symbol a follower holds refuses a leader/method change
                            // This runs on the queue's thread-pool task, so the plan change is
                            // posted and handled on the engine thread like any other message.
                            if (problem.Length == 0) Post(new LeaderMessage { Type = PlanChanged });   // leader/method edits take effect at once
                            return problem;
                        });
                    break;
                }
            case "cfg_plan_remove":  // one root's entry removed; followers copy that root by the all-instrument preset again
                {
                    var removed = evt.Root.Trim().ToUpperInvariant();
                    RunConfigChange("copy: " + removed, async roster =>
                    {
                        var problem = await roster.RemovePlanAsync(removed, PlanChangeProblem);
                        if (problem.Length == 0) Post(new LeaderMessage { Type = PlanChanged });
                        return problem;
                    });
                    break;
                }
            case "cfg_squawk":  // the Squawk page's Apply
                RunConfigChange("squawk", async roster =>
                {
                    var problem = evt.Source.Length > 0
                        ? await roster.SaveSquawkAsync(evt.Source, evt.Url)
                        : await roster.SaveSquawkUrlAsync(evt.Url);
                    // A running Squawk is stopped only after its new settings were saved without a
                    // problem.
                    if (problem.Length == 0 && Squawk != null) await Squawk.StopIfRunningAsync();
                    return problem;
                });
                break;
        }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var evt in inbox.Reader.ReadAllAsync(ct))
            {
                // A failing message is logged and the loop goes on with the next one.
                try { Handle(evt); }
                catch (Exception e) { Log.Error("Engine: " + e.Message); }
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Pending connection checks end with the engine.
            Checks.Shutdown();
        }
    }

    // Followers that are usable but missed the current generation are reconciled again.
    private void LineUpLateFollowers()
    {
        // Before the first snapshot there is no generation worth lining up to.
        if (!snapshotDone) return;
        foreach (var f in Followers)
            if (f.Usable && (f.ReconciledGeneration != generation || f.MissedWhileDown))
                PostReconcile(f);
    }

    // Every fifth tick, NinjaTrader followers that are not read yet are asked for again.
    private void RetryWatches()
    {
        if (!helloSeen || !wire.IsUp || NoLeader) return;
        // Example: ticks 5, 10, 15… ask again, so an unread account is retried every five seconds.
        if (++watchRetryTicks % 5 != 0) return;
        foreach (var f in NtFollowers())
        {
            var nt = (NtBrokerSession)f.Broker;
            // The account named as leader at hello is never asked for here.
            if (!nt.Watched && nt.Account != leaderName) RequestWatch(nt);
        }
    }

    // A NinjaTrader follower whose copy order has waited too long for a report is read again,
    // at most once per slow period.
    private void ResyncStaleOrders()
    {
        if (!helloSeen || NoLeader) return;
        var now = Environment.TickCount64;
        var slowMs = SlowOrderSeconds * 1000L;
        foreach (var f in NtFollowers())
        {
            var sent = f.OldestWaitingSentMs;
            // A zero send time means no copy order is waiting for a report.
            if (sent == 0 || now - sent < slowMs) continue;
            // Example: with SlowOrderSeconds 30, a follower is read again at most once every 30000
            // ms.
            if (resyncedAt.TryGetValue(f, out var last) && now - last < slowMs) continue;
            var nt = (NtBrokerSession)f.Broker;
            // When BeginResync refuses, nothing is stamped, so the next tick tries again.
            if (!nt.BeginResync()) continue;
            resyncedAt[f] = now;
            Log.Warn($"{f.Name}: a copy order sent {Follower.Took(now - sent)} ago has no report from NinjaTrader: reading account {nt.Account} again "
                     + "(an order NinjaTrader does not know is settled against the account's real position; nothing new is sent for it).");
            _ = nt.RequestWatchAsync(CancellationToken.None);
        }
    }

    // Checked once a second: a difference that lasts the grace time is a mismatch warning.
    public void CheckParity()
    {
        if (!leaderLinked) return;
        var now = Environment.TickCount64;
        // A negative setting counts as no settle time.
        var settleMs = Math.Max(0, config.ParitySettleSeconds) * 1000L;
        var all = Followers;
        // Sizes remembered for followers no longer in the list are dropped.
        if (seenHave.Count > 0)
        {
            var current = new HashSet<Follower>(all);
            foreach (var key in seenHave.Keys.Where(k => !current.Contains(k.Item1)).ToList())
                seenHave.Remove(key);
        }
        foreach (var f in all)
        {
            if (!f.Usable)
            {
                f.SlowNote = "";
                continue;
            }
            // A follower with a reconcile pending or unknown positions has no meaningful target
            // yet. Its mismatch timer restarts once it is back in step.
            if (f.ReconciledGeneration != generation || f.MissedWhileDown || !f.Broker.PositionsKnown)
            {
                mismatchSince.Remove(f);
                f.SlowNote = "";
                if (!f.Broker.PositionsKnown)
                {
                    // With positions unknown, the remembered sizes and the warning are reset, so
                    // the next known sizes start fresh.
                    ForgetSeen(f);
                    f.ParityWarning = "";
                }
                continue;
            }
            var (diff, settling, slow) = Difference(f, now, settleMs);
            f.SlowNote = slow;
            if (diff.Length == 0)
            {
                mismatchSince.Remove(f);
                // The warning is cleared only once nothing is settling either. An order still in
                // flight keeps it.
                if (!settling && f.ParityWarning.Length > 0)
                {
                    f.ParityWarning = "";
                    Log.Good(f.Name + ": position is back in line with the leader.");
                    f.Post(_ => f.OnMismatch(false));
                }
                continue;
            }
            // The first tick with a difference only starts the clock. A warning needs the grace
            // time measured from there.
            if (!mismatchSince.TryGetValue(f, out var since))
            {
                mismatchSince[f] = DateTime.UtcNow;
                continue;
            }
            // The error is logged again only when the difference text changes.
            if ((DateTime.UtcNow - since).TotalSeconds >= config.ParityGraceSeconds && f.ParityWarning != diff)
            {
                f.ParityWarning = diff;
                Log.Error(f.Name + ": POSITION MISMATCH  " + diff);
                f.Post(_ => f.OnMismatch(true));
            }
            // Leftovers are closed on each tick after the grace time. CloseLeftovers limits
            // repeats per contract.
            if (flatWhenLeaderFlat && (DateTime.UtcNow - since).TotalSeconds >= config.ParityGraceSeconds)
                CloseLeftovers(f, now);
        }
    }

    // With the flat-when-flat rule on: a contract the follower still holds while the leader is
    // flat there is closed, at most once per LeftoverRetrySeconds per contract.
    private void CloseLeftovers(Follower f, long now)
    {
        if (ReadOnly(f)) return;
        foreach (var (symbol, have) in f.Broker.Positions())
        {
            if (have == 0) continue;
            // A contract the leader still holds is not a leftover, whatever its size.
            if (leaderPositions.TryGetValue(symbol, out var lp) && lp.Signed != 0) continue;
            // Only roots this follower copies are closed.
            if (!planner.IsOn(f, RootOf(symbol))) continue;
            // A contract with a copy order in flight is left to that order.
            if (f.ViewOf(symbol).InFlight) continue;
            // Example: with LeftoverRetrySeconds 15, a second close of the same contract waits
            // 15000 ms.
            if (leftoverAskedMs.TryGetValue((f, symbol), out var asked) && now - asked < LeftoverRetrySeconds * 1000L) continue;
            leftoverAskedMs[(f, symbol)] = now;
            f.Post(ct => f.CloseLeftoverAsync(symbol, ct));
        }
    }

    // Since when the follower has held this size of the contract.
    private long SeenAt(Follower f, string symbol, int have, long now)
    {
        // A change of size restarts the clock. Example: a size going from +2 to +3 at time t makes
        // Since t.
        if (seenHave.TryGetValue((f, symbol), out var seen) && seen.Have == have) return seen.Since;
        seenHave[(f, symbol)] = (have, now);
        return now;
    }

    private void ForgetSeen(Follower f)
    {
        foreach (var key in seenHave.Keys.Where(k => ReferenceEquals(k.Item1, f)).ToList())
            seenHave.Remove(key);
    }

    // The follower's differences from what it should hold, whether some are still settling,
    // and its slow orders.
    private (string Diff, bool Settling, string Slow) Difference(Follower f, long now, long settleMs)
    {
        var positions = f.Broker.Positions();
        var symbols = new HashSet<string>(positions.Keys);
        foreach (var leaderSymbol in leaderPositions.Keys) symbols.Add(leaderSymbol);
        // Contracts with a remembered size are compared too, so a position that went to zero is
        // still checked once against its target.
        foreach (var (who, seenSymbol) in seenHave.Keys)
            if (ReferenceEquals(who, f)) symbols.Add(seenSymbol);

        var diff = new StringBuilder();
        var slow = new List<string>();
        var settling = false;
        foreach (var symbol in symbols.OrderBy(s => s, StringComparer.Ordinal))
        {
            var leader = leaderPositions.TryGetValue(symbol, out var lp) ? lp.Signed : 0;
            positions.TryGetValue(symbol, out var held);
            var seen = SeenAt(f, symbol, held, now);
            // && binds tighter than ||. A contract counts when this follower copies its root, or
            // when it is held and the follower is not read-only (or is read-only but holds it).
            var counts = planner.IsOn(f, RootOf(symbol)) || held != 0 && (!ReadOnly(f) || f.Holding(symbol) != 0);
            if (!counts) continue;

            var view = f.ViewOf(symbol);
            var age = now - view.LastSentMs;
            if (view.InFlight && view.LastSentMs != 0 && age >= SlowOrderSeconds * 1000L)
                slow.Add($"a copy order in {symbol} sent {Follower.Took(age)} ago has no fill reported yet (check the account's orders)");

            // No view means 0 is expected. A view not in step and not failed expects the bridge's
            // own held size. Otherwise 0 is expected when the leader is flat, else the target.
            var expected = !view.Exists ? 0
                : !view.InStep && !view.StepFailed ? view.Held
                : leader == 0 ? 0 : view.Target;
            if (expected == held) continue;
            if (view.InFlight)
            {
                settling = true;
                continue;
            }
            var moved = leaderMovedMs.TryGetValue(symbol, out var movedMs) ? movedMs : 0L;
            // The latest of the last fill, the last size change, the leader's last move and the
            // last flatten starts the settle time.
            var lastChange = Math.Max(Math.Max(view.LastFillMs, seen), Math.Max(moved, flattenMs));
            // Example: settleMs 5000 and a last change 3000 ms ago means settling, not a
            // difference.
            if (settleMs > 0 && lastChange != 0 && now - lastChange < settleMs)
            {
                settling = true;
                continue;
            }

            var why = "";
            if (view.Exists && !view.InStep && view.StepFailed && view.StepWhy.Length > 0)
                why = view.StepWhy;
            else if (view.Exists && leader == 0 && view.Target != 0 && view.Held != 0)
                why = "this account has not followed the leader's exit yet";
            else if (held != view.Held && expected == view.Held)
                why = $"the bridge's own orders filled {view.Held:+0;-0;0} here: the rest ({held - view.Held:+0;-0}) was traded outside the bridge (by hand, another add-on, or the broker)";
            if (diff.Length > 0) diff.Append("; ");
            // The "+0;-0;0" format signs every non-zero size. Example: "expected +2, has -1", with
            // zero shown as "0".
            diff.Append($"{symbol}: expected {expected:+0;-0;0}, has {held:+0;-0;0}");
            if (why.Length > 0) diff.Append(": ").Append(why);
        }
        return (diff.ToString(), settling, slow.Count == 0 ? "" : string.Join("; ", slow));
    }

    // One status line per follower for NinjaTrader's window.
    public IEnumerable<(string Name, string Json)> StatusLines()
    {
        var inv = CultureInfo.InvariantCulture;
        foreach (var f in Followers)
        {
            var pos = string.Join(" ", f.Broker.Positions()
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => $"{p.Key}:{p.Value:+0;-0;0}"));
            // Open orders are listed only for a usable follower.
            IReadOnlyList<BrokerOrder> open = f.Usable ? f.Broker.OpenOrders() : Array.Empty<BrokerOrder>();
            // Each row is symbol|signed size|average price|open P&L (empty when unknown)|open
            // orders in that symbol. Rows are joined by ';'.
            var rows = string.Join(";", f.Broker.PositionDetails()
                .OrderBy(d => d.Symbol, StringComparer.Ordinal)
                .Select(d => string.Join("|",
                    d.Symbol,
                    d.Signed.ToString(inv),
                    d.AvgPrice.ToString("R", inv),
                    d.OpenPnl?.ToString("0.##", inv) ?? "",
                    open.Count(o => o.Symbol == d.Symbol).ToString(inv))));
            var r = f.Broker as RithmicSession;
            yield return (f.Name, NtBrokerSession.Json(
                ("type", "f_status"),
                ("name", f.Name),
                ("account", r != null ? r.AccountId : ""),
                ("connection", f.Config.Connection),
                ("connected", f.Usable),
                ("armed", f.Broker.AcceptsNewOrders),
                ("open", open.Count),
                ("pos", pos.Length > 0 ? pos : "flat"),
                ("rows", rows),
                ("lat", Math.Round(f.LastLatencyMs, 1)),
                ("netLiq", r?.AccountValues is { } netValues ? Math.Round(netValues.Item1, 2) : -1d),
                ("cash", r?.AccountValues is { } cashValues ? Math.Round(cashValues.Item2, 2) : -1d),
                ("mult", f.Config.Multiplier),
                ("reqHour", f.RequestsLastHour),
                ("warn", f.Headline),
                ("selected", f.Selected),
                ("copied", f.CopiedText),
                ("last", f.LastCopy?.Text ?? ""),
                ("lastKind", f.LastCopy?.Kind ?? ""),
                ("lastAt", f.LastCopy is { } lastCopy ? lastCopy.At.ToString("HH:mm:ss", inv) : ""),
                ("inactive", r?.NotActive ?? ""),
                ("ddLevel", r?.LiquidationLevel is { } level ? Math.Round(level, 2) : -1d),
                ("realized", r != null && !double.IsNaN(r.Pnl.Item1) ? Math.Round(r.Pnl.Item1, 2).ToString("0.##", inv) : ""),
                ("unrealized", r != null && !double.IsNaN(r.Pnl.Item2) ? Math.Round(r.Pnl.Item2, 2).ToString("0.##", inv) : "")));
        }
    }

    // A leftover close is asked at most once per this many seconds per follower and contract.
    internal static int LeftoverRetrySeconds = 15;

    // A copy order sent this long ago without a report counts as slow; a NinjaTrader follower's
    // account is then read again.
    internal static int SlowOrderSeconds = 30;
}
