using System.IO.Pipes;
using System.Text;
using SolviVel.Brokers;

namespace SolviVel;

/// <summary>
/// --selftest: every self-test suite in turn, a line per check, and the count at the end. The
/// suites are the bridge's own specification of how it behaves.
/// </summary>
public static class SelfTest
{
    /// <summary>The suites, in the order they run.</summary>
    public static readonly (string Name, Func<Action<string, bool>, Task> Run)[] Suites =
    {
        ("licence", SelfTestLicense.RunAsync),
        ("log", SelfTestLog.RunAsync),
        ("NinjaTrader", SelfTestNinja.RunAsync),
        ("copy fixes", SelfTestCopyFixes.RunAsync),
        ("plans", SelfTestPlans.RunAsync),
        ("reliability", SelfTestReliability.RunAsync),
        ("Rithmic followers", SelfTestRithmic.RunAsync),
        ("Rithmic accounts", SelfTestRithmicAuto.RunAsync),
        ("Rithmic multi review", SelfTestRithmicMultiReview.RunAsync),
        ("features 0.7.5", SelfTestFeatures075.RunAsync),
        ("roster", SelfTestRoster.RunAsync),
    };

    /// <summary>Runs every suite; returns how many checks failed.</summary>
    public static async Task<int> Run()
    {
        int passed = 0, failed = 0;
        foreach (var (name, run) in Suites)
        {
            Console.WriteLine("== " + name);
            await run((text, ok) =>
            {
                lock (Suites)
                {
                    if (ok) passed++; else failed++;
                    Console.WriteLine((ok ? "  passed  " : "  FAILED  ") + text);
                }
            });
        }
        Console.WriteLine($"{passed} passed, {failed} failed");
        return failed;
    }

    /// <summary>
    /// The add-on's side of PipeLink for the suites: a pipe server under the bridge's pipe name,
    /// writing the leader's lines. What the bridge sends is read and dropped, so its writes never
    /// wait on a full pipe.
    /// </summary>
    public sealed class FakeLeader : IAsyncDisposable
    {
        private readonly NamedPipeServerStream pipe;
        private readonly SemaphoreSlim writeGate = new(1, 1);
        private Task draining = Task.CompletedTask;
        private long seq;

        /// <summary>The leader account and contract month the fake leader trades.</summary>
        public const string Leader = "LEADER", Expiry = "2026-12";

        public FakeLeader(string pipeName) =>
            pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        /// <summary>Waits for the bridge to connect.</summary>
        public async Task AcceptAsync(CancellationToken ct)
        {
            await pipe.WaitForConnectionAsync(ct);
            draining = Task.Run(async () =>
            {
                var buffer = new byte[4096];
                try { while (await pipe.ReadAsync(buffer) > 0) { } } catch { }
            });
        }

        public Task HelloAsync() =>
            SendAsync("hello", new (string, object)[] { ("leader", Leader), ("session", "selftest"), ("app", "self-test leader") });

        /// <summary>One line: the type, a sequence number and a time stamp, then the fields.</summary>
        public async Task SendAsync(string type, (string, object)[] fields)
        {
            var line = NtBrokerSession.Json(new (string, object)[]
                { ("type", type), ("seq", ++seq), ("ts", DateTime.UtcNow.ToString("o")) }.Concat(fields).ToArray());
            var bytes = Encoding.UTF8.GetBytes(line + "\n");
            await writeGate.WaitAsync();
            try { await pipe.WriteAsync(bytes); await pipe.FlushAsync(); }
            finally { writeGate.Release(); }
        }

        /// <summary>A fill on the leader's account at this price.</summary>
        public Task ExecAsync(double price, string root) =>
            SendAsync("exec", Contract(root, ("account", Leader), ("price", price)));

        /// <summary>The leader's position on this root: "Long", "Short" or "Flat", and its size.</summary>
        public Task PositionAsync(string marketPosition, int qty, string root) =>
            SendAsync("position", Contract(root, ("account", Leader), ("marketPosition", marketPosition), ("qty", qty)));

        private static (string, object)[] Contract(string root, params (string, object)[] fields) =>
            new (string, object)[] { ("instrument", root + " 12-26"), ("root", root), ("expiry", Expiry) }.Concat(fields).ToArray();

        public async ValueTask DisposeAsync()
        {
            await pipe.DisposeAsync();
            await draining;
        }
    }
}
