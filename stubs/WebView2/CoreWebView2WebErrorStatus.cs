// A stand-in for the WebView2 browser engine, which cannot run here: only what QuataroSquawk (Program.cs) calls.
namespace Microsoft.Web.WebView2.Core;

/// <summary>Why a navigation failed, as far as the fetch tells.</summary>
public enum CoreWebView2WebErrorStatus
{
    Unknown,
    HostNameNotResolved,
    CannotConnect,
    OperationCanceled,
}
