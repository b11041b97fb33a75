using System.Text.Json;
using System.Text.RegularExpressions;
using SolviVel.Brokers;
using SolviVel.Brokers.Rithmic;

namespace SolviVel;

/// <summary>
/// The Connections tab's follower list and the owner of bridge.json: it starts each enabled entry as
/// one follower (a Rithmic connection of several accounts as one follower per account, on one login),
/// carries out the window's saves, removals, connects, copy tabs and squawk settings, and writes every
/// accepted change to bridge.json at once, so the next start sees what the window shows.
/// </summary>
public sealed class FollowerRoster
{
    /// <summary>A name bridge.json, the pipe's lines and a derived account name can all carry as it is.</summary>
    private static readonly Regex NamePattern = new(@"^[A-Za-z0-9 _().\-]{1,64}$");

    private static readonly TimeSpan WatchEvery = TimeSpan.FromMilliseconds(250);

    private readonly BridgeConfig config;
    private readonly string path;
    private readonly RequestMeter meter;
    private readonly BridgeWire wire;
    private readonly CancellationToken life;
    /// <summary>One change at a time: the window's, and what a Rithmic login's account list brings.</summary>
    private readonly SemaphoreSlim changes = new(1, 1);
    /// <summary>Guards <see cref="running"/> and <see cref="followers"/>.</summary>
    private readonly object gate = new();
    /// <summary>What runs, by entry name.</summary>
    private readonly Dictionary<string, Running> running = new(StringComparer.OrdinalIgnoreCase);
    private volatile IReadOnlyList<Follower> followers = Array.Empty<Follower>();

    public FollowerRoster(BridgeConfig config, string path, RequestMeter meter, BridgeWire wire, CancellationToken ct)
    {
        this.config = config;
        this.path = path;
        this.meter = meter;
        this.wire = wire;
        life = ct;
    }

    /// <summary>The followers running now, in bridge.json's order.</summary>
    public IReadOnlyList<Follower> Followers => followers;

    /// <summary>The entries of bridge.json.</summary>
    public IReadOnlyList<FollowerConfig> Configs => config.Followers;

    /// <summary>Raised for each follower once it runs, so the engine lines it up.</summary>
    public event Action<Follower>? Started;

    /// <summary>Raised when the followers or their accounts change, so the window gets the list again.</summary>
    public event Action? ListChanged;

    /// <summary>One row of a Rithmic connection: an account of its login that is not the entry's own.</summary>
    public sealed record AccountLine(string Name, string Connection, string AccountId, bool DefaultOn, bool ReadOnly, bool Running);

    /// <summary>Starts every enabled entry of bridge.json.</summary>
    public void StartEnabled()
    {
        foreach (var entry in config.Followers.Where(e => e.Enabled).ToList())
            Start(entry);
        ListChanged?.Invoke();
    }

    /// <summary>Stops every follower (the bridge is stopping); bridge.json is left as it is.</summary>
    public async Task StopAllAsync()
    {
        // A change under way finishes first; bounded, so a stuck one cannot hold the stop.
        bool held = await changes.WaitAsync(TimeSpan.FromSeconds(10));
        try
        {
            List<Running> all;
            lock (gate)
            {
                all = running.Values.ToList();
                running.Clear();
                Publish();
            }
            await Task.WhenAll(all.Select(StopAsync));
        }
        finally { if (held) changes.Release(); }
    }

    /// <summary>The entry saved under this name, or null.</summary>
    public FollowerConfig? Saved(string name) =>
        config.Followers.FirstOrDefault(e => Same(e.Name, name.Trim()));

    /// <summary>The entry a follower belongs to: an entry is its own; an account of a connection is that connection's.</summary>
    public string ConnectionOf(string name)
    {
        if (Saved(name) is { } own) return own.Name;
        foreach (var e in config.Followers.Where(RithmicAccounts.IsMulti))
            if (Rows(e).Any(a => Same(a.Name, name))) return e.Name;
        return name;
    }

    /// <summary>True while the entry, or the account of that name, runs.</summary>
    public bool IsRunning(string name)
    {
        lock (gate)
            return running.ContainsKey(name.Trim())
                || running.Values.Any(u => u.Rows.Any(r => Same(r.Follower.Name, name.Trim())));
    }

    /// <summary>The Rithmic login the entry (or its account) runs on, through the session of its own account.</summary>
    public RithmicSession? RunningLogin(string name)
    {
        lock (gate)
        {
            var unit = running.TryGetValue(name.Trim(), out var u) ? u
                : running.Values.FirstOrDefault(x => x.Rows.Any(r => Same(r.Follower.Name, name.Trim())));
            return unit?.Session;
        }
    }

    /// <summary>Every account of a Rithmic connection besides the entry's own, whether it runs or not.</summary>
    public IReadOnlyList<AccountLine> AccountLines()
    {
        var lines = new List<AccountLine>();
        foreach (var e in config.Followers.Where(RithmicAccounts.IsMulti))
            foreach (var a in Rows(e).Where(a => !a.Primary))
            {
                var live = RunningFollower(a.Name)?.Broker as RithmicSession;
                lines.Add(new AccountLine(a.Name, e.Name, a.AccountId, a.DefaultOn,
                    live?.ReadOnly ?? RithmicAccounts.ReadOnlyFor(e, false), live != null));
            }
        return lines;
    }

    /// <summary>
    /// Why this entry cannot be saved beside the others, or "" when it can: an account followed twice,
    /// the name of another connection's account taken by a new entry, or a second connection on one login.
    /// </summary>
    public string CheckCandidate(FollowerConfig f)
    {
        var name = f.Name.Trim();
        var entries = config.Followers;
        var others = entries.Where(e => !Same(e.Name, name)).ToList();
        // A new entry may not take the name an account of a connection has or would have.
        if (others.Count == entries.Count)
            foreach (var e in entries.Where(RithmicAccounts.IsMulti))
                if (RithmicAccounts.IdsOf(e).Any(id => Same(RithmicAccounts.DerivedName(e.Name, id), name)))
                    return $"\"{name}\" is the name of an account of the Rithmic connection \"{e.Name}\": pick another name";

        var nt = Is(f, "ninjatrader");
        var account = nt ? f.Account.Trim() : Is(f, "rithmic") ? f.AccountId.Trim() : "";
        if (account.Length > 0)
            foreach (var e in others)
            {
                if (Same(OwnAccount(e), account))
                    return $"account {account} is already followed by \"{e.Name}\"";
                if (RithmicAccounts.IsMulti(e) && Rows(e).Any(a => !a.Primary && Same(a.AccountId, account)))
                    return nt
                        ? $"account {account} is already followed through the Rithmic login \"{e.Name}\" (an account of that connection)"
                        : $"account {account} is already followed by \"{e.Name}\" (an account of that connection)";
            }

        // One login, one connection: two would each leave the other's accounts out.
        if (RithmicAccounts.IsMulti(f))
            foreach (var e in others.Where(e => RithmicAccounts.IsMulti(e) && SameLogin(e, f)))
                return $"the Rithmic login {f.User.Trim()} on {f.SystemName.Trim()} is already the connection \"{e.Name}\"";
        return "";
    }

    /// <summary>Saves an entry from the window (its On light, a plain save): what only a check may learn is kept.</summary>
    public Task<string> SaveAsync(FollowerConfig f) => SaveAsync(f, false, null);

    /// <summary>Saves an entry a connection check has just tried, with what it found; a password typed for it is kept for this run.</summary>
    public Task<string> SaveCheckedAsync(FollowerConfig f, string? typed = null) => SaveAsync(f, true, typed);

    private async Task<string> SaveAsync(FollowerConfig candidate, bool fromCheck, string? typed)
    {
        var f = candidate.Clone();
        f.Name = f.Name.Trim();
        f.Broker = f.Broker.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(f.Accounts)) f.Accounts = null;
        f.Connection = "";
        await changes.WaitAsync(life);
        try
        {
            var problem = Problem(f);
            if (problem.Length == 0) problem = CheckCandidate(f);
            if (problem.Length > 0) return problem;
            var saved = Saved(f.Name);
            // Only a check, from what its own login sees, changes what the login showed.
            if (!fromCheck && saved != null && SameLogin(saved, f))
            {
                if (f.AccountsSeen.Length == 0) f.AccountsSeen = saved.AccountsSeen;
                f.RowsWithoutAccountIds = saved.RowsWithoutAccountIds;
            }
            var unit = Unit(f.Name);
            if (!fromCheck && saved != null && Text(saved) == Text(f))
            {
                if (f.Enabled && unit == null) Start(saved);
                return "";
            }
            if (unit != null)
            {
                var held = await HeldAsync(unit, "changed");
                if (held.Length > 0) return held;
            }
            Write(entries => { var i = entries.FindIndex(e => Same(e.Name, f.Name)); if (i >= 0) entries[i] = f; else entries.Add(f); });
            if (typed != null) Secrets.Memory[Secrets.EnvName(f.Name)] = typed;
            if (unit != null) await StopAsync(Take(unit));
            if (f.Enabled) Start(f);
            Log.Good($"Connections: {f.Name} saved{(f.Enabled ? "" : ", switched off")}.");
        }
        finally { changes.Release(); }
        ListChanged?.Invoke();
        return "";
    }

    /// <summary>Removes an entry: stopped, and gone from bridge.json; refused while it holds a copied position.</summary>
    public async Task<string> RemoveAsync(string name)
    {
        name = name.Trim();
        await changes.WaitAsync(life);
        try
        {
            if (Saved(name) is not { } entry)
            {
                var connection = ConnectionOf(name);
                return Same(connection, name)
                    ? $"there is no follower named \"{name}\""
                    : $"{name} is an account of the Rithmic connection \"{connection}\": it goes with that connection";
            }
            var unit = Unit(entry.Name);
            if (unit != null)
            {
                var held = await HeldAsync(unit, "removed");
                if (held.Length > 0) return held;
            }
            Write(entries => entries.RemoveAll(e => Same(e.Name, entry.Name)));
            if (unit != null) await StopAsync(Take(unit));
            // An account the entry followed may now come in on its login's connection.
            foreach (var other in Units().Where(u => u.Login != null || RithmicAccounts.IsMulti(u.Entry)))
                Align(other, Saved(other.Entry.Name) ?? other.Entry);
            Log.Info($"Connections: {entry.Name} removed.");
        }
        finally { changes.Release(); }
        ListChanged?.Invoke();
        return "";
    }

    /// <summary>The window's Connect: a login Rithmic logged out is logged in again; an entry not running is started.</summary>
    public async Task<string> ConnectAsync(string name)
    {
        name = name.Trim();
        await changes.WaitAsync(life);
        try
        {
            var follower = RunningFollower(name);
            if (follower == null)
            {
                if (Saved(name) is not { } entry) return $"there is no follower named \"{name}\"";
                if (!entry.Enabled) return $"{name} is switched off: switch it on to connect it";
                Start(entry);
            }
            else if (follower.Broker is RithmicSession session)
            {
                if (session.ForcedOut)
                    return session.LogInAgainAfterForcedOut("Connect was pressed in the Connections window")
                        ? "" : $"{name} could not be logged in again: {session.StatusNote}";
                // A new session only while nothing copied stands on the old one: its count would be lost.
                if (!follower.Usable && !follower.HoldsAnything && Unit(ConnectionOf(name)) is { } unit)
                {
                    await StopAsync(Take(unit));
                    Start(Saved(unit.Entry.Name) ?? unit.Entry);
                }
            }
        }
        finally { changes.Release(); }
        ListChanged?.Invoke();
        return "";
    }

    /// <summary>Saves one copy tab (bridge.json's "copy"), refused when a follower's position would be sized anew.</summary>
    public async Task<string> SavePlanAsync(CopyPlanConfig plan, Func<string, CopyPlanConfig?, CopyPlanConfig?, string> problem)
    {
        await changes.WaitAsync(life);
        try
        {
            var why = plan.Check();
            if (why.Length > 0) return why;
            if (plan.Leader.Length > 0 && config.Followers.FirstOrDefault(e => Follows(e, plan.Leader)) is { } follower)
                return $"the leader {plan.Leader} is the account of the follower \"{follower.Name}\": a leader is never a follower";
            var before = config.Copy.FirstOrDefault(p => Same(p.Root, plan.Root));
            why = problem(plan.Root, before, plan);
            if (why.Length > 0) return why;
            // A new list, so the engine never reads one being changed.
            var plans = config.Copy.ToList();
            var at = before == null ? -1 : plans.IndexOf(before);
            if (at >= 0) plans[at] = plan; else plans.Add(plan);
            config.Copy = plans;
            config.Save(path);
            return "";
        }
        finally { changes.Release(); }
    }

    /// <summary>Removes one root's copy tab: that root is copied by the all-instruments tab again.</summary>
    public async Task<string> RemovePlanAsync(string root, Func<string, CopyPlanConfig?, CopyPlanConfig?, string> problem)
    {
        await changes.WaitAsync(life);
        try
        {
            var before = config.Copy.FirstOrDefault(p => Same(p.Root, root));
            if (before == null) return "";
            var why = problem(root, before, null);
            if (why.Length > 0) return why;
            config.Copy = config.Copy.Where(p => p != before).ToList();
            config.Save(path);
            return "";
        }
        finally { changes.Release(); }
    }

    /// <summary>The squawk picked in the Connections tab, with its page when one is given: saved as the user's choice.</summary>
    public async Task<string> SaveSquawkAsync(string source, string url)
    {
        var picked = (source ?? "").Trim().ToLowerInvariant();
        if (picked is not (SquawkConfig.Radio or SquawkConfig.Headlines or SquawkConfig.Page))
            return $"the squawk is {SquawkConfig.Radio}, {SquawkConfig.Headlines} or {SquawkConfig.Page}, not \"{source}\"";
        url = (url ?? "").Trim();
        if (url.Length > 0 && !IsWebPage(url)) return $"\"{url}\" is not a web page address (http:// or https://)";
        await changes.WaitAsync(life);
        try
        {
            config.Squawk.Source = picked;
            config.Squawk.SourceChosen = true;
            if (url.Length > 0) config.Squawk.Url = url;
            config.Save(path);
            return "";
        }
        finally { changes.Release(); }
    }

    /// <summary>The squawk page's address alone.</summary>
    public async Task<string> SaveSquawkUrlAsync(string url)
    {
        url = (url ?? "").Trim();
        if (!IsWebPage(url)) return $"\"{url}\" is not a web page address (http:// or https://)";
        await changes.WaitAsync(life);
        try
        {
            config.Squawk.Url = url;
            config.Save(path);
            return "";
        }
        finally { changes.Release(); }
    }

    // ---- running ----

    /// <summary>One entry at work: its followers, and for Rithmic the watch on what its login lists.</summary>
    private sealed class Running(FollowerConfig entry, CancellationToken life)
    {
        public FollowerConfig Entry = entry;
        public readonly List<Row> Rows = new();
        /// <summary>The login a connection of several accounts shares; null where a session owns its login.</summary>
        public RithmicLogin? Login;
        public readonly CancellationTokenSource Stop = CancellationTokenSource.CreateLinkedTokenSource(life);
        /// <summary>Set once an entry of one account was said to stay as it is beside more accounts on its login.</summary>
        public bool StaysAlone;

        /// <summary>The Rithmic session of the entry's own account, else the first.</summary>
        public RithmicSession? Session =>
            (Rows.FirstOrDefault(r => r.Primary) ?? Rows.FirstOrDefault())?.Follower.Broker as RithmicSession;
    }

    private sealed class Row(Follower follower, bool primary, string accountId, CancellationToken unit)
    {
        public readonly Follower Follower = follower;
        public readonly bool Primary = primary;
        public readonly string AccountId = accountId;
        public readonly CancellationTokenSource Stop = CancellationTokenSource.CreateLinkedTokenSource(unit);
        public Task Run = Task.CompletedTask;
    }

    /// <summary>Builds and starts the entry's followers; a failure is logged and the others go on.</summary>
    private void Start(FollowerConfig entry)
    {
        var unit = new Running(entry, life);
        try
        {
            switch (entry.Broker.Trim().ToLowerInvariant())
            {
                case "sim":
                    Add(unit, entry.Clone(), new SimBrokerSession(entry.Name), true, "");
                    break;
                case "ninjatrader":
                    var ntView = entry.Clone();
                    Add(unit, ntView, new NtBrokerSession(ntView, wire.SendAsync, () => wire.IsUp), true, "");
                    break;
                case "rithmic" when RithmicAccounts.IsMulti(entry):
                    unit.Login = new RithmicLogin(entry.Clone(), config, () => Secrets.Get(entry.Name),
                        RithmicLogin.Mode.Multi, false, false);
                    foreach (var why in LeftOut(entry)) Log.Info($"{entry.Name}: {why}.");
                    foreach (var account in Rows(entry)) AddAccount(unit, entry, account, unit.Login);
                    break;
                case "rithmic":
                    var view = entry.Clone();
                    Add(unit, view, new RithmicSession(view, config), true, entry.AccountId.Trim());
                    break;
                default:
                    Log.Error($"{entry.Name}: the broker \"{entry.Broker}\" is not one this bridge knows; not started.");
                    return;
            }
        }
        catch (Exception ex)
        {
            Log.Error($"{entry.Name}: could not be started ({ex.Message}).");
            _ = StopAsync(unit);
            return;
        }
        lock (gate)
        {
            running[entry.Name] = unit;
            Publish();
        }
        foreach (var row in unit.Rows) Run(row);
        if (unit.Rows.Count == 0 && unit.Login != null) _ = ConnectLoginAsync(unit);
        if (Is(entry, "rithmic")) _ = WatchAsync(unit);
    }

    /// <summary>A follower for one session, added to the entry's rows (not yet running).</summary>
    private Row Add(Running unit, FollowerConfig view, IBrokerSession session, bool primary, string accountId)
    {
        var row = new Row(new Follower(view, session, meter), primary, accountId, unit.Stop.Token);
        unit.Rows.Add(row);
        return row;
    }

    /// <summary>One account of a connection on its shared login: the entry's own under the entry's name, any other not ticked.</summary>
    private Row AddAccount(Running unit, FollowerConfig entry, RithmicAccounts.AccountFollower account, RithmicLogin login)
    {
        var view = entry.Clone();
        view.Name = account.Name;
        view.AccountId = account.AccountId;
        view.Accounts = null;
        view.AccountsSeen = "";
        view.Connection = entry.Name;
        view.DefaultOff = entry.DefaultOff || !account.DefaultOn;
        var session = new RithmicSession(login, view, account.AccountId,
            RithmicAccounts.ReadOnlyFor(entry, account.Primary), account.Primary);
        return Add(unit, view, session, account.Primary, account.AccountId);
    }

    private void Run(Row row)
    {
        row.Run = row.Follower.RunAsync(row.Stop.Token);
        Started?.Invoke(row.Follower);
    }

    /// <summary>A connection with no account to run yet still logs in, to learn what its login lists.</summary>
    private static async Task ConnectLoginAsync(Running unit)
    {
        try { await unit.Login!.ConnectOnceAsync(unit.Stop.Token); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log.Warn($"{unit.Entry.Name}: {ex.Message}"); }
    }

    /// <summary>Takes the entry out of what runs (the engine stops seeing it at once).</summary>
    private Running Take(Running unit)
    {
        lock (gate)
        {
            if (running.TryGetValue(unit.Entry.Name, out var u) && u == unit) running.Remove(unit.Entry.Name);
            Publish();
        }
        return unit;
    }

    /// <summary>Stops the entry's followers and closes their sessions, the login's owner last.</summary>
    private static async Task StopAsync(Running unit)
    {
        unit.Stop.Cancel();
        try { await Task.WhenAll(unit.Rows.Select(r => r.Run)).WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
        foreach (var row in Enumerable.Reverse(unit.Rows)) await CloseAsync(row);
        if (unit.Login != null)
            try { await unit.Login.DisposeAsync(); }
            catch (Exception ex) { Log.Warn($"{unit.Entry.Name}: its login did not close cleanly ({ex.Message})."); }
    }

    private static async Task CloseAsync(Row row)
    {
        try { await row.Follower.Broker.DisposeAsync(); }
        catch (Exception ex) { Log.Warn($"{row.Follower.Name}: its session did not close cleanly ({ex.Message})."); }
    }

    /// <summary>Why the entry may not be stopped now ("" when it may): a copied position, or orders out.</summary>
    private async Task<string> HeldAsync(Running unit, string what)
    {
        var retired = new List<Follower>();
        foreach (var row in unit.Rows)
        {
            var f = row.Follower;
            // Retired first, so no entry is opened between this look and the stop.
            if (!await f.RetireAsync(life)) return Refuse($"{f.Name} did not answer: try again");
            retired.Add(f);
            var (copies, busy) = await f.CopiesAsync(life);
            if (copies) return Refuse($"{f.Name} holds a position copied by the bridge: it can be {what} once it is flat");
            if (busy) return Refuse($"{f.Name} has copy orders out: try again once they are done");
        }
        return "";

        string Refuse(string why)
        {
            foreach (var f in retired) f.Unretire();
            return why;
        }
    }

    private void Publish()
    {
        var list = new List<Follower>();
        foreach (var e in config.Followers)
            if (running.TryGetValue(e.Name, out var unit)) list.AddRange(unit.Rows.Select(r => r.Follower));
        followers = list;
    }

    private Running? Unit(string name)
    {
        lock (gate) return running.TryGetValue(name.Trim(), out var unit) ? unit : null;
    }

    private List<Running> Units()
    {
        lock (gate) return running.Values.ToList();
    }

    private Follower? RunningFollower(string name) => followers.FirstOrDefault(f => Same(f.Name, name.Trim()));

    // ---- what a Rithmic login lists ----

    /// <summary>Looks at the entry's login four times a second until the entry stops.</summary>
    private async Task WatchAsync(Running unit)
    {
        var stop = unit.Stop.Token;
        try
        {
            while (!stop.IsCancellationRequested)
            {
                await Task.Delay(WatchEvery, stop);
                bool changed;
                await changes.WaitAsync(stop);
                try { changed = !stop.IsCancellationRequested && await LookAsync(unit); }
                finally { changes.Release(); }
                if (changed) ListChanged?.Invoke();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log.Error($"{unit.Entry.Name}: the watch on its Rithmic login stopped ({ex.Message})."); }
    }

    /// <summary>Follows the login's account list into the rows and bridge.json; true when something changed.</summary>
    private async Task<bool> LookAsync(Running unit)
    {
        var session = unit.Session;
        if (Saved(unit.Entry.Name) is not { } entry || (unit.Login?.ListedAccounts ?? session?.ListedAccounts) is not { } shown)
            return false;
        var listed = RithmicAccounts.Fit(shown).Accounts;
        // A login of one account still under way has not read its positions: whether its rows carry account
        // ids (what a login of several is narrowed by) is known once it is up, or it stopped on its account.
        if (!RithmicAccounts.IsMulti(entry))
            return session is { LoggedIn: true } or { Login.Refused: true } && listed.Count > 0
                   && await OneAccountListsAsync(unit, entry, session, listed);

        var changed = entry.Clone();
        if (listed.Count > 0 && RithmicAccounts.Join(listed) != entry.AccountsSeen)
            changed.AccountsSeen = RithmicAccounts.Join(listed);
        // Rows without account ids narrow the login to the account that copies, its others parked: kept, so the
        // next start is narrowed too.
        if (!entry.RowsWithoutAccountIds && unit.Rows.Any(r => !r.Primary && r.Follower.Broker is RithmicSession { Parked: true }))
            changed.RowsWithoutAccountIds = true;
        if (Text(changed) == Text(entry)) return false;
        Write(entries => entries[entries.FindIndex(e => Same(e.Name, entry.Name))] = changed);
        Align(unit, changed);
        return true;
    }

    /// <summary>
    /// An entry of one account whose login lists more: alone on its login it becomes a connection of every
    /// account, in place, its own account copying on as before, or kept while it holds what the bridge copied
    /// there even when Rithmic no longer lists it; without an account of its own there, it starts again as a
    /// connection of the accounts listed. Beside other entries on that login it stays as it is.
    /// </summary>
    private async Task<bool> OneAccountListsAsync(Running unit, FollowerConfig entry, RithmicSession session, List<string> listed)
    {
        // With no Account id, its account is the one its login was on.
        var own = entry.AccountId.Trim();
        if (own.Length == 0) own = session.AccountId;
        if (unit.StaysAlone || RithmicAccounts.OneAccount(own, listed)) return false;
        var names = string.Join(", ", listed);
        var sharing = config.Followers.Where(e => !Same(e.Name, entry.Name) && SameLogin(e, entry)).Select(e => e.Name).ToList();
        if (sharing.Count > 0)
        {
            Log.Info($"{entry.Name}: Rithmic lists {listed.Count} accounts on this login ({names}); several connections use this login "
                + $"({string.Join(", ", sharing)}), so each stays on its own account.");
            unit.StaysAlone = true;
            return false;
        }

        var changed = entry.Clone();
        changed.Accounts = RithmicAccounts.All;
        changed.AccountsSeen = RithmicAccounts.Join(listed);
        var kept = own.Length > 0 && !listed.Contains(own) && unit.Rows.Any(r => r.Follower.HoldsAnything);
        if ((own.Length > 0 && listed.Contains(own)) || kept)
        {
            // The login turns into a login of several under the same follower: its count is kept.
            if (!await session.Login.BecomeMultiAsync(unit.Stop.Token))
            {
                unit.StaysAlone = true;
                Log.Warn($"{entry.Name}: Rithmic lists {listed.Count} accounts on this login ({names}), but its login could not take them in; {own} goes on alone.");
                return false;
            }
            changed.AccountId = own;
            Log.Info(kept
                ? $"{entry.Name}: Rithmic lists {listed.Count} accounts on this login ({names}) and not {own}, which holds what the bridge copied: "
                    + $"{own} stays its account that copies, unavailable until Rithmic lists it again; the others come in as rows of this connection, not ticked."
                : $"{entry.Name}: Rithmic lists {listed.Count} accounts on this login ({names}): the others come in as rows of this "
                    + $"connection, not ticked; {own} keeps copying exactly as before.");
            Write(entries => entries[entries.FindIndex(e => Same(e.Name, entry.Name))] = changed);
            Align(unit, changed);
            return true;
        }

        // The login has said why it stopped; what the roster does about it is said here.
        changed.AccountId = "";
        Log.Warn($"{entry.Name}: the accounts its login lists ({names}) come in as rows of this connection, not ticked"
            + (own.Length > 0 ? $"; {own} is no longer its account." : "."));
        Write(entries => entries[entries.FindIndex(e => Same(e.Name, entry.Name))] = changed);
        await StopAsync(Take(unit));
        if (changed.Enabled) Start(changed);
        return true;
    }

    /// <summary>Brings the connection's rows in line with its entry: accounts listed now come in, those no longer listed go.</summary>
    private void Align(Running unit, FollowerConfig entry)
    {
        unit.Entry = entry;
        var login = unit.Login ?? unit.Session?.Login;
        if (login == null || !RithmicAccounts.IsMulti(entry)) return;
        var wanted = Rows(entry);
        var added = new List<Row>();
        List<Row> gone;
        lock (gate)
        {
            gone = unit.Rows.Where(r => !r.Primary && !wanted.Any(a => Same(a.Name, r.Follower.Name))).ToList();
            foreach (var row in gone) unit.Rows.Remove(row);
            foreach (var account in wanted.Where(a => !unit.Rows.Any(r => Same(r.Follower.Name, a.Name))))
                added.Add(AddAccount(unit, entry, account, login));
            Publish();
        }
        foreach (var row in gone)
        {
            Log.Info($"{row.Follower.Name}: Rithmic no longer lists account {row.AccountId} on {entry.Name}'s login: its row goes.");
            row.Stop.Cancel();
            _ = row.Run.ContinueWith(_ => CloseAsync(row), TaskScheduler.Default).Unwrap();
        }
        foreach (var row in added)
        {
            Log.Info($"{row.Follower.Name}: account {row.AccountId} of {entry.Name}'s login comes in as a row of its own.");
            Run(row);
        }
    }

    /// <summary>The followers a connection of several accounts makes: those no other entry follows and whose names are free.</summary>
    private List<RithmicAccounts.AccountFollower> Rows(FollowerConfig entry)
    {
        var taken = TakenElsewhere(entry);
        return RithmicAccounts.FollowersOf(entry, new HashSet<string>(taken.Keys, StringComparer.OrdinalIgnoreCase))
            .Where(a => a.Primary || !config.Followers.Any(e => !Same(e.Name, entry.Name) && Same(e.Name, a.Name)))
            .ToList();
    }

    /// <summary>Each account of the connection left out, and why.</summary>
    private IEnumerable<string> LeftOut(FollowerConfig entry)
    {
        var taken = TakenElsewhere(entry);
        foreach (var id in RithmicAccounts.IdsOf(entry).Where(id => !Same(id, entry.AccountId.Trim())))
        {
            var derived = RithmicAccounts.DerivedName(entry.Name, id);
            if (taken.TryGetValue(id, out var why))
                yield return $"account {id} is left out of this connection ({why})";
            else if (config.Followers.Any(e => !Same(e.Name, entry.Name) && Same(e.Name, derived)))
                yield return $"account {id} is left out of this connection (its name \"{derived}\" is already taken)";
        }
    }

    /// <summary>Accounts other entries follow, with who follows each.</summary>
    private Dictionary<string, string> TakenElsewhere(FollowerConfig entry)
    {
        var taken = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in config.Followers.Where(e => !Same(e.Name, entry.Name)))
        {
            var account = OwnAccount(e);
            if (account.Length > 0)
                taken.TryAdd(account, Is(e, "ninjatrader")
                    ? $"the NinjaTrader follower \"{e.Name}\" already follows it"
                    : $"\"{e.Name}\" already follows it");
        }
        return taken;
    }

    /// <summary>The account an entry names as its own: a NinjaTrader account, or a Rithmic Account id.</summary>
    private static string OwnAccount(FollowerConfig e) =>
        Is(e, "ninjatrader") ? e.Account.Trim() : Is(e, "rithmic") ? e.AccountId.Trim() : "";

    /// <summary>Whether the entry follows this account, as its own or as one of its connection's.</summary>
    private bool Follows(FollowerConfig e, string account) =>
        Same(OwnAccount(e), account) || (RithmicAccounts.IsMulti(e) && Rows(e).Any(a => Same(a.AccountId, account)));

    // ---- bridge.json ----

    /// <summary>Why the entry itself cannot be saved, or "" when it can.</summary>
    private static string Problem(FollowerConfig f)
    {
        if (!NamePattern.IsMatch(f.Name))
            return $"the name \"{f.Name}\" may hold only letters, digits, spaces and - _ ( ) . (at most 64)";
        if (f.Broker is not ("sim" or "ninjatrader" or "rithmic"))
            return $"the broker must be sim, ninjatrader or rithmic, not \"{f.Broker}\"";
        if (!(f.Multiplier > 0) || double.IsInfinity(f.Multiplier))
            return "the multiplier must be above 0";
        if (f.Broker != "rithmic") return "";
        var accounts = RithmicAccounts.Problem(f.Accounts);
        return accounts.Length > 0 ? accounts : RithmicAccounts.Problem(f.AccountsSeen, false);
    }

    /// <summary>Changes the entries and writes bridge.json; a new list, so no reader sees one half changed.</summary>
    private void Write(Action<List<FollowerConfig>> change)
    {
        var entries = config.Followers.ToList();
        change(entries);
        config.Followers = entries;
        config.Save(path);
    }

    /// <summary>The entry as bridge.json holds it, to tell whether a save changes anything.</summary>
    private static string Text(FollowerConfig f) => JsonSerializer.Serialize(f);

    private static bool IsWebPage(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    private static bool Is(FollowerConfig f, string broker) => Same(f.Broker.Trim(), broker);

    /// <summary>Both are Rithmic entries of the same User ID on the same system.</summary>
    internal static bool SameLogin(FollowerConfig a, FollowerConfig b) =>
        Is(a, "rithmic") && Is(b, "rithmic") && Same(a.User.Trim(), b.User.Trim()) && Same(a.SystemName.Trim(), b.SystemName.Trim());

    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
