// A stand-in for NinjaTrader and its add-on (a host program that cannot run here): it serves the
// bridge's pipe as the add-on does, sends each line typed on standard input to the bridge, and
// prints each line the bridge sends. Usage: NinjaTraderAddOn [PIPE-NAME]  (bridge.json's pipeName).
// Once standard input has closed, it ends when the bridge next closes the pipe.
using System.IO.Pipes;
using System.Text;

var name = args.Length > 0 ? args[0] : "Quataro";
var utf8 = new UTF8Encoding(false);
StreamWriter? bridge = null;
var typing = Task.Run(async () =>
{
    string? line;
    while ((line = await Console.In.ReadLineAsync()) != null)
    {
        // A line typed while no bridge is connected goes nowhere.
        try { if (line.Trim().Length > 0 && bridge != null) await bridge.WriteLineAsync(line.Trim()); }
        catch (IOException) { }
    }
});
do
{
    await using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    Console.Error.WriteLine($"add-on stand-in: waiting for the bridge on pipe '{name}'");
    await pipe.WaitForConnectionAsync();
    Console.Error.WriteLine("add-on stand-in: the bridge is connected");
    var reader = new StreamReader(pipe, utf8, false, 4096, leaveOpen: true);
    bridge = new StreamWriter(pipe, utf8, 4096, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
    try
    {
        string? line;
        while ((line = await reader.ReadLineAsync()) != null) Console.WriteLine(line);
    }
    catch (IOException) { }
    bridge = null;
    Console.Error.WriteLine("add-on stand-in: the bridge closed the pipe");
} while (!typing.IsCompleted);
