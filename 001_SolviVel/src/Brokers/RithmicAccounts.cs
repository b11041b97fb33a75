using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SolviVel.Brokers;

/// <summary>
/// What makes one follower entry into several: a Rithmic login can own more than one
/// account, and an entry that lists accounts (or says "all") follows each of them, the
/// entry's own account under its own name and every further one under a derived name.
/// </summary>
public static class RithmicAccounts
{
    /// <summary>
    /// Always compared ignoring case, so "ALL" counts too.
    /// </summary>
    public const string All = "all";

    /// <summary>Derived accounts are not read-only.</summary>
    public const bool ReadOnlyDerived = false;

    /// <summary>
    /// The widest a derived follower name may be.
    /// </summary>
    public const int MaxName = 64;

    /// <summary>
    /// The widest the account part of a derived name may be.
    /// </summary>
    public const int MaxId = 40;

    public const string NoIdsNote =
        "Rithmic does not say which account its rows are about, so this account cannot be shown safely";

    /// <summary>
    /// A derived row whose entry's rows carry no account ids is read-only.
    /// </summary>
    public static bool ReadOnlyFor(FollowerConfig entry, bool primary)
    {
        // The entry's own account is never read-only.
        return !primary && entry.RowsWithoutAccountIds;
    }

    /// <summary>
    /// Account ids as written by an operator - ";" separating them, "," accepted too,
    /// spaces trimmed - in the order they were given, and whether "all" was among them.
    /// </summary>
    public static (bool all, List<string> ids) Parse(string? accounts)
    {
        var ids = new List<string>();
        // Null or blank means neither "all" nor any ids.
        if (string.IsNullOrWhiteSpace(accounts)) return (false, ids);
        bool all = false;
        // Items are not validated here; Problem does that. Repeats are dropped case-sensitively,
        // so " A1; a1,all;A1 " gives (true, [A1, a1]).
        foreach (var raw in accounts.Split(';', ','))
        {
            var id = raw.Trim();
            if (id.Length == 0) continue;
            if (string.Equals(id, All, System.StringComparison.OrdinalIgnoreCase)) all = true;
            else if (!ids.Contains(id, System.StringComparer.Ordinal)) ids.Add(id);
        }
        return (all, ids);
    }

    /// <summary>
    /// The failure message for a stored value, naming the key and the item that is
    /// wrong; empty when there is no problem. An empty value is not a problem.
    /// </summary>
    public static string Problem(string? value, bool allowAll = true)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        // Only used to name the key in messages. allowAll is true for "accounts" and false for
        // "accountsSeen".
        string accountsKey = allowAll ? "accounts" : "accountsSeen";

        // A lone "all" is the only form in which it is allowed.
        if (allowAll && string.Equals(value.Trim(), All, System.StringComparison.OrdinalIgnoreCase))
            return "";

        foreach (var raw in value.Split(';', ','))
        {
            var item = raw.Trim();
            // Unlike Parse, this rejects empty items, so "A1;;A2" or a trailing ";" is reported.
            if (item.Length == 0)
                return "\"" + accountsKey + "\" has an empty item: write \"" + All
                    + "\" or account ids separated by ;";
            if (string.Equals(item, All, System.StringComparison.OrdinalIgnoreCase))
            {
                if (!allowAll) return "\"" + accountsKey + "\" lists account ids only";
                return "\"" + accountsKey + "\" is either \"" + All + "\" or a list of account ids, not both";
            }
            // Items are trimmed first, then must be 1 to 60 of the characters ItemPattern allows.
            if (!ItemPattern.IsMatch(item))
                return "\"" + accountsKey + "\" has \"" + item + "\", which is not an account id";
        }

        return "";
    }

    /// <summary>Whether this is a Rithmic entry that lists accounts.</summary>
    public static bool IsMulti(FollowerConfig f) =>
        string.Equals(f.Broker, "rithmic", System.StringComparison.OrdinalIgnoreCase)
        && !string.IsNullOrWhiteSpace(f.Accounts);

    /// <summary>
    /// The account ids that make this entry one each: its own account first, then the
    /// listed ones (or, for "all", the ones seen on the login) in the order found. Empty
    /// for an ordinary entry.
    /// </summary>
    public static List<string> IdsOf(FollowerConfig f)
    {
        var ids = new List<string>();
        if (!IsMulti(f)) return ids;

        var (all, listed) = Parse(f.Accounts);
        // Own id first. Example: AccountId "A1", Accounts "A2;A1" gives [A1, A2]. For "all" the
        // listed ids are ignored and AccountsSeen is used.
        var own = f.AccountId.Trim();
        if (own.Length > 0) ids.Add(own);
        foreach (var id in all ? Parse(f.AccountsSeen).ids : listed)
            if (!ids.Contains(id, System.StringComparer.Ordinal)) ids.Add(id);
        return ids;
    }

    /// <summary>Whether the entry follows every account on its login.</summary>
    public static bool IsAll(FollowerConfig f) => IsMulti(f) && Parse(f.Accounts).all;

    /// <summary>One account, which is the one the login's own account names.</summary>
    public static bool OneAccount(string own, IReadOnlyList<string> listed) =>
        listed.Count == 0 || (listed.Count == 1
            && (own.Trim().Length == 0 || string.Equals(own.Trim(), listed[0], System.StringComparison.Ordinal)));

    /// <summary>
    /// Whether an account update removes the account or names it closed.
    /// </summary>
    public static bool IsGone(string? updateType, string status) =>
        IsRemoval(updateType) || IsInactive(status);

    /// <summary>
    /// A case-insensitive substring match, so any type containing "remove" counts. Null counts as
    /// no removal.
    /// </summary>
    public static bool IsRemoval(string? updateType) =>
        (updateType ?? "").Trim().ToLowerInvariant().Contains("remove");

    public static bool IsInactive(string? status)
    {
        // Each word is matched as a substring ignoring case. A null or empty status is not
        // inactive.
        var s = (status ?? "").Trim().ToLowerInvariant();
        foreach (var word in new[] { "inactive", "closed", "disabled", "deactivated", "suspended", "terminated" })
            if (s.Contains(word)) return true;
        return false;
    }

    /// <summary>One follower: the name it answers to, the account it trades, whether it is
    /// the entry's own account and whether it is on by default.</summary>
    public sealed record AccountFollower(string Name, string AccountId, bool Primary,
                                         bool DefaultOn);

    /// <summary>Whether the value is a well-formed account id and not "all".</summary>
    public static bool IsAccountId(string? id) =>
        ItemPattern.IsMatch(id ?? "")
        && !string.Equals((id ?? "").Trim(), All, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splits returned account ids into those that are valid account ids and those that
    /// are not. Empty ids are skipped.
    /// </summary>
    public static (List<string> Accounts, List<string> Unaddressed) Fit(
        IEnumerable<string> ids)
    {
        var accounts = new List<string>();
        var unaddressed = new List<string>();
        foreach (var raw in ids)
        {
            // Null and blank ids are skipped. Invalid ones, "all" included, go to unaddressed with
            // repeats kept, while accounts drops repeats.
            var id = (raw ?? "").Trim();
            if (id.Length == 0) continue;
            if (!IsAccountId(id))
            {
                unaddressed.Add(id);
                continue;
            }
            if (!accounts.Contains(id, System.StringComparer.Ordinal)) accounts.Add(id);
        }
        return (accounts, unaddressed);
    }

    /// <summary>Whether the two lists hold the same ids, ignoring order and repeats.</summary>
    public static bool SameIds(IEnumerable<string> a, IEnumerable<string> b) =>
        new HashSet<string>(a, System.StringComparer.Ordinal).SetEquals(b);

    /// <summary>
    /// The followers an entry makes: one for an ordinary entry, and for an entry listing
    /// accounts one per account, leaving out accounts another entry already follows.
    /// </summary>
    public static List<AccountFollower> FollowersOf(FollowerConfig entry,
                                                    ISet<string> takenElsewhere)
    {
        var list = new List<AccountFollower>();
        if (!IsMulti(entry))
        {
            // An ordinary entry is always primary and on, whatever takenElsewhere holds.
            list.Add(new AccountFollower(entry.Name, entry.AccountId.Trim(), true, true));
            return list;
        }

        var own = entry.AccountId.Trim();
        foreach (var id in IdsOf(entry))
        {
            bool isOwn = own.Length > 0 && string.Equals(id, own, System.StringComparison.Ordinal);
            // The entry's own account is kept even when another entry also follows it. Only
            // derived ones give way.
            if (!isOwn && takenElsewhere.Contains(id)) continue;
            list.Add(isOwn
                ? new AccountFollower(entry.Name, id, true, true)
                : new AccountFollower(DerivedName(entry.Name, id), id, false, false));
        }
        return list;
    }

    /// <summary>
    /// The name of a derived follower: the entry's name and the account id, cut so the
    /// whole is at most <see cref="MaxName"/> long.
    /// </summary>
    public static string DerivedName(string connection, string accountId)
    {
        // Clean replaces characters one for one and never drops them. "@", allowed in an id,
        // becomes "_".
        var account = Clean(accountId.Trim());
        if (account.Length > MaxId) account = account.Substring(0, MaxId);
        var prefix = Clean(connection.Trim());
        // With a 40-character account the prefix is cut to 64 - 1 - 40 = 23 characters and
        // trailing spaces are trimmed, so the result can be shorter than 64.
        if (prefix.Length + 1 + account.Length > MaxName)
            prefix = prefix.Substring(0, System.Math.Max(0, MaxName - 1 - account.Length)).TrimEnd();
        // The prefix is empty only when the entry's name is blank, and then the account stands
        // alone.
        return prefix.Length == 0 ? account : prefix + " " + account;
    }

    /// <summary>
    /// ASCII letters and digits, spaces and - _ ( ) . are kept; everything else
    /// becomes "_".
    /// </summary>
    static string Clean(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            // Non-ASCII letters are replaced as well: "Konto ü" becomes "Konto _".
            bool keep = char.IsAsciiLetterOrDigit(c) || c == ' ' || c == '-' || c == '_'
                || c == '(' || c == ')' || c == '.';
            sb.Append(keep ? c : '_');
        }
        return sb.ToString();
    }

    /// <summary>
    /// ";" between ids.
    /// </summary>
    public static string Join(IEnumerable<string> ids) => string.Join(";", ids);

    /// <summary>
    /// Spaces are allowed inside an id, so trimmed items can still contain them.
    /// </summary>
    static readonly Regex ItemPattern = new(@"^[A-Za-z0-9 _().@\-]{1,60}$");
}
