// A stand-in for the WebView2 browser engine, which cannot run here: only what QuataroSquawk (Program.cs) calls.
namespace Microsoft.Web.WebView2.Core;

/// <summary>Command-line switches for the browser; kept, though no browser here reads them.</summary>
public sealed class CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null)
{
    public string? AdditionalBrowserArguments { get; } = additionalBrowserArguments;
}
