// A stand-in for the WebView2 browser engine, which cannot run here: only what QuataroSquawk (Program.cs) calls.
namespace Microsoft.Web.WebView2.Core;

/// <summary>How a navigation ended: IsSuccess from the server's answer, WebErrorStatus why it failed.</summary>
public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
{
    public bool IsSuccess { get; } = isSuccess;
    public CoreWebView2WebErrorStatus WebErrorStatus { get; } = webErrorStatus;
}
