// A stand-in for the WebView2 browser engine, which cannot run here: only what QuataroSquawk (Program.cs) calls.
namespace Microsoft.Web.WebView2.Core;

/// <summary>The kinds of browser process that can fail.</summary>
public enum CoreWebView2ProcessFailedKind
{
    BrowserProcessExited,
}
