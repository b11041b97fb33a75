// A stand-in for the WebView2 browser engine, which cannot run here: only what QuataroSquawk (Program.cs) calls.
using System;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// The browser's environment. There is no browser to start, so the folders and options are not needed: each view
/// fetches its pages itself.
/// </summary>
public sealed class CoreWebView2Environment
{
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
        string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null) =>
        Task.FromResult(new CoreWebView2Environment());

    public Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr parentWindow) =>
        Task.FromResult(new CoreWebView2Controller(new CoreWebView2()));
}
