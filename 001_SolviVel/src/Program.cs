using SolviVel.Brokers;

namespace SolviVel;

/// <summary>
/// The bridge's entry point: a command flag runs that command and exits with its code; without one,
/// the bridge runs until NinjaTrader asks it to stop or Ctrl+C.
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
        if (args.Contains("--selftest")) return await SelfTest.Run() == 0 ? 0 : 1;
        if (args.Contains("--rithmic-standin")) return await SelfTestRithmic.StandInAsync();
        return await RunBridgeAsync(ArgValue(args, "--config") ?? InstallLayout.DefaultConfigPath());
    }

    /// <summary>
    /// The bridge: bridge.json's followers, the pipe to NinjaTrader's add-on, the copy engine and
    /// the squawk, joined as the self-tests join them.
    /// </summary>
    private static async Task<int> RunBridgeAsync(string configPath)
    {
        configPath = Path.GetFullPath(configPath);
        Log.FilePath = Path.Combine(Path.GetDirectoryName(configPath)!, "bridge.log");
        PipeLink.ConfigFile = configPath;
        // Rithmic logins refused in earlier runs are not sent again.
        RithmicSession.RefusedFile = Path.Combine(Path.GetDirectoryName(configPath)!, "refused-logins.bin");
        RithmicSession.LoadRefused();
        var config = BridgeConfig.Load(configPath);
        Log.Info($"Quataro bridge {Updater.RunningVersion}, settings {configPath}");

        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        var wire = new BridgeWire();
        var roster = new FollowerRoster(config, configPath, new RequestMeter(config.RequestWarnPerHour, null), wire, stop.Token);
        var squawk = new SquawkControl(config, line => wire.SendAsync(line, CancellationToken.None));
        var engine = new CopyEngine(config, () => roster.Followers, wire)
        {
            Roster = roster,
            Squawk = squawk,
            QuitRequested = _ => stop.Cancel(),
        };
        roster.Started += engine.OnFollowerStarted;
        var link = new PipeLink(config.PipeName, config.LeaderLinkTimeoutMs, engine);
        // Link and engine refer to each other, so the wire is given its link once both exist.
        wire.Link = link;
        var running = new List<Task>
        {
            engine.RunAsync(stop.Token), engine.RunParityAsync(stop.Token), link.RunAsync(stop.Token),
            UpdateCommands.AnnounceAsync(Updater.DefaultBaseUrl, stop.Token), SendStatusAsync(engine, wire, stop.Token),
        };
        roster.StartEnabled();
        try { await Task.Delay(Timeout.Infinite, stop.Token); } catch (OperationCanceledException) { }

        Log.Info("The bridge is stopping.");
        await roster.StopAllAsync();
        await squawk.QuitAsync();
        try { await Task.WhenAll(running).WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
        Log.Flush();
        return 0;
    }

    /// <summary>Each follower's f_status line to the add-on's window, once a second while it is linked.</summary>
    private static async Task SendStatusAsync(CopyEngine engine, BridgeWire wire, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                await Task.Delay(1000, ct);
                if (wire.IsUp)
                    foreach (var (_, json) in engine.StatusLines()) await wire.SendAsync(json, ct);
            }
        }
        catch (OperationCanceledException) { }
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
