// A stand-in for the WebView2 browser engine, which cannot run here: only what QuataroSquawk (Program.cs) calls.
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// The page view. Navigate fetches the address over HTTP, following redirects, and reports the outcome on the thread
/// that called it, which is the window's own. No script runs and no sound is made: a document holding an audio
/// element counts as playing audio, as the engine reports once the page's player starts.
/// </summary>
public sealed class CoreWebView2
{
    private static readonly Regex AudioElement = new(@"<audio\b", RegexOptions.IgnoreCase);

    /// <summary>Each navigation takes the next number; a newer one replaces it, so only the latest reports.</summary>
    private int navigation;

    internal CoreWebView2() { }

    internal bool Closed { get; set; }

    /// <summary>Where the last navigation ended, after its redirects.</summary>
    public string Source { get; private set; } = "about:blank";

    /// <summary>As with the engine, muting leaves IsDocumentPlayingAudio as it is.</summary>
    public bool IsMuted { get; set; }

    public bool IsDocumentPlayingAudio { get; private set; }

    public event EventHandler<object>? IsDocumentPlayingAudioChanged;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;

    /// <summary>Only a page's script or a click opens a window; neither happens here, so never raised.</summary>
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested { add { } remove { } }

    /// <summary>There is no browser process to fail, so this is never raised.</summary>
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed { add { } remove { } }

    public void Navigate(string uri) => _ = LoadAsync(uri);

    public void Reload() => _ = LoadAsync(Source);

    private async Task LoadAsync(string uri)
    {
        var mine = ++navigation;
        var ended = uri;
        var success = false;
        var audio = false;
        var status = CoreWebView2WebErrorStatus.Unknown;
        try
        {
            // Asynchronous, so the window keeps running while the page comes; the awaits resume on its thread.
            using var response = await WebRequest.Create(uri).GetResponseAsync();
            ended = response.ResponseUri.AbsoluteUri;
            using var reader = new StreamReader(response.GetResponseStream());
            audio = AudioElement.IsMatch(await reader.ReadToEndAsync());
            success = true;
        }
        catch (WebException ex)
        {
            // An HTTP error status still answers, from where the redirects ended.
            if (ex.Response != null) ended = ex.Response.ResponseUri.AbsoluteUri;
            ex.Response?.Dispose();
            status = ex.Status switch
            {
                WebExceptionStatus.NameResolutionFailure => CoreWebView2WebErrorStatus.HostNameNotResolved,
                WebExceptionStatus.ConnectFailure => CoreWebView2WebErrorStatus.CannotConnect,
                _ => CoreWebView2WebErrorStatus.Unknown,
            };
        }
        catch (Exception)
        {
            // Not an address this view can fetch, or the answer broke off: the navigation failed.
        }
        if (mine != navigation || Closed) return;
        if (ended != Source)
        {
            Source = ended;
            SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs(true));
        }
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success, status));
        // The new document replaces the old one's sound, if any.
        if (audio == IsDocumentPlayingAudio) return;
        IsDocumentPlayingAudio = audio;
        IsDocumentPlayingAudioChanged?.Invoke(this, EventArgs.Empty);
    }
}
