/*
 * Checks a follower's Rithmic login before it is saved, and keeps at most one check run current
 * under a lock, so a newer Begin cancels the run it displaces. Each run reports progress through
 * SendStateAsync, which orders that run's messages with its Say semaphore and marks the run Ended
 * on the final message, so any later message is dropped. Saving goes through the injected save
 * callback, and BeginSavingAsync sets Saving so that cancel-style endings can no longer close a
 * run in the middle of a save. Static helpers decide whether to ask for a password and log in, how
 * to step through gateways and systems, and how to set the accounts. A password can be carried for
 * a short time to a later check with the same name, user and system.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace SolviVel;

public sealed partial class ConnectionCheck
{
    private readonly BridgeConfig config;
    private readonly Func<FollowerRoster> roster;
    /// <summary>
    /// Delivers one JSON line to the other side; every state message and directory reply goes
    /// through it.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<bool>> send;
    /// <summary>
    /// Takes the follower name, a step that performs the save and returns an error text, and a step
    /// that receives an error text, which it treats as success when empty (see SaveAsync).
    /// </summary>
    private readonly Func<string, Func<FollowerRoster, Task<string>>, Func<string, Task>, Task> save;
    /// <summary>
    /// The run in progress, which is read and replaced only while holding gate.
    /// </summary>
    private Run? current;
    /// <summary>
    /// A password kept briefly after a check (see Carry and TakeCarried); CancelAll clears it.
    /// </summary>
    private Carried? carried;
    /// <summary>
    /// Parent of each run's Stop token and of directory lookups, and Shutdown cancels it.
    /// </summary>
    private readonly CancellationTokenSource life = new();
    private readonly object gate = new();

    public ConnectionCheck(BridgeConfig config, Func<FollowerRoster> roster, Func<string, CancellationToken, Task<bool>> send, Func<string, Func<FollowerRoster, Task<string>>, Func<string, Task>, Task> save)
    {
        this.config = config; this.roster = roster; this.send = send; this.save = save;
    }

    /// <summary>
    /// Limits WaitForPasswordAsync, and PasswordPoll sets the pause between polls, so 5 minutes at
    /// 250 ms allows about 1200 polls.
    /// </summary>
    public TimeSpan PasswordWait { get; set; } = TimeSpan.FromMinutes(5);
    public TimeSpan PasswordPoll { get; set; } = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Cap on a single directory lookup in SendDirectoryAsync.
    /// </summary>
    public TimeSpan CheckLimit  { get; set; } = TimeSpan.FromSeconds(120);
    public TimeSpan ReplyTimeout { get; set; } = TimeSpan.FromSeconds(15);
    public TimeSpan CarryFor    { get; set; } = TimeSpan.FromMinutes(5);

    public const int MaxSearch = 6;

    private static long gateSince;

    internal static TimeSpan AfterCheckPause = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Check ids must be 1 to 24 ASCII letters or digits; Begin ignores any other id, null
    /// included.
    /// </summary>
    public static readonly Regex IdPattern = new("^[A-Za-z0-9]{1,24}$");

    private static readonly SemaphoreSlim LoginGate = new(1, 1);

    private static volatile string gateHolder = "";

    internal static TimeSpan GateWait = TimeSpan.FromSeconds(150);

    /// <summary>
    /// Tells the current run it was cancelled first, then cancels life, which also cancels every
    /// run's linked Stop token.
    /// </summary>
    public void Shutdown()
    {
        CancelAll("The bridge is stopping.");
        life.Cancel();
    }

    public void Begin(FollowerConfig candidate, string checkId, bool newPassword, string? formPassword = null, bool formBox = false)
    {
        if (!IdPattern.IsMatch(checkId ?? ""))
        {
            Log.Warn($"Connections: a check of \"{candidate.Name}\" came without a usable id; ignored.");
            return;
        }
        var run = new Run(candidate.Name, checkId, life.Token);
        Run? displaced;
        // The swap under the lock leaves only one run current; the displaced run is told it was
        // cancelled, unless it has already begun saving.
        lock (gate) { displaced = current; current = run; }
        if (displaced != null)
            _ = EndAsync(displaced, "cancelled", "A newer check took its place. Nothing was saved by this one.", "", true);
        Log.Info($"Connections: checking \"{candidate.Name}\" ({candidate.User} on {candidate.SystemName}) with Rithmic before saving it.");
        // An empty form password counts as none, but a non-empty one is treated as a new password
        // even when newPassword is false.
        var typedInForm = string.IsNullOrEmpty(formPassword) ? null : formPassword;
        // The check runs in the background, so Begin returns at once.
        _ = Task.Run(() => RunAsync(run, candidate, newPassword || typedInForm != null, typedInForm, formBox));
    }

    public void Cancel(string name, string checkId)
    {
        Run? chosen;
        // Matches the current run by check id alone, so a stale id does nothing.
        lock (gate) chosen = current is { } cur && cur.Id == checkId ? cur : null;
        if (chosen != null)
            _ = EndAsync(chosen, "cancelled", "Cancelled. Nothing was saved.", "", true);
    }

    /// <summary>
    /// Also drops any carried password, even when no run is current.
    /// </summary>
    public void CancelAll(string why)
    {
        Run? taken;
        lock (gate)
        {
            taken = current;
            carried = null;
        }
        if (taken != null)
            _ = EndAsync(taken, "cancelled", why + " Nothing was saved.", "", true);
    }

    /// <summary>
    /// Looks up the systems and gateways for a system name in Rithmic's directory and answers with
    /// one cfg_rithmic_dir message whether or not the lookup succeeded; on failure both lists stay
    /// empty and error holds the reason.
    /// </summary>
    public async Task SendDirectoryAsync(string system)
    {
        system = (system ?? "").Trim();
        var error = "";
        var systems = new List<string>();
        var gateways = new List<string>();
        try
        {
            if (!Uri.TryCreate(config.RithmicEntryUri, UriKind.Absolute, out var entry))
                throw new IOException("rithmicEntryUri in bridge.json is not a valid address");
            // The lookup stops after CheckLimit or on Shutdown; both show up as
            // OperationCanceledException and give the timeout text.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(life.Token);
            limit.CancelAfter(CheckLimit);
            var listing = await Brokers.Rithmic.RithmicDirectory.ListAsync(entry, system, "", limit.Token);
            systems = listing.Systems;
            gateways = listing.Gateways;
        }
        catch (Exception ex)
        {
            error = ex is OperationCanceledException ? "Rithmic's directory did not answer in time" : Brokers.Rithmic.RithmicPlant.Flatten(ex);
        }
        // Lists travel as semicolon-joined text, and Join turns any semicolon inside a name into a
        // comma.
        await send(Brokers.NtBrokerSession.Json(("type", "cfg_rithmic_dir"), ("system", system), ("systems", Join(systems)), ("gateways", Join(gateways)), ("error", error)), CancellationToken.None);
    }

    /// <summary>
    /// The save step first claims the run via BeginSavingAsync; if the run has already ended, it
    /// returns an empty text without calling SaveCheckedAsync, and any EndAsync after that is
    /// dropped. An empty error ends the run as saved; otherwise the run fails with a message that
    /// notes when Rithmic had accepted a typed password, followed by after.
    /// </summary>
    private Task SaveAsync(Run run, FollowerConfig f, string? typed, string savedText, string after = "") =>
        save(f.Name, async (FollowerRoster r) =>
        {
            if (!await BeginSavingAsync(run))
                return "";
            return await r.SaveCheckedAsync(f, typed);
        }, async (string error) =>
        {
            if (error.Length == 0)
                await EndAsync(run, "saved", savedText);
            else
                await EndAsync(run, "failed", (typed != null ? "Rithmic accepted the login, but it was not saved: " : "Not saved: ") + Sentence(error) + (typed != null ? " The password you typed was not kept." : "") + after);
        });

    /// <summary>
    /// Polls Secrets for a password pending under this name and check id, returns null once
    /// PasswordWait has passed, and throws if stop is cancelled during a pause.
    /// </summary>
    private async Task<string> WaitForPasswordAsync(string name, string id, CancellationToken stop)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            var password = Secrets.TakePending(name, id);
            if (password != null)
                return password;
            if (clock.Elapsed >= PasswordWait)
                return null!;
            await Task.Delay(PasswordPoll, stop);
        }
    }

    /// <summary>
    /// A stored password is reused only when the saved follower is a Rithmic one with the same user
    /// and system (trimmed, case-insensitive) and was not refused. Example: same login, stored, not
    /// refused, newPassword false and liveLoggedIn true gives Plan(false, false); with liveLoggedIn
    /// false it gives Plan(false, true). A shared stored password with no reusable one gives
    /// Plan(false, true).
    /// </summary>
    internal static Plan Decide(FollowerConfig? saved, FollowerConfig candidate, bool newPassword, bool hasStored, bool storedRefused, bool liveLoggedIn, bool sharedStored = false)
    {
        var sameLogin = saved != null
            && string.Equals(saved.Broker, "rithmic", StringComparison.OrdinalIgnoreCase)
            && string.Equals(saved.User.Trim(), candidate.User.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(saved.SystemName.Trim(), candidate.SystemName.Trim(), StringComparison.OrdinalIgnoreCase);
        var reused = hasStored && sameLogin && !storedRefused;
        var ask = newPassword || !(reused || sharedStored);
        return new Plan(ask, ask || !reused || !liveLoggedIn);
    }

    internal enum Step { Found, NextGateway, NextSystem, Stop }

    /// <summary>
    /// Accepted or PickAccount ends the search. A refusal moves on to the next system only when it
    /// is fresh, no login was accepted and the words read as an unknown user or system; any other
    /// refusal stops. Any other outcome tries the next gateway unless a login was already sent.
    /// </summary>
    internal static Step SearchStep(Brokers.RithmicSession.CheckOutcome outcome, bool loginSent, bool loginAccepted, bool freshRefusal, string words) => outcome switch
    {
        Brokers.RithmicSession.CheckOutcome.Accepted or Brokers.RithmicSession.CheckOutcome.PickAccount => Step.Found,
        Brokers.RithmicSession.CheckOutcome.Refused => freshRefusal && !loginAccepted && SaysUnknown(words) ? Step.NextSystem : Step.Stop,
        _ => loginSent ? Step.Stop : Step.NextGateway,
    };

    /// <summary>
    /// Substring matching in which any credential word wins: "unknown password" gives false.
    /// Otherwise the text needs both an unknown-phrase and a user, system or account word, so "user
    /// not found" gives true while "not found" alone gives false.
    /// </summary>
    internal static bool SaysUnknown(string words)
    {
        var text = (words ?? "").ToLowerInvariant();
        if (text.Length == 0) return false;

        string[] credentialWords = ["password", "passwd", "lock", "disabled", "expired", "suspend", "permission", "denied", "limit", "session", "attempt", "invalid login", "bad input", "logon failed", "login failed"];
        if (credentialWords.Any(text.Contains))
            return false;

        var unknown = text.Contains("unknown") || text.Contains("not found")
            || text.Contains("does not exist") || text.Contains("no such")
            || text.Contains("not exist") || text.Contains("not recognized")
            || text.Contains("not registered") || text.Contains("not known");
        var about = text.Contains("user") || text.Contains("system") || text.Contains("login id") || text.Contains("account");
        return unknown && about;
    }

    /// <summary>
    /// Splits on anything but a to z, so digits act as separators, and keeps words of three or more
    /// letters that are not generic; "Rithmic 01" yields nothing.
    /// </summary>
    internal static IEnumerable<string> HintWords(string s) => Regex.Split(s.ToLowerInvariant(), "[^a-z]+").Where(x => x.Length >= 3)
        .Where(x => x is not "rithmic" and not "trading" and not "futures" and not "paper" and not "test" and not "prop" and not "llc" and not "inc" and not "the" and not "funded");

    /// <summary>
    /// Lists the other listed systems that share a hint word with the picked system, the name or
    /// the user, in listed order, then appends the two named systems if listed. Example: picked
    /// "Alpha Live", name "alpha1", listed Alpha Live, Alpha Demo, Rithmic 01, Other gives Alpha
    /// Demo, Rithmic 01.
    /// </summary>
    internal static List<string> OtherSystems(string picked, IReadOnlyList<string> listed, string name, string user)
    {
        var hints = new HashSet<string>(HintWords(picked).Concat(HintWords(name)).Concat(HintWords(user)));
        var rest = listed.Where(x => !string.Equals(x, picked, StringComparison.OrdinalIgnoreCase)).ToList();

        var picks = new List<string>(rest.Where(x => HintWords(x).Any(hints.Contains)));
        foreach (var known in new[] { "Rithmic Paper Trading", "Rithmic 01" })
        {
            var found = rest.FirstOrDefault(x => string.Equals(x, known, StringComparison.OrdinalIgnoreCase));
            if (found != null && !picks.Contains(found))
                picks.Add(found);
        }
        return picks;
    }

    private Task<bool> SayAsync(Run run, string state, string text) => SendStateAsync(run, state, text);

    /// <summary>
    /// With unlessSaving, the ending is dropped once saving has begun, so a cancel cannot report
    /// "Nothing was saved" over a save in progress.
    /// </summary>
    private Task<bool> EndAsync(Run run, string state, string text, string accounts = "", bool unlessSaving = false) => SendStateAsync(run, state, text, end: true, accounts, unlessSaving);

    /// <summary>
    /// Runs under the run's Say lock, so it cannot interleave with a state message; it fails if the
    /// run already ended and otherwise sets Saving.
    /// </summary>
    private static async Task<bool> BeginSavingAsync(Run run)
    {
        await run.Say.WaitAsync();
        try
        {
            if (run.Ended)
                return false;
            run.Saving = true;
            return true;
        }
        finally { run.Say.Release(); }
    }

    /// <summary>
    /// Holding Say across the send keeps a run's messages in order and makes the Ended check and
    /// set atomic; after the first ending, each later message returns false without being sent.
    /// </summary>
    private async Task<bool> SendStateAsync(Run run, string state, string text, bool end = false, string accounts = "", bool unlessSaving = false)
    {
        await run.Say.WaitAsync();
        try
        {
            if (run.Ended || (unlessSaving && run.Saving))
                return false;
            if (end)
            {
                run.Ended = true;
                // Ending cancels the run's token so its background work stops; a disposed source
                // is tolerated.
                try { run.Stop.Cancel(); } catch (ObjectDisposedException) { }
                Log.Info($"Connections: {run.Name}: {state}: {text}");
            }
            // Uses CancellationToken.None so the message still goes out while the run or the
            // bridge is stopping.
            await send(Brokers.NtBrokerSession.Json(("type", "cfg_check_state"), ("name", run.Name), ("check", run.Id), ("state", state), ("text", text), ("accounts", accounts)), CancellationToken.None);
            return true;
        }
        finally { run.Say.Release(); }
    }

    /// <summary>
    /// Returns a message when the account id does not fit the listed accounts, and empty otherwise.
    /// With oneOnly, an empty id on a login with several accounts asks for a pick. Example: listed
    /// A and B, id C, several true gives the "not on this login" text with the All accounts hint.
    /// </summary>
    private static string AccountChoice(string accountId, IReadOnlyList<string> listed, bool several, bool oneOnly = false, bool automatic = false, string ownSaved = "")
    {
        if (oneOnly && accountId.Length == 0 && listed.Count > 1)
            return $"This login has {listed.Count} accounts ({string.Join(", ", listed)}): pick one in Account id and press Refresh.";
        if (listed.Count == 0 || accountId.Length == 0)
            return "";
        if (automatic && string.Equals(accountId, ownSaved, StringComparison.Ordinal))
            return "";
        if (!listed.Contains(accountId))
            return $"Account \"{accountId}\" is not on this login. It has: {string.Join(", ", listed)}. Pick one in Account id{(several ? " (or leave it empty with All accounts)" : "")} and press Refresh.";
        return "";
    }

    /// <summary>
    /// Returns whether the follower copies to several accounts. When automatic, a shared login or
    /// OneAccount on the fitted accounts clears the multi settings unless stayAll; otherwise
    /// Accounts becomes "all". When manual, an existing multi selection other than "all" is kept,
    /// the seen list is refreshed, and RowsWithoutAccountIds stays as it is.
    /// </summary>
    internal static bool ChooseAccounts(FollowerConfig f, IReadOnlyList<string> listed, bool several, bool oneOnly = false, bool automatic = false, bool shared = false, bool stayAll = false)
    {
        if (automatic)
        {
            var found = Brokers.RithmicAccounts.Fit(listed).Accounts;
            if (!stayAll && (shared || Brokers.RithmicAccounts.OneAccount(f.AccountId, found)))
            {
                f.Accounts = null;
                f.AccountsSeen = "";
                f.RowsWithoutAccountIds = false;
                return false;
            }
            f.Accounts = "all";
            f.AccountsSeen = Brokers.RithmicAccounts.Join(found);
            return true;
        }
        if (several || (!oneOnly && f.AccountId.Trim().Length == 0 && listed.Count > 1))
        {
            if (!Brokers.RithmicAccounts.IsMulti(f) || Brokers.RithmicAccounts.Parse(f.Accounts).all)
                f.Accounts = "all";
            f.AccountsSeen = Brokers.RithmicAccounts.Join(listed);
            return true;
        }
        f.Accounts = null;
        f.AccountsSeen = "";
        return false;
    }

    /// <summary>
    /// Builds the text on how a multi-account follower's accounts appear, and warns when its own id
    /// is no longer listed.
    /// </summary>
    private static string SeveralSaved(FollowerConfig f, IReadOnlyList<string> listed)
    {
        var id = f.AccountId.Trim();
        var unavailable = f.RowsWithoutAccountIds
            ? $", shown as unavailable: Rithmic's position rows on this login came without account ids, so {(id.Length > 0 ? "its login is for " + id + " alone" : "it does not log in")}."
            : ", not ticked: tick the ones to copy.";
        if (id.Length > 0 && !listed.Contains(id))
            return $"{f.Name} keeps {id} as its account that copies, but Rithmic does not list {id} on this login now: it shows as unavailable (nothing is " +
                   $"sent to it) until Rithmic lists it again; every other account is a row of its own in the Copier{unavailable}";
        return id.Length > 0
            ? $"{f.Name} copies to {id} as before; every other account is a row of its own in the Copier{unavailable}"
            : $"each account is a row in the Copier{unavailable}";
    }

    /// <summary>
    /// Holds one password at a time, and a newer carry replaces the older one.
    /// </summary>
    private void Carry(FollowerConfig f, string password)
    {
        lock (gate)
            carried = new Carried { Name = f.Name, User = f.User, System = f.SystemName, Password = password, At = DateTime.UtcNow };
    }

    /// <summary>
    /// Clears the carried password whether or not it matches, so it is used at most once; it is
    /// returned only for the same name, user and system (case-insensitive) within CarryFor.
    /// </summary>
    private string? TakeCarried(FollowerConfig f)
    {
        lock (gate)
        {
            var c = carried;
            carried = null;
            return c is not null && string.Equals(c.Name, f.Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(c.User, f.User, StringComparison.OrdinalIgnoreCase)
                && string.Equals(c.System, f.SystemName, StringComparison.OrdinalIgnoreCase)
                && DateTime.UtcNow - c.At < CarryFor
                    ? c.Password
                    : null;
        }
    }

    /// <summary>
    /// ("S", "") gives "S", and ("S", "G") gives "S, G".
    /// </summary>
    private static string Place((string System, string Gateway) at) => at.Gateway.Length > 0 ? at.System + ", " + at.Gateway : at.System;

    private static FollowerConfig Named(FollowerConfig f, string name)
    {
        var copy = f.Clone();
        copy.Name = name;
        return copy;
    }

    private static string Join(IEnumerable<string> items) => string.Join(";", items.Select(x => x.Replace(";", ",")));

    /// <summary>
    /// "bad gateway" becomes "Bad gateway."; text already ending in ".", "!" or "?" only has its
    /// first letter raised, and blank text gives empty.
    /// </summary>
    private static string Sentence(string text)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0)
            return "";
        text = char.ToUpperInvariant(text[0]) + text[1..];
        return text.EndsWith('.') || text.EndsWith('!') || text.EndsWith('?') ? text : text + ".";
    }

    /// <summary>
    /// 90 s gives "1.5 minutes", 60 s gives "1 minute" and 30 s gives "30 seconds"; within 0.05
    /// minute of one the unit is singular.
    /// </summary>
    private static string Said(TimeSpan t) => t.TotalMinutes >= 1
        ? $"{t.TotalMinutes:0.#} minute{(Math.Abs(t.TotalMinutes - 1) < 0.05 ? "" : "s")}"
        : $"{t.TotalSeconds:0.#} seconds";

    /// <summary>
    /// Ended and Saving are read and written only while holding Say.
    /// </summary>
    private sealed class Run
    {
        public readonly string Name;
        public readonly string Id;
        public readonly CancellationTokenSource Stop;
        public readonly SemaphoreSlim Say = new(1, 1);
        public bool Ended;
        public bool Saving;

        public Run(string name, string id, CancellationToken life)
        {
            Name = name;
            Id = id;
            Stop = CancellationTokenSource.CreateLinkedTokenSource(life);
        }
    }

    private sealed class Carried
    {
        public string Name = "", User = "", System = "", Password = "";
        public DateTime At;
    }

    internal readonly record struct Plan(bool AskPassword, bool Login);
}
