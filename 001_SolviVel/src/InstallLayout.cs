namespace SolviVel;

/// <summary>Where the bridge, its versions and downloads, and the NinjaTrader add-on live on disk.</summary>
public sealed class InstallLayout
{
    /// <summary>
    /// Each version lives in app\&lt;version&gt;; current.txt and previous.txt hold version
    /// strings.
    /// </summary>
    public string AppDir => Path.Combine(Home, "app");
    public string CurrentFile => Path.Combine(AppDir, "current.txt");
    public string PreviousFile => Path.Combine(AppDir, "previous.txt");
    public string Downloads => Path.Combine(Home, "downloads");
    public string ConfigPath => Path.Combine(Home, "bridge.json");

    public string VersionDir(string version) => Path.Combine(AppDir, version);

    public string AddonDll => Path.Combine(NtDir, "bin", "Custom", "Quataro.dll");
    public string AddonSourceDir => Path.Combine(NtDir, "bin", "Custom", "AddOns");
    public string AddonBackupDir => Path.Combine(NtDir, "Quataro", "backup");

    /// <summary>True when the add-on is installed as sources rather than as the dll.</summary>
    public bool SourceInstall => File.Exists(Path.Combine(AddonSourceDir, "Quataro.Engine.cs"));

    public string? Current() => ReadVersion(CurrentFile);
    public string? Previous() => ReadVersion(PreviousFile);

    static string? ReadVersion(string file)
    {
        try
        {
            // Missing, unreadable or non-version contents give null; this never throws.
            var text = File.Exists(file) ? File.ReadAllText(file).Trim() : "";
            return Updater.IsVersion(text) ? text : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Defaults to LocalApplicationData\Quataro and Documents\NinjaTrader 8.
    /// </summary>
    public static InstallLayout Default(string? home = null, string? ntDir = null) => new()
    {
        Home = home ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quataro"),
        NtDir = ntDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NinjaTrader 8"),
    };

    /// <summary>True when baseDirectory lies inside AppDir.</summary>
    public bool RunsFromHere(string baseDirectory) =>
        Path.GetFullPath(baseDirectory).StartsWith(Path.GetFullPath(AppDir) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>bridge.json under Home for an installed bridge, otherwise beside the executable.</summary>
    public static string DefaultConfigPath()
    {
        var layout = Default();
        return layout.RunsFromHere(AppContext.BaseDirectory)
            ? layout.ConfigPath
            : Path.Combine(AppContext.BaseDirectory, "bridge.json");
    }

    /// <summary>
    /// Both are empty unless set; Default fills them.
    /// </summary>
    public string Home { get; init; } = "";
    public string NtDir { get; init; } = "";
}
