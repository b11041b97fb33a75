/*
 * Runs the bridge as a child process on a config with two simulated followers, and plays the
 * add-on side over a named pipe the test itself serves. A background task collects every line the
 * bridge writes into a shared queue. Local helpers poll that queue for follower status lines. The
 * script must run in order: wait for both followers to connect, send the leader's hello, snapshot
 * end, fill and position, then flatten_all, then bridge_quit. Each step is checked before the next
 * one is sent.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;

namespace SolviVel.Tests;

/// <summary>The bridge as its users start it, with the test as NinjaTrader's add-on on the pipe.</summary>
public class BridgeTests
{
    [Fact]
    public async Task BridgeCopiesTheLeaderAndFlattens()
    {
        var dir = ProgramRun.TempDir();
        // The random suffix keeps concurrent runs from sharing a pipe name; the same name goes
        // into the config so the bridge opens this exact pipe.
        var pipeName = "QuataroBridgeTest-" + Guid.NewGuid().ToString("N")[..8];
        var config = Path.Combine(dir, "bridge.json");
        File.WriteAllText(config, $$"""
            { "pipeName": "{{pipeName}}", "followers": [
              { "name": "SIM-1", "broker": "sim", "enabled": true, "multiplier": 1 },
              { "name": "SIM-2", "broker": "sim", "enabled": true, "multiplier": 2 } ] }
            """);
        // The server end is created before the bridge starts, so the pipe already exists when the
        // bridge tries to connect; it allows one instance only.
        await using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "SolviVel.dll"), "--config", config }) start.ArgumentList.Add(a);
        using var bridge = Process.Start(start)!;
        // Stdout is drained in the background from the start, so a full output buffer cannot stall
        // the bridge; the finally block awaits it after exit.
        var console = bridge.StandardOutput.ReadToEndAsync();
        try
        {
            // The 30-second cap turns a bridge that never connects into a failed test instead of a
            // hang.
            await pipe.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(30));
            var heard = new ConcurrentQueue<string>();
            var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            _ = Task.Run(async () => { string? l; while ((l = await reader.ReadLineAsync()) != null) heard.Enqueue(l); });
            var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
            const string nq = "\"instrument\":\"NQ 12-26\",\"root\":\"NQ\",\"expiry\":\"2026-12\",\"account\":\"Sim101\"";
            // Each follower's f_status lines, saying what it holds and whether it is connected.
            bool Says(string name, string text) => heard.Any(l => l.Contains("\"type\":\"f_status\"")
                && l.Contains($"\"name\":\"{name}\"") && l.Contains(text));
            async Task<bool> Until(Func<bool> ok)
            {
                // The delay sits in the loop increment, so the condition is checked first and then
                // every 100 ms, 200 times: about 20 seconds before it gives up.
                for (var i = 0; i < 200; i++, await Task.Delay(100))
                    if (ok()) return true;
                return false;
            }
            Task<bool> Holding(string one, string two) =>
                Until(() => Says("SIM-1", $"\"pos\":\"{one}\"") && Says("SIM-2", $"\"pos\":\"{two}\""));

            // Both followers are up before the leader speaks: a follower that lines up after the
            // leader has moved does not join that trade.
            Assert.True(await Until(() => Says("SIM-1", "\"connected\":true") && Says("SIM-2", "\"connected\":true")),
                string.Join("\n", heard));
            foreach (var line in new[]
            {
                "{\"type\":\"hello\",\"leader\":\"Sim101\",\"session\":\"bridgetest\",\"armed\":true}",
                "{\"type\":\"snap_end\"}",
                "{\"type\":\"exec\"," + nq + ",\"price\":20000}",
                "{\"type\":\"position\"," + nq + ",\"marketPosition\":\"Long\",\"qty\":1}",
            })
                await writer.WriteLineAsync(line);
            // The multipliers 1 and 2 in the config turn the leader's long 1 into +1 on SIM-1 and
            // +2 on SIM-2.
            Assert.True(await Holding("NQZ6:+1", "NQZ6:+2"), string.Join("\n", heard));

            // Clearing the queue means only lines sent after flatten_all can satisfy the flat
            // check, not status lines from before the trade.
            heard.Clear();
            await writer.WriteLineAsync("{\"type\":\"flatten_all\"}");
            Assert.True(await Holding("flat", "flat"), string.Join("\n", heard));

            await writer.WriteLineAsync("{\"type\":\"bridge_quit\",\"reason\":\"restart\"}");
            // Exit code 0 and an exit within 15 seconds show that bridge_quit ends the bridge by
            // itself, with no kill.
            Assert.True(bridge.WaitForExit(15000), "the bridge did not stop on bridge_quit");
            Assert.Equal(0, bridge.ExitCode);
            // The log is written beside the config, in the temp directory.
            Assert.Contains("FLATTEN ALL from NinjaTrader", File.ReadAllText(Path.Combine(dir, "bridge.log")));
        }
        finally
        {
            // Kill(true) also ends any child processes, so a failed assertion leaves nothing
            // running.
            if (!bridge.HasExited) bridge.Kill(true);
            await console;
            // Cleanup errors are swallowed so they cannot hide the test's own result.
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}
