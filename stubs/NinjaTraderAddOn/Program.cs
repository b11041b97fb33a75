// A stand-in for NinjaTrader and its add-on (a host program that cannot run here): it serves the
// bridge's pipe as the add-on does, sends each line typed on standard input to the bridge, and
// prints each line the bridge sends. Usage: NinjaTraderAddOn [PIPE-NAME]  (bridge.json's pipeName).
// Lines typed before the bridge connects wait for it. Once standard input has closed and every
// line has gone out, it ends when the bridge next closes the pipe. It answers each of the bridge's
// heartbeats (bridge_hb, every 2 s) with {"type":"hb"}, a line the bridge passes over, so the link
// stays alive between lines typed at a human pace, as the add-on keeps it.
using System.IO.Pipes;
using System.Text;
using System.Threading.Channels;

var name = args.Length > 0 ? args[0] : "Quataro";
var utf8 = new UTF8Encoding(false);
var typed = Channel.CreateUnbounded<string>();
_ = Task.Run(async () =>
{
    string? line;
    while ((line = await Console.In.ReadLineAsync()) != null)
        if (line.Trim().Length > 0) typed.Writer.TryWrite(line.Trim());
    typed.Writer.Complete();
});
do
{
    await using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    Console.Error.WriteLine($"add-on stand-in: waiting for the bridge on pipe '{name}'");
    await pipe.WaitForConnectionAsync();
    Console.Error.WriteLine("add-on stand-in: the bridge is connected");
    using var connected = new CancellationTokenSource();
    var writer = new StreamWriter(pipe, utf8, 4096, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
    // One line at a time: typed lines and heartbeat answers share the writer.
    var gate = new SemaphoreSlim(1, 1);
    async Task Send(string line)
    {
        await gate.WaitAsync();
        try { await writer.WriteLineAsync(line); }
        finally { gate.Release(); }
    }
    var sending = Task.Run(async () =>
    {
        await foreach (var line in typed.Reader.ReadAllAsync(connected.Token)) await Send(line);
    });
    try
    {
        var reader = new StreamReader(pipe, utf8, false, 4096, leaveOpen: true);
        string? line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            Console.WriteLine(line);
            if (line.Contains("\"bridge_hb\"")) await Send("{\"type\":\"hb\"}");
        }
    }
    catch (IOException) { }
    connected.Cancel();
    try { await sending; } catch (Exception) { }
    Console.Error.WriteLine("add-on stand-in: the bridge closed the pipe");
} while (!typed.Reader.Completion.IsCompleted);
