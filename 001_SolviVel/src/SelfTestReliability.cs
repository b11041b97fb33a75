using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading.Tasks;
using SolviVel.Brokers.Rithmic;
using NetHttpListener = System.Net.HttpListener;

namespace SolviVel;

/// <summary>
/// Self-test for reliability. Runs the real Rithmic plant against a local web socket that accepts the connection and then never reads from it. The check is that a send which cannot finish ends after the send time limit, and that the plant is closed with that reason.
/// </summary>
public static class SelfTestReliability
{
    public static async System.Threading.Tasks.Task RunAsync(System.Action<string, bool> check)
    {
        // Rithmic: a send has to end. A send to a connection that has stopped taking anything used to wait for ever.
        var savedTimeout = RithmicPlant.SendTimeout;
        // A send ends after about a second here; the previous limit is put back afterwards.
        RithmicPlant.SendTimeout = System.TimeSpan.FromSeconds(1);
        int port = 0;
        NetHttpListener listener = new();
        WebSocket? held = null;
        try
        {
            try
            {
                // The listener is bound and the web socket accepted by hand, so the test holds the connection and never reads from it, the way a connection the network has stopped passing on looks. The port is looked for first and the listener is bound second; when the bind fails because the port has been taken in between, it is looked for again.
                int tries = 0;
                while (true)
                {
                    // The port is looked for and then given straight away, so the bind can take it.
                    using (var probe = new TcpListener(System.Net.IPAddress.Loopback, 0))
                    {
                        probe.Start();
                        port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
                        probe.Stop();
                    }
                    listener = new NetHttpListener();
                    listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                    // After five failed binds the exception escapes to the outer catch and is
                    // reported as a crash.
                    try { listener.Start(); break; }
                    catch (System.Net.HttpListenerException) when (tries < 5) { tries++; }
                }
                // The accept runs in the background so that OpenAsync below can connect while the
                // listener waits. The accepted socket is only stored and never read, so the
                // plant's sends back up. held stays null until the accept has finished.
                _ = Task.Run(async () => { var ctx = await listener.GetContextAsync(); var wsCtx = await ctx.AcceptWebSocketAsync(null); held = wsCtx.WebSocket; });

                var plant = await RithmicPlant.OpenAsync(new Uri($"ws://127.0.0.1:{port}/"), "order", System.Threading.CancellationToken.None);
                // Why the connection ended is written down for the check below.
                string closedWith = "";
                plant.Closed += (_, why) => closedWith = why;

                // A heartbeat padded to a megabyte, so a few sends fill what the connection can buffer.
                var heldSend = new Rti.RequestHeartbeat { TemplateId = 18 };
                heldSend.UserMsg.Add(new string('x', 1024 * 1024));
                Exception? failed = null;

                // Keep sending until one send fails or thirty seconds have passed; with nothing read on the other side, a send has to run into its time limit.
                await Task.WhenAny(
                    Task.Run(async () => { for (int i = 0; i < 400 && failed is null; i++) { try { await plant.SendAsync(heldSend, System.Threading.CancellationToken.None); } catch (Exception e) { failed = e; } } }),
                    Task.Delay(System.TimeSpan.FromSeconds(30)));

                // The Closed event can arrive after the failed send, so this polls every 20 ms for
                // up to five seconds. An empty closedWith means no close has been seen yet.
                var wait = Stopwatch.StartNew();
                while (closedWith.Length == 0 && wait.Elapsed < System.TimeSpan.FromSeconds(5)) await Task.Delay(20);

                // The test passes only when the send fails with an IOException and both its
                // message and the close reason contain "did not finish".
                check("28 Oct 2026: a send to a Rithmic connection that takes nothing more ends after its time limit (it never ended before), and the connection is closed with that reason, so it logs in again as for any drop",
                    failed is IOException && failed.Message.Contains("did not finish") && closedWith.Contains("did not finish"));
                await plant.DisposeAsync();
            }
            catch (System.Exception ex) { check("Rithmic send time limit self-test crashed: " + ex.Message, false); }
        }
        finally
        {
            // SendTimeout is static, so it is put back even after a crash, leaving later tests on
            // the previous limit.
            RithmicPlant.SendTimeout = savedTimeout;
            // held is null if the accept never finished.
            try { held?.Abort(); } catch { }
            try { listener.Stop(); } catch { }
        }
    }
}
