using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolviVel;

/// <summary>
/// bridge.json: the pipe to NinjaTrader, the parity timings, the followers, the copy plans, the squawk
/// and where Rithmic is asked for its systems. Written with camelCase keys, indented, so a person can
/// read and edit it.
/// </summary>
public sealed class BridgeConfig
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>The pipe the Quataro add-on serves inside NinjaTrader (its squawk player's is "QuataroSquawk").</summary>
    public string PipeName { get; set; } = "Quataro";

    /// <summary>How long NinjaTrader may be silent before the link counts as lost. PipeLink never waits less
    /// than its 8 s floor, so that is the default.</summary>
    public int LeaderLinkTimeoutMs { get; set; } = 8000;

    /// <summary>How long a follower may differ from the leader, after the settle, before it is a MISMATCH.</summary>
    public int ParityGraceSeconds { get; set; } = 3;

    /// <summary>How long after a change parity waits before it compares at all.</summary>
    public int ParitySettleSeconds { get; set; } = 10;

    /// <summary>Requests an hour on one login at which the bridge warns; 0 leaves the level to RequestMeter.</summary>
    public int RequestWarnPerHour { get; set; }

    /// <summary>Rithmic's entry point, where its systems and gateways are asked for. No address is
    /// assumed: it stays empty until bridge.json names one.</summary>
    public string RithmicEntryUri { get; set; } = "";

    public List<FollowerConfig> Followers { get; set; } = new();

    /// <summary>The copy plans, one per root and "*" for the rest.</summary>
    public List<CopyPlanConfig> Copy { get; set; } = new();

    public SquawkConfig Squawk { get; set; } = new();

    /// <summary>Reads bridge.json; a file that is not there yet gives the defaults, so a first start runs
    /// and the Connections tab writes the file.</summary>
    public static BridgeConfig Load(string path)
    {
        if (!File.Exists(path)) return new BridgeConfig();
        var config = JsonSerializer.Deserialize<BridgeConfig>(File.ReadAllText(path), Json) ?? new BridgeConfig();
        // A file naming the headlines without sourceChosen carries a source nobody picked: it plays the
        // radio, the default. A source picked in the window says so in sourceChosen and stays.
        if (config.Squawk.SourceChosen == null
            && (config.Squawk.Source ?? "").Trim().Equals(SquawkConfig.Headlines, StringComparison.OrdinalIgnoreCase))
        {
            config.Squawk.Source = SquawkConfig.Radio;
            config.Squawk.SourceChosen = false;
        }
        return config;
    }

    /// <summary>Writes this configuration to path as Load reads it, through a file beside it, so a reader
    /// never finds it half written.</summary>
    public void Save(string path) => Updater.WriteAtomic(path, JsonSerializer.Serialize(this, Json));
}
