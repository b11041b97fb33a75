using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace SolviVel;

/// <summary>
/// The followers' passwords and the files that must stay the user's own. A password is found in
/// memory (typed in the Connections window this run), else in an environment variable named after
/// the follower; none is ever written into bridge.json.
/// </summary>
public static class Secrets
{
    /// <summary>Passwords held for this run, by EnvName; swapped out whole by the self-tests.</summary>
    public static ConcurrentDictionary<string, string> Memory { get; set; } = new(StringComparer.Ordinal);

    /// <summary>DPAPI blobs open only with these same bytes.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Quataro.Secrets.v1");

    /// <summary>The environment variable that holds a follower's password: QUATARO_PW_ and its name, letters and digits kept.</summary>
    public static string EnvName(string name) =>
        "QUATARO_PW_" + new string(name.Trim().ToUpperInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '_').ToArray());

    /// <summary>The follower's password, or "" when none is stored.</summary>
    public static string Get(string name) =>
        Memory.TryGetValue(EnvName(name), out var typed) ? typed : Environment.GetEnvironmentVariable(EnvName(name)) ?? "";

    public static bool Has(string name) => Get(name).Length > 0;

    /// <summary>A password typed for one check of the Connections window, waiting for that check to take it.</summary>
    public static void SetPending(string name, string checkId, string password) =>
        Memory[EnvName(name) + "__PENDING"] = checkId + "\n" + password;

    /// <summary>
    /// The password typed for this check, taken once; a password handed over in the environment
    /// (EnvName + "__PENDING") answers any check.
    /// </summary>
    public static string? TakePending(string name, string checkId)
    {
        var key = EnvName(name) + "__PENDING";
        if (Memory.TryGetValue(key, out var held) && held.StartsWith(checkId + "\n", StringComparison.Ordinal)
            && Memory.TryRemove(new KeyValuePair<string, string>(key, held)))
            return held[(checkId.Length + 1)..];
        return Environment.GetEnvironmentVariable(key);
    }

    /// <summary>Reads a line from the console without showing what is typed.</summary>
    public static string ReadHidden(string prompt)
    {
        Console.Write(prompt);
        if (Console.IsInputRedirected) return Console.ReadLine() ?? "";
        var typed = new StringBuilder();
        while (true)
        {
            var key = Console.ReadKey(true);
            if (key.Key == ConsoleKey.Enter) break;
            if (key.Key == ConsoleKey.Backspace) { if (typed.Length > 0) typed.Length--; }
            else if (!char.IsControl(key.KeyChar)) typed.Append(key.KeyChar);
        }
        Console.WriteLine();
        return typed.ToString();
    }

    /// <summary>
    /// Writes text that only this user may read back: Windows protects it for the user; elsewhere,
    /// where there is no such protection, it is written as it is, readable by the user alone.
    /// </summary>
    public static void WriteProtectedText(string path, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        if (OperatingSystem.IsWindows())
            bytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (dir != null) Directory.CreateDirectory(dir);
        // Written whole beside the file, then moved over it, so a reader never sees half a file.
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, bytes);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(temp, path, true);
    }

    /// <summary>The text WriteProtectedText wrote, or null when the file is missing or does not open for this user.</summary>
    public static string? ReadProtectedText(string path)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            if (OperatingSystem.IsWindows())
                bytes = ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }
}
