/*
 * Runs three self-test scenarios against an in-process mock Rithmic server and reports each named
 * result to the caller's check callback. RunAsync starts the mock, clears the RithmicDirectory
 * cache, sets its missing-recheck interval to zero and copies every log line into a queue. It then
 * runs the scenarios in order, all sharing that mock and queue, and restores everything in
 * finally. SiblingsAsync drives a whole bridge (config file, roster, copy engine).
 * LateSnapshotAsync and SilentAccountAsync build a RithmicLogin with one RithmicSession view per
 * account. Every wait polls a condition through Until, with a timeout, instead of awaiting events.
 */
namespace SolviVel;

using System.Collections.Concurrent;
using System.Diagnostics;
using SolviVel.Brokers;
using SolviVel.Brokers.Rithmic;

// Self-tests for holding several accounts of one Rithmic login.
public static class SelfTestRithmicMultiReview
{
    // An entry of one account may turn into All accounts while entries of one account on the same
    // login already follow it or follow NinjaTrader: only the accounts left out are said, and a new
    // entry still may not take one of them. Then a late snapshot of one account still keeps its
    // own PnL login, and rows that name no account are read on the connection's own account alone.
    // Then a read-only account whose order or position subscription Rithmic never answers is
    // marked unavailable on its own, with its retries spaced apart.
    public static async Task RunAsync(Action<string, bool> check)
    {
        // await using disposes the mock even when a scenario throws. Users, accounts and positions
        // one scenario adds stay in the mock for the next, so each scenario uses login names of
        // its own.
        await using var mock = new SelfTestRithmic.MockRithmic();
        mock.Start();
        // Clears what the directory holds before any login is made; it is cleared again in finally
        // so the next test starts empty too.
        RithmicDirectory.Forget();
        var keepRecheck = RithmicDirectory.RecheckMissing;
        // The setting is static, so the old value is kept here and restored in finally. Otherwise
        // later tests would run with a zero interval.
        RithmicDirectory.RecheckMissing = TimeSpan.Zero;
        var logged = new ConcurrentQueue<string>();
        var tapBefore = Log.Tap;
        // The new tap still passes each line on to the previous one, so other listeners keep
        // working. The queue gives Logged every line written during all three scenarios.
        Log.Tap = line => { logged.Enqueue(line); tapBefore?.Invoke(line); };
        try
        {
            // A crash in one scenario skips the rest and is reported as a single failed check by
            // the catch below.
            await SiblingsAsync(check, mock, logged);
            await LateSnapshotAsync(check, mock, logged);
            await SilentAccountAsync(check, mock);
        }
        catch (Exception e) { check("multi review self-test crashed: " + e, false); }
        finally
        {
            // Static state is restored in finally so it is put back even after a crash.
            Log.Tap = tapBefore;
            RithmicSession.ForgetRefusedForTest();
            RithmicDirectory.RecheckMissing = keepRecheck;
            RithmicDirectory.Forget();
        }
    }

    /// <summary>
    /// The only scenario that goes through FollowerRoster and CopyEngine. Conversion to All
    /// accounts, saves, candidate checks, a forced logout and a copied trade all pass the roster's
    /// own rules here, not a session alone.
    /// </summary>
    private static async Task SiblingsAsync(Action<string, bool> check, SelfTestRithmic.MockRithmic mock,
        ConcurrentQueue<string> logged)
    {
        // Six accounts on one login; the entry is SIB1.
        mock.Users["msib"] = new[] { "sib-pass" };
        // Each account has a role. SIB1 is P's own account; SIB2 and SIB3 have entries of their
        // own; SIB4 is the NinjaTrader follower N-4's; SIB5's derived name is taken by a
        // NinjaTrader entry. That leaves SIB6 as the only account P's conversion can bring in.
        mock.AccountsOf["msib"] = new[] { "SIB1", "SIB2", "SIB3", "SIB4", "SIB5", "SIB6" };
        // S-1 sits on its own login with one account and names no Account id.
        mock.Users["msolo"] = new[] { "solo-pass" };
        mock.AccountsOf["msolo"] = new[] { "SOLO1" };
        // Only the Rithmic entries read a password from the environment; the NinjaTrader entries
        // need none.
        var rithmic = new[] { "P", "P SIB2", "P-3", "S-1" };
        // Every variable set here is set back to null in finally.
        foreach (var n in rithmic) Environment.SetEnvironmentVariable(Secrets.EnvName(n),
            n == "S-1" ? "solo-pass" : "sib-pass");
        // An 8-character random suffix keeps repeated or overlapping runs from sharing a
        // directory.
        var dir = Path.Combine(Path.GetTempPath(), "QuataroMultiReview-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "bridge.json");
        // "P SIB2" has the name P's own account SIB2 would get, and the NinjaTrader follower
        // "P SIB5" that of SIB5.
        File.WriteAllText(path, """
        {
          "pipeName": "unused",
          "parityGraceSeconds": 0,
          "followers": [
            { "name": "P", "broker": "rithmic", "enabled": true, "multiplier": 1.0, "user": "msib", "system": "Rithmic Test", "accountId": "SIB1" },
            { "name": "P SIB2", "broker": "rithmic", "enabled": true, "multiplier": 1.0, "user": "msib", "system": "Rithmic Test", "accountId": "SIB2" },
            { "name": "P-3", "broker": "rithmic", "enabled": true, "multiplier": 1.0, "user": "msib", "system": "Rithmic Test", "accountId": "SIB3" },
            { "name": "N-4", "broker": "ninjatrader", "enabled": false, "multiplier": 1.0, "account": "SIB4" },
            { "name": "P SIB5", "broker": "ninjatrader", "enabled": false, "multiplier": 1.0, "account": "Sim-5" },
            { "name": "S-1", "broker": "rithmic", "enabled": true, "multiplier": 1.0, "user": "msolo", "system": "Rithmic Test" },
            { "name": "N-S", "broker": "ninjatrader", "enabled": true, "multiplier": 1.0, "account": "SOLO1" }
          ]
        }
        """);

        using var cts = new CancellationTokenSource();
        var config = BridgeConfig.Load(path);
        // Points every Rithmic entry of the loaded config at the mock instead of a real server.
        config.RithmicEntryUri = mock.Uri;
        var wire = new BridgeWire();
        var roster = new FollowerRoster(config, path, new RequestMeter(warnPerHour: 0), wire, cts.Token);
        var engine = new CopyEngine(config, () => roster.Followers, wire) { Roster = roster };
        // Subscribed before StartEnabled, so the engine hears about every follower the roster
        // starts.
        roster.Started += engine.OnFollowerStarted;
        // Both loops run until cts is cancelled; finally waits for them at most 2 s.
        var run = engine.RunAsync(cts.Token);
        var parity = engine.RunParityAsync(cts.Token);
        // The three entries on login msib. S-1 is waited for with them below but is on its own
        // login.
        var mine = new[] { "P", "P SIB2", "P-3" };

        try
        {
            roster.StartEnabled();
            // Up to 15 s for the four Rithmic entries to connect and know their positions. The
            // NinjaTrader entries are not RithmicSessions, so Link would give null for them.
            var up = await Until(() => mine.Append("S-1").All(n => Link(n) is { IsConnected: true, PositionsKnown: true }), 15000);

            // P's entry turns into All accounts: accounts already followed by another entry, or
            // whose derived name is already taken, are left out and said.
            var saved = roster.Saved("P");
            // Changes go into a clone, so the saved entry stays as it was unless SaveCheckedAsync
            // accepts it.
            var converted = saved.Clone();
            converted.Accounts = "all";
            // Marks all six accounts as already seen, semicolon-separated.
            converted.AccountsSeen = "SIB1;SIB2;SIB3;SIB4;SIB5;SIB6";
            // An empty string means accepted; any other result is a refusal message, which later
            // checks test with Contains.
            var conversion = await roster.SaveCheckedAsync(converted);
            var bothUp = await Until(() =>
                Link("P") is { IsConnected: true, PositionsKnown: true } && Link("P SIB6") is { IsConnected: true }, 15000);
            // Only P SIB6 is expected as a line, since every other account of the login is left
            // out or is P's own.
            var lines = roster.AccountLines().ToList();
            // Follower("P SIB4") == null shows SIB4 got no derived follower.
            check("multi review: an entry of one account (P on SIB1) turned into All accounts beside entries of one account on the same login (\"P SIB2\", P-3) and NinjaTrader followers (N-4 on SIB4, one named \"P SIB5\") is accepted and brings in only SIB6 besides its own; each account left out is said, SIB4 as the NinjaTrader follower's (it was brought in and blocked)",
                up && conversion == "" && bothUp && lines.Count == 1 && lines[0].Name == "P SIB6"
                && Follower("P SIB4") == null
                && Logged("account SIB2 is left out of this connection (\"P SIB2\" already follows it)")
                && Logged("account SIB3 is left out of this connection (\"P-3\" already follows it)")
                && Logged("account SIB4 is left out of this connection (the NinjaTrader follower \"N-4\" already follows it)")
                && Logged("account SIB5 is left out of this connection (its name \"P SIB5\" is already taken)"));
            // ConnectionOf gives the connection an entry belongs to: the two look-alike names map
            // to themselves, only P SIB6 maps to P.
            check("multi review ORD-1/L2/F2: an entry's own name is never taken for an account of a connection: \"P SIB2\" (Rithmic) and \"P SIB5\" (NinjaTrader) are themselves; \"P SIB6\" is P's",
                roster.ConnectionOf("P SIB2") == "P SIB2" && roster.ConnectionOf("P SIB5") == "P SIB5"
                && roster.ConnectionOf("P SIB6") == "P");

            // With P on All accounts an entry may change flat — a new multiplier, switched off and
            // on, and the NinjaTrader follower switched on — and it stays as it was besides that change.
            var saveResults = new List<string>();
            // ChangeAsync clones the saved entry, applies the change and saves it with SaveAsync.
            // Each call must return "".
            saveResults.Add(await ChangeAsync("P-3", c => c.Multiplier = 2));
            saveResults.Add(await ChangeAsync("P-3", c => c.Enabled = false));
            // Puts the multiplier back to 1, which the check below expects for P-3.
            saveResults.Add(await ChangeAsync("P-3", c => { c.Enabled = true; c.Multiplier = 1; }));
            saveResults.Add(await ChangeAsync("P SIB2", c => c.Enabled = false));
            saveResults.Add(await ChangeAsync("P SIB2", c => c.Enabled = true));
            saveResults.Add(await ChangeAsync("N-4", c => c.Multiplier = 2));
            saveResults.Add(await ChangeAsync("N-4", c => c.Enabled = true));
            // N-4 ends switched off with multiplier 2, which is what the check reads back.
            saveResults.Add(await ChangeAsync("N-4", c => c.Enabled = false));
            saveResults.Add(await ChangeAsync("P SIB5", c => c.Multiplier = 2));
            check("multi review ORD-2/L1/F1/L2/F2: after P went to All accounts each of them, flat, still saves as itself: a new multiplier, switched off and on (Connections, or a grid tick), the NinjaTrader follower switched on",
                saveResults.All(s => s == "") && roster.Saved("P-3") is { Enabled: true, Multiplier: 1, AccountId: "SIB3" }
                && roster.Saved("P SIB2") is { Enabled: true } && roster.Saved("N-4") is { Enabled: false, Multiplier: 2 }
                && roster.Saved("P SIB5") is { Multiplier: 2 }
                && roster.CheckCandidate(roster.Saved("P SIB2")!.Clone()) == ""
                && roster.CheckCandidate(roster.Saved("P-3")!.Clone()) == "");

            // Only checked, never saved: P-3 moved onto SIB6, which P now brings in, must be
            // refused.
            var moved = roster.Saved("P-3").Clone();
            moved.AccountId = "SIB6";
            check("multi review: D1 still refuses an entry on an account P does bring in (SIB6): a new one of one account, a NinjaTrader one, P-3 moving there; and a NEW entry may not take an account follower's name, brought in or left out",
                roster.CheckCandidate(new FollowerConfig { Name = "P-6", Broker = "rithmic", User = "msib", SystemName = "Rithmic Test", AccountId = "SIB6" })
                    .Contains("account SIB6 is already followed by \"P\"")
                && roster.CheckCandidate(new FollowerConfig { Name = "N-6", Broker = "ninjatrader", Account = "SIB6" })
                    .Contains("already followed through the Rithmic login \"P\"")
                && roster.CheckCandidate(moved).Contains("account SIB6 is already followed by \"P\"")
                && roster.CheckCandidate(new FollowerConfig { Name = "P SIB6", Broker = "sim" })
                    .Contains("is the name of an account of the Rithmic connection \"P\"")
                && roster.CheckCandidate(new FollowerConfig { Name = "P SIB3", Broker = "sim" })
                    .Contains("is the name of an account of the Rithmic connection \"P\""));

            var second = roster.Saved("P-3").Clone();
            second.Accounts = "all";
            second.AccountsSeen = "SIB1;SIB2;SIB3;SIB4;SIB5;SIB6";
            // A second conversion on the same login while P already is its connection. Expected to
            // be refused and to leave P-3 on SIB3.
            var refused = await roster.SaveCheckedAsync(second);
            check("multi review: a second entry of one account on that login turned into All accounts while P already is a connection is refused (one login, one connection: two would each leave the other's accounts out); P-3 stays one account",
                refused.Contains("is already the connection \"P\"")
                && roster.Saved("P-3") is { Accounts: null, AccountId: "SIB3" });

            // Everything below needs P to hold a copied trade, which comes by the normal path: one
            // leader flip, filled in both accounts.
            engine.Post(new LeaderMessage { Type = "hello", App = "selftest", Session = "multireview00000",
                Leader = "Sim101", Armed = true });
            // hello then snap_end from the leader; the wait below needs each entry usable and
            // reconciled at least once before any position is sent.
            engine.Post(new LeaderMessage { Type = "snap_end" });
            await Until(() => mine.All(n => Follower(n) is { Usable: true, ReconciledGeneration: >= 1 }), 15000);
            // Leader(1) is a long of one; the followers are expected to hold it as NQZ6.
            engine.Post(Leader(1));
            // copied needs all three entries to hold 1 with no order in flight, and the mock's
            // real positions on SIB1 and SIB2 both at 1.
            var copied = await Until(() => mine.All(n => Follower(n) is { } x &&
                x.Holding("NQZ6") == 1 && !x.HasOrdersInFlight)
                && mock.RealPosition("NQZ6", "SIB1") == 1 && mock.RealPosition("NQZ6", "SIB2") == 1, 10000);

            // The run-time block remains as a backstop: an entry of one account with no Account id
            // whose account is also a NinjaTrader follower's is blocked.
            var sharedAccount = await Until(() =>
            {
                // S-1 names no Account id, so its account comes from the login's only account,
                // SOLO1, which N-S also follows.
                var s1 = Link("S-1");
                return s1 is { Blocked: true } && s1.StatusNote.Contains("also the NinjaTrader follower N-S");
            }, 5000);
            // The mock's real positions show nothing reached SOLO1 or SIB6 from the copied trade.
            check("multi review: the run-time block stays as a backstop: an entry of one account with no Account id (S-1, its login's only account SOLO1) that is also the NinjaTrader follower N-S's account is blocked and sent nothing",
                sharedAccount
                && mock.RealPosition("NQZ6", "SOLO1") == 0 && mock.RealPosition("NQZ6", "SIB6") == 0);
            // The count before the forced logout; after Connect it must be exactly one more, so a
            // single login was made.
            var loginsBefore = mock.LoginsOf("msib", infra: 2);
            // Logs out every session of msib at once, so all three entries are expected to show
            // ForcedOut and be disconnected.
            await mock.ForceLogoutAsync("msib");
            var allOut = await Until(() => mine.All(n => Link(n) is { ForcedOut: true, IsConnected: false }), 5000);
            // Remove is tried while P SIB2 still holds the copied trade and is expected to be
            // refused.
            var removeHeld = await roster.RemoveAsync("P SIB2");
            // Connect on P SIB2 must return "" and log that entry in, while P stays ForcedOut.
            var connected = await roster.ConnectAsync("P SIB2");
            var recovered = await Until(() => Link("P SIB2") is { IsConnected: true, PositionsKnown: true, ForcedOut: false }, 15000);
            check("multi review ORD-1: Rithmic logs every session of the login out; Connect on \"P SIB2\" (one account, holding a copied trade) logs \"P SIB2\" itself in again with its count kept, and leaves P out (it logged P in instead and left \"P SIB2\" out)",
                copied && allOut && connected == "" && recovered
                && Link("P")!.ForcedOut && Follower("P SIB2")!.Holding("NQZ6") == 1
                && mock.LoginsOf("msib", infra: 2) == loginsBefore + 1);
            check("multi review ORD-1: Remove on it while it holds that trade is refused for that reason, as for any follower (it said it was an account of P)",
                removeHeld.Contains("P SIB2 holds a position copied by the bridge") && roster.Saved("P SIB2") != null);

            // The leader goes flat; the exit has to reach SIB2 over its new session.
            engine.Post(Leader(0));
            check("multi review ORD-1: ...and the leader's exit reaches SIB2",
                await Until(() => mock.RealPosition("NQZ6", "SIB2") == 0
                    && Follower("P SIB2")!.Holding("NQZ6") == 0, 10000));
        }
        finally
        {
            // Cancel first so both engine loops end, then wait at most 2 s and ignore their
            // errors. Then stop the followers, clear the environment variables and delete the
            // temporary directory.
            cts.Cancel();
            try { await Task.WhenAll(run, parity).WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
            await roster.StopAllAsync();
            foreach (var n in rithmic) Environment.SetEnvironmentVariable(Secrets.EnvName(n), null);
            try { Directory.Delete(dir, recursive: true); } catch { }
        }

        // These local functions read roster.Followers at each call, so every poll in Until sees
        // the current list.
        Follower? Follower(string name) => roster.Followers.FirstOrDefault(x => x.Name == name);

        // Null both when no follower has that name and when its broker is not a RithmicSession.
        RithmicSession? Link(string name) => Follower(name)?.Broker as RithmicSession;

        // Substring match over every line tapped since RunAsync began, not just lines from this
        // scenario.
        bool Logged(string text) => logged.Any(l => l.Contains(text));

        // Goes through SaveAsync rather than SaveCheckedAsync and returns its result string
        // unchanged.
        async Task<string> ChangeAsync(string name, Action<FollowerConfig> change)
        {
            var changed = roster.Saved(name).Clone();
            change(changed);
            return await roster.SaveAsync(changed);
        }
    }

    // Rows without account ids on a login of several accounts are read on the connection's own
    // account alone; a late snapshot on a login of one account keeps its PnL connection.
    private static async Task LateSnapshotAsync(Action<string, bool> check, SelfTestRithmic.MockRithmic mock,
        ConcurrentQueue<string> logged)
    {
        // Three accounts on one login; only LATE2 holds a position (2).
        mock.Users["mlate"] = new[] { "late-pass" };
        mock.AccountsOf["mlate"] = new[] { "LATE1", "LATE2", "LATE3" };
        mock.SetRealPosition("NQZ6", 2, "LATE2");
        // A separate login with one account, ONE1, holding 1; it uses the same password.
        mock.Users["mlate1"] = new[] { "late-pass" };
        mock.AccountsOf["mlate1"] = new[] { "ONE1" };
        mock.SetRealPosition("NQZ6", 1, "ONE1");
        // Only R-ONE reads its password from the environment; the R-LATE login gets it from the
        // lambda below.
        Environment.SetEnvironmentVariable(Secrets.EnvName("R-ONE"), "late-pass");
        var bridge = new BridgeConfig { RithmicEntryUri = mock.Uri };
        var entry = new FollowerConfig { Name = "R-LATE", Broker = "rithmic", User = "mlate", SystemName = "Rithmic Test",
            AccountId = "LATE1", Accounts = "all", AccountsSeen = "LATE1;LATE2;LATE3" };
        var login = new RithmicLogin(entry, bridge, () => "late-pass", RithmicLogin.Mode.Multi, false, false);
        // LATE1 is the entry's own account; LATE2 is not read-only but is not the own account;
        // LATE3 is read-only.
        var v1 = View(login, entry, "LATE1", readOnly: false);
        var v2 = View(login, entry, "LATE2", readOnly: false);
        var v3 = View(login, entry, "LATE3", readOnly: true);
        // From here the mock sends snapshot rows with no account id; finally turns this off for
        // the next scenario.
        mock.SnapshotRowsWithoutAccount = true;
        using var cts = new CancellationTokenSource();
        var ct = cts.Token;
        try
        {
            // Connecting v1 brings up the shared login; v2 and v3 are never connected directly.
            await v1.ConnectAsync(ct);
            // Compared with ==, so the note must match this text exactly.
            const string noAccount = "Rithmic does not say which account its rows are about, so this account cannot be shown safely";
            var narrowed = await Until(() => v1.IsConnected && v1.PositionsKnown
                && v2.StatusNote == noAccount && v3.StatusNote == noAccount, 15000);
            check("multi review B (Step 2): rows without account ids on a login of several: it narrows to the connection's own account (LATE1); LATE2, though it may trade elsewhere, is parked like LATE3 (shown unavailable, takes no order), so no row is ever taken for another account's",
                narrowed && !v2.ReadOnly && !v2.IsConnected && !v3.IsConnected && v1.IsConnected);

            // A plain session with no Accounts, so this is the single-account case.
            await using var one = new RithmicSession(new FollowerConfig { Name = "R-ONE", Broker = "rithmic", User = "mlate1",
                SystemName = "Rithmic Test" }, bridge, null);
            await one.ConnectAsync(ct);
            var oneUp = await Until(() => one.IsConnected && one.PositionsKnown, 10000);
            // The count before the late snapshot; afterwards it must be unchanged, so no new login
            // of that kind was made.
            var onePnl = mock.LoginsOf("mlate1", 4);
            // The 400 ms reply timeout is shorter than the 1200 ms snapshot delay set next. The
            // exit order's re-read therefore runs out, and Refusal returns a message containing
            // "could not be re-read".
            one.ReplyTimeout = TimeSpan.FromMilliseconds(400);
            mock.SnapshotDelayFor["ONE1"] = 1200;
            var oneLate = await Refusal(() => one.PlaceAsync(Order("SP:t:one", Side.Sell, 1, exit: true), ct));
            mock.SnapshotDelayFor.TryRemove("ONE1", out _);
            // The delay is gone and the timeout back at 5 s, so the next re-read can finish and
            // PositionsKnown turn true.
            one.ReplyTimeout = TimeSpan.FromSeconds(5);
            var reread = await Until(() => one.PositionsKnown, 10000);
            check("multi review B: one account (no \"accounts\", as before 14 Oct 2026): a late snapshot keeps its PnL connection, and the position is read again on it",
                oneUp && oneLate.Contains("could not be re-read") && reread
                && mock.LoginsOf("mlate1", 4) == onePnl && one.Positions().GetValueOrDefault("NQZ6") == 1);
        }
        finally
        {
            // Views are disposed before the login they share.
            mock.SnapshotRowsWithoutAccount = false;
            cts.Cancel();
            foreach (var v in new[] { v1, v2, v3 }) await v.DisposeAsync();
            await login.DisposeAsync();
            Environment.SetEnvironmentVariable(Secrets.EnvName("R-ONE"), null);
        }
    }

    // A read-only account whose order or position subscription Rithmic never answers is marked
    // unavailable on its own, asked again later, and asked again at the next reconnect.
    private static async Task SilentAccountAsync(Action<string, bool> check, SelfTestRithmic.MockRithmic mock)
    {
        // SIL1 copies; SIL2 (read-only, holding 1) and SIL3 (read-only) are the accounts that will
        // go silent.
        mock.Users["msil"] = new[] { "sil-pass" };
        mock.AccountsOf["msil"] = new[] { "SIL1", "SIL2", "SIL3" };
        mock.SetRealPosition("NQZ6", 1, "SIL2");
        var bridge = new BridgeConfig { RithmicEntryUri = mock.Uri };
        var entry = new FollowerConfig { Name = "R-SIL", Broker = "rithmic", User = "msil", SystemName = "Rithmic Test",
            AccountId = "SIL1", Accounts = "all", AccountsSeen = "SIL1;SIL2;SIL3" };
        // One-second reply timeout and retry, so silences are found and retried within the test's
        // waits.
        var login = new RithmicLogin(entry, bridge, () => "sil-pass", RithmicLogin.Mode.Multi, false, false)
        {
            ReplyTimeout = TimeSpan.FromSeconds(1),
            UnavailableRetry = TimeSpan.FromSeconds(1)
        };
        var v1 = View(login, entry, "SIL1", readOnly: false);
        var v2 = View(login, entry, "SIL2", readOnly: true);
        var v3 = View(login, entry, "SIL3", readOnly: true);
        // The mock never answers SIL3's order-update subscription.
        mock.SilentOrderUpdatesFor["SIL3"] = true;
        using var cts = new CancellationTokenSource();
        try
        {
            await v1.ConnectAsync(cts.Token);
            var up = await Until(() => v1.IsConnected && v1.PositionsKnown && v2.IsConnected
                && v3.StatusNote.Contains("did not answer this account's order-update subscription"), 10000);
            // 2.5 s lets the 1 s retry go round about twice. The order login count must still be 1
            // and SIL3 subscribed once.
            await Task.Delay(2500);
            check("multi review D: a read-only account whose order updates Rithmic never answers (SIL3) is marked alone: the login is up, the account that copies (SIL1) and SIL2 are usable, on ONE order login (it failed the whole login, again and again)",
                up && v1.IsConnected && v1.PositionsKnown && v2.IsConnected && !v3.IsConnected && mock.LoginsOf("msil", 2) == 1);
            check("multi review D: ...its order updates are not asked again on that session, however often the retry goes round (a late yes would bring its order news twice)",
                mock.OrderSubscriptionsOf("SIL3") == 1);

            // The count before the PnL connection is dropped, with SIL2's position updates now
            // unanswered.
            var pnl = mock.LoginsOf("msil", 4);
            mock.SilentPnlUpdatesFor["SIL2"] = true;
            mock.DropPnl();
            var pnlBack = await Until(() => mock.LoginsOf("msil", 4) > pnl && v1.PositionsKnown
                && v2.StatusNote.Contains("position-update subscription"), 15000);
            // A further 2 s, so a login that kept failing would show as more than one extra PnL
            // login.
            await Task.Delay(2000);
            check("multi review D: a read-only account whose position updates Rithmic never answers (SIL2) is marked alone too: ONE PnL login brings the copying account's positions back (the PnL connection failed again and again, its positions unknown)",
                pnlBack && v1.PositionsKnown && !v2.IsConnected && mock.LoginsOf("msil", 4) == pnl + 1 && mock.LoginsOf("msil", 2) == 1);
            // Once SIL2 is answered again, the 1 s retry must bring it back with no new PnL login.
            mock.SilentPnlUpdatesFor.TryRemove("SIL2", out _);
            check("multi review D: ...once Rithmic answers for it again it is asked again by itself (every 60 s; 1 s here) and usable, with no new login",
                await Until(() => v2.IsConnected && v2.PositionsKnown && v2.Positions().GetValueOrDefault("NQZ6") == 1, 8000)
                && mock.LoginsOf("msil", 4) == pnl + 1);

            // Raised to 30 s, so SIL2 is not asked again during the part below.
            login.UnavailableRetry = TimeSpan.FromSeconds(30);
            await Task.Delay(1500);
            pnl = mock.LoginsOf("msil", 4);
            // A 4000 ms snapshot delay is longer than the 1 s reply timeout, so SIL2's snapshot
            // goes unanswered.
            mock.SnapshotDelayFor["SIL2"] = 4000;
            mock.DropPnl();
            // Expects two more PnL logins: the one closed by the unanswered snapshot and the next,
            // which leaves SIL2 out.
            var kept = await Until(() => mock.LoginsOf("msil", 4) >= pnl + 2 && v1.PositionsKnown
                && v2.StatusNote.Contains("position snapshot"), 25000);
            // 3 s more, so a third login would have shown before the count is checked.
            await Task.Delay(3000);
            check("multi review B/D: a read-only account whose position snapshot Rithmic leaves unanswered (SIL2) closes that PnL connection once; the next PnL login leaves it out (asked again later), so the copying account's positions are known again and stay known",
                kept && v1.PositionsKnown && !v2.IsConnected && mock.LoginsOf("msil", 4) == pnl + 2);

            mock.SnapshotDelayFor.TryRemove("SIL2", out _);
            mock.SilentOrderUpdatesFor.TryRemove("SIL3", out _);
            var orderLogins = mock.LoginsOf("msil", 2);
            // Every silence and delay is cleared first, then all connections are dropped. The new
            // order session must ask both accounts again, so SIL3 ends with two order
            // subscriptions.
            mock.DropAll();
            check("multi review D: ...and at the next reconnect (a new order session) both are asked again: every account usable",
                await Until(() => mock.LoginsOf("msil", 2) > orderLogins
                    && new[] { v1, v2, v3 }.All(v => v.IsConnected && v.PositionsKnown), 25000)
                && v2.Positions().GetValueOrDefault("NQZ6") == 1 && mock.OrderSubscriptionsOf("SIL3") == 2);
        }
        finally
        {
            // The dictionaries are cleared whole, so no setting from this scenario stays in the
            // shared mock.
            mock.SilentOrderUpdatesFor.Clear();
            mock.SilentPnlUpdatesFor.Clear();
            mock.SnapshotDelayFor.Clear();
            cts.Cancel();
            foreach (var v in new[] { v1, v2, v3 }) await v.DisposeAsync();
            await login.DisposeAsync();
        }
    }

    /// <summary>
    /// Builds one account's session on the shared login. The entry's own account keeps the entry's
    /// name, any other gets RithmicAccounts.DerivedName. Accounts and AccountsSeen are cleared so
    /// the view is a single-account config, Connection names the entry, and the last argument is
    /// true only for the own account.
    /// </summary>
    private static RithmicSession View(RithmicLogin login, FollowerConfig entry, string id, bool readOnly)
    {
        var view = entry.Clone();
        view.Name = id == entry.AccountId ? entry.Name : RithmicAccounts.DerivedName(entry.Name, id);
        view.AccountId = id;
        view.Accounts = null;
        view.AccountsSeen = "";
        view.Connection = entry.Name;
        return new RithmicSession(login, view, id, readOnly, id == entry.AccountId);
    }

    /// <summary>
    /// A market order for NQZ6 on CME, good for the day, with both prices zero and the exit flag
    /// passed through.
    /// </summary>
    private static OrderRequest Order(string tag, Side side, int qty, bool exit = false) =>
        new(tag, "NQZ6", "CME", side, BrokerOrderType.Market, qty, 0, 0, "DAY", "", "", exit);

    /// <summary>
    /// The sign picks the side and the magnitude the quantity: -2 gives Short with Qty 2, 0 gives
    /// Flat with Qty 0. Ts uses the round-trip "o" format.
    /// </summary>
    private static LeaderMessage Leader(int signed) => new()
    {
        Type = "position",
        Ts = DateTime.UtcNow.ToString("o"),
        Account = "Sim101",
        Instrument = "NQ 12-26",
        Root = "NQ",
        Expiry = "2026-12",
        MarketPosition = signed > 0 ? "Long" : signed < 0 ? "Short" : "Flat",
        Qty = Math.Abs(signed)
    };

    /// <summary>
    /// Returns "" when the action completes and the exception's message when it throws.
    /// Cancellation is not caught, so it still ends the scenario.
    /// </summary>
    private static async Task<string> Refusal(Func<Task> act)
    {
        try
        {
            await act();
            return "";
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return e.Message;
        }
    }

    /// <summary>
    /// Polls every 10 ms until the condition holds or timeoutMs passes. A NullReferenceException
    /// counts as not yet, because the lambdas dereference followers or links that may not exist
    /// yet. The final call after the loop still counts a condition that turns true right at the
    /// deadline.
    /// </summary>
    private static async Task<bool> Until(Func<bool> condition, int timeoutMs = 5000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            try
            {
                if (condition()) return true;
            }
            catch (NullReferenceException) { }
            await Task.Delay(10);
        }
        try { return condition(); }
        catch (NullReferenceException) { return false; }
    }
}
