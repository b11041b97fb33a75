// A stand-in for the WebView2 browser engine, which cannot run here: only what QuataroSquawk (Program.cs) calls.
namespace Microsoft.Web.WebView2.Core;

/// <summary>Which browser process failed.</summary>
public sealed class CoreWebView2ProcessFailedEventArgs
{
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
}
