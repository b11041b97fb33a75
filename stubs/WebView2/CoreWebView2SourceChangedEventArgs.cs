// A stand-in for the WebView2 browser engine, which cannot run here: only what QuataroSquawk (Program.cs) calls.
namespace Microsoft.Web.WebView2.Core;

/// <summary>Source changed: IsNewDocument is true for a new document, false for a move within one.</summary>
public sealed class CoreWebView2SourceChangedEventArgs(bool isNewDocument)
{
    public bool IsNewDocument { get; } = isNewDocument;
}
