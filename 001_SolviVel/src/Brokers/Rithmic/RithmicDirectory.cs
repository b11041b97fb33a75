using System.Collections.Concurrent;
using Rti;

namespace SolviVel.Brokers.Rithmic;

/// <summary>
/// Where a Rithmic system is logged into. The entry point lists its systems (16 -> 17) and each system's
/// gateways (20 -> 21); a production system is listed only by the hosts the entry point names, and a firm's
/// own system may be listed only by a host a production host names, so the search goes round by round
/// through the hosts it is told of. A system listed with no gateways is served by the host that lists it.
/// Every question is a connection of its own: Rithmic closes it after answering.
/// </summary>
internal static class RithmicDirectory
{
    /// <summary>The systems and gateways of one entry point, for the Connections window.</summary>
    internal sealed record Listing(List<string> Systems, List<string> Gateways);

    /// <summary>Answers are kept this long, so logins and checks ask no host again.</summary>
    private static readonly TimeSpan Keep = TimeSpan.FromHours(1);

    /// <summary>How long a search that did not find a system stands before that system is asked about again;
    /// a system missing from the listing now may be back seconds later.</summary>
    public static TimeSpan RecheckMissing { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>The entry point, the hosts it names, then the hosts those name: the second round through a
    /// production host finds the firms' own systems.</summary>
    private const int Rounds = 3;

    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(15);

    /// <summary>What the hosts of one entry point said, and the hosts a login could not reach.</summary>
    private sealed class Map
    {
        public readonly DateTime At = DateTime.UtcNow;
        /// <summary>False when the search stopped at the system it looked for, before every host was asked.</summary>
        public bool Complete = true;
        public readonly SortedSet<string> Offered = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, List<(string Gateway, Uri Host)>> Hosts = new(StringComparer.OrdinalIgnoreCase);
        public readonly ConcurrentDictionary<(string System, Uri Host), bool> Distrusted = new();

        public List<(string Gateway, Uri Host)> Of(string system) =>
            Hosts.TryGetValue(system, out var all) ? all : new();

        public List<(string Gateway, Uri Host)> Trusted(string system) =>
            Of(system).Where(h => !Distrusted.ContainsKey((system.ToLowerInvariant(), h.Host))).ToList();
    }

    private static readonly ConcurrentDictionary<string, Map> maps = new();
    /// <summary>One search at a time: sessions starting together share the first one's answer.</summary>
    private static readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>Drops every kept answer and every distrusted host.</summary>
    public static void Forget() => maps.Clear();

    /// <summary>The host to log into for a system, and the name of its gateway: the one named if it serves
    /// the system, else the first that does. An IOException when no host lists the system, naming every
    /// system Rithmic's hosts offer.</summary>
    public static async Task<(Uri, string)> ResolveAsync(Uri entry, string system, string gateway, CancellationToken ct)
    {
        system = (system ?? "").Trim();
        gateway = (gateway ?? "").Trim();
        var map = await MapAsync(entry, system, ct);
        var hosts = map.Trusted(system);
        // Every host of the system has failed a login: the kept answer is spent, so the hosts are asked again.
        if (hosts.Count == 0 && map.Of(system).Count > 0)
        {
            map = await MapAsync(entry, system, ct, fresh: true);
            hosts = map.Trusted(system);
        }
        if (hosts.Count == 0)
            throw new IOException($"Rithmic lists no system \"{system}\" at {entry.Host}; its hosts offer: "
                + (map.Offered.Count > 0 ? string.Join(", ", map.Offered) : "none right now"));
        var pick = hosts.FirstOrDefault(h => string.Equals(h.Gateway, gateway, StringComparison.OrdinalIgnoreCase));
        if (pick.Host == null) pick = hosts[0];
        return (pick.Host, pick.Gateway);
    }

    /// <summary>A host that could not be reached for a login of this system is left out of the next answers.</summary>
    public static void Distrust(Uri entry, string system, Uri host)
    {
        if (maps.TryGetValue(entry.AbsoluteUri, out var map))
            map.Distrusted[((system ?? "").Trim().ToLowerInvariant(), host)] = true;
    }

    /// <summary>Every system Rithmic's hosts offer, alphabetically, and the gateways of the system named
    /// (none when no host lists it). The gateway picked does not narrow the listing.</summary>
    public static async Task<Listing> ListAsync(Uri entry, string system, string gateway, CancellationToken ct)
    {
        system = (system ?? "").Trim();
        var map = await MapAsync(entry, system, ct);
        var gateways = map.Of(system).Select(h => h.Gateway).Where(g => g.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return new Listing(map.Offered.ToList(), gateways);
    }

    /// <summary>The kept answer when it serves the question, else a new search. A system missing from a full
    /// search is taken as missing until RecheckMissing has passed.</summary>
    private static async Task<Map> MapAsync(Uri entry, string system, CancellationToken ct, bool fresh = false)
    {
        await gate.WaitAsync(ct);
        try
        {
            var key = entry.AbsoluteUri;
            if (!fresh && maps.TryGetValue(key, out var kept) && DateTime.UtcNow - kept.At < Keep)
            {
                bool answers = system.Length == 0 ? kept.Complete : kept.Hosts.ContainsKey(system);
                if (answers || (kept.Complete && DateTime.UtcNow - kept.At < RecheckMissing))
                    return kept;
            }
            var map = await SearchAsync(entry, system, ct);
            maps[key] = map;
            return map;
        }
        finally { gate.Release(); }
    }

    /// <summary>Asks the entry point, then round by round the hosts named so far, for their systems and
    /// each system's gateways; stops after the round that finds the system wanted.</summary>
    private static async Task<Map> SearchAsync(Uri entry, string wanted, CancellationToken ct)
    {
        var map = new Map();
        var seen = new HashSet<Uri> { entry };
        var round = new List<(string Gateway, Uri Host)> { ("", entry) };
        for (int r = 0; r < Rounds && round.Count > 0; r++)
        {
            var next = new List<(string Gateway, Uri Host)>();
            foreach (var (reachedAs, host) in round)
            {
                try
                {
                    var systems = await SystemsAsync(host, ct);
                    map.Offered.UnionWith(systems);
                    var ask = systems.ToList();
                    // A system the host does not list may still have gateways there (a hidden one).
                    if (wanted.Length > 0 && !systems.Contains(wanted, StringComparer.OrdinalIgnoreCase))
                        ask.Add(wanted);
                    foreach (var system in ask)
                    {
                        var gateways = await GatewaysAsync(host, system, ct);
                        if (gateways.Count == 0 && systems.Contains(system))
                            Add(map, system, reachedAs, host);
                        foreach (var (name, uri) in gateways)
                        {
                            Add(map, system, name, uri);
                            if (seen.Add(uri)) next.Add((name, uri));
                        }
                    }
                }
                catch (Exception ex) when (r > 0 && !ct.IsCancellationRequested)
                {
                    // Only the entry point's silence is an answer; a host it names that does not answer
                    // leaves out just what that host would have listed.
                    Log.Warn($"Rithmic's directory: {host.Host}:{host.Port} did not answer ({RithmicPlant.Flatten(ex)}); its systems are left out.");
                }
            }
            round = next;
            if (wanted.Length > 0 && map.Hosts.ContainsKey(wanted))
            {
                map.Complete = round.Count == 0;
                break;
            }
        }
        return map;
    }

    private static void Add(Map map, string system, string gateway, Uri host)
    {
        if (!map.Hosts.TryGetValue(system, out var hosts))
            map.Hosts[system] = hosts = new();
        if (!hosts.Any(h => h.Host == host))
            hosts.Add((gateway, host));
    }

    private static async Task<List<string>> SystemsAsync(Uri host, CancellationToken ct)
    {
        var raw = await AskAsync(host, token =>
        {
            var ask = new RequestRithmicSystemInfo { TemplateId = 16 };
            ask.UserMsg.Add(token);
            return ask;
        }, ct);
        var answer = ResponseRithmicSystemInfo.Parser.ParseFrom(raw);
        Answered(host, answer.RpCode);
        return answer.SystemName.Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
    }

    private static async Task<List<(string Name, Uri Uri)>> GatewaysAsync(Uri host, string system, CancellationToken ct)
    {
        var raw = await AskAsync(host, token =>
        {
            var ask = new RequestRithmicSystemGatewayInfo { TemplateId = 20, SystemName = system };
            ask.UserMsg.Add(token);
            return ask;
        }, ct);
        var answer = ResponseRithmicSystemGatewayInfo.Parser.ParseFrom(raw);
        Answered(host, answer.RpCode);
        var gateways = new List<(string, Uri)>();
        for (int i = 0; i < Math.Min(answer.GatewayName.Count, answer.GatewayUri.Count); i++)
            if (Uri.TryCreate(answer.GatewayUri[i].Trim(), UriKind.Absolute, out var uri))
                gateways.Add((answer.GatewayName[i].Trim(), uri));
        return gateways;
    }

    /// <summary>Code "0" is an answer, with or without names; any other code is Rithmic refusing the question.</summary>
    private static void Answered(Uri host, IList<string> rpCode)
    {
        if (rpCode.Count > 0 && rpCode[0] != "0")
            throw new IOException($"Rithmic's directory at {host.Host} refused the question: {string.Join("; ", rpCode)}");
    }

    /// <summary>One question on a connection of its own; the last frame of the answer.</summary>
    private static async Task<byte[]> AskAsync(Uri host, Func<string, Google.Protobuf.IMessage> question, CancellationToken ct)
    {
        await using var plant = await RithmicPlant.OpenAsync(host, "directory", ct);
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        plant.Closed += (_, _) => closed.TrySetResult();
        var token = plant.NextToken();
        var frames = await plant.RequestAsync(token, question(token), AnswerTimeout, ct);
        // Rithmic closes the connection once it has answered: letting it close first spares the second
        // it takes to close from this side.
        try { await closed.Task.WaitAsync(TimeSpan.FromSeconds(1), ct); }
        catch (TimeoutException) { }
        return frames[^1];
    }
}
