namespace SolviVel;

/// <summary>version.json: what a release is, and the package it ships.</summary>
public sealed class UpdateManifest
{
    /// <summary>
    /// Check accepts 1 to 1,000,000,000.
    /// </summary>
    public long PackageBytes { get; set; }

    /// <summary>The notes, split on '|'.</summary>
    public string[] NoteLines() =>
        Notes.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>"" when the manifest is sound, otherwise what is wrong with it.</summary>
    public string Check()
    {
        // Rules are checked in order and only the first failure is returned.
        if (Product != "Quataro") return "it is not a Quataro version file";
        if (!Updater.IsVersion(Version)) return "\"" + Version + "\" is not a version number";
        if (!Updater.IsVersion(Minimum)) return "\"" + Minimum + "\" is not a version number";
        // Version 1.4.2 must ship "Quataro-1.4.2.zip".
        if (Package != "Quataro-" + Version + ".zip")
            return "the package name \"" + Package + "\" does not match the version";
        // 64 hex digits, in either case, the length of a SHA-256 hash.
        if (PackageSha256.Length != 64 || !PackageSha256.All(Uri.IsHexDigit)) return "the package hash is missing";
        if (PackageBytes <= 0 || PackageBytes > 1_000_000_000) return "the package size is missing";
        return "";
    }

    public string Product { get; set; } = "";
    public string Version { get; set; } = "";
    public string Minimum { get; set; } = "0.0.0";
    public string Notes { get; set; } = "";
    public string Package { get; set; } = "";
    public string PackageSha256 { get; set; } = "";
    public string Published { get; set; } = "";
}
