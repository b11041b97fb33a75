using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace SolviVel;

/// <summary>
/// Prints time-stamped lines to the console and queues a copy of each for the log file at
/// <see cref="FilePath"/>, written by a thread that exists for that alone. With
/// <see cref="ConsoleInBackground"/> the console lines are queued for a thread of their own too.
/// </summary>
public static class Log
{
    /// <summary>
    /// One lock around each line, so concurrent callers reach the console and the file in the same
    /// order.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Print nothing at all: neither to the console nor to the log file.</summary>
    public static bool Quiet { get; set; }

    /// <summary>Where a copy of every line goes; null for none.</summary>
    public static string? FilePath { get; set; }

    /// <summary>The size a log file grows to before it is started again.</summary>
    public static long MaxBytes { get; set; } = 2 * 1024 * 1024;

    /// <summary>
    /// Queue console lines for a background thread instead of writing them on the caller's
    /// thread, so a console that is not reading cannot hold the caller up.
    /// </summary>
    public static bool ConsoleInBackground { get; set; }

    private static readonly ConcurrentQueue<(string Line, ConsoleColor? Color)> ConsoleLines = new();
    private static readonly AutoResetEvent ConsoleWake = new(false);
    private static Thread? consoleWriter;
    /// <summary>
    /// Lines queued and not yet taken by the console thread. A place is reserved here before the
    /// enqueue.
    /// </summary>
    private static int consoleWaiting;
    private static long consoleQueued, consoleWritten, consoleSkipped;
    public const int ConsoleMax = 5000;

    private static void ToConsole(string line, ConsoleColor? color)
    {
        // Increment first, then back out, so two callers cannot both pass at ConsoleMax - 1. A
        // skipped line is already queued for the file.
        if (Interlocked.Increment(ref consoleWaiting) > ConsoleMax)
        {
            // A window that is not reading must not grow the queue without limit.
            Interlocked.Decrement(ref consoleWaiting);
            Interlocked.Increment(ref consoleSkipped);
            return;
        }
        ConsoleLines.Enqueue((line, color));
        Interlocked.Increment(ref consoleQueued);
        // Double-checked start: one console thread at most, created on first use under the lock it
        // shares with the file writer.
        if (consoleWriter == null)
            lock (WriterGate)
                if (consoleWriter == null)
                {
                    consoleWriter = new Thread(ConsoleLoop) { IsBackground = true, Name = "Quataro console" };
                    consoleWriter.Start();
                }
        ConsoleWake.Set();
    }

    private static void ConsoleLoop()
    {
        while (true)
        {
            // An AutoResetEvent merges several Set calls into one, so the queue is drained fully
            // each time and checked at least once a second.
            ConsoleWake.WaitOne(1000);
            while (ConsoleLines.TryDequeue(out var next))
            {
                Interlocked.Decrement(ref consoleWaiting);
                try
                {
                    if (next.Color != null) Console.ForegroundColor = next.Color.Value;
                    Console.WriteLine(next.Line);
                    if (next.Color != null) Console.ResetColor();
                }
                catch
                {
                    // A window that is not reading must not stop the next line.
                }
                // Counted even when the write threw, so Flush never waits for a line that failed.
                Interlocked.Increment(ref consoleWritten);
            }
            // Lines dropped since the last drain are reported as one notice, not one line each.
            var skipped = Interlocked.Exchange(ref consoleSkipped, 0);
            if (skipped > 0)
            {
                try { Console.WriteLine($"({skipped} lines are in the log file only: this window was not taking them)"); }
                catch { }
            }
        }
    }

    /// <summary>Writes a line to the log file only, as it is, without a time stamp.</summary>
    public static void FileOnly(string line) => ToFile(line);

    /// <summary>Bounded wait for the lines printed so far to reach the log file and console window, for a run that has to end after its last line.</summary>
    public static void Flush(int timeoutMs = 3000)
    {
        // One stopwatch spans both waits, so Flush returns within timeoutMs in total.
        var sw = Stopwatch.StartNew();
        if (writer != null)
        {
            // Waits only for lines queued before this call, not for later ones.
            var wanted = Interlocked.Read(ref queued);
            Wake.Set();
            while (Interlocked.Read(ref written) < wanted && sw.ElapsedMilliseconds < timeoutMs)
                Thread.Sleep(5);
        }
        if (consoleWriter != null)
        {
            var wanted = Interlocked.Read(ref consoleQueued);
            ConsoleWake.Set();
            while (Interlocked.Read(ref consoleWritten) < wanted && sw.ElapsedMilliseconds < timeoutMs)
                Thread.Sleep(5);
        }
    }

    private static void ToFile(string line)
    {
        // With no FilePath the line is dropped and not counted, so Flush does not wait for it.
        if (FilePath == null) return;
        FileLines.Enqueue(line);
        Interlocked.Increment(ref queued);
        if (writer == null)
            lock (WriterGate)
                if (writer == null)
                {
                    writer = new Thread(WriteLoop) { IsBackground = true, Name = "Quataro log file" };
                    writer.Start();
                }
        Wake.Set();
    }

    // ------------------------------------------------------------------
    // The writer. Opened in append mode so a restart never loses what was
    // logged before it; started again once a file passes MaxBytes, the
    // previous one kept as <name>.1.
    // ------------------------------------------------------------------

    private static readonly ConcurrentQueue<string> FileLines = new();
    private static readonly AutoResetEvent Wake = new(false);
    private static readonly object WriterGate = new();
    private static Thread? writer;
    private static long queued, written;

    private static void WriteLoop()
    {
        StreamWriter? file = null;
        string? openedPath = null;
        long size = 0;
        var pending = new List<string>();
        while (true)
        {
            Wake.WaitOne(1000);   // bounded, so lines reach the file promptly even with no new wake-up
            pending.Clear();
            while (FileLines.TryDequeue(out var next)) pending.Add(next);
            var path = FilePath;
            // A changed FilePath closes the old file. The next line opens the new path.
            if (file != null && openedPath != path) { Close(ref file); openedPath = null; }
            if (path != null && pending.Count > 0)
            {
                try
                {
                    foreach (var line in pending)
                    {
                        // Rotation is checked before each line, so a file can pass MaxBytes by at
                        // most one line.
                        if (file == null || size > MaxBytes)
                        {
                            Close(ref file);
                            file = Open(path);
                            openedPath = path;
                            // Appending starts from the file's existing length, so the size test
                            // includes earlier runs.
                            size = file.BaseStream.Length;
                        }
                        file.WriteLine(line);
                        // Counts the line's UTF-8 bytes plus the newline.
                        size += Encoding.UTF8.GetByteCount(line) + Environment.NewLine.Length;
                    }
                    file?.Flush();
                }
                catch
                {
                    // On any write failure the writer is dropped and reopened for the next batch.
                    // This batch is still counted as written, so Flush does not hang.
                    Close(ref file);
                    openedPath = null;
                }
            }
            Interlocked.Add(ref written, pending.Count);
        }
    }

    private static StreamWriter Open(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var info = new FileInfo(path);
        // Only a file already over MaxBytes is moved to .1. If the move fails, appending continues
        // on the large file.
        if (info.Exists && info.Length > MaxBytes)
        {
            try { File.Move(path, path + ".1", overwrite: true); } catch { }
        }
        // Shared read+write so readers can open the file while it is being appended.
        return new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write,
            FileShare.ReadWrite | FileShare.Delete));
    }

    private static void Close(ref StreamWriter? file)
    {
        try { file?.Dispose(); } catch { }
        file = null;
    }

    public static void Info(string message)
    {
        Write(message, null);
    }

    public static void Good(string message)
    {
        Write(message, ConsoleColor.Green);
    }

    public static void Warn(string message)
    {
        Write("WARNING  " + message, ConsoleColor.Yellow);
    }

    public static void Error(string message)
    {
        Write("ERROR    " + message, ConsoleColor.Red);
    }

    /// <summary>
    /// Test seam: when set, every printed line is offered to it, before anything
    /// else is done with the line.
    /// </summary>
    internal static Action<string>? Tap { get; set; }

    private static void Write(string message, ConsoleColor? color)
    {
        // Tests see the bare message without the time stamp, even when Quiet is set.
        Tap?.Invoke(message);
        if (Quiet) return;
        // Milliseconds matter: a lost session and one restored 40 ms later must not
        // read as the same instant.
        var line = $"{DateTime.Now:HH:mm:ss.fff}  {message}";
        // The file copy is queued before the console copy, so a line skipped by a full console
        // queue still reaches the file.
        if (ConsoleInBackground)
        {
            lock (Gate)
            {
                ToFile(line);
                ToConsole(line, color);
            }
        }
        else
            lock (Gate)
            {
                if (color != null) Console.ForegroundColor = color.Value;
                Console.WriteLine(line);
                if (color != null) Console.ResetColor();
                ToFile(line);
            }
    }
}
