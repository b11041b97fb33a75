/*
 * Builds a contract symbol from a root and a "YYYY-MM" expiry: the upper-cased root, a month
 * letter and the last digit of the year. The exchange is looked up in a fixed table, and a root
 * that is not in the table still maps, with an empty exchange.
 */
namespace SolviVel;

/// <summary>
/// Futures roots to contract symbols: a root and a "YYYY-MM" expiry become e.g. "ESM6", with the
/// root's exchange when it is known.
/// </summary>
public static class Symbols
{
    const string MonthCodes = "FGHJKMNQUVXZ";

    public static bool TryMap(string root, string expiry, out string symbol, out string exchange)
    {
        symbol = "";
        exchange = "";
        if (string.IsNullOrWhiteSpace(root)) return false;

        Exchanges.TryGetValue(root, out var knownExchange);
        var parts = expiry.Split('-');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var year) || !int.TryParse(parts[1], out var month))
            return false;
        if (month < 1 || month > 12 || year < 2000) return false;

        // For example "es" and "2026-06" give "ESM6": month 6 picks index 5, 'M', and 2026 % 10 is
        // 6; 2036-06 gives the same symbol.
        symbol = $"{root.ToUpperInvariant()}{MonthCodes[month - 1]}{year % 10}";
        exchange = knownExchange ?? "";
        return true;
    }

    /// <summary>
    /// The table ignores case, so "es" finds "ES".
    /// </summary>
    static readonly Dictionary<string, string> Exchanges = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ES"] = "CME",
        ["MES"] = "CME",
        ["NQ"] = "CME",
        ["MNQ"] = "CME",
        ["RTY"] = "CME",
        ["M2K"] = "CME",
        ["YM"] = "CBOT",
        ["MYM"] = "CBOT",
        ["GC"] = "COMEX",
        ["MGC"] = "COMEX",
        ["SI"] = "COMEX",
        ["SIL"] = "COMEX",
        ["HG"] = "COMEX",
        ["CL"] = "NYMEX",
        ["MCL"] = "NYMEX",
        ["NG"] = "NYMEX",
    };
}
