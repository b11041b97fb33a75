/*
 * Holds the squawk settings from bridge.json with their defaults: the source mode, radio stream
 * and name, headline feed and poll interval, page url, helper path and pipe name. IsTradeDay
 * checks whether a url is an http or https address on the host of TradeDayUrl.
 */
namespace SolviVel;

/// <summary>The squawk settings in bridge.json.</summary>
public sealed class SquawkConfig
{
    public const string Headlines = "headlines";
    public const string Page = "page";
    public const string Radio = "radio";
    public const string BloombergRadio = "https://playerservices.streamtheworld.com/api/livestream-redirect/WBBRAMAAC.aac";
    public const int MinPollSeconds = 90;
    public const string TradeDayUrl = "https://members.tradeday.com/";

    /// <summary>
    /// Nullable, so an unset value stays distinct from an explicit false.
    /// </summary>
    public bool? SourceChosen { get; set; }

    /// <summary>True when the url is an http(s) address on the TradeDay members host.</summary>
    public static bool IsTradeDay(string url)
    {
        // Null and blank input fail TryCreate and return false, and an ftp address on that host is
        // false too, since only http and https pass; the host comparison ignores case.
        if (Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            return string.Equals(uri.Host, new Uri(TradeDayUrl).Host, StringComparison.OrdinalIgnoreCase);
        return false;
    }

    public string Source { get; set; } = Radio;
    public string RadioUrl { get; set; } = BloombergRadio;
    public string RadioName { get; set; } = "Bloomberg Radio";
    public string Feed { get; set; } = "https://www.financialjuice.com/feed.ashx?xy=rss";
    /// <summary>
    /// A smaller value from bridge.json is raised to MinPollSeconds by SquawkControl.PollEvery.
    /// </summary>
    public int PollSeconds { get; set; } = MinPollSeconds;
    public string Url { get; set; } = "https://www.financialjuice.com/home";
    public string Helper { get; set; } = "";
    public string Pipe { get; set; } = "QuataroSquawk";
}
