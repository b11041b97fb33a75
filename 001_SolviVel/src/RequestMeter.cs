namespace SolviVel;

/// <summary>
/// Counts the broker requests the bridge sends per login over the last hour, so a follower can warn
/// before the broker's hourly allowance runs out. Followers that share a login share one count.
/// </summary>
public sealed class RequestMeter
{
    /// <summary>The allowance Follower's warning names: Tradovate allows 5,000 requests an hour per login.</summary>
    private const int Allowance = 5000;

    private static readonly TimeSpan Hour = TimeSpan.FromHours(1);

    /// <summary>The count in one hour from which a login is warned about.</summary>
    private readonly int warnAt;
    private readonly Func<DateTime> now;
    private readonly object gate = new();
    private readonly Dictionary<string, Queue<DateTime>> sent = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Logins already warned about; one is warned again only after its count fell back below the level.</summary>
    private readonly HashSet<string> warned = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="warnPerHour">The hourly warning level its callers hand over (bridge.json's
    /// requestWarnPerHour); 0 or less takes nine tenths of the allowance.</param>
    /// <param name="clock">The time now, UTC; null reads the system clock.</param>
    public RequestMeter(int warnPerHour = 0, Func<DateTime>? clock = null)
    {
        warnAt = warnPerHour > 0 ? warnPerHour : Allowance * 9 / 10;
        now = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>Requests counted on this login in the last hour.</summary>
    public int InLastHour(string login)
    {
        lock (gate) return Trimmed(login, now())?.Count ?? 0;
    }

    /// <summary>What the follower's headline says about the allowance: empty until the login nears it.</summary>
    public string Note(string login)
    {
        var count = InLastHour(login);
        return count < warnAt ? ""
            : $"{count:N0} requests on login \"{login}\" in the last hour (the broker allows {Allowance:N0})";
    }

    /// <summary>Counts one request on the login; true once, when the hour's count first reaches the warning level.</summary>
    public bool Record(string login, out int count)
    {
        lock (gate)
        {
            var at = now();
            if (!sent.TryGetValue(login, out var times)) sent[login] = times = new Queue<DateTime>();
            times.Enqueue(at);
            Trimmed(login, at);
            count = times.Count;
            if (count < warnAt)
            {
                warned.Remove(login);
                return false;
            }
            return warned.Add(login);
        }
    }

    /// <summary>The login's send times with those older than an hour dropped; null when none were counted.</summary>
    private Queue<DateTime>? Trimmed(string login, DateTime at)
    {
        if (!sent.TryGetValue(login, out var times)) return null;
        while (times.Count > 0 && at - times.Peek() >= Hour) times.Dequeue();
        return times;
    }
}
