/*
 * Turns Rithmic's login refusals into text for the log and the panel. Words cleans the rp_code
 * parts and hides the typed password; IsPermissionDenied and LooksLikeWrongLogin sort them, and
 * Meaning adds advice for either kind. Fresh words a refusal just received, and RithmicPlant
 * builds its exception from it. Already and StoredRefused word a remembered Refusal record, using
 * When for the time and run and Who for the login that made it.
 */
using System.Globalization;
using System.Linq;
using System.Text;
namespace SolviVel.Brokers.Rithmic;

/// <summary>One remembered login refusal: who tried, when, which plant, and what Rithmic said. Worded
/// for the user by <see cref="RithmicRefusal"/>.</summary>
internal sealed record Refusal(
    /// <summary>User ID and system that were refused; ends in " (check)" when a Refresh made the login.</summary>
    string Follower,
    /// <summary>When Rithmic refused it, UTC ticks (shown in local time).</summary>
    long AtTicks,
    /// <summary>Which plant refused the login: "info" or "order"; empty when unknown.</summary>
    string Plant,
    /// <summary>Rithmic's own words for the refusal, cleaned; empty when Rithmic gave none.</summary>
    string Words,
    /// <summary>True when the login answer was a Reject (template 75), not a login answer.</summary>
    bool Reject = false,
    /// <summary>True when this run did not make the attempt itself but found it in an earlier run's
    /// bridge.log.</summary>
    bool FromFile = false);

/// <summary>
/// Holds no state; its wording depends only on its arguments and the machine's time zone.
/// </summary>
static class RithmicRefusal
{
    /// <summary>The longest text of Rithmic's words that is kept; anything longer is cut and ends in "...".</summary>
    public const int MaxWords = 300;

    /// <summary>
    /// Invariant culture keeps times and month names the same on every machine.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>What still works after a login has been refused: a corrected User ID or System through
    /// Refresh, a different password typed in the Connections form, or a restart of the bridge.</summary>
    public const string OneMoreTry =
        "one more try comes only with a corrected User ID or System (Refresh), a different password " +
        "(typed in the Connections form), or a restart of the bridge (right-click > Restart the bridge in " +
        "the Quataro window), for example once the firm has fixed it.";

    public const string NotSentAgain =
        "It is not sent again (retries can lock a login): " + OneMoreTry;

    /// <summary>Rithmic's rp_code parts, each cleaned and without the typed password, joined with "; ".
    /// The typed password never appears in these words, so a refusal in the log or the Connections box
    /// cannot carry a mistyped password out.</summary>
    public static string Words(IEnumerable<string> rpCode, string password = "") => Clean(string.Join("; ",
        rpCode.Select(p => Clean(WithoutPassword(p, password)))
              .Where(p => p.Length > 0)));

    /// <summary>The exact typed password says so instead of appearing. A password shorter than four
    /// characters is never replaced: ordinary text could match it.</summary>
    public static string WithoutPassword(string text, string password) =>
        password.Length >= 4 && text.Contains(password, StringComparison.Ordinal)
            ? text.Replace(password, "(the password)", StringComparison.Ordinal)
            : text;

    /// <summary>Control characters never reach the panel or the log: they would break a log line, or a
    /// toast the user reads at a glance. Runs of spaces collapse, line ends too; length is capped with
    /// "...".</summary>
    public static string Clean(string? text)
    {
        var sb = new StringBuilder();
        foreach (char c in text ?? "")
        {
            // Control characters, line ends included, become spaces, so they collapse like typed
            // spaces.
            char ch = char.IsControl(c) ? ' ' : c;
            // A space is dropped at the start and after another space; with the TrimEnd below, "
            // bad\r\nlogin  " becomes "bad login".
            if (ch == ' ' && (sb.Length == 0 || sb[^1] == ' ')) continue;
            sb.Append(ch);
        }
        string clean = sb.ToString().TrimEnd();
        // Over MaxWords, 297 characters are kept, trimmed, and given "...", so the result never
        // exceeds 300.
        return clean.Length <= MaxWords ? clean : clean[..(MaxWords - 3)].TrimEnd() + "...";
    }

    /// <summary>True when Rithmic's first code is "13", or its words say "permission denied".</summary>
    public static bool IsPermissionDenied(string words) =>
        words.Split(';')[0].Trim() == "13" || words.Contains("permission denied", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matched as case-insensitive substrings anywhere in the words, so "Invalid User" or "password
    /// incorrect" both count.
    /// </summary>
    private static readonly string[] LoginWords =
    {
        "password", "invalid login", "login failed", "bad login", "credential",
        "authentic", "invalid user", "unknown user", "user not found", "no such user",
    };

    /// <summary>
    /// A permission denial always wins, even when its words also mention a password.
    /// </summary>
    public static bool LooksLikeWrongLogin(string words) =>
        !IsPermissionDenied(words) && LoginWords.Any(w => words.Contains(w, StringComparison.OrdinalIgnoreCase));

    /// <summary>Advice for what Rithmic actually said, or empty when the words mean nothing for this. Used
    /// both for a refusal in this run and for one found in an earlier run's log, so the reader of that log
    /// sees the same guidance.</summary>
    public static string Meaning(string words, bool reject = false)
    {
        // Permission denied is tested first; words that match neither kind give no advice.
        string meaning = IsPermissionDenied(words)
            ? "the User ID and password are fine, but Rithmic will not let this login in yet. Check in " +
              "this order: (1) R|Trader Pro or another program still logged in with this User ID: close " +
              "it (a login may allow only one session at a time); (2) Rithmic agreements not signed on " +
              "this System: log in once with R|Trader Pro on the same System, sign what it shows, close " +
              "R|Trader Pro (R|Trader Pro's own log shows the same 13 until they are signed); (3) the firm " +
              "that issued this User ID has not enabled it for other software (Rithmic API access): ask " +
              "them. Then right-click > Restart the bridge and Refresh again. R|Trader Pro's 'Allow " +
              "Plugins' does not change this (plug-ins get only prices through it; orders log in on their own)."
            : LooksLikeWrongLogin(words)
            ? "Rithmic does not take this User ID and password on this system. Check the User ID (the one " +
              "R|Trader Pro logs in with, not the account number) and the System; if they are right, press " +
              "New password... and type the password again (mind Caps Lock)."
            : "";
        // Reject is true when the login answer was template 75, as RithmicPlant passes it.
        if (reject)
        {
            string notLoginAnswer =
                "Rithmic would not take the login request at all (a Reject is not a login answer), so it is counted as refused.";
            // With a Reject, the explanation comes first and the advice follows with its first
            // letter raised, so "the User ID..." reads "The User ID..."; with no advice, the
            // explanation stands alone.
            meaning = meaning.Length > 0 ? notLoginAnswer + " " + char.ToUpperInvariant(meaning[0]) + meaning[1..] : notLoginAnswer;
        }
        // An empty meaning stays empty, so callers can leave it out.
        return meaning.Length > 0 ? "What that means: " + meaning : "";
    }

    /// <summary>How the log and the panel name a plant.</summary>
    public static string PlantName(string plant) => plant.Equals("pnl", StringComparison.OrdinalIgnoreCase) ? "PnL-plant" : plant + "-plant";

    /// <summary>The plant's words with the meaning attached, for someone seeing it for the first time.</summary>
    public static string Fresh(string plant, string user, string system, string words, bool reject, DateTime nowLocal)
    {
        // Empty words read "(no words given)" rather than an empty pair of quotes.
        string said = words.Length > 0 ? "\"" + words + "\"" : "(no words given)";
        // The Reject form says the answer was not a login answer at all. Both forms give the plant
        // name, user, system and local HH:mm.
        string kind = reject
            ? $"Rithmic answered the {PlantName(plant)} login of \"{user}\" on \"{system}\" at {nowLocal.ToString("HH:mm", Inv)} with a Reject (template 75), not a login answer: {said}."
            : $"Rithmic refused the {PlantName(plant)} login of \"{user}\" on \"{system}\" at {nowLocal.ToString("HH:mm", Inv)}: {said}.";
        string meaning = Meaning(words, reject);
        return meaning.Length > 0 ? kind + " " + meaning : kind;
    }

    /// <summary>When a refusal happened: the clock time always, and where it falls - today, yesterday, or
    /// a date (a day further back, or ahead by more than a minute of clock skew).</summary>
    public static string When(Refusal r, DateTime nowLocal)
    {
        // AtTicks is UTC, so the stored ticks are converted before any comparison with the local
        // now.
        DateTime refusedAt = new DateTime(r.AtTicks, DateTimeKind.Utc).ToLocalTime();
        string time = refusedAt.ToString("HH:mm", Inv);
        // A refusal from a bridge run that ended is said as such, so it is never mistaken for one made
        // in the run the panel is talking to.
        string day = refusedAt > nowLocal.AddMinutes(1) ? "on " + refusedAt.ToString("d MMM", Inv)
                   : refusedAt.Date < nowLocal.Date.AddDays(-1) ? "on " + refusedAt.ToString("d MMM", Inv)
                   : refusedAt.Date == nowLocal.Date ? (r.FromFile ? "earlier today" : "today")
                   : "yesterday";
        // Example: a refusal at 08:05 the same day in this run reads "at 08:05 today, in this
        // bridge run"; one read from the file reads "at 08:05 earlier today, in an earlier bridge
        // run".
        return $"at {time} {day}, {(r.FromFile ? "in an earlier bridge run" : "in this bridge run")}";
    }

    /// <summary>
    /// A Follower ending in " (check)" names a Refresh: "u1 (check)" gives when a Refresh of "u1"
    /// logged in; otherwise it is when "u1" logged in.
    /// </summary>
    public static string Who(Refusal r) =>
        r.Follower.EndsWith(" (check)", StringComparison.Ordinal)
            ? "when a Refresh of \"" + r.Follower[..^" (check)".Length] + "\" logged in"
            : "when \"" + r.Follower + "\" logged in";

    /// <summary>The panel's line when a login it needs has already been refused: when and where, Rithmic's
    /// words, that the same password is not sent again, what it means, and what may still be tried.
    /// Always "refused", never "locked": whether a refusal locks is Rithmic's to say.</summary>
    public static string Already(Refusal r, string system, DateTime nowLocal)
    {
        var line = new StringBuilder();
        // The opening names the system, the time and run from When, and the login from Who, inside
        // a parenthesis that closes after the optional plant.
        line.Append($"Rithmic already refused this User ID and password on \"{system}\" {When(r, nowLocal)} ({Who(r)}");
        if (r.Plant.Length > 0) line.Append($", at the {PlantName(r.Plant)} login");
        line.Append(").");
        line.Append(r.Reject ? " Rithmic answered with a Reject (template 75), not a login answer." : "");
        // Without words, NoWords says whether Rithmic gave none or the record never kept them.
        line.Append(r.Words.Length > 0 ? " Rithmic's words: \"" + r.Words + "\"." : " " + NoWords(r));
        // The warning is written out here; the OneMoreTry sentence that completes it comes last,
        // after the meaning.
        line.Append(" It is not sent again (retries can lock a login).");
        string meaning = Meaning(r.Words, r.Reject);
        if (meaning.Length > 0) line.Append(' ' + meaning);
        // Ends with OneMoreTry, its first letter raised to start a sentence.
        return line.Append(" " + char.ToUpperInvariant(OneMoreTry[0]) + OneMoreTry[1..]).ToString();
    }

    /// <summary>The line shown when the password stored for a follower was refused: what happened, that
    /// this password is not sent again, and what may still be tried. It never claims Rithmic locked
    /// anything: whether these refusals lock is Rithmic's to say.</summary>
    public static string StoredRefused(Refusal r, string follower, DateTime nowLocal)
    {
        var line = new StringBuilder();
        // Same shape as Already, but it names the follower and ends with the typed-password prompt
        // instead of OneMoreTry.
        line.Append($"Rithmic refused the password stored for \"{follower}\" {When(r, nowLocal)} ({Who(r)}");
        if (r.Plant.Length > 0) line.Append($", at the {PlantName(r.Plant)} login");
        line.Append(')');
        line.Append(r.Reject ? " with a Reject (template 75)" : "");
        // With words, the sentence ends after them; without, NoWords follows a full stop.
        line.Append(r.Words.Length > 0 ? ": \"" + r.Words + "\"." : ". " + NoWords(r));
        string meaning = Meaning(r.Words, r.Reject);
        if (meaning.Length > 0) line.Append(' ' + meaning);
        line.Append(" That same password is not sent again with this User ID and System; only " +
                    "right-click > Restart the bridge gives it one more try (for example once the firm " +
                    "has fixed it). Type a password only if it is a different one, or press Enter with " +
                    "nothing typed to stop here.");
        return line.ToString();
    }

    /// <summary>Why there are no words at all: with the plant known, Rithmic gave none; without it, an
    /// older bridge recorded the refusal and did not keep them.</summary>
    private static string NoWords(Refusal r) =>
        r.Plant.Length > 0 ? "Rithmic gave no words with it."
                           : "Rithmic's words were not kept with it (an older bridge recorded this refusal; that day's bridge.log has them).";
}
