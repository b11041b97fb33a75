using System.Diagnostics;
using SolviVel.Brokers;
using SolviVel.Brokers.Rithmic;

namespace SolviVel;

/// <summary>
/// The check itself, run for one cfg_check: the password, Rithmic's login (one at a time across
/// all checks), the search for the system and gateway that know the User ID, the accounts, and
/// the save. Every step is said to the window as a cfg_check_state line.
/// </summary>
public sealed partial class ConnectionCheck
{
    private async Task RunAsync(Run run, FollowerConfig candidate, bool newPassword, string? typedPassword, bool formBox)
    {
        // The check's own time limit; cancelling the run (a cancel, a newer check, shutdown)
        // cancels it too.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(run.Stop.Token);
        try
        {
            var roster = this.roster();
            if (roster == null)
            {
                await EndAsync(run, "failed", "The Connections tab is not available in this bridge. Nothing was saved.");
                return;
            }
            var f = candidate.Clone();
            if (!f.Broker.Equals("rithmic", StringComparison.OrdinalIgnoreCase))
            {
                // Only a Rithmic login has anything to check.
                await SaveAsync(run, f, null, "Saved.");
                return;
            }
            // Refused before any login is spent on it.
            var problem = roster.CheckCandidate(f);
            if (problem.Length > 0)
            {
                await EndAsync(run, "failed", "Not saved: " + Sentence(problem));
                return;
            }

            // ----- the password -----
            var saved = roster.Saved(f.Name);
            var stored = Secrets.Get(f.Name);
            var storedRefused = stored.Length > 0 && RithmicSession.IsRefused(f.User, f.SystemName, stored);
            var reused = saved != null && FollowerRoster.SameLogin(saved, f) && stored.Length > 0 && !storedRefused;
            // Another entry of the same login whose stored password Rithmic has not refused.
            var sharer = roster.Configs.FirstOrDefault(c => !c.Name.Equals(f.Name, StringComparison.OrdinalIgnoreCase)
                && FollowerRoster.SameLogin(c, f) && Secrets.Has(c.Name) && !RithmicSession.IsRefused(c.User, c.SystemName, Secrets.Get(c.Name)));
            var running = roster.RunningLogin(f.Name);
            // A login narrowed to one account (rows without account ids) cannot show the others,
            // so only a login of the check's own sees every account again.
            var plan = Decide(saved, f, newPassword, stored.Length > 0, storedRefused,
                running is { LoggedIn: true } && saved is { RowsWithoutAccountIds: false }, sharer != null);
            // A password typed for an earlier check that stopped on the account choice is used once.
            var typed = typedPassword ?? TakeCarried(candidate);
            if (plan.AskPassword && typed == null)
            {
                var ask = storedRefused && !newPassword && RithmicSession.RefusalOf(f.User, f.SystemName, stored) is { } was
                    ? RithmicRefusal.StoredRefused(was, f.Name, DateTime.Now)
                    : $"Type the Rithmic password of {f.User} on {f.SystemName}.";
                if (!await SayAsync(run, "password", ask))
                    return;
                typed = await WaitForPasswordAsync(f.Name, run.Id, run.Stop.Token);
                if (string.IsNullOrEmpty(typed))
                {
                    await EndAsync(run, "cancelled", typed == null
                        ? $"No password came within {Said(PasswordWait)}. Nothing was saved."
                        : "No password was typed. Nothing was saved.");
                    return;
                }
            }
            var password = typed ?? (reused ? stored : Secrets.Get(sharer?.Name ?? f.Name));
            // The password the roster keeps for the entry: none when the stored one was used.
            var keep = typed ?? (reused ? null : password);

            // ----- the login, and the search for the place that knows the User ID -----
            var at = (System: f.SystemName, Gateway: f.Gateway);
            var tried = new List<string>();
            RithmicSession.LoginCheck? check = null;
            IReadOnlyList<string> listed;
            if (!plan.Login && typed == null)
                listed = [.. running!.ListedAccounts];
            else
            {
                // One login at a time across all checks: a second login of the same User ID can
                // push the first out, and retries can lock a login.
                if (LoginGate.CurrentCount == 0)
                    await SayAsync(run, "checking", $"Waiting for the check of \"{gateHolder}\" to finish: Rithmic gets one login at a time.");
                if (!await LoginGate.WaitAsync(GateWait, run.Stop.Token))
                {
                    await EndAsync(run, "failed", $"The check of \"{gateHolder}\" has been logging in to Rithmic for {Said(Stopwatch.GetElapsedTime(gateSince))}. Try again once it has finished. Nothing was saved.");
                    return;
                }
                gateHolder = f.Name;
                gateSince = Stopwatch.GetTimestamp();
                // The time limit counts from here, not while another check holds the gate.
                limit.CancelAfter(CheckLimit);
                Step step;
                try
                {
                    Uri.TryCreate(config.RithmicEntryUri, UriKind.Absolute, out var entry);
                    var systemsTried = new List<string> { at.System };
                    var gatewaysTried = new List<string>();
                    List<string>? others = null;
                    while (true)
                    {
                        await SayAsync(run, "checking", $"Logging in to Rithmic as {f.User} on {Place(at)}.");
                        check = await LoginOnceAsync(f, at, password, limit.Token);
                        step = SearchStep(check.Outcome, check.LoginSent, check.LoginAccepted, check.FreshRefusal, check.Words);
                        if (step == Step.Found)
                            break;
                        tried.Add(Place(at) + ": " + (check.Outcome == RithmicSession.CheckOutcome.Refused
                            ? (check.Words.Length > 0 ? $"Rithmic says \"{check.Words}\"" : "Rithmic refused the login")
                            : check.LoginSent ? "no answer to the login" : "could not be reached"));
                        if (step == Step.Stop || tried.Count >= MaxSearch)
                            break;
                        string? next;
                        if (step == Step.NextGateway)
                        {
                            // Another gateway of the same system, as the directory lists them.
                            gatewaysTried.Add(at.Gateway);
                            gatewaysTried.Add(check.Gateway);
                            next = (await ListAsync(entry, at.System, at.Gateway, limit.Token)).Gateways
                                .FirstOrDefault(g => !gatewaysTried.Contains(g, StringComparer.OrdinalIgnoreCase));
                            if (next == null)
                                break;
                            at = (at.System, next);
                        }
                        else
                        {
                            others ??= OtherSystems(f.SystemName, (await ListAsync(entry, f.SystemName, f.Gateway, limit.Token)).Systems, f.Name, f.User);
                            next = others.FirstOrDefault(s => !systemsTried.Contains(s, StringComparer.OrdinalIgnoreCase));
                            if (next == null)
                                break;
                            systemsTried.Add(next);
                            gatewaysTried.Clear();
                            at = (next, "");
                        }
                    }
                }
                finally { _ = ReleaseGateAsync(); }

                if (step != Step.Found)
                {
                    // One place: the login's own words say it all; several: each place and its answer first.
                    var text = Sentence(check.Text);
                    var said = tried.Count > 1 || text.Length == 0 ? $"Tried: {string.Join("; ", tried)}. " : "";
                    await EndAsync(run, check.Outcome == RithmicSession.CheckOutcome.Refused ? "refused" : "failed",
                        said + (text.Length > 0 ? text + " " : "") + "Nothing was saved.");
                    return;
                }
                f.SystemName = at.System;
                f.Gateway = at.Gateway;
                listed = check.Accounts is { Count: > 0 } accounts ? accounts : check.Account.Length > 0 ? [check.Account] : [];
            }

            // ----- the accounts -----
            var automatic = !formBox;
            var shared = roster.Configs.Any(c => !c.Name.Equals(f.Name, StringComparison.OrdinalIgnoreCase) && FollowerRoster.SameLogin(c, f));
            // With no Account id given, the account this entry copies to now stays its account.
            if (automatic && f.AccountId.Length == 0
                && roster.Followers.FirstOrDefault(x => x.Name == f.Name)?.Broker is RithmicSession live
                && live.AccountId.Length > 0 && listed.Contains(live.AccountId))
                f.AccountId = live.AccountId;
            var choice = AccountChoice(f.AccountId, listed, !shared && listed.Count > 1, shared, automatic, saved?.AccountId ?? "");
            if (choice.Length > 0)
            {
                // The password typed is kept a while, so Refresh with an account picked does not
                // ask for it again.
                if (typed != null)
                    Carry(candidate, typed);
                await EndAsync(run, "pick_account", choice, Join(listed));
                return;
            }
            // Only what this check's login saw changes rowsWithoutAccountIds.
            f.RowsWithoutAccountIds = check?.RowIds is bool ids ? !ids : saved?.RowsWithoutAccountIds == true;
            var stayAll = saved != null && RithmicAccounts.IsMulti(saved) && saved.AccountId.Trim().Length == 0;
            var several = ChooseAccounts(f, listed, RithmicAccounts.IsMulti(f), shared, automatic, shared, stayAll);
            var done = (tried.Count > 0 ? "Tried first: " + string.Join("; ", tried) + ". " : "")
                + (check == null ? $"The login of {f.Name} is up at Rithmic with the stored password" : $"Rithmic accepted {f.User} on {Place(at)}")
                + (several ? "; " + SeveralSaved(f, listed)
                   : $" (account {(f.AccountId.Length > 0 ? f.AccountId : string.Join(", ", listed))}).")
                + " Saved.";
            await SaveAsync(run, f, keep, done);
        }
        catch (OperationCanceledException) when (run.Stop.IsCancellationRequested)
        {
            // Whoever cancelled the run has already said so.
        }
        catch (OperationCanceledException) when (limit.IsCancellationRequested)
        {
            await EndAsync(run, "failed", $"Rithmic did not finish the check within {Said(CheckLimit)}. Nothing was saved.");
        }
        catch (Exception ex)
        {
            await EndAsync(run, "failed", "The check stopped: " + Sentence(RithmicPlant.Flatten(ex)) + " Nothing was saved.");
        }
    }

    /// <summary>
    /// One login at one place, of the check's own and gone afterwards: its refusal is remembered as a
    /// Refresh's and its routine steps are not logged. The entry's own account rides it, so that
    /// account is chosen as a follower's would be and its positions are read too.
    /// </summary>
    private async Task<RithmicSession.LoginCheck> LoginOnceAsync(FollowerConfig f, (string System, string Gateway) at, string password, CancellationToken ct)
    {
        var probe = f.Clone();
        probe.SystemName = at.System;
        probe.Gateway = at.Gateway;
        await using var login = new RithmicLogin(probe, config, () => password, RithmicLogin.Mode.Single, true, true) { ReplyTimeout = ReplyTimeout };
        await using var account = new RithmicSession(login, probe, probe.AccountId, false);
        return await login.CheckOnceAsync(null, ct);
    }

    /// <summary>The directory's systems and the system's gateways; empty when it cannot be read.</summary>
    private static async Task<(List<string> Systems, List<string> Gateways)> ListAsync(Uri? entry, string system, string gateway, CancellationToken ct)
    {
        if (entry == null)
            return ([], []);
        try
        {
            var listing = await RithmicDirectory.ListAsync(entry, system, gateway, ct);
            return (listing.Systems, listing.Gateways);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return ([], []);
        }
    }

    /// <summary>
    /// The gate is let go a pause after a check's last login, so Rithmic never sees the next
    /// check's login straight after it.
    /// </summary>
    private static async Task ReleaseGateAsync()
    {
        await Task.Delay(AfterCheckPause);
        gateHolder = "";
        LoginGate.Release();
    }
}
