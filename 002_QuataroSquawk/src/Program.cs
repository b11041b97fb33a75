using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}

namespace QuataroSquawk
{

public static class Program
{
    public const string PipeName = "QuataroSquawk";

    [STAThread]
    public static int Main(string[] args)
    {
        // The Local\ prefix scopes the mutex to the current logon session, so only a second copy
        // in the same session exits here, with exit code 0.
        using var instance = new Mutex(true, @"Local\" + PipeName, out var first);
        if (!first) return 0; // a second copy: the running one is the player

        // Only a positive whole number replaces the default. "--load-seconds 45" gives 45; "0",
        // "-5", "abc" or a missing value keep 20.
        var load = 20;
        var i = Array.IndexOf(args, "--load-seconds");
        if (i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out var seconds) && seconds > 0) load = seconds;

        // Where the page the listener chose is remembered, so a later visit can
        // resume that page instead of the one configured.
        var pages = SquawkPages.DefaultFile();
        var p = Array.IndexOf(args, "--pages-file");
        // A blank or whitespace value keeps the default file. A relative path is resolved against
        // the current directory.
        if (p >= 0 && p + 1 < args.Length && args[p + 1].Trim().Length > 0)
            pages = Path.GetFullPath(args[p + 1]);

        ApplicationConfiguration.Initialize();
        using var player = new PlayerForm(load, pages);
        Application.Run(player);
        return 0;
    }
}

/// <summary>
/// A window holding the provider's squawk page in the WebView2 runtime.
/// The window is created hidden, and only the show command brings it on screen.
/// One command per line arrives over the named pipe; one state line goes back,
/// taken from the page's own audio, so the app shows "squawk playing" only
/// when sound is genuinely coming out.
/// </summary>
public sealed class PlayerForm : Form
{
    // Used for reading commands and writing state lines; Encoding.UTF8 would
    // write a byte order mark that makes JSON invalid.
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

    /// <summary>
    /// These stay null until StartBrowserAsync succeeds. Every use of web! is guarded by ready,
    /// which is only set after both are assigned.
    /// </summary>
    private CoreWebView2Controller? controller;
    private CoreWebView2? web;
    private NamedPipeServerStream? client;
    private readonly int loadSeconds;
    private readonly string pagesFile;
    private bool ready;
    /// <summary>
    /// Only the latest play or show line received while starting is held; a stop clears it.
    /// </summary>
    private string? pending;
    private bool playing;
    private bool loadFailed;
    private bool loading;
    /// <summary>
    /// Each load watch takes the next number, so only the most recent watch can report a timeout.
    /// </summary>
    private int loadNumber;
    private bool allowVisible;
    private bool allowClose;
    /// <summary>
    /// Set from the browser's event and read when a state line is built, which can happen on the
    /// pipe's thread-pool thread.
    /// </summary>
    private volatile bool audioNow;
    // Keeps state lines from crossing each other: two asynchronous writes to
    // one pipe can interleave, and a line is useless once it is cut in half.
    private readonly SemaphoreSlim writeGate = new(1, 1);
    private readonly CancellationTokenSource life = new();
    private bool starting = true;
    private string url = "";
    private string note = "starting";

    public PlayerForm(int loadSeconds, string pagesFile)
    {
        this.loadSeconds = loadSeconds;
        this.pagesFile = pagesFile;
        Text = "Quataro squawk";
        Width = 900;
        Height = 650;
        StartPosition = FormStartPosition.CenterScreen;
        CreateHandle(); // the window exists before anything is told about it
        _ = Task.Run(() => ServeAsync(life.Token));
        // BeginInvoke needs the handle created above, and the queued start runs only after the
        // constructor has returned.
        BeginInvoke(new Action(() => _ = StartBrowserAsync()));
    }

    // The handle exists from the first moment but the window stays hidden
    // until the show command allows it.
    protected override void SetVisibleCore(bool value) => base.SetVisibleCore(value && allowVisible);

    private async Task StartBrowserAsync()
    {
        try
        {
            // Audio inside a web page is subject to the browser autoplay
            // policy; server-initiated tunings have no user gesture, so the
            // flag is mandatory.
            var userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Quataro", "squawk-browser");
            var options = new CoreWebView2EnvironmentOptions(
                "--autoplay-policy=no-user-gesture-required");
            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
            controller = await environment.CreateCoreWebView2ControllerAsync(Handle);
            controller.Bounds = ClientRectangle;
            controller.IsVisible = true;
            var view = controller.CoreWebView2;
            web = view;
            // Muted until the listener presses PLAY, so the page cannot start
            // audio at an unexpected moment; the play command unmutes it.
            view.IsMuted = true;
            view.IsDocumentPlayingAudioChanged += (_, _) =>
            {
                audioNow = view.IsDocumentPlayingAudio;
                _ = SendStateAsync();
            };
            view.NavigationCompleted += (_, a) =>
            {
                // A load cut short by a newer one ends as cancelled; the newer load reports for both.
                if (a.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
                // Clearing loading stops a pending WatchLoadAsync from reporting a timeout for a
                // load that has finished.
                loading = false;
                loadFailed = !a.IsSuccess;
                note = a.IsSuccess
                    ? (playing ? "page loaded; if silent, press Show player and start the provider's own player once" : "page loaded")
                    : "the page did not load (" + a.WebErrorStatus + "); PLAY tries again";
                if (a.IsSuccess) RememberPage();
                _ = SendStateAsync();
            };
            // Moves within the same document are remembered here; new documents
            // are remembered once their navigation completes.
            view.SourceChanged += (_, a) => { if (!a.IsNewDocument) RememberPage(); };
            // Pop-ups are opened in this same view; setting Handled keeps a second window from
            // appearing.
            view.NewWindowRequested += (_, a) => { a.Handled = true; view.Navigate(a.Uri); };
            view.ProcessFailed += (_, a) =>
            {
                loadFailed = true;
                note = "the browser part stopped (" + a.ProcessFailedKind + "); PLAY reloads it";
                _ = SendStateAsync();
            };
            ready = true;
            note = "ready";
        }
        catch (Exception ex)
        {
            note = "the embedded browser could not start (is the Microsoft Edge WebView2 Runtime installed?): " + ex.Message;
        }
        // starting must be cleared before the saved command is replayed; otherwise HandleAsync
        // would store it as pending again instead of running it.
        starting = false;
        var saved = pending;
        pending = null;
        // An early play set playing to true, which cannot hold if the browser never started.
        if (!ready) playing = false;
        // A command that already arrived replaces what was shown while starting.
        if (ready && saved != null) await HandleAsync(saved);
        else await SendStateAsync();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a close by the user becomes a hide. Quit sets allowClose, and other close reasons
        // go through to teardown.
        if (!allowClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true; // the app keeps running; only the top window hides
            allowVisible = false;
            Hide();
            return;
        }
        // Cancelling ends ServeAsync's wait and makes OnUi return null from now on.
        life.Cancel();
        controller?.Close();
        base.OnFormClosing(e);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (controller != null) controller.Bounds = ClientRectangle;
    }

    protected override void OnMove(EventArgs e)
    {
        base.OnMove(e);
        controller?.NotifyParentWindowPositionChanged();
    }

    private async Task ServeAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // One instance at a time: each client gets a fresh pipe once the previous one is
            // disposed. Byte mode, so lines are delimited only by "\n".
            var pipe = new NamedPipeServerStream(QuataroSquawk.Program.PipeName,
                PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 65536, 65536);
            try
            {
                await pipe.WaitForConnectionAsync(ct);
                client = pipe;
                // The current state goes out on connect, so the client learns it without asking.
                await SendStateAsync();
                using var reader = new StreamReader(pipe, Utf8NoBom, false, 4096, leaveOpen: true);
                while (await reader.ReadLineAsync(ct) is { } line)
                {
                    // A command must never stop the channel: one bad command
                    // surfaces as a note, and reading goes on.
                    var done = OnUi(() => HandleAsync(line));
                    if (done is null) return;
                    // Each command is awaited before the next line is read, so commands take
                    // effect in the order sent.
                    try { await done; }
                    catch (Exception ex) when (!ct.IsCancellationRequested)
                    {
                        Trace("command failed: " + line + ": " + ex);
                        note = "that command failed: " + ex.Message;
                        await SendStateAsync();
                    }
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { if (ex is not IOException) Trace("pipe: " + ex); }
            finally
            {
                client = null;
                await pipe.DisposeAsync();
            }
            // The channel broke: leave the squawk and its audio behind.
            OnUi(() =>
            {
                if (ready) web!.IsMuted = true;
                pending = null;
                playing = false;
                note = "the bridge disconnected: muted";
                return Task.CompletedTask;
            });
        }
    }

    // The WebView2 controller must be touched from the window's own thread.
    // Returns null when the form is being torn down, and retries while the
    // handle is still being created.
    private Task? OnUi(Func<Task> work)
    {
        // Continuations run asynchronously, so the pipe loop does not resume inline on the UI
        // thread inside TrySetResult.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        for (var attempt = 0; ; attempt++)
        {
            if (IsDisposed || life.IsCancellationRequested) return null;
            try
            {
                BeginInvoke(new Action(async () =>
                {
                    try { await work(); done.TrySetResult(); }
                    catch (Exception ex) { done.TrySetException(ex); }
                }));
                return done.Task;
            }
            catch (InvalidOperationException) when (attempt < 20 && !IsDisposed)
            {
                Thread.Sleep(50);
            }
            catch (Exception) when (IsDisposed || life.IsCancellationRequested)
            {
                return null;
            }
        }
    }

    private static void Trace(string text)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quataro");
            var file = Path.Combine(folder, "squawk-player.log");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The log is capped near 256 KiB (262144 bytes) by deleting it and starting over, not
            // by trimming it.
            if (File.Exists(file) && new FileInfo(file).Length > 262144) File.Delete(file);
            File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + text + Environment.NewLine);
        }
        catch
        {
            // A diagnostic that fails must not fail the playback it describes.
        }
    }

    // Commands: "play" makes sound, "stop" mutes, "show"/"hide" move the
    // window, "quit" closes everything. Each play carries the URL it starts
    // from. The page is replaced only when the URL changes, because reloading
    // on every press interrupts a page that is already buffering the audio.
    private async Task HandleAsync(string line)
    {
        // A missing or JSON null property gives "". A number or object makes GetString throw
        // InvalidOperationException, which is not caught here and surfaces as "that command
        // failed".
        static string Cmd(JsonElement e) => e.TryGetProperty("cmd", out var c) ? c.GetString() ?? "" : "";
        static string UrlOf(JsonElement e) => e.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
        string cmd, newUrl;
        try
        {
            using var doc = JsonDocument.Parse(line);
            cmd = Cmd(doc.RootElement);
            newUrl = UrlOf(doc.RootElement);
        }
        catch (JsonException)
        {
            return; // a line that is not JSON cannot be a command
        }

        // A command that arrives before the browser is up is remembered
        // instead of refused, and carried out once the browser is ready.
        if ((cmd == "play" || cmd == "show") && starting)
        {
            pending = line; // latest wins: this is the URL the listener now wants
            note = "starting the browser; it will " + cmd + " as soon as it is ready";
            if (cmd == "play") playing = true;
            await SendStateAsync();
            return;
        }

        // An unknown command changes nothing but still gets a state line back.
        switch (cmd)
        {
            case "play":
                if (!ready)
                {
                    // Said once, however often PLAY is pressed.
                    const string notWorking = "the embedded browser is not working: ";
                    if (!note.StartsWith(notWorking, StringComparison.Ordinal)) note = notWorking + note;
                    break;
                }
                // When there is no usable URL, the page stays muted and playing keeps its previous
                // value.
                if (LoadPage(newUrl))
                {
                    web!.IsMuted = false;
                    playing = true;
                    // Read immediately so the state line is current. A freshly loaded page usually
                    // reports no audio yet, and the change event follows later.
                    audioNow = web.IsDocumentPlayingAudio;
                    note = audioNow ? "playing" : "unmuted; if silent, press Show player and start the provider's own player once";
                }
                break;
            case "stop":
                if (ready) web!.IsMuted = true;
                pending = null;
                playing = false;
                note = "stopped";
                break;
            case "show":
                // Nothing loaded yet: load the URL the show carries.
                if (ready && url.Length == 0 && newUrl.Length > 0) LoadPage(newUrl);
                allowVisible = true;
                Show();
                WindowState = FormWindowState.Normal;
                ShowInTaskbar = true;
                // Setting TopMost on and then off brings the window to the front without leaving
                // it always on top.
                TopMost = true;
                TopMost = false;
                Activate();
                break;
            case "hide":
                allowVisible = false;
                Hide();
                break;
            case "quit":
                allowClose = true;
                Close();
                // No state line is sent once the form is closing.
                return;
        }
        await SendStateAsync();
    }

    // Load (or reload) the page. A page that previously failed is retried even
    // for the same URL, because a press after a bad start is a deliberate try.
    // Returns false when there is nothing to load - the app then says so rather
    // than muting silently, which reads as nothing having happened.
    private bool LoadPage(string newUrl)
    {
        if (!Uri.TryCreate(newUrl, UriKind.Absolute, out var parsed)
            || (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp))
        {
            note = "no squawk page set (Connections tab, Squawk page)";
            return false;
        }
        // The whole URL is compared ignoring case, the path included.
        var newPage = !string.Equals(url, newUrl, StringComparison.OrdinalIgnoreCase);
        if (newPage)
        {
            url = newUrl;
            loadFailed = false;
            // Start on the page remembered for this provider, when there is one.
            web!.Navigate(SquawkPages.StartPage(SquawkPages.Read(pagesFile), newUrl));
            // Not awaited: the watch runs alongside while this returns to the command.
            WatchLoadAsync();
        }
        else if (loadFailed)
        {
            loadFailed = false;
            web!.Reload();
            WatchLoadAsync();
        }
        return true;
    }

    // Remember the page the listener is on, per provider, so the next visit can
    // go straight back to it. Shown windows only. Off-site and sign-in
    // addresses are refused inside.
    private void RememberPage()
    {
        // Pages are remembered only while the window is shown, so hidden playback never moves the
        // saved page.
        if (!allowVisible || web == null || url.Length == 0) return;
        var page = SquawkPages.ToRemember(url, web.Source);
        if (page == null) return;
        var error = SquawkPages.Remember(pagesFile, url, page);
        if (error.Length > 0) Trace("page not remembered: " + error);
    }

    // One load gets `loadSeconds` seconds. Past that, the state tells the app
    // so it can say so, instead of a load that cannot connect spinning forever.
    private async Task WatchLoadAsync()
    {
        // Example: load A starts at 0 s as number 1, load B at 5 s as number 2. When A's 20 s
        // delay ends, 1 ≠ 2, so only B can report.
        var mine = ++loadNumber;
        loading = true;
        await Task.Delay(TimeSpan.FromSeconds(loadSeconds));
        if (mine != loadNumber || !loading || IsDisposed) return;
        loadFailed = true;
        note = "the page has not loaded after " + loadSeconds +
               " seconds. Check the internet connection, and that no antivirus " +
               "or firewall blocks QuataroSquawk or Microsoft Edge WebView2. PLAY tries again";
        await SendStateAsync();
    }

    private async Task SendStateAsync()
    {
        var pipe = client;
        if (pipe is null || !pipe.IsConnected) return;
        var line = JsonSerializer.Serialize(new
        {
            type = "squawk_state",
            playing,
            audio = audioNow,
            url,
            note,
        }) + "\n";
        await writeGate.WaitAsync();
        try
        {
            await pipe.WriteAsync(Utf8NoBom.GetBytes(line));
        }
        catch (Exception ex) { Trace("state not written: " + ex.Message); }
        finally { writeGate.Release(); }
    }
}
/// <summary>
/// Which squawk page each provider was last listened on, so a later visit
/// starts where the previous one stopped rather than back at the home page.
///
/// The record is one tab-separated line per provider, the configured starting
/// URL and the address the page ended up on, in that order.
/// </summary>
public static class SquawkPages
{
    /// <summary>The most providers kept; the oldest line goes first.</summary>
    public const int MaxLines = 20;

    // The usual words for a sign-in page; an address whose path holds one of
    // these is never the address to start from.
    public static readonly string[] SignInWords =
        ["login", "signin", "sign-in", "auth", "account/login", "logout", "log-out", "signout", "sign-out"];

    public static string DefaultFile() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Quataro", "squawk-pages.txt");

    /// <summary>
    /// The address to keep for this visit - where the page has gone from its
    /// starting URL: same scheme and server, without query, fragment or
    /// account details. null when there is nothing to keep:
    /// a different site, a sign-in page, an address with a query or account
    /// details, or the starting page itself.
    /// </summary>
    public static string? ToRemember(string configured, string now)
    {
        if (!TryWebAddress(configured, out var start) || !TryWebAddress(now, out var current)) return null;
        // A starting URL with a query, fragment or account details is not
        // one to pair a remembered page with.
        if (start.Query.Length > 0 || start.Fragment.Length > 0 || start.UserInfo.Length > 0) return null;
        // SchemeAndServer covers scheme, host and port. So http against https, or a different
        // port, counts as another site.
        if (Uri.Compare(start, current, UriComponents.SchemeAndServer,
                UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) != 0)
            return null;
        if (current.Query.Length > 0 || current.UserInfo.Length > 0) return null;
        if (IsSignInPage(current.AbsolutePath)) return null;
        if (string.Equals(current.AbsolutePath.TrimEnd('/'), start.AbsolutePath.TrimEnd('/'),
                StringComparison.OrdinalIgnoreCase))
            return null;
        // The address up to its path, without the fragment.
        var page = current.GetLeftPart(UriPartial.Path);
        // A tab or line break would break the one-line, tab-separated record.
        return page.IndexOfAny(['\t', '\r', '\n']) < 0 ? page : null;
    }

    public static bool IsSignInPage(string path)
    {
        // Matching is by substring, so any path containing one of the words counts; "/authors"
        // contains "auth".
        var text = (path ?? "").ToLowerInvariant();
        foreach (var word in SignInWords)
            if (text.Contains(word, StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>
    /// The page remembered for a provider: the latest address paired with the
    /// configured one, and only while it is still the same site and account -
    /// the rule is taken from ToRemember so the two can never disagree.
    /// </summary>
    public static string? Remembered(IEnumerable<string> lines, string configured)
    {
        var wanted = (configured ?? "").Trim();
        if (wanted.Length == 0) return null;
        string? now = null;
        foreach (var line in lines)
        {
            // Lines with no tab, or with a tab first, are skipped. A later line for the same
            // provider overrides an earlier one.
            var tab = line.IndexOf('\t');
            if (tab > 0 && string.Equals(line[..tab].Trim(), wanted, StringComparison.OrdinalIgnoreCase))
                now = line[(tab + 1)..].Trim(); // latest wins
        }
        if (now == null) return null;
        var page = ToRemember(wanted, now);
        // ToRemember already applies every rule (same site and account, no
        // query, nothing signed out); this only reads its answer.
        return page != null && string.Equals(page, now, StringComparison.Ordinal) ? now : null;
    }

    /// <summary>The address to load: remembered or configured.</summary>
    public static string StartPage(IEnumerable<string> lines, string configured) =>
        Remembered(lines, configured) ?? configured;

    /// <summary>
    /// The lines to keep: this provider's old lines are dropped, the new one
    /// appended; nothing that is not a provider line survives.
    /// </summary>
    public static List<string> With(IEnumerable<string> lines, string configured, string page)
    {
        var wanted = (configured ?? "").Trim();
        var next = new List<string>();
        foreach (var line in lines)
        {
            var tab = line.IndexOf('\t');
            // This provider's old lines, lines without a tab and lines starting with a tab are all
            // dropped.
            if (tab > 0 && !string.Equals(line[..tab].Trim(), wanted, StringComparison.OrdinalIgnoreCase))
                next.Add(line.TrimEnd('\r', '\n'));
        }
        // A blank starting URL, or one containing a tab or line break, adds no line; the filtering
        // above still applies.
        if (wanted.Length > 0 && wanted.IndexOfAny(['\t', '\r', '\n']) < 0)
            next.Add(wanted + "\t" + page);
        // Example: 21 lines drop the first, keeping the 20 newest, since the new line is always
        // last.
        if (next.Count > MaxLines) next.RemoveRange(0, next.Count - MaxLines);
        return next;
    }

    public static string[] Read(string file)
    {
        try
        {
            // Encoding.UTF8 also reads a file without a byte order mark, which is how Remember
            // writes it.
            return File.Exists(file) ? File.ReadAllLines(file, Encoding.UTF8) : [];
        }
        catch (Exception)
        {
            // An unreadable record is the same as an absent one: the app
            // starts at the home page and the player starts clean.
            return [];
        }
    }

    public static string Remember(string file, string configured, string page)
    {
        try
        {
            // Read here, not through Read: a record that cannot be read now must not be replaced
            // by this one line, so the failure is returned instead.
            var lines = File.Exists(file) ? File.ReadAllLines(file, Encoding.UTF8) : [];
            // An unchanged page causes no write.
            if (string.Equals(Remembered(lines, configured), page, StringComparison.Ordinal))
                return "";
            var folder = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            // Writing a side file and then moving it over the record means a failed write leaves
            // the previous record in place.
            var temp = file + ".new";
            File.WriteAllLines(temp, With(lines, configured, page), new UTF8Encoding(false));
            File.Move(temp, file, true);
            return "";
        }
        catch (Exception ex)
        {
            // Failures come back as a message instead of an exception. The player only logs it.
            return ex.Message;
        }
    }

    // An absolute https or http address.
    private static bool TryWebAddress(string? text, [NotNullWhen(true)] out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(text)
            || !Uri.TryCreate(text.Trim(), UriKind.Absolute, out var value)
            || (value.Scheme != Uri.UriSchemeHttps && value.Scheme != Uri.UriSchemeHttp))
            return false;
        uri = value;
        return true;
    }
}

}
