namespace SolviVel;

/// <summary>
/// The bridge's entry point: a command flag runs that command and exits with its code.
/// </summary>
public static class Program
{
    /// <summary>The flags UpdateCommands.RunAsync decides by; --update installs what the window's UPDATE asks for.</summary>
    private static readonly string[] UpdateFlags =
    {
        "--release-key-new", "--release-key-backup", "--release-key-restore", "--release-sign",
        "--release-public-key", "--verify-release", "--check-update", "--update", "--rollback",
    };

    public static async Task<int> Main(string[] args)
    {
        if (LicenseCommands.Handles(args)) return LicenseCommands.Run(args);
        if (args.Any(UpdateFlags.Contains)) return await UpdateCommands.RunAsync(args);
        Console.WriteLine("Unknown command: " + string.Join(" ", args));
        return 2;
    }

    /// <summary>
    /// The token after the flag: null when the flag is absent, last, or directly followed by another
    /// "--" token, so a flag never swallows the next flag as its value.
    /// </summary>
    public static string? ArgValue(string[] args, string flag)
    {
        var i = Array.IndexOf(args, flag);
        return i >= 0 && i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[i + 1] : null;
    }
}
