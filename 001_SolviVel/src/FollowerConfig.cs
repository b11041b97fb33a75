using System.Text.Json.Serialization;

namespace SolviVel;

/// <summary>One follower entry of bridge.json, as the Connections window edits it.</summary>
public sealed class FollowerConfig
{
    public string Name { get; set; } = "";
    /// <summary>"sim", "ninjatrader" or "rithmic".</summary>
    public string Broker { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public double Multiplier { get; set; } = 1;
    /// <summary>The NinjaTrader account a "ninjatrader" follower trades.</summary>
    public string Account { get; set; } = "";
    /// <summary>"Automated" or "Manual": how Rithmic is told the orders were entered.</summary>
    public string OrderEntry { get; set; } = "Automated";
    /// <summary>The name requests are counted under; empty counts them under Name.</summary>
    public string Login { get; set; } = "";
    [JsonPropertyName("system")]
    public string SystemName { get; set; } = "";
    public string Gateway { get; set; } = "";
    public string User { get; set; } = "";
    public string AccountId { get; set; } = "";
    /// <summary>The accounts of a Rithmic login that this entry copies to: null for one, "all", or a list.</summary>
    public string? Accounts { get; set; }
    /// <summary>The accounts the login listed when last seen, ';'-separated.</summary>
    public string AccountsSeen { get; set; } = "";
    /// <summary>Written only when true: an entry without it is one whose rows carry their account ids.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool RowsWithoutAccountIds { get; set; }
    /// <summary>A follower that copies only where a copy plan ticks it.</summary>
    public bool DefaultOff { get; set; }
    /// <summary>The entry an account's view belongs to; not saved.</summary>
    [JsonIgnore]
    public string Connection { get; set; } = "";

    public FollowerConfig Clone() => (FollowerConfig)MemberwiseClone();
}
