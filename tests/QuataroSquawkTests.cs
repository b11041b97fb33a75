using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Text.Json;
using static SolviVel.Tests.ProgramRun;

namespace SolviVel.Tests;

/// <summary>
/// The squawk player, started under Mono as its users start it (a display from the environment: xvfb-run -a) and
/// driven over its pipe with SquawkControl's lines.
/// </summary>
public class QuataroSquawkTests
{
    [Fact]
    public async Task PlayerIsStartedAndDriven()
    {
        var url = $"http://127.0.0.1:{FreePort()}/squawk/";
        using var http = new HttpListener();
        http.Prefixes.Add(url);
        http.Start();
        // Every request gets the squawk page: one audio element.
        var page = "<html><body><audio src=\"live.mp3\" autoplay></audio></body></html>"u8.ToArray();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await http.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(page);
                context.Response.Close();
            }
        });
        await using var player = await Player.StartAsync();

        await player.SendAsync($$"""{"cmd":"play","url":"{{url}}"}""");
        // The page's audio is reported once the page has loaded.
        var state = await player.NextAsync();
        while (!state.GetProperty("audio").GetBoolean()) state = await player.NextAsync();
        Assert.True(state.GetProperty("playing").GetBoolean());
        Assert.Equal(url, state.GetProperty("url").GetString());
        Assert.StartsWith("page loaded", state.GetProperty("note").GetString());

        foreach (var cmd in new[] { "stop", "show", "hide" })
        {
            await player.SendAsync($$"""{"cmd":"{{cmd}}"}""");
            state = await player.NextAsync();
            Assert.False(state.GetProperty("playing").GetBoolean());
            Assert.Equal("stopped", state.GetProperty("note").GetString());
        }

        await player.SendAsync("""{"cmd":"quit"}""");
        Assert.Null(await player.Reader.ReadLineAsync()); // no state line: the pipe closes
        Assert.True(player.Process.WaitForExit(10_000), "the player did not end after quit");
    }

    /// <summary>A play without an http or https address loads nothing and says why; playing stays as it was.</summary>
    [Fact]
    public async Task PlayWithNoUsableAddressSaysNoPageIsSet()
    {
        await using var player = await Player.StartAsync();
        foreach (var line in new[] { """{"cmd":"play"}""", """{"cmd":"play","url":"ftp://localhost/squawk"}""" })
        {
            await player.SendAsync(line);
            var state = await player.NextAsync();
            Assert.False(state.GetProperty("playing").GetBoolean());
            Assert.Equal("", state.GetProperty("url").GetString());
            Assert.Equal("no squawk page set (Connections tab, Squawk page)", state.GetProperty("note").GetString());
        }
    }

    /// <summary>One running player and its pipe.</summary>
    sealed class Player(Process process, string dir, NamedPipeClientStream pipe) : IAsyncDisposable
    {
        public Process Process { get; } = process;
        public StreamReader Reader { get; } = new(pipe, new UTF8Encoding(false));

        /// <summary>
        /// mono QuataroSquawk.exe --pages-file F, the exe built beside this test's own configuration. Its temp
        /// folder is its own, so its pipe (CoreFxPipe_QuataroSquawk there) meets no other player on this machine.
        /// </summary>
        public static async Task<Player> StartAsync()
        {
            var dir = TempDir();
            var config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
            var exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..",
                "002_QuataroSquawk", "bin", config, "net48", "QuataroSquawk.exe"));
            var start = new ProcessStartInfo("mono")
                { ArgumentList = { exe, "--pages-file", Path.Combine(dir, "pages.txt") } };
            start.Environment["TMPDIR"] = dir;
            var pipe = new NamedPipeClientStream(".", Path.Combine(dir, "CoreFxPipe_QuataroSquawk"),
                PipeDirection.InOut, PipeOptions.Asynchronous);
            var player = new Player(Process.Start(start)!, dir, pipe);
            await pipe.ConnectAsync(30_000);
            while ((await player.NextAsync(skipStart: false)).GetProperty("note").GetString() != "ready") { }
            return player;
        }

        public async Task SendAsync(string line)
        {
            await pipe.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"));
            await pipe.FlushAsync();
        }

        /// <summary>
        /// The next state line. The first ones ("starting", "ready") can come in any order, so after the start a
        /// late one is passed over.
        /// </summary>
        public async Task<JsonElement> NextAsync(bool skipStart = true)
        {
            using var wait = new CancellationTokenSource(30_000);
            var line = await Reader.ReadLineAsync(wait.Token);
            Assert.NotNull(line);
            var state = JsonDocument.Parse(line).RootElement;
            Assert.Equal("squawk_state", state.GetProperty("type").GetString());
            var note = state.GetProperty("note").GetString();
            return note == "starting" || skipStart && note == "ready" ? await NextAsync(skipStart) : state;
        }

        public async ValueTask DisposeAsync()
        {
            await pipe.DisposeAsync();
            if (!Process.HasExited) Process.Kill();
            Process.Dispose();
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}
