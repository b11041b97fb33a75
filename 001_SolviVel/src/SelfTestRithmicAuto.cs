/*
 * Self-tests for how the bridge handles Rithmic accounts on its own: accounts that appear or
 * vanish at a login, account updates (76) while a login runs, and logins whose position rows carry
 * no account id. Results go through the check callback as a description and a pass flag. RunAsync
 * first runs checks that need no server. It then starts an in-process mock R|Protocol server and
 * runs four scenario groups in a fixed order, all feeding one shared log queue through a Log.Tap
 * hook. Each scenario builds a Rig: a temporary bridge.json, a FollowerRoster and a CopyEngine
 * whose wire output is captured line by line, then polls with Until for the states it expects. The
 * mock's users, account lists and flags outlive each scenario, so scenarios give every entry and
 * user its own name and put back the positions and flags they change.
 */
namespace SolviVel;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using SolviVel.Brokers;
using SolviVel.Brokers.Rithmic;

/// <summary>Automatic accounts of Rithmic, unit tested against a local R | Protocol server (SelfTestRithmic.MockRithmic): every account a login lists comes in as a row of its connection, an account no longer listed goes, a newcomer comes in at the next login or by Rithmic's account update while the login runs, and bridge.json keeps what each login showed (accountsSeen). The account that copies keeps its follower and its count through all of it. A login of several accounts whose position rows come without an account id counts them for nobody and is narrowed to the account that copies, the others shown as rows saying why.</summary>
public static class SelfTestRithmicAuto
{
    /// <summary>Called by SelfTest.Run.</summary>
    public static async Task RunAsync(Action<string, bool> check)
    {
        // These checks call RithmicAccounts and ConnectionCheck directly and need no server, so
        // they run before the mock is created or started.
        Pure(check);
        // The mock is created before the outer try so the outer finally disposes it even when
        // Start or any scenario throws.
        var mock = new SelfTestRithmic.MockRithmic();
        try
        {
            mock.Start();
            // Forget is called here and again in the inner finally, so directory state left by
            // earlier tests does not reach these scenarios and theirs does not reach later tests.
            RithmicDirectory.Forget();
            // The current recheck interval is kept so the inner finally can restore it; zero
            // removes whatever wait the directory puts between rechecks of a missing account,
            // which keeps the scenarios' waits short.
            var keepRecheck = RithmicDirectory.RecheckMissing;
            RithmicDirectory.RecheckMissing = TimeSpan.Zero;
            // Log lines come from many tasks at once, hence a concurrent queue; every scenario
            // searches it with Any or Count for exact phrases.
            var logged = new ConcurrentQueue<string>();
            var tapBefore = Log.Tap;
            // The new tap chains to the one it replaces, so an outer listener still sees every
            // line while the test also records it.
            Log.Tap = l => { logged.Enqueue(l); tapBefore?.Invoke(l); };
            try
            {
                // The scenarios run one after another on the same mock; each uses its own mock
                // users and entry names, so a phrase searched in the shared log can only come from
                // the scenario that looks for it.
                await AllConnectionAsync(check, mock, logged);
                await OneAccountEntriesAsync(check, mock, logged);
                await RowsWithoutIdsAsync(check, mock, logged);
                await ConvertedLoginsAsync(check, mock, logged);
            }
            catch (Exception e)
            {
                // A crash is reported as one failed check carrying the exception text; the finally
                // below still restores the global state.
                check("automatic accounts self-test crashed: " + e, false);
            }
            finally
            {
                Log.Tap = tapBefore;
                // Both row-without-id modes are switched off here as well as in the scenarios,
                // because a scenario that throws between setting and clearing one would otherwise
                // leave it on for later tests.
                mock.LiveRowsWithoutAccount = mock.SnapshotRowsWithoutAccount = false;
                // Clears the sessions' memory of refused logins; the wrong-password check (B5)
                // leaves one behind, and a remembered refusal would stop that login in a later
                // test.
                RithmicSession.ForgetRefusedForTest();
                RithmicDirectory.RecheckMissing = keepRecheck;
                RithmicDirectory.Forget();
            }
        }
        finally { await mock.DisposeAsync(); }
    }

    /// <summary>Rithmic's side of it: what the logins say, pure.</summary>
    static void Pure(Action<string, bool> check)
    {
        // Builds a minimal follower config for the pure checks; only the own AccountId varies, and
        // ChooseAccounts below changes the instance it is given, so every case gets its own.
        static FollowerConfig F(string own) => new() { Name = "P", Broker = "rithmic", User = "u", SystemName = "s", AccountId = own };
        // Fit trims, drops empties and duplicates, and keeps first-seen order: " A1 " becomes "A1"
        // and the second "B-2" goes. Ids with a character an account id never has ("x;y", "C/3")
        // and the word "all" go to Unaddressed instead. ";" separates ids in accountsSeen and
        // "all" is the accounts keyword, so neither could be stored as an id. SameIds ignores
        // order but not membership.
        check("auto: the ids bridge.json keeps are Rithmic's, in its order, each once; one with a character no account id has is not kept",
              RithmicAccounts.Fit(["B-2", " A1 ", "B-2", "", "x;y", "C/3", "all"]).Accounts.SequenceEqual(["B-2", "A1"])
              && RithmicAccounts.Fit(["B-2", " A1 ", "B-2", "", "x;y", "C/3", "all"]).Unaddressed.SequenceEqual(["x;y", "C/3", "all"])
              && RithmicAccounts.SameIds(["A", "B"], ["B", "A"]) && !RithmicAccounts.SameIds(["A"], ["A", "B"]));
        // OneAccount is true when the login lists at most one account and the own id is empty or
        // that one account: ("", [A]), ("A", [A]) and ("", []) are one account. ("B", [A]) lists
        // an account that is not its own, and ("", [A, B]) and ("A", [A, B]) list several, so all
        // three bring every account in.
        check("auto: a login of one account that is the connection's own (or with no own account) is one account, as before; anything else brings every account in",
              RithmicAccounts.OneAccount("", ["A"]) && RithmicAccounts.OneAccount("A", ["A"]) && RithmicAccounts.OneAccount("", []) && !RithmicAccounts.OneAccount("B", ["A"]) && !RithmicAccounts.OneAccount("", ["A", "B"]) && !RithmicAccounts.OneAccount("A", ["A", "B"]));
        // IsRemoval matches only the update type remove_account_from_user. IsInactive matches its
        // words case-insensitively and inside longer text ("account disabled"), and the empty
        // status is active. IsGone is true when either holds, so "modify_account" with "Inactive"
        // is gone while "assign_account_to_user" with "open" is not.
        check("auto: Rithmic's account update (76) is a removal when its update_type removes the account from the user; its status reads inactive when it says inactive, closed, disabled, deactivated, suspended or terminated; any other update or status shows the account",
              RithmicAccounts.IsRemoval("remove_account_from_user") && !RithmicAccounts.IsRemoval("modify_account") && !RithmicAccounts.IsRemoval("add_account")
              && RithmicAccounts.IsInactive("Inactive") && RithmicAccounts.IsInactive("CLOSED") && RithmicAccounts.IsInactive("account disabled")
              && RithmicAccounts.IsInactive("Terminated") && RithmicAccounts.IsInactive("deactivated") && RithmicAccounts.IsInactive("Suspended")
              && !RithmicAccounts.IsInactive("Active") && !RithmicAccounts.IsInactive("open") && !RithmicAccounts.IsInactive("")
              && RithmicAccounts.IsGone("remove_account_from_user", "") && RithmicAccounts.IsGone("modify_account", "Inactive")
              && !RithmicAccounts.IsGone("add_account", "") && !RithmicAccounts.IsGone("assign_account_to_user", "open"));
        // Check and save from the add-on (no Account id box): one account stays one account, other accounts all, dead rows left out.
        var plain = F("");
        // keeps and copying both own "A" but are separate instances, because each ChooseAccounts
        // call rewrites the config it gets and the pattern after it inspects that config.
        var keeps = F("A");
        var dead = F("Z");
        var copying = F("A");
        var idless = F("");
        // ChooseAccounts returns true when it turned the entry into a connection of every account
        // (Accounts "all") and false when the entry stays one account with Accounts null. The
        // calls here differ only in the sixth argument (true for taken, a login another entry
        // uses) and the seventh (true for liveStays, a connection that already has several).
        var oneAccount = !ConnectionCheck.ChooseAccounts(plain, ["A"], false, false, true, false, false)
                         && plain is { Accounts: null, AccountsSeen: "", AccountId: "" };
        // Example: own "A" with [A, B, C] listed gives Accounts "all", AccountsSeen "A;B;C", and
        // AccountId still "A", the account that copies.
        var allOfThem = ConnectionCheck.ChooseAccounts(keeps, ["A", "B", "C"], false, false, true, false, false)
                        && keeps is { Accounts: "all", AccountsSeen: "A;B;C", AccountId: "A" };
        // The own "Z" is not listed, yet it stays the AccountId; only AccountsSeen follows what
        // the login lists.
        var deadOut = ConnectionCheck.ChooseAccounts(dead, ["A"], false, false, true, false, false)
                      && dead is { Accounts: "all", AccountsSeen: "A", AccountId: "Z" };
        // With the sixth argument true, even a login listing two accounts leaves the entry as it
        // was: Accounts null, AccountId "A".
        var taken = !ConnectionCheck.ChooseAccounts(copying, ["A", "B"], false, false, true, true, false)
                    && copying is { Accounts: null, AccountId: "A" };
        // "B/2" cannot be stored, so it is left out of AccountsSeen, as Fit leaves it out: "A;C".
        var deadOfSeen = ConnectionCheck.ChooseAccounts(idless, ["A", "B/2", "C"], false, false, true, false, false)
                         && idless.AccountsSeen == "A;C";
        // a connection of several accounts with no own one whose login lists one now stays several
        var liveIdless = F("");
        // A connection that is already several, with no own account, whose login now lists only
        // "A" stays "all" with an empty AccountId, so no account starts copying just because it is
        // the only one listed.
        var liveStays = ConnectionCheck.ChooseAccounts(liveIdless, ["A"], false, false, true, false, true)
                        && liveIdless is { Accounts: "all", AccountsSeen: "A", AccountId: "" };
        check("auto: Check and save from an add-on with no Account id box: one account stays one account; several are all (the own account kept, also when Rithmic does not list it now); a login another entry uses stays one account; ids bridge.json cannot keep are left out; a connection of several with no own account stays several when its login lists one now (no account starts copying by a check)",
              oneAccount && allOfThem && deadOut && taken && deadOfSeen && liveStays);
    }

    /// <summary>A connection of every account of its login (accounts "all"): accounts Rithmic lists or stops listing at a login, or adds, removes or marks inactive by its account update, come and go as rows, while the account that copies keeps its follower and its count.</summary>
    static async Task AllConnectionAsync(Action<string, bool> check, SelfTestRithmic.MockRithmic mock, ConcurrentQueue<string> logged)
    {
        // Users maps a mock user to the passwords it accepts; AccountsOf is what a login of that
        // user lists, and changing it takes effect at the next login or account update.
        mock.Users["mauto"] = ["au-pass"];
        mock.AccountsOf["mauto"] = ["AU1", "AU2"];
        // The entry already is a connection of every account. Its own account's row keeps the
        // entry's name ("R-AU") and each other account's row is named "<entry> <account>" ("R-AU
        // AU2").
        await using var rig = await Rig.StartAsync(mock, ["R-AU"], "au-pass",
            "{ \"name\": \"R-AU\", \"broker\": \"rithmic\", \"enabled\": true, \"multiplier\": 1.0, \"user\": \"mauto\", \"system\": \"Rithmic Test\",\r\n" +
            "  \"accountId\": \"AU1\", \"accounts\": \"all\", \"accountsSeen\": \"AU1;AU2\" }");
        // up is checked later instead of failing here, so each check reports its own part of the
        // chain.
        var up = await Until(() => rig.V("R-AU") is { IsConnected: true, PositionsKnown: true } && rig.V("R-AU AU2") is { IsConnected: true }, 15000);
        // The leader's hello and snapshot end reconcile the follower; copying waits for Usable
        // with a reconciled generation, so the leader's position is posted only after that.
        rig.Hello();
        await Until(() => rig.F("R-AU") is { Usable: true, ReconciledGeneration: >= 1 }, 8000);
        rig.Engine.Post(Leader(1));
        // A copy counts only when the mock's real position, the follower's own count and the
        // absence of orders in flight all agree.
        var copied = await Until(() => mock.RealPosition("NQZ6", "AU1") == 1 && rig.F("R-AU")!.Holding("NQZ6") == 1 && !rig.F("R-AU")!.HasOrdersInFlight, 8000);
        // Later checks compare against this reference to prove the same Follower object, with its
        // count, survives every change of the account list.
        var primary = rig.F("R-AU")!;
        // The checks' own texts pair LoginsOf(user, 2) with the order connection and (user, 4)
        // with the PnL connection. This baseline lets A1 require exactly one more order login
        // after the drop below.
        var orderLogins = mock.LoginsOf("mauto", 2);

        // Rithmic lists an account the bridge.json entry does not name at the next login
        mock.AccountsOf["mauto"] = ["AU1", "AU2", "AU3"];
        // Marks the wire output so SentSinceMark sees only lines sent after the new account
        // appears.
        rig.Mark();
        // DropAll cuts the mock's connections, so the bridge logs in again and the new login lists
        // AU3.
        mock.DropAll();
        var addedRead = await Until(() => rig.V("R-AU AU3") is { IsConnected: true, PositionsKnown: true } && rig.V("R-AU") is { IsConnected: true }
                                       && rig.Saved("R-AU")?.AccountsSeen == "AU1;AU2;AU3", 20000);
        // the add-on gets the list again with the new account's row
        var added = up && copied && addedRead && !rig.V("R-AU AU3")!.ReadOnly && mock.LoginsOf("mauto", 2) == orderLogins + 1
                    && rig.InFile("\"accountsSeen\": \"AU1;AU2;AU3\"")
                    && await Until(() => rig.SentSinceMark("\"type\":\"cfg_account\"", "\"name\":\"R-AU AU3\""), 5000);
        check("auto A1: an account Rithmic lists at the next login (AU3, added at Rithmic) comes in by itself as a read-only row on that login (no extra login), bridge.json's accountsSeen follows, and the add-on gets the list again with its row", added && rig.F("R-AU") == primary && primary.Holding("NQZ6") == 1);

        // ...and one it no longer lists goes away the same way: its row, said in the log, and bridge.json's list follows (AU1 stays up, still copying)
        mock.AccountsOf["mauto"] = ["AU1", "AU3"];
        mock.DropAll();
        var goneRead = await Until(() => rig.F("R-AU AU2") == null && rig.Saved("R-AU")?.AccountsSeen == "AU1;AU3"
                                     && rig.V("R-AU") is { IsConnected: true } && rig.V("R-AU AU3") is { IsConnected: true }, 20000);
        check("auto A2: an account Rithmic no longer lists at the next login (AU2) goes from the grid, said in the log, and bridge.json follows; the account that copies is untouched (the same follower, its count kept)",
              goneRead && logged.Any(l => l.Contains("R-AU AU2: Rithmic no longer lists account AU2 on R-AU's login: its row goes")) && rig.F("R-AU") == primary && primary.Holding("NQZ6") == 1);

        // the account that copies disappears from Rithmic's list: it keeps its follower and its count and becomes unavailable,
        // bridge.json keeps it; once listed again it follows the leader by itself
        mock.AccountsOf["mauto"] = ["AU3"];
        mock.DropAll();
        // LoggedIn true with IsConnected false is the state looked for: the login is up, but the
        // copying account's row is unavailable.
        var stays = await Until(() => rig.V("R-AU") is { IsConnected: false } && rig.V("R-AU")!.LoggedIn
                                      && rig.V("R-AU")!.StatusNote.Contains("Rithmic no longer lists this account")
                                      && rig.V("R-AU AU3") is { IsConnected: true }, 20000);
        // Baseline of all orders the mock has seen. The flat leader position posted next must add
        // none while AU1 is unavailable, so a fixed delay, not a poll, gives a wrong order time to
        // show.
        var sent = mock.NewOrders.Count;
        rig.Engine.Post(Leader(0));
        await Task.Delay(600);
        check("auto A3: Rithmic no longer listing the account that copies (AU1) keeps its row, its follower and its count: unavailable and saying so, nothing sent to it (the leader's exit waits), never dropped; bridge.json keeps it as the connection's account",
              stays && rig.F("R-AU") == primary && primary.Holding("NQZ6") == 1 && mock.NewOrders.Count == sent
              && rig.Saved("R-AU") is { AccountId: "AU1", AccountsSeen: "AU3" } && logged.Any(l => l.Contains("Rithmic no longer lists account AU1 on this login"))
              && rig.Status("R-AU").Contains("\"connected\":false"));
        // AU1 is listed again; after the reconnect it must catch up on the exit it missed, going
        // flat by itself.
        mock.AccountsOf["mauto"] = ["AU1", "AU3"];
        mock.DropAll();
        check("auto A3: ...listed again, it follows the leader out by itself (the exit it missed): AU1 is flat, the same follower",
              await Until(() => mock.RealPosition("NQZ6", "AU1") == 0 && primary.Holding("NQZ6") == 0, 20000) && rig.F("R-AU") == primary);
        // let everything settle so the next block's logins are attributable
        await Until(() => rig.V("R-AU") is { IsConnected: true, PositionsKnown: true } && rig.V("R-AU AU3") is { IsConnected: true }, 15000);
        // New baselines after everything settled; the account-update checks that follow require
        // these counts not to move.
        orderLogins = mock.LoginsOf("mauto", 2);
        var pnlLogins = mock.LoginsOf("mauto", 4);

        // Rithmic's account update: an account added while its login runs is listed at once, without logging any login in again
        mock.AccountsOf["mauto"] = ["AU1", "AU3", "AU4"];
        // AccountsOf is updated together with the update, so a later login agrees with what the
        // update said.
        rig.Mark();
        await mock.PublishAccountUpdateAsync("mauto", "AU4", "add_account", "active");
        // Exactly one order and one PnL subscription for AU4, with both login counts unchanged,
        // shows it was asked for on the running session.
        var addedExact = await Until(() => rig.V("R-AU AU4") is { IsConnected: true, PositionsKnown: true }, 10000)
                         && mock.LoginsOf("mauto", 2) == orderLogins && mock.LoginsOf("mauto", 4) == pnlLogins
                         && mock.OrderSubscriptionsOf("AU4") == 1 && mock.PnlSubscriptionsOf("AU4") == 1
                         && rig.Saved("R-AU")?.AccountsSeen == "AU1;AU3;AU4" && !rig.V("R-AU AU4")!.ReadOnly;
        var told = addedExact && await Until(() => rig.SentSinceMark("\"type\":\"cfg_account\"", "\"name\":\"R-AU AU4\""), 5000);
        check("auto A4: Rithmic's account update (76) adding an account while the login runs brings it in as a read-only row at once: asked for on the session that is up (no new login), kept in bridge.json, sent to the add-on", told && logged.Any(l => l.Contains("Rithmic says account AU4: add_account")));

        // an update removing it takes its row out; one saying the account is inactive takes its row out too
        await mock.PublishAccountUpdateAsync("mauto", "AU4", "remove_account_from_user");
        await mock.PublishAccountUpdateAsync("mauto", "AU3", "modify_account", "Inactive");
        var goneNoted = await Until(() => rig.F("R-AU AU4") == null && rig.F("R-AU AU3") == null && rig.Saved("R-AU")?.AccountsSeen == "AU1", 10000);
        check("auto A5: an account update removing an account (AU4), or saying it is inactive (AU3), takes its row out, each said in the log; no new login; the account that copies goes on",
              goneNoted && logged.Any(l => l.Contains("Rithmic says account AU4: remove_account_from_user: it is left out"))
              && logged.Any(l => l.Contains("Rithmic says account AU3: modify_account, status Inactive: it is left out"))
              && rig.V("R-AU") is { IsConnected: true } && mock.LoginsOf("mauto", 2) == orderLogins && mock.LoginsOf("mauto", 4) == pnlLogins);
        // the next login's list is Rithmic's newest word: an inactive account it still names stays out, a removed one it names again comes back
        mock.AccountsOf["mauto"] = ["AU1", "AU3", "AU4"];
        orderLogins = mock.LoginsOf("mauto", 2);
        mock.DropAll();
        var relogged = await Until(() => mock.LoginsOf("mauto", 2) > orderLogins && rig.V("R-AU") is { IsConnected: true, PositionsKnown: true }
                                        && rig.V("R-AU AU4") is { IsConnected: true, PositionsKnown: true }, 20000);
        // A short fixed wait gives AU3 a chance to reappear wrongly before its absence is
        // asserted.
        await Task.Delay(500);
        check("auto A5: ...the next login, whose account list still names AU3, does not bring it back: Rithmic's own word (inactive) stands until it says otherwise; a removed account (AU4) the list names again comes back (the list at a login is Rithmic's newest word on it)",
              relogged && rig.F("R-AU AU3") == null && logged.Any(l => l.Contains("not shown: AU3")) && rig.Saved("R-AU")?.AccountsSeen == "AU1;AU4");
        await mock.PublishAccountUpdateAsync("mauto", "AU3", "modify_account", "Active");
        // SameIds is used because AU3 comes back after AU4, so the saved order may no longer match
        // the first one.
        check("auto A5: ...and an update saying it is active again brings it back as a row",
              await Until(() => rig.V("R-AU AU3") is { IsConnected: true, PositionsKnown: true }, 10000)
              && RithmicAccounts.SameIds(RithmicAccounts.Parse(rig.Saved("R-AU")?.AccountsSeen).ids, ["AU1", "AU3", "AU4"]));
        // AU4 is taken out again and the list matched to it, so the next block starts from AU1 and
        // AU3 and new baselines.
        await mock.PublishAccountUpdateAsync("mauto", "AU4", "remove_account_from_user");
        mock.AccountsOf["mauto"] = ["AU1", "AU3"];
        await Until(() => rig.F("R-AU AU4") == null, 8000);
        orderLogins = mock.LoginsOf("mauto", 2);
        pnlLogins = mock.LoginsOf("mauto", 4);

        // an update removing the account that copies keeps the connection (never restarted, its +1 intact), unavailable and said loudly; one adding it back makes it usable by itself
        await mock.PublishAccountUpdateAsync("mauto", "AU1", "remove_account_from_user");
        var outNow = await Until(() => rig.V("R-AU") is { IsConnected: false } && rig.V("R-AU")!.StatusNote.Contains("Rithmic no longer lists this account"), 8000);
        var goneSaid = rig.Status("R-AU").Contains("\"inactive\":\"Rithmic no longer lists this account");
        // An update that adds AU1 back must reconnect the row on the same session; the live MNQZ6
        // row that follows proves its position updates were asked for again.
        await mock.PublishAccountUpdateAsync("mauto", "AU1", "add_account");
        var back = await Until(() => rig.V("R-AU") is { IsConnected: true, PositionsKnown: true }, 10000);
        mock.SetRealPosition("MNQZ6", 1, "AU1");
        await mock.PublishPositionsAsync();
        var liveAgain = await Until(() => rig.V("R-AU")!.Positions().GetValueOrDefault("MNQZ6") == 1, 8000);
        // The MNQZ6 row is flattened, and the wait for its key to vanish leaves AU1 with no
        // position before the inactive-status block.
        mock.SetRealPosition("MNQZ6", 0, "AU1");
        await mock.PublishPositionsAsync();
        await Until(() => !rig.V("R-AU")!.Positions().ContainsKey("MNQZ6"), 8000);
        check("auto A6: an account update removing the account that copies keeps it (its row, its follower), unavailable and said loudly; one adding it back makes it usable again on the same session (no new login), its position updates asked for again (a live row reaches it)",
              outNow && back && liveAgain && rig.F("R-AU") == primary && mock.LoginsOf("mauto", 2) == orderLogins && mock.LoginsOf("mauto", 4) == pnlLogins
              && logged.Any(l => l.Contains("It stays this connection's account that copies")) && rig.Saved("R-AU")?.AccountId == "AU1");

        // a status Rithmic gives an account that reads inactive never takes it out: said loudly, shown on its row, the account that copies goes on copying
        await mock.PublishAccountUpdateAsync("mauto", "AU1", "modify_account", "Inactive");
        var says = await Until(() => rig.V("R-AU") is { IsConnected: true } && rig.V("R-AU")!.StatusNote.Contains("Rithmic says its status is \"Inactive\""), 8000);
        rig.Engine.Post(Leader(1));
        var stillIn = await Until(() => mock.RealPosition("NQZ6", "AU1") == 1 && primary.Holding("NQZ6") == 1 && !primary.HasOrdersInFlight, 8000);
        rig.Engine.Post(Leader(0));
        var stillOut = await Until(() => mock.RealPosition("NQZ6", "AU1") == 0 && primary.Holding("NQZ6") == 0 && !primary.HasOrdersInFlight, 8000);
        var shown = rig.Status("R-AU").Contains("Rithmic says its status is");
        // The status line is JSON, so the quotes around Inactive appear escaped inside the
        // "inactive" field.
        var inactiveSaid = rig.Status("R-AU").Contains("\"inactive\":\"Rithmic says its status is \\\"Inactive\\\"");
        await mock.PublishAccountUpdateAsync("mauto", "AU1", "modify_account", "Active");
        // The update saying Active must clear StatusNote to empty; that wait is folded into
        // cleared so one check covers the whole sequence.
        var cleared = says && stillIn && stillOut && shown && logged.Any(l => l.Contains("the account that copies, has the status \"Inactive\""))
                      && await Until(() => rig.V("R-AU") is { IsConnected: true, StatusNote: "" }, 8000);
        check("auto A6: a status Rithmic gives the account that copies that reads inactive (AU1 \"Inactive\") never takes it out: said loudly and shown on its row, it still copies (the leader's entry and exit reach AU1); an update saying active clears it; bridge.json unchanged",
              cleared && rig.Saved("R-AU") is { AccountId: "AU1" } saved && saved.AccountsSeen.Contains("AU1") && rig.F("R-AU") == primary);
        // goneSaid and inactiveSaid were read earlier in this method; the final part needs the
        // "inactive" field to be empty once AU1 is active again.
        check("auto A6 (28 Oct 2026): f_status says why Rithmic says an account is not active (removed from the login, or a status that reads inactive), so the add-on can hide it when it copies nothing; once active again it says nothing",
              goneSaid && inactiveSaid && rig.Status("R-AU").Contains("\"inactive\":\"\""));

        // an update naming another user is not ours
        await mock.PublishAccountUpdateAsync("mauto", "AU9", "add_account", "", "someone-else");
        // Proving that nothing happens needs a fixed wait rather than a poll.
        await Task.Delay(500);
        check("auto A7: an account update naming another user is not followed (no row, bridge.json unchanged)",
              rig.F("R-AU AU9") == null && RithmicAccounts.SameIds(RithmicAccounts.Parse(rig.Saved("R-AU")?.AccountsSeen).ids, ["AU1", "AU3"])
              && logged.Any(l => l.Contains("about another user")));

        // once an account is let go while the session runs, a row without an account id is not counted for the account left
        await mock.PublishAccountUpdateAsync("mauto", "AU3", "modify_account", "Closed");
        await Until(() => rig.F("R-AU AU3") == null, 8000);
        mock.LiveRowsWithoutAccount = true;
        mock.SetRealPosition("NQZ6", 5, "AU3"); // let go by its own update first, left out of bridge.json now: no subscription, nothing of its counts
        await mock.PublishPositionsAsync();
        await Task.Delay(500);
        // Switched off at once so no later publish in this method sends rows without ids.
        mock.LiveRowsWithoutAccount = false;
        check("auto A8: once an account is let go while the session runs (its subscription still there), a position row without an account id is not taken for the one account left (the copying AU1 gets no +5)",
              rig.V("R-AU")!.Positions().GetValueOrDefault("NQZ6") == 0 && rig.V("R-AU") is { IsConnected: true });

        // Leaves AU3 flat in the mock, which outlives this scenario.
        mock.SetRealPosition("NQZ6", 0, "AU3");
    }

    /// <summary>Entries of one account (or of none) whose login lists several: the others come in as rows on the login the entry already has, entries sharing a login stay as they are, a wrong password brings nothing in, and an Account id Rithmic no longer lists gives way to the accounts it lists now.</summary>
    static async Task OneAccountEntriesAsync(Action<string, bool> check, SelfTestRithmic.MockRithmic mock, ConcurrentQueue<string> logged)
    {
        // Every user but "mbad" takes the password the Rig gives its names, so one password serves
        // all the entries started together.
        mock.Users["mone"] = ["one-pass"];
        mock.AccountsOf["mone"] = ["ON1", "ON2", "ON3"];
        // ON2 holds +2 before the bridge starts; B1 must see it on ON2's row, and B2 must find it
        // untouched after ON1's trades.
        mock.SetRealPosition("NQZ6", 2, "ON2");
        mock.Users["mtwo"] = ["one-pass"];
        mock.AccountsOf["mtwo"] = ["TW1", "TW2"];
        mock.Users["mpin"] = ["one-pass"];
        mock.AccountsOf["mpin"] = ["PIN1"];
        mock.Users["mbad"] = ["the-real-one"];
        mock.AccountsOf["mbad"] = ["BD1", "BD2"];
        mock.Users["mnone"] = ["one-pass"];
        mock.AccountsOf["mnone"] = ["NN1", "NN2"];
        mock.Users["mgone"] = ["one-pass"];
        mock.AccountsOf["mgone"] = ["GO2", "GO3"];
        mock.Users["mlone"] = ["one-pass"];
        mock.AccountsOf["mlone"] = ["LN2"];
        mock.Users["mp3"] = ["one-pass"];
        mock.AccountsOf["mp3"] = ["P3A"];
        // R-BAD gets a password "mbad" does not accept. It is passed as an extra name below, so
        // the Rig starts it without overwriting this password and clears it on dispose.
        Environment.SetEnvironmentVariable(Secrets.EnvName("R-BAD"), "Wr0ng-bad");
        // Eight entries with the shared password plus R-BAD. The users cover one entry alone on a
        // login of three, two entries sharing a login, an entry with no Account id, a wrong
        // password, a login of two with no Account id, a saved Account id no longer listed with
        // one or with two others, and an entry for the Check and save case.
        await using var rig = await Rig.StartAsync(mock, ["R-ON", "R-T1", "R-T2", "R-PIN", "R-NONE", "R-GONE", "R-LONE1", "R-P3"], "one-pass",
            "{ \"name\": \"R-ON\", \"broker\": \"rithmic\", \"enabled\": true, \"multiplier\": 1.0, \"user\": \"mone\", \"system\": \"Rithmic Test\", \"accountId\": \"ON1\" },\r\n" +
            "{ \"name\": \"R-T1\", \"broker\": \"rithmic\", \"enabled\": true, \"multiplier\": 1.0, \"user\": \"mtwo\", \"system\": \"Rithmic Test\", \"accountId\": \"TW1\" },\r\n" +
            "{ \"name\": \"R-T2\", \"broker\": \"rithmic\", \"enabled\": true, \"multiplier\": 1.0, \"user\": \"mtwo\", \"system\": \"Rithmic Test\", \"accountId\": \"TW2\" },\r\n" +
            "{ \"name\": \"R-PIN\", \"broker\": \"rithmic\", \"enabled\": true, \"multiplier\": 1.0, \"user\": \"mpin\", \"system\": \"Rithmic Test\" },\r\n" +
            "{ \"name\": \"R-BAD\", \"broker\": \"rithmic\", \"enabled\": true, \"multiplier\": 1.0, \"user\": \"mbad\", \"system\": \"Rithmic Test\", \"accountId\": \"BD1\" },\r\n" +
            "{ \"name\": \"R-NONE\", \"broker\": \"rithmic\", \"enabled\": true, \"multiplier\": 1.0, \"user\": \"mnone\", \"system\": \"Rithmic Test\" },\r\n" +
            "{ \"name\": \"R-GONE\", \"broker\": \"rithmic\", \"enabled\": true, \"multiplier\": 1.0, \"user\": \"mgone\", \"system\": \"Rithmic Test\", \"accountId\": \"GO1\" },\r\n" +
            "{ \"name\": \"R-LONE1\", \"broker\": \"rithmic\", \"enabled\": true, \"multiplier\": 1.0, \"user\": \"mlone\", \"system\": \"Rithmic Test\", \"accountId\": \"LN1\" },\r\n" +
            "{ \"name\": \"R-P3\", \"broker\": \"rithmic\", \"enabled\": true, \"multiplier\": 1.0, \"user\": \"mp3\", \"system\": \"Rithmic Test\" }",
            ["R-BAD"]);

        // an entry of one account alone on a login of several brings the others in on its own login
        var on = rig.F("R-ON");
        var listed = await Until(() => rig.V("R-ON ON2") is { IsConnected: true, PositionsKnown: true } && rig.V("R-ON ON3") is { IsConnected: true }
                                       && rig.V("R-ON") is { IsConnected: true }, 15000);
        // The shared Login reference shows ON2's row runs on ON1's login, and one order and one
        // PnL login for "mone" show nothing logged in again. The log phrase confirms ON1 was told
        // it keeps copying.
        var brought = listed && rig.Saved("R-ON") is { Accounts: "all", AccountsSeen: "ON1;ON2;ON3", AccountId: "ON1", RowsWithoutAccountIds: false }
                      && rig.InFile("\"accounts\": \"all\"") && mock.LoginsOf("mone", 2) == 1 && mock.LoginsOf("mone", 4) == 1
                      && on != null && rig.F("R-ON") == on && rig.V("R-ON ON2")!.Login == rig.V("R-ON")!.Login
                      && !rig.V("R-ON ON2")!.ReadOnly && !rig.V("R-ON")!.ReadOnly
                      && rig.V("R-ON ON2")!.Positions().GetValueOrDefault("NQZ6") == 2
                      && logged.Any(l => l.Contains("ON1 keeps copying exactly as before"));
        // The add-on must also get ON3's row as a cfg_account line; this is waited for only when
        // the rest already passed.
        if (brought) brought = await Until(() => rig.SentSinceMark("\"type\":\"cfg_account\"", "\"name\":\"R-ON ON3\""), 5000);
        check("auto B1: an entry of one account (Account id ON1, no accounts) whose login lists several, the only entry on that login, brings the others in by itself as read-only rows on its own login (one order login, one PnL login: no new login, its session not cut), kept in bridge.json", brought);

        rig.Hello();
        await Until(() => rig.F("R-ON") is { Usable: true, ReconciledGeneration: >= 1 }, 8000);
        // Baseline so only the orders of this entry and exit are inspected.
        var sent = mock.NewOrders.Count;
        rig.Engine.Post(Leader(1));
        var bought = await Until(() => mock.RealPosition("NQZ6", "ON1") == 1 && rig.F("R-ON")!.Holding("NQZ6") == 1 && !rig.F("R-ON")!.HasOrdersInFlight, 8000);
        rig.Engine.Post(Leader(0));
        var sold = await Until(() => mock.RealPosition("NQZ6", "ON1") == 0 && rig.F("R-ON")!.Holding("NQZ6") == 0 && !rig.F("R-ON")!.HasOrdersInFlight, 8000);
        List<Rti.RequestNewOrder> toOn;
        // The list is read under a lock on itself while the mock may still append to it; only
        // orders for "ON" accounts sent since the baseline are kept.
        lock (mock.NewOrders) toOn = mock.NewOrders.Skip(sent).Where(o => o.AccountId.StartsWith("ON", StringComparison.Ordinal)).ToList();
        // At least two orders, entry and exit, and every one for ON1: nothing is copied to the
        // rows that came in.
        check("auto B2: its own account keeps copying exactly as before: the leader's entry and exit reach ON1 only (account_id ON1); nothing reaches ON2 or ON3 (ON2's own +2 untouched)",
              bought && sold && toOn.Count >= 2 && toOn.All(o => o.AccountId == "ON1") && mock.RealPosition("NQZ6", "ON2") == 2 && mock.RealPosition("NQZ6", "ON3") == 0);

        // two entries sharing one login stay as they are
        static bool SaidShared(string l) => l.Contains("R-T1: Rithmic lists 2 accounts on this login") && l.Contains("several connections use this login");
        var both = await Until(() => rig.V("R-T1") is { IsConnected: true } && rig.V("R-T2") is { IsConnected: true } && logged.Any(SaidShared), 15000);
        // Gives a repeated message time to appear before it is counted.
        await Task.Delay(500);
        check("auto B3: two entries of one account each on one login (R-T1 on TW1, R-T2 on TW2): nothing changes for them (each its own account, bridge.json as it was, no rows brought in), said once each",
              both && rig.Saved("R-T1") is { Accounts: null, AccountId: "TW1" } && rig.Saved("R-T2") is { Accounts: null, AccountId: "TW2" }
              && rig.F("R-T1 TW2") == null && rig.F("R-T2 TW1") == null
              && logged.Count(SaidShared) == 1);

        // an entry with no Account id on its login's only account keeps that account when Rithmic adds another
        var pinUp = await Until(() => rig.V("R-PIN") is { IsConnected: true, PositionsKnown: true }, 15000);
        // Kept to prove the follower survives PIN2 being added and the reconnect after it.
        var pin = rig.F("R-PIN");
        mock.AccountsOf["mpin"] = ["PIN1", "PIN2"];
        await mock.PublishAccountUpdateAsync("mpin", "PIN2", "add_account");
        // The update adds PIN2; the saved entry must now name PIN1 explicitly, so a later login of
        // two accounts still knows which one copies.
        var pinned = await Until(() => rig.V("R-PIN PIN2") is { IsConnected: true, PositionsKnown: true } && rig.Saved("R-PIN") is { Accounts: "all", AccountId: "PIN1" }, 10000);
        var pinLogins = mock.LoginsOf("mpin", 2);
        mock.DropAll();
        var pinAgain = await Until(() => mock.LoginsOf("mpin", 2) > pinLogins && rig.V("R-PIN") is { IsConnected: true, PositionsKnown: true }
                                         && rig.V("R-PIN PIN2") is { IsConnected: true }, 20000);
        // The absence of the "this login has" phrase shows no reconnect stopped to ask for an
        // account to pick.
        check("auto B4: an entry with no Account id, on its login's only account (PIN1), keeps that account when Rithmic adds another (76): it goes on copying there, the new account comes in read only, and bridge.json now names PIN1, so a reconnect never stops it with \"pick one\"",
              pinUp && pinned && pinAgain && rig.F("R-PIN") == pin && !rig.V("R-PIN")!.ReadOnly && rig.V("R-PIN")!.AccountId == "PIN1"
              && rig.Saved("R-PIN")?.AccountsSeen == "PIN1;PIN2" && !logged.Any(l => l.Contains("R-PIN: this login has")));

        mock.Users["mpin2"] = ["one-pass"];
        mock.AccountsOf["mpin2"] = ["PA1"];
        Environment.SetEnvironmentVariable(Secrets.EnvName("R-PIN2"), "one-pass");
        // A session built outside the roster, with the rig's config for the mock's address. Its
        // password comes from the variable set just above and is cleared after the using block.
        await using (var lone = new RithmicSession(new FollowerConfig { Name = "R-PIN2", Broker = "rithmic", User = "mpin2", SystemName = "Rithmic Test" }, rig.Config))
        {
            await lone.ConnectAsync(CancellationToken.None);
            var loneUp = await Until(() => lone.IsConnected && lone.PositionsKnown, 10000);
            // The list grows only after the session is up, so the reconnect forced below is the
            // first login to see two accounts.
            mock.AccountsOf["mpin2"] = ["PA1", "PA2"];
            var loneLogins = mock.LoginsOf("mpin2", 2);
            mock.DropAll();
            var loneKept = await Until(() => mock.LoginsOf("mpin2", 2) > loneLogins && lone.IsConnected && lone.PositionsKnown, 20000);
            check("auto B4: ...and one with no Account id that logged in on its login's only account keeps that account when a reconnect lists more (it said \"pick one\" and stopped, holding what it had copied there)",
                  loneUp && loneKept && lone.AccountId == "PA1" && !lone.StatusNote.Contains("names none"));
        }
        Environment.SetEnvironmentVariable(Secrets.EnvName("R-PIN2"), null);

        // a wrong password on a login of several accounts
        var refused = await Until(() => rig.V("R-BAD") is { StatusNote: { } badNote } && badNote.Contains("invalid login"), 10000);
        // The four-second wait leaves room for any retry before AttemptsOf is required to be
        // exactly one.
        await Task.Delay(4000);
        check("auto B5: rule 9 still holds on a login of several accounts: a wrong password is one attempt, never tried again, and brings nothing in (no rows, bridge.json unchanged)",
              refused && mock.AttemptsOf("mbad") == 1 && rig.F("R-BAD BD2") == null && rig.Saved("R-BAD") is { Accounts: null, AccountId: "BD1" });

        // no Account id, or one Rithmic no longer lists, on a login of several: every account comes in, none ticked
        var none = await Until(() => rig.Saved("R-NONE") is { Accounts: "all", AccountId: "", AccountsSeen: "NN1;NN2" }
                                     && rig.V("R-NONE NN1") is { ReadOnly: false, IsConnected: true, PositionsKnown: true }
                                     && rig.V("R-NONE NN2") is { ReadOnly: false, IsConnected: true }, 15000);
        // GO1 is not listed; it is dropped from the saved entry and its own row ("R-GONE")
        // disappears while GO2 and GO3 come in.
        var gone = await Until(() => rig.Saved("R-GONE") is { Accounts: "all", AccountId: "", AccountsSeen: "GO2;GO3" } && rig.F("R-GONE") == null
                                     && rig.V("R-GONE GO2") is { ReadOnly: false, IsConnected: true }
                                     && rig.V("R-GONE GO3") is { ReadOnly: false, IsConnected: true }, 15000);
        bool nothingSent;
        // No order may ever have been sent to an NN or GO account, since none of them is the
        // account that copies.
        lock (mock.NewOrders) nothingSent = !mock.NewOrders.Any(o => o.AccountId.StartsWith("NN", StringComparison.Ordinal) || o.AccountId.StartsWith("GO", StringComparison.Ordinal));
        check("auto B7: an entry with no Account id on a login of several accounts (it stops: it cannot tell which one it copies to) is brought in by itself as a connection of every account, each a row not ticked (nothing copied until ticked); one whose Account id (GO1) is not on its login of several (blown, replaced) drops GO1 and the login's accounts come in not ticked; nothing sent to any",
              none && gone && nothingSent && rig.F("R-NONE") == null
              && logged.Any(l => l.Contains("R-NONE: Rithmic lists 2 accounts on this login (NN1, NN2) and R-NONE names none of them"))
              && logged.Any(l => l.Contains("R-GONE: Rithmic no longer lists GO1 on this login; it lists GO2, GO3 now")));
        // The saved LN1 is gone and the login lists only LN2: LN2 comes in as a row, not taken as
        // the account that copies, and the "R-LONE1" row itself is gone.
        var lone1 = await Until(() => rig.Saved("R-LONE1") is { Accounts: "all", AccountId: "", AccountsSeen: "LN2" }
                                      && rig.V("R-LONE1 LN2") is { ReadOnly: false, IsConnected: true, PositionsKnown: true }
                                      && rig.F("R-LONE1") == null, 15000);
        bool toLone;
        lock (mock.NewOrders) toLone = mock.NewOrders.Any(o => o.AccountId.StartsWith("LN", StringComparison.Ordinal));
        check("auto B7: ...one whose saved Account id (LN1, blown) is not on its login and the login lists ONE other account (LN2, the firm's new one): LN1 is dropped and LN2 comes in by itself as a row of its own, not ticked (nothing copied to it until ticked); bridge.json follows",
              lone1 && !toLone && logged.Any(l => l.Contains("R-LONE1: Rithmic no longer lists LN1 on this login; it lists LN2 now")));

        // Check and save (New password...) of an entry with no Account id whose check finds several accounts
        var p3Up = await Until(() => rig.V("R-P3") is { IsConnected: true, PositionsKnown: true, AccountId: "P3A" }, 15000);
        mock.AccountsOf["mp3"] = ["P3A", "P3B"];
        // An empty in-memory secret store and the __PENDING variable are set only for this check;
        // the finally restores the store and clears the variable even when the check fails.
        var keepMemory = Secrets.Memory;
        Secrets.Memory = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        Environment.SetEnvironmentVariable(Secrets.EnvName("R-P3") + "__PENDING", "one-pass");
        try
        {
            // The check is sent with newPassword true and no Account id; EndOf waits up to 20
            // seconds for the check's final state.
            var id = rig.Check("R-P3", "mp3", "", true);
            // "saved" plus the saved entry naming P3A shows the check kept the account already
            // copying instead of answering with pick_account.
            var p3 = p3Up && await rig.EndOf(id) == "saved" && rig.Saved("R-P3") is { Accounts: "all", AccountId: "P3A", AccountsSeen: "P3A;P3B" };
            if (p3) p3 = await Until(() => rig.V("R-P3") is { ReadOnly: false, IsConnected: true, AccountId: "P3A" } && rig.V("R-P3 P3B") is { ReadOnly: false, IsConnected: true }, 15000);
            check("auto B8: Check and save (New password...) of an entry with no Account id that copies to its login's only account (P3A), when the check's login finds several: P3A stays the account that copies (bridge.json now names it), the new account comes in read only", p3);
        }
        finally
        {
            Environment.SetEnvironmentVariable(Secrets.EnvName("R-P3") + "__PENDING", null);
            Secrets.Memory = keepMemory;
        }

        // removing the entry that brought the others in
        var login = rig.V("R-ON")!.Login;
        rig.Mark();
        // Removing the entry through the engine, as the add-on does; the cfg_result with ok true
        // is searched only after the mark.
        rig.Engine.Post(new LeaderMessage { Type = "cfg_remove", Name = "R-ON" });
        var removed = await Until(() => rig.Result("R-ON", "\"ok\":true"), 8000);
        if (removed) removed = await Until(() => rig.F("R-ON") == null && rig.F("R-ON ON2") == null && rig.F("R-ON ON3") == null, 5000);
        // The removed entry must leave no rows, its login must be logged out, and its name must be
        // gone from bridge.json.
        check("auto B6: removing it stops every account of it and logs its one login out (the login it brought the others in on)",
              removed && !login.LoggedIn && !rig.InFile("\"R-ON\""));
        // R-BAD's wrong password is cleared here too, and ON2's +2 is flattened so the mock
        // carries no position into later scenarios.
        Environment.SetEnvironmentVariable(Secrets.EnvName("R-BAD"), null);
        mock.SetRealPosition("NQZ6", 0, "ON2");
    }

    /// <summary>Logins of several accounts whose position rows come without account ids: the rows are counted for nobody, the login is narrowed to the account that copies and stays so (bridge.json's rowsWithoutAccountIds) until Check and save finds rows that carry their ids.</summary>
    static async Task RowsWithoutIdsAsync(Action<string, bool> check, SelfTestRithmic.MockRithmic mock, ConcurrentQueue<string> logged)
    {
        // Matches the session's snapshot log line for one row. The colon right after the name
        // keeps "R-NJ" from matching "R-NJ NJ2", and the row count must match exactly.
        bool SnapshotRead(string who, int rows) => logged.Any(l => l.Contains(who + ": position snapshot read in") && l.Contains($"({rows} row(s))"));

        mock.Users["mni"] = ["ni-pass"];
        mock.AccountsOf["mni"] = ["NI1", "NI2", "NI3"];
        // Kept for the R-NI rig below and reused after the restart, which loads the same folder.
        var json = "{ \"name\": \"R-NI\", \"broker\": \"rithmic\", \"enabled\": true, \"multiplier\": 1.0, \"user\": \"mni\", \"system\": \"Rithmic Test\",\r\n" +
                   "  \"accountId\": \"NI1\", \"accounts\": \"all\", \"accountsSeen\": \"NI1;NI2;NI3\" }";
        mock.Users["mnj"] = ["nj-pass"];
        mock.AccountsOf["mnj"] = ["NJ1", "NJ2", "NJ3"];
        mock.SetRealPosition("NQZ6", 2, "NJ2");
        // Switched on before the rig starts, so the very first login already gets snapshot rows
        // without ids.
        mock.SnapshotRowsWithoutAccount = true;
        try
        {
            await using var rigJ = await Rig.StartAsync(mock, ["R-NJ"], "nj-pass",
                "{ \"name\": \"R-NJ\", \"broker\": \"rithmic\", \"enabled\": true, \"multiplier\": 1.0, \"user\": \"mnj\", \"system\": \"Rithmic Test\",\r\n" +
                "  \"accountId\": \"NJ1\", \"accounts\": \"all\", \"accountsSeen\": \"NJ1;NJ2;NJ3\" }");
            // Narrowing shows in three places: the saved flag, NJ1 still connected with known
            // positions, and NJ2's row carrying the exact unavailable text.
            var narrowedJ = await Until(() => rigJ.Saved("R-NJ") is { RowsWithoutAccountIds: true } && rigJ.V("R-NJ") is { IsConnected: true, PositionsKnown: true }
                                              && rigJ.V("R-NJ NJ2") is { StatusNote: "Rithmic does not say which account its rows are about, so this account cannot be shown safely" }, 15000);
            // Each account's snapshot rows are credited only to the account whose snapshot is
            // being read: one row on NJ2, none on NJ1 or NJ3. After narrowing, NJ2's row shows no
            // positions and PositionsKnown is false.
            check("auto C0 (multi S14, moved): on a first login whose snapshot rows carry no account ids, each account's rows go to the account whose snapshot is being read and to no other (NJ2's row on NJ2; none on NJ1 or NJ3), and the login is narrowed at once: NJ1 copies alone, and NJ2's row no longer shows the +2 it showed (nothing on a row shown unavailable is shown as known)",
                  narrowedJ && SnapshotRead("R-NJ NJ2", 1) && SnapshotRead("R-NJ", 0) && SnapshotRead("R-NJ NJ3", 0)
                  && rigJ.V("R-NJ")!.Positions().Count == 0 && rigJ.V("R-NJ NJ2")!.Positions().Count == 0
                  && rigJ.V("R-NJ NJ2") is { PositionsKnown: false } && logged.Any(l => l.Contains("R-NJ: PnL rows carry account ids: no")));
        }
        finally
        {
            // Restored in a finally so the id-less snapshots cannot reach the R-NI rig below even
            // when this block throws.
            mock.SnapshotRowsWithoutAccount = false;
            mock.SetRealPosition("NQZ6", 0, "NJ2");
        }

        string dir;
        // keepFolder leaves bridge.json on disk after dispose, so the restart further down loads
        // what this rig saved.
        await using (var rig = await Rig.StartAsync(mock, ["R-NI"], "ni-pass", json, keepFolder: true))
        {
            dir = rig.Folder;
            var up = await Until(() => new[] { "R-NI", "R-NI NI2", "R-NI NI3" }.All(n => rig.V(n) is { IsConnected: true, PositionsKnown: true }), 15000);
            rig.Hello();
            await Until(() => rig.F("R-NI") is { Usable: true, ReconciledGeneration: >= 1 }, 8000);
            // Baselines: narrowing must add one PnL login and no order login, and must not ask for
            // NI2 again on either connection.
            var orderLogins = mock.LoginsOf("mni", 2);
            var pnlLogins = mock.LoginsOf("mni", 4);
            var subs2 = mock.OrderSubscriptionsOf("NI2");
            var pnl2 = mock.PnlSubscriptionsOf("NI2");
            var pnl1 = mock.PnlSubscriptionsOf("NI1");
            // a live row without an account id on a login of three accounts
            mock.LiveRowsWithoutAccount = true;
            mock.SetRealPosition("NQZ6", 3, "NI2");
            await mock.PublishPositionsAsync();
            // The flag must be both in the roster's saved entry and written to the file.
            var flagged = await Until(() => rig.Saved("R-NI") is { RowsWithoutAccountIds: true } && rig.InFile("\"rowsWithoutAccountIds\": true"), 8000);
            // A PnL login above the baseline is the narrowed reconnect for NI1 alone; both other
            // rows must carry the exact unavailable text.
            var narrowed = await Until(() => mock.LoginsOf("mni", 4) > pnlLogins && rig.V("R-NI") is { IsConnected: true, PositionsKnown: true }
                                             && rig.V("R-NI NI2") is { StatusNote: "Rithmic does not say which account its rows are about, so this account cannot be shown safely" }
                                             && rig.V("R-NI NI3") is { StatusNote: "Rithmic does not say which account its rows are about, so this account cannot be shown safely" }, 15000);
            check("auto C1: a login serving several accounts that gets a position row without an account id counts it for nobody (never guessed), keeps that in bridge.json (rowsWithoutAccountIds) and is narrowed AT ONCE (rule 10): its PnL connection alone logs in again for the account that copies (NI1), its order connection untouched; NI2 and NI3 are rows saying \"Rithmic does not say which account its rows are about, so this account cannot be shown safely\", not connected, never asked for again",
                  up && flagged && narrowed && mock.LoginsOf("mni", 2) == orderLogins && mock.LoginsOf("mni", 4) == pnlLogins + 1
                  && mock.PnlSubscriptionsOf("NI2") == pnl2 && mock.PnlSubscriptionsOf("NI1") > pnl1 && mock.OrderSubscriptionsOf("NI2") == subs2
                  && rig.V("R-NI")!.Positions().Count == 0 && rig.V("R-NI NI2")!.Positions().Count == 0
                  && rig.V("R-NI NI2") is { IsConnected: false }
                  && logged.Any(l => l.Contains("R-NI: PnL rows carry account ids: no"))
                  && logged.Any(l => l.Contains("R-NI is narrowed now to its own account"))
                  && logged.Any(l => l.Contains("R-NI: its PnL connection is logged in again now for the account that copies alone"))
                  && rig.Status("R-NI NI3").Contains("Rithmic does not say which account its rows are about, so this account cannot be shown safely")
                  && rig.F("R-NI NI2") is { Usable: false });

            rig.Engine.Post(Leader(1));
            var entered = await Until(() => mock.RealPosition("NQZ6", "NI1") == 1 && rig.F("R-NI")!.Holding("NQZ6") == 1 && !rig.F("R-NI")!.HasOrdersInFlight, 8000);
            var rowTaken = await Until(() => rig.V("R-NI")!.Positions().GetValueOrDefault("NQZ6") == 1, 8000);
            // Counts the snapshot reads of NI1 so far; the exit must cause at least one more, the
            // re-read of its own position before it goes.
            var reads = Reads(mock, "NI1");
            rig.Engine.Post(Leader(0));
            var exited = await Until(() => mock.RealPosition("NQZ6", "NI1") == 0 && rig.F("R-NI")!.Holding("NQZ6") == 0, 8000);
            // The PnL connection now asks for NI1 alone, so an id-less row on it can only be NI1's
            // and is taken for it.
            check("auto C1: ...the account that copies still copies on the same order connection: a live row without an account id on its own PnL connection can only be NI1's and is taken for it (its +1 shows), and its exit re-reads its own position first (rule 10) and goes",
                  entered && rowTaken && exited && Reads(mock, "NI1") > reads && mock.LoginsOf("mni", 2) == orderLogins);

            // the next login asks for NI1 alone
            var subs2b = mock.OrderSubscriptionsOf("NI2");
            var pnl2b = mock.PnlSubscriptionsOf("NI2");
            var pnl1b = mock.PnlSubscriptionsOf("NI1");
            mock.DropAll();
            var next = await Until(() => mock.LoginsOf("mni", 2) > orderLogins && rig.V("R-NI") is { IsConnected: true, PositionsKnown: true }
                                         && rig.V("R-NI NI2") is { StatusNote: "Rithmic does not say which account its rows are about, so this account cannot be shown safely" }, 20000);
            check("auto C1: ...and from its next login: only NI1 is asked for on the new session (orders and positions); NI2 and NI3 stay rows saying why",
                  next && mock.OrderSubscriptionsOf("NI2") == subs2b && mock.PnlSubscriptionsOf("NI2") == pnl2b && mock.PnlSubscriptionsOf("NI1") > pnl1b
                  && rig.V("R-NI NI2") is { IsConnected: false }
                  && rig.V("R-NI NI3")!.StatusNote == "Rithmic does not say which account its rows are about, so this account cannot be shown safely");

            // An entry and exit on the new session bring NI1 back to flat before the relisting
            // block; their waits are not checked.
            rig.Engine.Post(Leader(2));
            await Until(() => mock.RealPosition("NQZ6", "NI1") == 2 && rig.F("R-NI")!.Holding("NQZ6") == 2, 8000);
            rig.Engine.Post(Leader(0));
            await Until(() => mock.RealPosition("NQZ6", "NI1") == 0 && rig.F("R-NI")!.Holding("NQZ6") == 0, 8000);

            // Rithmic stops listing NI1 at a login, then lists it again
            orderLogins = mock.LoginsOf("mni", 2);
            // NI1 leaves the list at the next login and comes back at the one after; the narrowed
            // login must stay up between them.
            mock.AccountsOf["mni"] = ["NI2", "NI3"];
            mock.DropAll();
            var outOfList = await Until(() => mock.LoginsOf("mni", 2) > orderLogins && rig.V("R-NI") is { LoggedIn: true, IsConnected: false } v
                                              && v.StatusNote.Contains("Rithmic no longer lists this account"), 20000);
            var againLogins = mock.LoginsOf("mni", 2);
            mock.AccountsOf["mni"] = ["NI1", "NI2", "NI3"];
            mock.DropAll();
            var again = outOfList && await Until(() => mock.LoginsOf("mni", 2) > againLogins && rig.V("R-NI") is { IsConnected: true, PositionsKnown: true }, 20000);
            check("auto C1: ...and Rithmic not listing its own account at a later login keeps NI1's row, unavailable and saying so, with the login up; listed again at the next login it is usable again by itself (a narrowed login never stops for good)",
                  again && rig.V("R-NI NI2") is { StatusNote: "Rithmic does not say which account its rows are about, so this account cannot be shown safely" });
        }

        // a restart of the bridge on the same bridge.json
        var subsBefore = mock.PnlSubscriptionsOf("NI2");
        var loginsBefore = mock.LoginsOf("mni", 2);
        // An empty followers text skips writing the file, so the rig loads bridge.json as the
        // previous rig left it.
        await using (var rig = await Rig.StartAsync(mock, ["R-NI"], "ni-pass", "", folder: dir))
        {
            var restarted = await Until(() => rig.V("R-NI") is { IsConnected: true, PositionsKnown: true }
                                              && rig.V("R-NI NI2") is { StatusNote: "Rithmic does not say which account its rows are about, so this account cannot be shown safely" }, 15000);
            check("auto C1: after a restart of the bridge too (bridge.json): one login for NI1 alone; NI2 and NI3 are rows shown unavailable, never asked for",
                  restarted && mock.PnlSubscriptionsOf("NI2") == subsBefore && mock.LoginsOf("mni", 2) == loginsBefore + 1);

            rig.Mark();
            // A plain save from the add-on that changes the multiplier; it must keep the
            // rowsWithoutAccountIds flag.
            rig.Engine.Post(new LeaderMessage
            {
                Type = "cfg_save", Name = "R-NI", Broker = "rithmic", Enabled = true, Multiplier = 2, OrderEntry = "Automated",
                SystemName = "Rithmic Test", User = "mni", AccountId = "NI1", Accounts = "all"
            });
            var plainSave = await Until(() => rig.Result("R-NI", "\"ok\":true"), 8000) && rig.Saved("R-NI") is { RowsWithoutAccountIds: true, Multiplier: 2.0 };
            if (plainSave) plainSave = await Until(() => rig.V("R-NI") is { IsConnected: true }
                                                         && rig.V("R-NI NI2") is { StatusNote: "Rithmic does not say which account its rows are about, so this account cannot be shown safely" }, 15000);
            check("auto C1: a plain save (the On light, Import) keeps rowsWithoutAccountIds: only Check and save, from what its own login sees, changes it", plainSave);

            // Check and save while the rows still come without ids, then once they carry them
            mock.LiveRowsWithoutAccount = false;
            mock.SnapshotRowsWithoutAccount = true;
            var first = rig.Check("R-NI", "mni", "NI1");
            var keptNarrow = await rig.EndOf(first) == "saved" && rig.Saved("R-NI") is { Accounts: "all", RowsWithoutAccountIds: true }
                             && rig.CheckText(first).Contains("its login is for NI1 alone");
            var stillNarrow = await Until(() => rig.V("R-NI") is { IsConnected: true }
                                                && rig.V("R-NI NI2") is { StatusNote: "Rithmic does not say which account its rows are about, so this account cannot be shown safely" }, 15000);
            // Now snapshots carry ids too; the second check must clear the flag, which then is not
            // written to the file at all.
            mock.SnapshotRowsWithoutAccount = false;
            var second = rig.Check("R-NI", "mni", "NI1");
            var clearedFlag = await rig.EndOf(second) == "saved" && rig.Saved("R-NI") is { Accounts: "all", RowsWithoutAccountIds: false }
                              && !rig.InFile("rowsWithoutAccountIds");
            // Every account is a row again, and NI2's +3 from earlier shows on its own row.
            var allRows = await Until(() => new[] { "R-NI", "R-NI NI2", "R-NI NI3" }.All(n => rig.V(n) is { IsConnected: true, PositionsKnown: true })
                                            && rig.V("R-NI NI2")!.Positions().GetValueOrDefault("NQZ6") == 3, 15000);
            check("auto C3: Check and save tries every account again with a login of its own: rows without account ids keep it to its own account; rows that carry them clear rowsWithoutAccountIds and every account is a row again (NI2's +3 on its row)",
                  keptNarrow && stillNarrow && clearedFlag && allRows);
        }
        // The folder was kept for the restart, so it is deleted here; a failed delete is ignored.
        mock.SetRealPosition("NQZ6", 0, "NI2");
        try { Directory.Delete(dir, true); } catch { }

        // an entry of one account whose login lists more, its rows already without ids
        mock.Users["mnx"] = ["nx-pass"];
        mock.AccountsOf["mnx"] = ["NX1", "NX2"];
        mock.SetRealPosition("NQZ6", 1, "NX1");
        // Rows without ids from the first snapshot: this one-account entry, whose login lists two,
        // must be narrowed as it turns into "all".
        mock.SnapshotRowsWithoutAccount = true;
        try
        {
            await using var rig = await Rig.StartAsync(mock, ["R-NX"], "nx-pass",
                "{ \"name\": \"R-NX\", \"broker\": \"rithmic\", \"enabled\": true, \"multiplier\": 1.0, \"user\": \"mnx\", \"system\": \"Rithmic Test\", \"accountId\": \"NX1\" }");
            var parked = await Until(() => rig.Saved("R-NX") is { Accounts: "all", AccountId: "NX1", RowsWithoutAccountIds: true }
                                           && rig.V("R-NX NX2") is { StatusNote: "Rithmic does not say which account its rows are about, so this account cannot be shown safely" }
                                           && rig.V("R-NX") is { IsConnected: true }, 15000);
            await Task.Delay(500);
            // NX2 is never asked for on either connection and there is one order login; NX1's +1
            // shows on its row.
            check("auto C2: an entry of one account whose login lists more, when its rows already came without account ids, keeps its login for its own account alone: the others are rows shown unavailable, never asked for, kept in bridge.json (rowsWithoutAccountIds)",
                  parked && mock.OrderSubscriptionsOf("NX2") == 0 && mock.PnlSubscriptionsOf("NX2") == 0 && mock.LoginsOf("mnx", 2) == 1
                  && rig.V("R-NX")!.Positions().GetValueOrDefault("NQZ6") == 1);
        }
        finally
        {
            mock.SnapshotRowsWithoutAccount = false;
            mock.SetRealPosition("NQZ6", 0, "NX1");
        }

        // narrowed while its PnL connection is being set up
        mock.Users["mnk"] = ["nk-pass"];
        mock.AccountsOf["mnk"] = ["NK1", "NK2", "NK3"];
        // C4 drives a login and sessions directly, without a roster, so the PnL connection can be
        // cut while the others stay.
        var config = new BridgeConfig { RithmicEntryUri = mock.Uri };
        var nk = new FollowerConfig { Name = "R-NK", Broker = "rithmic", User = "mnk", SystemName = "Rithmic Test", AccountId = "NK1", Accounts = "all", AccountsSeen = "NK1;NK2;NK3" };
        // One login in Multi mode serves all three sessions built below; its password is given
        // directly.
        var nkLogin = new RithmicLogin(nk, config, () => "nk-pass", RithmicLogin.Mode.Multi, false, false);
        // Builds one session per account on the shared login. NK1's row keeps the entry's name and
        // the others get "R-NK <id>"; each clone has Accounts cleared and Connection set to the
        // entry's name.
        RithmicSession Session(string id, bool readOnly)
        {
            var own = nk.Clone();
            own.Name = id == "NK1" ? "R-NK" : "R-NK " + id;
            own.AccountId = id;
            own.Accounts = null;
            own.Connection = "R-NK";
            return new RithmicSession(nkLogin, own, id, readOnly, null);
        }
        var k1 = Session("NK1", false);
        var k2 = Session("NK2", true);
        var k3 = Session("NK3", true);
        try
        {
            // Only NK1 is connected; the wait below expects all three to come up through the login
            // they share.
            await k1.ConnectAsync(CancellationToken.None);
            var allUp = await Until(() => new[] { k1, k2, k3 }.All(s => s.IsConnected && s.PositionsKnown), 10000);
            var nkPnl = mock.LoginsOf("mnk", 4);
            var k2Subs = mock.PnlSubscriptionsOf("NK2");
            mock.SetRealPosition("NQZ6", 1, "NK2");
            // The delay holds back the snapshot on the PnL reconnect that DropPnl forces. The
            // id-less live row published next then arrives while that connection is still being
            // set up.
            mock.SnapshotDelayMs = 700;
            mock.DropPnl();
            // Waits until the reconnect has asked for NK2 again, so the live row lands on the
            // connection that still covers all three accounts.
            var asked = await Until(() => mock.PnlSubscriptionsOf("NK2") > k2Subs, 15000);
            mock.LiveRowsWithoutAccount = true;
            await mock.PublishPositionsAsync();
            // Reset so the narrowed PnL connection that follows is not slowed down.
            mock.SnapshotDelayMs = 0;
            // At least two PnL logins past the baseline: the reconnect after the drop, then the
            // one for NK1 alone.
            var nkParked = await Until(() => k2.StatusNote == "Rithmic does not say which account its rows are about, so this account cannot be shown safely"
                                             && k3.StatusNote == "Rithmic does not say which account its rows are about, so this account cannot be shown safely"
                                             && k1.IsConnected && k1.PositionsKnown && mock.LoginsOf("mnk", 4) >= nkPnl + 2, 25000);
            mock.SetRealPosition("NQZ6", 1, "NK1");
            await mock.PublishPositionsAsync();
            var k1Row = allUp && asked && nkParked && await Until(() => k1.Positions().GetValueOrDefault("NQZ6") == 1, 8000);
            // Exactly two PnL logins shows the half-set-up connection was dropped rather than
            // reused. NK2's +1 must not show even though its snapshot finished after it was
            // parked.
            check("auto C4: narrowed while its PnL connection is being set up, that connection (it asked for NK2 and NK3 too) is not used: the next is for NK1 alone, where a row without an account id is NK1's (its +1 shows); NK2 and NK3 are shown unavailable, NK2's +1 not shown even though its snapshot finished after it was parked",
                  k1Row && mock.LoginsOf("mnk", 4) == nkPnl + 2 && k2.Positions().Count == 0 && k3.Positions().Count == 0 && !k2.PositionsKnown);
        }
        finally
        {
            mock.SnapshotDelayMs = 0;
            mock.LiveRowsWithoutAccount = false;
            mock.SetRealPosition("NQZ6", 0, "NK1");
            mock.SetRealPosition("NQZ6", 0, "NK2");
            // The sessions are disposed before the login they share.
            foreach (var session in new[] { k1, k2, k3 }) await session.DisposeAsync();
            await nkLogin.DisposeAsync();
        }
    }

    /// <summary>
    /// An entry of one account converted to several (Rithmic refused
    /// to bring the newcomer in) is a login of several like any other - its account is shown unavailable, the login
    /// is kept up and gets the others in again; an entry of one account whose rows already came without account ids
    /// (a login of several accounts whose snapshot carried none) is narrowed down too; a connection whose copying
    /// account is assigned away keeps its follower and is asked for its position updates again on its login when
    /// Rithmic gives the account back.
    /// </summary>
    static async Task ConvertedLoginsAsync(Action<string, bool> check, SelfTestRithmic.MockRithmic mock, ConcurrentQueue<string> logged)
    {
        // Run in sequence; each sub-test sets up its own mock users and resets what it changes.
        await AloneOnItsPnlConnectionAsync(check, mock, logged);
        await NarrowedConversionAsync(check, mock);
        await CopyingEntryRelistedAsync(check, mock, logged);
        await OneAccountGivenBackAsync(check, mock);
        await NarrowedNewcomersAsync(check, mock);
    }

    /// <summary>
    /// A connection of one account turns
    /// into a login of several when Rithmic adds another account to its login and refuses the orders for it. A live
    /// row without an account id during its own account's exit is then that one account's, and the login is narrowed
    /// to its own account, kept in bridge.json. An "all" connection whose rows come without account ids is narrowed too.
    /// </summary>
    static async Task AloneOnItsPnlConnectionAsync(Action<string, bool> check, SelfTestRithmic.MockRithmic mock, ConcurrentQueue<string> logged)
    {
        // Two one-account entries: FD1 turns into a login of several, and SG1 stays one account as
        // the control.
        mock.Users["mfd"] = ["fd-pass"];
        mock.AccountsOf["mfd"] = ["FD1"];
        mock.Users["msg"] = ["fd-pass"];
        mock.AccountsOf["msg"] = ["SG1"];
        try
        {
            await using var rig = await Rig.StartAsync(mock, ["R-FD", "R-SG"], "fd-pass",
                "{ \"name\": \"R-FD\", \"broker\": \"rithmic\", \"enabled\": true, \"multiplier\": 1.0, \"user\": \"mfd\", \"system\": \"Rithmic Test\", \"accountId\": \"FD1\" },\r\n" +
                "{ \"name\": \"R-SG\", \"broker\": \"rithmic\", \"enabled\": true, \"multiplier\": 1.0, \"user\": \"msg\", \"system\": \"Rithmic Test\", \"accountId\": \"SG1\" }");
            var up = await Until(() => rig.V("R-FD") is { IsConnected: true, PositionsKnown: true } && rig.V("R-SG") is { IsConnected: true, PositionsKnown: true }, 15000);
            rig.Hello();
            await Until(() => rig.F("R-FD") is { Usable: true, ReconciledGeneration: >= 1 } && rig.F("R-SG") is { Usable: true, ReconciledGeneration: >= 1 }, 8000);
            // Rithmic refuses to be given a second account on this login: R-FD's entry converts to FD1 and FD2
            mock.RejectSubscriptionFor["FD2"] = true;
            mock.AccountsOf["mfd"] = ["FD1", "FD2"];
            await mock.PublishAccountUpdateAsync("mfd", "FD2", "add_account");
            var converted = await Until(() => rig.Saved("R-FD") is { Accounts: "all", AccountId: "FD1" } && rig.V("R-FD FD2") is { StatusNote: { } n } && n.Contains("refused"), 15000);
            var fd = rig.F("R-FD")!;
            var sg = rig.F("R-SG")!;
            rig.Engine.Post(Leader(1));
            var copied = await Until(() => mock.RealPosition("NQZ6", "FD1") == 1 && mock.RealPosition("NQZ6", "SG1") == 1
                                           && fd.Holding("NQZ6") == 1 && sg.Holding("NQZ6") == 1
                                           && !fd.HasOrdersInFlight && !sg.HasOrdersInFlight, 8000);
            // FD1 is alone on its PnL connection after the conversion
            var alone = mock.PnlSubscriptionsOf("FD2") == 0 && rig.F("R-FD") == fd && rig.Saved("R-FD") is { RowsWithoutAccountIds: false };
            // a live row without an account id, counted while only FD1's exit is on its PnL connection - FD1's
            mock.LiveRowsWithoutAccount = true;
            // For each account, the mock sends one flat row without an id before its next snapshot
            // ends, during the exit's re-read; it removes the key once sent, which the wait below
            // watches.
            mock.LiveRowBeforeSnapshotEnd["FD1"] = ("NQZ6", 0);
            mock.LiveRowBeforeSnapshotEnd["SG1"] = ("NQZ6", 0);
            rig.Engine.Post(Leader(0));
            var during = await Until(() => !mock.LiveRowBeforeSnapshotEnd.ContainsKey("FD1") && !mock.LiveRowBeforeSnapshotEnd.ContainsKey("SG1"), 8000);
            await Task.Delay(2500); // the exit and its retries
            // Both accounts must end in the same state, so FD1 behaves like the one-account
            // control.
            var fdFlat = mock.RealPosition("NQZ6", "FD1");
            var sgFlat = mock.RealPosition("NQZ6", "SG1");
            check("auto D1 (review of 21 Oct 2026, F1): a connection of one account (FD1) turned into a login of several whose newcomer FD2 Rithmic refuses has FD1 alone on its PnL connection: a live row without an account id that comes during FD1's exit re-read is FD1's, as on a login of one account (SG1, the control): both exits are refused, neither account flips (rules 6 and 10)",
                  up && converted && copied && alone && during && sgFlat == 0 && fdFlat == 0);
            // Rithmic does not tell the rows apart: the login is narrowed to its own account
            var stopped = await Until(() => rig.Saved("R-FD") is { RowsWithoutAccountIds: true } && rig.V("R-FD FD2") is { StatusNote: { } n2 }
                                            && n2 == "Rithmic does not say which account its rows are about, so this account cannot be shown safely"
                                            && rig.V("R-FD") is { IsConnected: true, PositionsKnown: true }, 15000);
            check("auto D1: ...and that login, which has two accounts, is narrowed at once and keeps it in bridge.json (rowsWithoutAccountIds; FD2 shown \"Rithmic does not say which account its rows are about, so this account cannot be shown safely\"), though only FD1 was asked for on its PnL connection; no row was dropped as nobody's",
                  stopped && mock.PnlSubscriptionsOf("FD2") == 0
                  && !logged.Any(l => l.Contains("R-FD: Rithmic sent a position row without an account id") && l.Contains("it is not counted")));
        }
        finally
        {
            mock.LiveRowsWithoutAccount = false;
            mock.LiveRowBeforeSnapshotEnd.Clear();
            mock.RejectSubscriptionFor.TryRemove("FD2", out _);
            mock.SetRealPosition("NQZ6", 0, "FD1");
            mock.SetRealPosition("NQZ6", 0, "SG1");
        }

        // and a connection naming its own account on a login of several is narrowed at once too (a row with no id on a login of several accounts is counted for nobody)
        mock.Users["mfe"] = ["fe-pass"];
        mock.AccountsOf["mfe"] = ["FE1", "FE2"];
        // FE1 is the only account with a position, and its snapshot row comes without an id.
        mock.SetRealPosition("MESZ6", 1, "FE1");
        mock.SnapshotRowsWithoutAccount = true;
        try
        {
            await using var rig = await Rig.StartAsync(mock, ["R-FE"], "fe-pass",
                "{ \"name\": \"R-FE\", \"broker\": \"rithmic\", \"enabled\": true, \"multiplier\": 1.0, \"user\": \"mfe\", \"system\": \"Rithmic Test\",\r\n" +
                "  \"accountId\": \"FE1\", \"accounts\": \"all\", \"accountsSeen\": \"FE1;FE2\" }");
            // The wait also needs FE1's +1 on its row: the id-less row was taken for FE1 while the
            // login was narrowed.
            var started = await Until(() => rig.Saved("R-FE") is { RowsWithoutAccountIds: true }
                                            && rig.V("R-FE FE2") is { StatusNote: { } fs }
                                            && fs == "Rithmic does not say which account its rows are about, so this account cannot be shown safely"
                                            && rig.V("R-FE") is { IsConnected: true, PositionsKnown: true }
                                            && rig.V("R-FE")!.Positions().GetValueOrDefault("MESZ6") == 1, 15000);
            check("auto D1: an \"all\" connection whose copying account FE1 (read first at its login) is the only one with a position row, which came without an account id while only FE1 was asked for, is narrowed too: FE2 shown unavailable, kept in bridge.json, FE1's +1 on its row",
                  started && rig.V("R-FE FE2") is { IsConnected: false });
        }
        finally
        {
            mock.SnapshotRowsWithoutAccount = false;
            mock.SetRealPosition("MESZ6", 0, "FE1");
        }
    }

    /// <summary>An entry of one account converted while its rows already came without account ids
    /// is a narrowed login of several. Rithmic not listing its account at a reconnect keeps the login up and the
    /// account's row, unavailable, nothing sent to it; listed again, it follows the leader by itself.</summary>
    static async Task NarrowedConversionAsync(Action<string, bool> check, SelfTestRithmic.MockRithmic mock)
    {
        mock.Users["mrx"] = ["rx-pass"];
        mock.AccountsOf["mrx"] = ["RX1", "RX2"];
        mock.SetRealPosition("MESZ6", 1, "RX1");
        mock.SnapshotRowsWithoutAccount = true;
        try
        {
            await using var rig = await Rig.StartAsync(mock, ["R-RX"], "rx-pass",
                "{ \"name\": \"R-RX\", \"broker\": \"rithmic\", \"enabled\": true, \"multiplier\": 1.0, \"user\": \"mrx\", \"system\": \"Rithmic Test\", \"accountId\": \"RX1\" }");
            // The entry turns into "all", stays narrowed from its first snapshot, and RX2's row
            // carries the unavailable text.
            var kept = await Until(() => rig.Saved("R-RX") is { Accounts: "all", AccountId: "RX1", RowsWithoutAccountIds: true }
                                         && rig.V("R-RX RX2") is { StatusNote: { } rs } && rs == "Rithmic does not say which account its rows are about, so this account cannot be shown safely"
                                         && rig.V("R-RX") is { IsConnected: true, PositionsKnown: true }, 15000);
            // From here rows carry ids, but the saved flag keeps the login narrowed.
            mock.SnapshotRowsWithoutAccount = false;
            rig.Hello();
            await Until(() => rig.F("R-RX") is { Usable: true, ReconciledGeneration: >= 1 }, 8000);
            var primary = rig.F("R-RX")!;
            rig.Engine.Post(Leader(1));
            var copied = await Until(() => mock.RealPosition("NQZ6", "RX1") == 1 && primary.Holding("NQZ6") == 1 && !primary.HasOrdersInFlight, 8000);
            // Rithmic stops listing RX1 at the next login
            mock.AccountsOf["mrx"] = ["RX2"];
            var logins2 = mock.LoginsOf("mrx", 2);
            mock.DropAll();
            var proper = await Until(() => mock.LoginsOf("mrx", 2) > logins2
                                           && rig.V("R-RX") is { IsConnected: false, LoggedIn: true } v && v.StatusNote.Contains("Rithmic no longer lists this account"), 20000);
            // Counts only orders for RX1. The flat leader position posted while RX1 is unlisted
            // must add none, so the count is compared after a fixed delay.
            int sentBefore;
            lock (mock.NewOrders) sentBefore = mock.NewOrders.Count(o => o.AccountId == "RX1");
            rig.Engine.Post(Leader(0));
            await Task.Delay(600);
            bool stayed;
            lock (mock.NewOrders) stayed = mock.NewOrders.Count(o => o.AccountId == "RX1") == sentBefore;
            mock.AccountsOf["mrx"] = ["RX1", "RX2"]; // back in the list: it follows the leader out by itself
            mock.DropAll();
            var followed = await Until(() => mock.RealPosition("NQZ6", "RX1") == 0 && primary.Holding("NQZ6") == 0, 25000);
            check("auto D2 (review of 21 Oct 2026, F2): an entry of one account converted while its rows already came without account ids (RX1 copying alone, RX2 shown unavailable) is a narrowed login of several: Rithmic not listing RX1 at a reconnect keeps the login up and RX1's row (unavailable, nothing sent, its count kept); listed again, RX1 follows the leader out by itself, the same follower",
                  kept && copied && proper && stayed && followed && rig.F("R-RX") == primary
                  && rig.V("R-RX RX2") is { StatusNote: { } fp } && fp == "Rithmic does not say which account its rows are about, so this account cannot be shown safely");
        }
        finally
        {
            mock.SnapshotRowsWithoutAccount = false;
            mock.SetRealPosition("MESZ6", 0, "RX1");
            mock.SetRealPosition("NQZ6", 0, "RX1");
        }
    }

    /// <summary>
    /// An entry of one account (or one with no Account id, on the account its login
    /// was on) whose reconnect lists other accounts and not its own keeps its follower and its count: its login becomes
    /// a login of several in place, its account shown unavailable, the others rows, bridge.json keeping the account
    /// that copies. Listed again, the connection uses it again by itself.
    /// </summary>
    static async Task CopyingEntryRelistedAsync(Action<string, bool> check, SelfTestRithmic.MockRithmic mock, ConcurrentQueue<string> logged)
    {
        mock.Users["mhold"] = ["hold-pass"];
        mock.AccountsOf["mhold"] = ["HD1"];
        mock.Users["mw"] = ["hold-pass"];
        mock.AccountsOf["mw"] = ["W1"];
        try
        {
            // R-HOLD names HD1; R-W names no account and copies on W1, its login's only account.
            await using var rig = await Rig.StartAsync(mock, ["R-HOLD", "R-W"], "hold-pass",
                "{ \"name\": \"R-HOLD\", \"broker\": \"rithmic\", \"enabled\": true, \"multiplier\": 1.0, \"user\": \"mhold\", \"system\": \"Rithmic Test\", \"accountId\": \"HD1\" },\r\n" +
                "{ \"name\": \"R-W\", \"broker\": \"rithmic\", \"enabled\": true, \"multiplier\": 1.0, \"user\": \"mw\", \"system\": \"Rithmic Test\" }");
            var up = await Until(() => rig.V("R-HOLD") is { IsConnected: true, PositionsKnown: true } && rig.V("R-W") is { IsConnected: true, PositionsKnown: true, AccountId: "W1" }, 15000);
            rig.Hello();
            await Until(() => rig.F("R-HOLD") is { Usable: true, ReconciledGeneration: >= 1 } && rig.F("R-W") is { Usable: true, ReconciledGeneration: >= 1 }, 8000);
            var hold = rig.F("R-HOLD")!;
            var w = rig.F("R-W")!;
            rig.Engine.Post(Leader(1));
            var copied = await Until(() => mock.RealPosition("NQZ6", "HD1") == 1 && mock.RealPosition("NQZ6", "W1") == 1
                                           && hold.Holding("NQZ6") == 1 && w.Holding("NQZ6") == 1
                                           && !hold.HasOrdersInFlight && !w.HasOrdersInFlight, 8000);
            // the next logins list two other accounts, and not theirs
            mock.AccountsOf["mhold"] = ["HD2", "HD3"];
            mock.AccountsOf["mw"] = ["W2", "W3"];
            mock.DropAll();
            // The reconnect lists two other accounts for each. Each entry turns into "all", keeps
            // its copying account in the file, brings the others in as rows, and shows its own row
            // unavailable with the login up.
            var kept = await Until(() => rig.Saved("R-HOLD") is { Accounts: "all", AccountId: "HD1", AccountsSeen: "HD2;HD3" }
                                       && rig.Saved("R-W") is { Accounts: "all", AccountId: "W1", AccountsSeen: "W2;W3" }
                                       && new[] { "R-HOLD HD2", "R-HOLD HD3", "R-W W2", "R-W W3" }.All(n => rig.V(n) is { ReadOnly: false, IsConnected: true })
                                       && rig.V("R-HOLD") is { LoggedIn: true, IsConnected: false } h && h.StatusNote.Contains("Rithmic no longer lists this account")
                                       && rig.V("R-W") is { LoggedIn: true, IsConnected: false } wr && wr.StatusNote.Contains("Rithmic no longer lists this account"), 20000);
            // Same follower objects, each still holding +1.
            var unchanged = rig.F("R-HOLD") == hold && rig.F("R-W") == w && hold.Holding("NQZ6") == 1 && w.Holding("NQZ6") == 1;
            // R-W has no Account id and copies on W1, the account its own login was on
            check("auto D3 (review of 21 Oct 2026, R1/F3): an entry of one account holding the leader's +1 (HD1; and R-W with no Account id, on W1) whose reconnect lists two other accounts and not its own keeps its follower and its count: its login becomes a login of several in place and logs in again, its account shown unavailable, the others read only; bridge.json keeps HD1 (and W1, the account R-W's login was on) as the account that copies",
                  up && copied && kept && unchanged && !logged.Any(l => l.Contains("R-W: Rithmic lists 2 accounts on this login (W2, W3) and R-W names none")));
            // The leader goes flat while both copying accounts are unavailable; each must catch up
            // once listed again.
            rig.Engine.Post(Leader(0));
            await Task.Delay(600);
            // Rithmic lists HD1 and W1 again: each of them follows the leader out by itself (the exit it missed, its own login)
            mock.AccountsOf["mhold"] = ["HD1", "HD2", "HD3"];
            mock.AccountsOf["mw"] = ["W1", "W2", "W3"];
            mock.DropAll();
            var relisted = await Until(() => mock.RealPosition("NQZ6", "HD1") == 0 && mock.RealPosition("NQZ6", "W1") == 0 && hold.Holding("NQZ6") == 0 && w.Holding("NQZ6") == 0, 25000)
                           && rig.F("R-HOLD") == hold && rig.F("R-W") == w && rig.V("R-HOLD") is { ReadOnly: false } && rig.V("R-W") is { ReadOnly: false };
            check("auto D3: ...listed again, HD1 and W1 follow the leader out by themselves (flat, never left holding what the leader closed), the same followers",
                  relisted);
        }
        finally
        {
            mock.SetRealPosition("NQZ6", 0, "HD1");
            mock.SetRealPosition("NQZ6", 0, "W1");
        }

        // An entry of one account whose saved Account id (HQ1) Rithmic no longer lists is a login of several too:
        // when its reconnect has already stopped on the choice of accounts when the login is turned into a login of
        // several, that turn logs the same login in again by itself (Rithmic does not refuse a login of several)
        mock.Users["mhq"] = ["hold-pass"];
        // A standalone session whose one account, HQ1, leaves the list on the reconnect, so the
        // reconnect stops on the choice of account.
        mock.AccountsOf["mhq"] = ["HQ1"];
        Environment.SetEnvironmentVariable(Secrets.EnvName("R-HQ"), "hold-pass");
        var config = new BridgeConfig { RithmicEntryUri = mock.Uri };
        await using (var hq = new RithmicSession(new FollowerConfig { Name = "R-HQ", Broker = "rithmic", User = "mhq", SystemName = "Rithmic Test", AccountId = "HQ1" }, config))
        {
            await hq.ConnectAsync(CancellationToken.None);
            var up = await Until(() => hq.IsConnected && hq.PositionsKnown, 10000);
            mock.AccountsOf["mhq"] = ["HQ2", "HQ3"]; // the account the entry named is not here any longer
            mock.DropAll();
            // Login.Refused with the "not on this login" note is the stopped state
            // BecomeMultiAsync is then applied to.
            var stopped = await Until(() => hq.Login.Refused && hq.StatusNote.Contains("account \"HQ1\" is not on this login"), 20000);
            var logins = mock.LoginsOf("mhq", 2);
            var turned = await hq.Login.BecomeMultiAsync(CancellationToken.None); // the login is held: the turn logs the same login in again by itself
            // One more order login and LoggedIn true show the turn logged in again by itself;
            // HQ1's row is unavailable because it is still not listed.
            var relogs = await Until(() => mock.LoginsOf("mhq", 2) > logins && hq.LoggedIn && !hq.IsConnected && hq.StatusNote.Contains("Rithmic no longer lists this account"), 20000);
            check("auto D3: ...and when its reconnect has already stopped on the account choice before its login is turned into a login of several, that turn logs the same login in again by itself (Rithmic had accepted it; nothing is refused): HQ1 shown unavailable, the login up",
                  up && stopped && turned && relogs && hq.Login.LoginMode == RithmicLogin.Mode.Multi && !hq.Login.Refused);
        }
        Environment.SetEnvironmentVariable(Secrets.EnvName("R-HQ"), null);
    }

    /// <summary>
    /// A connection of one account whose account Rithmic assigns away and then gives
    /// back (76) while its login runs is asked for its position updates again on the session that is up, with no new
    /// login.
    /// </summary>
    static async Task OneAccountGivenBackAsync(Action<string, bool> check, SelfTestRithmic.MockRithmic mock)
    {
        mock.Users["msone"] = ["so-pass"];
        mock.AccountsOf["msone"] = ["S1"];
        try
        {
            await using var rig = await Rig.StartAsync(mock, ["R-S1"], "so-pass",
                "{ \"name\": \"R-S1\", \"broker\": \"rithmic\", \"enabled\": true, \"multiplier\": 1.0, \"user\": \"msone\", \"system\": \"Rithmic Test\", \"accountId\": \"S1\" }");
            var up = await Until(() => rig.V("R-S1") is { IsConnected: true, PositionsKnown: true }, 15000);
            // Baselines for both connections; the removal and the return must not add a login to
            // either.
            int orderLogins = mock.LoginsOf("msone", 2), pnlLogins = mock.LoginsOf("msone", 4);
            await mock.PublishAccountUpdateAsync("msone", "S1", "remove_account_from_user"); // assigned away: nobody's, out of the session's list
            var outNow = await Until(() => rig.V("R-S1") is { IsConnected: false }, 8000);
            await mock.PublishAccountUpdateAsync("msone", "S1", "add_account"); // and given back
            var back = await Until(() => rig.V("R-S1") is { IsConnected: true, PositionsKnown: true }, 15000);
            // A live row after the return proves the session asked for S1's position updates
            // again.
            mock.SetRealPosition("MNQZ6", 1, "S1");
            await mock.PublishPositionsAsync();
            var live = await Until(() => rig.V("R-S1")!.Positions().GetValueOrDefault("MNQZ6") == 1, 8000);
            check("auto D4 (review of 21 Oct 2026, R2): a connection of one account whose account a 76 removes and gives back asks for its position updates again on the session that is up (no new login): a live row reaches it again, as A6 checks for a login of several",
                  up && outNow && back && live && mock.LoginsOf("msone", 2) == orderLogins && mock.LoginsOf("msone", 4) == pnlLogins && rig.V("R-S1")!.LoggedIn);
        }
        finally { mock.SetRealPosition("MNQZ6", 0, "S1"); }
    }

    /// <summary>
    /// Accounts Rithmic hands in afterwards - by name at a later login, or by an
    /// update while a session runs - must stay where a narrowed login put them:
    /// a row marked unavailable, nothing asked for, and no logins for them.
    /// </summary>
    static async Task NarrowedNewcomersAsync(Action<string, bool> check, SelfTestRithmic.MockRithmic mock)
    {
        mock.Users["mnn"] = ["nn-pass"];
        mock.AccountsOf["mnn"] = ["NM1", "NM2"];
        try
        {
            // The entry starts already narrowed: rowsWithoutAccountIds is true in the saved file.
            await using var rig = await Rig.StartAsync(mock, ["R-NM"], "nn-pass",
                "{ \"name\": \"R-NM\", \"broker\": \"rithmic\", \"enabled\": true, \"multiplier\": 1.0, \"user\": \"mnn\", \"system\": \"Rithmic Test\",\r\n" +
                "  \"accountId\": \"NM1\", \"accounts\": \"all\", \"accountsSeen\": \"NM1;NM2\", \"rowsWithoutAccountIds\": true }");
            var up = await Until(() => rig.V("R-NM") is { IsConnected: true, PositionsKnown: true }
                                       && rig.V("R-NM NM2") is { StatusNote: { } ns } && ns == "Rithmic does not say which account its rows are about, so this account cannot be shown safely", 15000);
            // Rithmic hands a third account in by an update while the narrowed session runs: no subscription, no row to pick
            mock.AccountsOf["mnn"] = ["NM1", "NM2", "NM3"];
            // An account added by update to a narrowed session becomes a parked row and is
            // recorded in accountsSeen.
            await mock.PublishAccountUpdateAsync("mnn", "NM3", "add_account");
            var row3 = await Until(() => rig.V("R-NM NM3") is { StatusNote: { } n3 } && n3 == "Rithmic does not say which account its rows are about, so this account cannot be shown safely"
                                          && rig.Saved("R-NM")?.AccountsSeen == "NM1;NM2;NM3", 10000);
            // Gives any wrong subscription for NM3 time to happen before the next step.
            await Task.Delay(1000);
            var logins = mock.LoginsOf("mnn", 2);
            // a fourth at the next login: parked too, and the session not cut
            mock.AccountsOf["mnn"] = ["NM1", "NM2", "NM3", "NM4"];
            mock.DropAll();
            var row4 = await Until(() => mock.LoginsOf("mnn", 2) > logins && rig.V("R-NM NM4") is { StatusNote: { } n4 }
                                         && n4 == "Rithmic does not say which account its rows are about, so this account cannot be shown safely"
                                         && rig.V("R-NM") is { IsConnected: true, PositionsKnown: true }, 20000);
            // a row without an account id is NM1's
            mock.LiveRowsWithoutAccount = true;
            mock.SetRealPosition("MNQZ6", 1, "NM1");
            await mock.PublishPositionsAsync();
            var kept = await Until(() => rig.V("R-NM")!.Positions().GetValueOrDefault("MNQZ6") == 1, 8000);
            // No subscription of either kind for any of NM2, NM3 or NM4, and both new rows
            // unconnected.
            check("auto D5 (review of 21 Oct 2026, R3): an account Rithmic adds to a narrowed connection while it runs (76: NM3), or lists at its next login (NM4), is parked: a row shown \"Rithmic does not say which account its rows are about, so this account cannot be shown safely\", its orders and positions never asked for; the copying NM1 stays alone on its PnL connection, so a row without an account id is NM1's",
                  up && row3 && row4 && kept && new[] { "NM2", "NM3", "NM4" }.All(id => mock.PnlSubscriptionsOf(id) == 0 && mock.OrderSubscriptionsOf(id) == 0)
                  && rig.V("R-NM NM3") is { IsConnected: false } && rig.V("R-NM NM4") is { IsConnected: false });
        }
        finally
        {
            mock.LiveRowsWithoutAccount = false;
            mock.SetRealPosition("MNQZ6", 0, "NM1");
        }
    }

    /// <summary>
    /// Counts the snapshot reads the mock recorded for one account, under a lock on the list the
    /// mock appends to.
    /// </summary>
    static int Reads(SelfTestRithmic.MockRithmic mock, string account)
    {
        lock (mock.SnapshotAccounts) return mock.SnapshotAccounts.Count(a => a == account);
    }

    /// <summary>
    /// A leader position message for the fixed leader account and instrument: the sign picks Long,
    /// Short or Flat and Qty is the absolute value, so Leader(-2) is Short 2 and Leader(0) is Flat
    /// 0.
    /// </summary>
    static LeaderMessage Leader(int signed) => new()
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
    /// Polls the condition every 10 ms until it holds or the time runs out, then evaluates it once
    /// more, so a condition true at the deadline still counts. A NullReferenceException counts as
    /// not yet, because conditions dereference rows with ! before those rows exist; any other
    /// exception propagates.
    /// </summary>
    static async Task<bool> Until(Func<bool> condition, int timeoutMs = 5000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            try { if (condition()) return true; }
            catch (NullReferenceException) { }
            await Task.Delay(10);
        }
        try { return condition(); } catch (NullReferenceException) { return false; }
    }

    /// <summary>
    /// A running bridge for one scenario: a fresh or reused folder with bridge.json, a roster and
    /// copy engine sharing one wire, and a record of every line the wire sends. Disposing it stops
    /// the engine, the followers and the passwords it set.
    /// </summary>
    sealed class Rig : IAsyncDisposable
    {
        public string Folder = "";
        public string Path = "";
        public BridgeConfig Config = null!;
        public FollowerRoster Roster = null!;
        public CopyEngine Engine = null!;
        /// <summary>
        /// Every line the wire sends to the add-on, in order. It is only ever appended to, so an
        /// index into it stays valid.
        /// </summary>
        readonly ConcurrentQueue<string> lines = new();
        readonly CancellationTokenSource cts = new();
        /// <summary>
        /// The engine's run and parity loops; dispose waits for both after cancelling.
        /// </summary>
        Task run = Task.CompletedTask, parity = Task.CompletedTask;
        bool keepFolder;
        /// <summary>
        /// mark indexes lines for the since-mark searches; checks numbers the Check and save
        /// requests.
        /// </summary>
        int mark, checks;
        public async static Task<Rig> StartAsync(SelfTestRithmic.MockRithmic mock, string[] names, string password,
                                         string followersJson, string[]? extraNames = null, bool keepFolder = false, string folder = "")
        {
            // A given folder is always kept, so a rig that reuses another rig's bridge.json never
            // deletes it.
            var rig = new Rig { keepFolder = keepFolder || folder.Length > 0, names = [.. names.Concat(extraNames ?? [])] };
            // Only the main names get the shared password; extra names keep whatever was set for
            // them, but dispose clears them all.
            foreach (var name in names) Environment.SetEnvironmentVariable(Secrets.EnvName(name), password);
            rig.Folder = folder.Length > 0 ? folder : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "QuataroAutoTest-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(rig.Folder);
            rig.Path = System.IO.Path.Combine(rig.Folder, "bridge.json");
            // An empty followers text leaves an existing bridge.json as it is. A zero parity grace
            // and an unused pipe name set up the engine for the test.
            if (followersJson.Length > 0)
                File.WriteAllText(rig.Path, "{ \"pipeName\": \"unused\", \"parityGraceSeconds\": 0, \"followers\": [ " + followersJson + " ] }");
            rig.Config = BridgeConfig.Load(rig.Path);
            // The entry address is pointed at the mock after loading, so a reused file is served
            // by this run's mock.
            rig.Config.RithmicEntryUri = mock.Uri;
            var wire = new BridgeWire { Tap = rig.lines.Enqueue };
            rig.Roster = new FollowerRoster(rig.Config, rig.Path, new RequestMeter(0, null), wire, rig.cts.Token);
            rig.Engine = new CopyEngine(rig.Config, () => rig.Roster.Followers, wire) { Roster = rig.Roster };
            rig.Engine.Checks.PasswordPoll = TimeSpan.FromMilliseconds(20);
            // Hooked before StartEnabled, so the engine hears about the first followers started.
            rig.Roster.Started += rig.Engine.OnFollowerStarted;
            rig.run = rig.Engine.RunAsync(rig.cts.Token);
            rig.parity = rig.Engine.RunParityAsync(rig.cts.Token);
            // The mark starts at the current count, so the since-mark searches include every line
            // sent from startup on.
            rig.Mark();
            rig.Roster.StartEnabled();
            // Yields once so the engine loops and the first starts are under way before the
            // scenario polls.
            await Task.Yield();
            return rig;
        }

        /// <summary>
        /// Rows are found by the exact follower name; V gives the Rithmic session behind a row, or
        /// null when the row is missing or not Rithmic.
        /// </summary>
        public Follower? F(string name) => Roster.Followers.FirstOrDefault(x => x.Name == name);
        public RithmicSession? V(string name) => F(name)?.Broker as RithmicSession;
        public FollowerConfig? Saved(string name) => Roster.Saved(name);

        /// <summary>The rig's bridge.json file.</summary>
        public bool InFile(string text) => File.ReadAllText(Path).Contains(text);

        /// <summary>The status text the add-on shows next to the row.</summary>
        public string Status(string name) => Engine.StatusLines().FirstOrDefault(l => l.Name == name).Json ?? "";

        /// <summary>
        /// lines only grows, so skipping mark lines leaves exactly what came after the mark.
        /// </summary>
        public void Mark() => mark = lines.Count;

        /// <summary>
        /// All the given parts must be in the same line.
        /// </summary>
        public bool SentSinceMark(params string[] parts)
            => lines.Skip(mark).Any(l => parts.All(l.Contains));

        /// <summary>
        /// A cfg_result for the named entry containing the text, sent since the mark.
        /// </summary>
        public bool Result(string name, string text)
            => lines.Skip(mark).Any(l => l.Contains("\"type\":\"cfg_result\"") && l.Contains("\"name\":\"" + name + "\"") && l.Contains(text));

        /// <summary>A leader that has read its account and doesn't know what is open: every open row is reconciled, none pending.</summary>
        public void Hello()
        {
            Engine.Post(new LeaderMessage { Type = "hello", App = "selftest", Session = "autotest00000000", Leader = "Sim101", Armed = true });
            Engine.Post(new LeaderMessage { Type = "snap_end" });
        }

        /// <summary>Asks for a Check and save from the add-on; the returned id is what its answers carry.</summary>
        public string Check(string name, string user, string accountId, bool newPassword = false)
        {
            // Ids run au1, au2, and so on within one rig, so each check's states can be told
            // apart.
            var id = "au" + ++checks;
            Engine.Post(new LeaderMessage
            {
                Type = "cfg_check", Name = name, Broker = "rithmic", Enabled = true, Multiplier = 1,
                OrderEntry = "Automated", SystemName = "Rithmic Test", User = user, AccountId = accountId,
                Check = id, Accounts = "", NewPassword = newPassword
            });
            return id;
        }

        IEnumerable<JsonElement> States(string id)
        {
            // Works on a copy of the line queue, and clones each root element because the parsed
            // document is disposed after the yield.
            foreach (var l in lines.ToList())
                if (l.Contains("\"type\":\"cfg_check_state\"") && l.Contains("\"check\":\"" + id + "\""))
                    using (var doc = JsonDocument.Parse(l)) yield return doc.RootElement.Clone();
        }

        /// <summary>The answer a Check and save got for the id, when there is one.</summary>
        public async Task<string> EndOf(string id)
        {
            string state = "";
            // States that end a check; any other state means it is still running.
            string[] ends = ["saved", "failed", "refused", "cancelled", "pick_account"];
            await Until(() =>
            {
                // Takes the state of the last ending line for this id; an empty state keeps Until
                // polling.
                state = States(id).LastOrDefault(s => ends.Contains(s.GetProperty("state").GetString()))
                    .ValueKind == JsonValueKind.Undefined ? "" : States(id).Last(s => ends.Contains(s.GetProperty("state").GetString())).GetProperty("state").GetString()!;
                return state.Length > 0;
            }, 20000);
            // "(no answer)" after 20 seconds without an ending state, so the callers' comparisons
            // with "saved" simply fail.
            return state.Length > 0 ? state : "(no answer)";
        }

        /// <summary>The last text the application's form was sent for the id: what it tells its user.</summary>
        public string CheckText(string id)
            => States(id).Select(s => s.GetProperty("text").GetString() ?? "").LastOrDefault() ?? "";

        public async ValueTask DisposeAsync()
        {
            // Cancels the engine loops first and waits at most two seconds for them, ignoring
            // their end, before stopping every follower.
            cts.Cancel();
            try { await Task.WhenAll(run, parity).WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
            await Roster.StopAllAsync();
            // Clears the passwords of every name, extra names too, then deletes the folder unless
            // it is kept.
            foreach (var name in names) Environment.SetEnvironmentVariable(Secrets.EnvName(name), null);
            if (!keepFolder) try { Directory.Delete(Folder, true); } catch { }
        }

        /// <summary>
        /// Filled by StartAsync with the main and extra names; dispose uses it to clear their
        /// passwords.
        /// </summary>
        string[] names = [];
    }
}
