// A stand-in for the WebView2 browser engine, which cannot run here: only what QuataroSquawk (Program.cs) calls.
using System.Drawing;

namespace Microsoft.Web.WebView2.Core;

/// <summary>The view's place in its parent window. Nothing is drawn here, so the place is only kept.</summary>
public sealed class CoreWebView2Controller
{
    internal CoreWebView2Controller(CoreWebView2 view) => CoreWebView2 = view;

    public CoreWebView2 CoreWebView2 { get; }
    public Rectangle Bounds { get; set; }
    public bool IsVisible { get; set; }

    /// <summary>Nothing is drawn, so nothing follows the window.</summary>
    public void NotifyParentWindowPositionChanged() { }

    /// <summary>The view is done: a fetch still running reports nothing.</summary>
    public void Close() => CoreWebView2.Closed = true;
}
