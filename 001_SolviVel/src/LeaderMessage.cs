/*
 * Turns one line of JSON into a flat message object, and reads the timestamp the sender put on it.
 * Its properties cover every field any message kind may carry, so a given message fills only some
 * of them. Call TryParse first; StampUtc and AgeMs then read Ts the same way and differ only in
 * what they return when it does not parse.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolviVel;

// One newline-delimited JSON object. `type` says what it is.
public sealed class LeaderMessage
{
    public int V { get; set; }
    public string Type { get; set; } = "";
    public long Seq { get; set; }
    public string Ts { get; set; } = "";
    public string App { get; set; } = "";
    public string Session { get; set; } = "";
    public string Leader { get; set; } = "";
    public string Account { get; set; } = "";
    public string Key { get; set; } = "";
    public string OrderId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Instrument { get; set; } = "";
    public string Root { get; set; } = "";
    public string Expiry { get; set; } = "";
    public string Action { get; set; } = "";
    public string OrderType { get; set; } = "";
    public int Qty { get; set; }
    public int Filled { get; set; }
    public double Limit { get; set; }
    public double Stop { get; set; }
    public double AvgFill { get; set; }
    public string Tif { get; set; } = "";
    public string Oco { get; set; } = "";
    public string State { get; set; } = "";
    public string Error { get; set; } = "";
    public string ExecId { get; set; } = "";
    public string MarketPosition { get; set; } = "";
    public double Price { get; set; }
    public double AvgPrice { get; set; }
    public string Tag { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Cmd { get; set; } = "";
    public bool Ok { get; set; }
    public string Code { get; set; } = "";
    public bool Armed { get; set; }
    public string Broker { get; set; } = "";
    public bool Skipped { get; set; }
    public bool FlatWhenLeaderFlat { get; set; }
    /// <summary>
    /// The wire key is "system", so this binds that key rather than "systemName".
    /// </summary>
    [JsonPropertyName("system")]
    public string SystemName { get; set; } = "";
    public string Gateway { get; set; } = "";
    public string User { get; set; } = "";
    public string AccountId { get; set; } = "";
    public string OrderEntry { get; set; } = "";
    public int Real { get; set; }
    public bool RealKnown { get; set; }
    public bool Enabled { get; set; }
    public double Multiplier { get; set; }
    /// <summary>
    /// Unlike the other strings this has no initializer, so a line without the key leaves it null
    /// rather than empty.
    /// </summary>
    public string? Accounts { get; set; }
    public string Login { get; set; } = "";
    public string Check { get; set; } = "";
    public string Password { get; set; } = "";
    public bool NewPassword { get; set; }
    public string Url { get; set; } = "";
    public bool FormBox { get; set; }
    public bool Play { get; set; }
    public bool CopyNews { get; set; }
    public string Source { get; set; } = "";
    public string Method { get; set; } = "";
    public string Followers { get; set; } = "";
    public double NetLiq { get; set; }
    public double Cash { get; set; }

    /// <summary>
    /// Built once and shared by every TryParse call; case-insensitive so "type", "Type" and "TYPE"
    /// all bind.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static LeaderMessage? TryParse(string line)
    {
        try
        {
            var message = JsonSerializer.Deserialize<LeaderMessage>(line, Options);
            // The JSON literal null, "{}" and {"type":""} all come back as null, the same as
            // malformed text.
            return message is { Type.Length: > 0 } ? message : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// Ts as a UTC instant; default when it does not parse.
    public DateTime StampUtc()
    {
        // RoundtripKind honours a trailing Z or offset; a Ts with neither is treated as local time
        // by ToUniversalTime.
        if (!DateTime.TryParse(Ts, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)) return default;
        return at.ToUniversalTime();
    }

    /// How old the leader's own clock says this message is, in milliseconds; NaN when Ts does not parse.
    public double AgeMs()
    {
        if (!DateTime.TryParse(Ts, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)) return double.NaN;
        // Ts "10:00:00.000Z" read at 10:00:00.250Z gives 250; skew between the two clocks can make
        // it negative.
        return (DateTime.UtcNow - at.ToUniversalTime()).TotalMilliseconds;
    }
}
