// A stand-in for the WebView2 browser engine, which cannot run here: only what QuataroSquawk (Program.cs) calls.
namespace Microsoft.Web.WebView2.Core;

/// <summary>A page asked for a new window at Uri; Handled set keeps the window from opening.</summary>
public sealed class CoreWebView2NewWindowRequestedEventArgs
{
    public string Uri { get; } = "";
    public bool Handled { get; set; }
}
