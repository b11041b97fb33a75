using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace SolviVel;

/// <summary>The answer to asking the update server whether something is new.</summary>
public sealed record UpdateCheck(
    string Error,
    UpdateManifest? Manifest,
    bool Available,
    bool Must)
{
    /// <summary>
    /// A failed check carries no manifest and reports neither an update nor a required one, so a
    /// caller cannot act on it by mistake.
    /// </summary>
    public static UpdateCheck Failed(string error) => new(error, null, false, false);
}

/// <summary>
/// Updater = the Bridge's half of self-updates: ask, verify, download, unpack, swap.
/// Quataro checks its server's signed version file for a newer Quataro and installs it
/// next to the running one. A file of the running Bridge cannot be replaced while it runs,
/// so a new version goes into its own folder and is used from the next start.
/// Everything that can be a plain, testable function is a function.
/// </summary>
public sealed class Updater
{
    /// <summary>Where the version files are published. Override only for tests.</summary>
    public const string DefaultBaseUrl = "https://updates.example/files/quataro/";

    /// <summary>
    /// The key every Quataro install built from these sources trusts. This public half is meant
    /// to be published: its whole worth is matching a private key, which never leaves the PC that holds it.
    /// </summary>
    // ---- BEGIN QUATARO RELEASE PUBLIC KEY ----
    public const string ReleasePublicKey = "<RSAKeyValue><Modulus>vnkVvGk7cLN+8c9EKzIYmg4k7XdhM0tZI/oic78TlLxAFOwdTKVarEpY2LCKFLZEh6Q8Eps+k05/8nWx0Cxr7ffI2OtIB7djvpUNqTwlXyaqOnrOhsTeUOcxyppILxWi8rOn1mC2rzMf3azT5nToaMz0onf2DfSh+GowebvJOERrrQJBl2G1a1oiMosbLrYx0+rAhh3YEYqFhh7t3CkPuSwl3mWe4DyJG3cts/URqjSDo+AeXOU4WLFeWA2vEj+1k9NzE4CulQ7ziW4/v4krgwNNDr5RsR8wRXWRwV/wYITVM06NUqlgaZP1rRIvOeMIeLm6ua+Of28BPlpB/NA0H34Z/qylVtUxdM1xWttKEpPSHCKhPGgQGBsEsTlP/A01vGQAXft2CzvrDkMfvHc1uDAsEZ/+bHCO4F5lcVIq9riQiwotiWn+AkREvgmTjVF8y0YLyZG0Bepz0OaUNWVMSX70xdLbb6o7HyvNh99efG0iznMjcalDVqzHneGZodQJ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    // ---- END QUATARO RELEASE PUBLIC KEY ----

    private readonly HttpClient http;

    public Updater(string? baseUrl = null, string? publicKeyXml = null, HttpClient? http = null)
    {
        BaseUrl = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.TrimEnd('/') + "/";
        PublicKeyXml = publicKeyXml ?? ReleasePublicKey;
        // The 10-minute limit is for the package download. The version check sets its own shorter
        // limit.
        this.http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // The User-Agent is set only on a client made here. A client passed in is not modified.
        if (http == null) this.http.DefaultRequestHeaders.UserAgent.ParseAdd($"Quataro/{RunningVersion}");
    }

    private readonly string BaseUrl;
    private readonly string PublicKeyXml;

    /// <summary>This build's version (the stamped InformationalVersion, e.g. 0.9.2).</summary>
    public static string RunningVersion
    {
        get
        {
            var info = typeof(Updater).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";
            // An informational version may carry "+metadata". For example, "0.9.2+abc" becomes
            // "0.9.2". Without the attribute it is "0.0.0", so any higher published version counts
            // as new.
            int plus = info.IndexOf('+');
            return plus < 0 ? info : info[..plus];             // drop everything after '+'
        }
    }

    /// <summary>Whether text has the shape of a version number (digits and dots, small parts).</summary>
    public static bool IsVersion(string v) =>
        v.Length > 0 && v.Length <= 20 &&
        v.Split('.') is var parts && parts.Length >= 2 && parts.Length <= 4 &&
        parts.All(p => p.Length > 0 && p.Length <= 5 && p.All(char.IsAsciiDigit));

    /// <summary>Numeric comparison "1.2.10" vs "1.2.9" (missing or unreadable parts count as 0).</summary>
    public static int Compare(string a, string b)
    {
        // NumberStyles.None rejects signs and spaces. Such parts, and parts beyond int range, read
        // as 0, so "1.2.x" equals "1.2.0". IsVersion allows at most 5 digits per part, which
        // always fits an int.
        int[] x = a.Split('.').Select(s => int.TryParse(s, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : 0).ToArray();
        int[] y = b.Split('.').Select(s => int.TryParse(s, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : 0).ToArray();
        // Missing parts count as 0, so "1.2" equals "1.2.0". For "1.2.10" vs "1.2.9" the third
        // part decides: 10 - 9 gives 1.
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int d = (i < x.Length ? x[i] : 0) - (i < y.Length ? y[i] : 0);
            if (d != 0) return Math.Sign(d);
        }
        return 0;
    }

    /// <summary>
    /// Read the signed version file and compare with the running version. Does not throw on
    /// network, signature or file errors: it says so instead.
    /// </summary>
    public async Task<UpdateCheck> CheckAsync(string current, CancellationToken ct)
    {
        // With no key nothing can be verified, so it stops before any request.
        if (PublicKeyXml.Length == 0)
            return UpdateCheck.Failed("updates are not set up in this build (no release key)");
        try
        {
            // Linked, so the caller's token still cancels. The 15 seconds cover both requests
            // together.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            byte[] json = await http.GetByteArrayAsync(BaseUrl + "version.json", timeout.Token);
            string sigB64 = (await http.GetStringAsync(BaseUrl + "version.sig", timeout.Token)).Trim();
            // The signature covers the exact bytes downloaded. It is checked before parsing, so
            // unsigned JSON is never deserialized.
            if (!ReleaseKey.Verify(json, sigB64, PublicKeyXml))
                return UpdateCheck.Failed("the version file is not signed with Quataro's release key - ignored");
            var m = JsonSerializer.Deserialize<UpdateManifest>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (m == null) return UpdateCheck.Failed("the version file is empty");
            // An empty string means the manifest is usable; anything else is the reason it is not.
            string problem = m.Check();
            if (problem.Length > 0) return UpdateCheck.Failed($"the version file is not usable: {problem}");
            // Example: running 0.9.2 with Version 0.9.5 and Minimum 0.9.3 gives Available and Must
            // both true.
            return new UpdateCheck(
                Error: "",
                Manifest: m,
                Available: Compare(current, m.Version) < 0,
                Must: Compare(current, m.Minimum) < 0);
        }
        catch (Exception x) when (x is HttpRequestException or TaskCanceledException or IOException
                                      or JsonException or FormatException or CryptographicException)
        {
            // A timeout, and the caller's own cancellation, arrive as TaskCanceledException and
            // end here as a failed check. Other exception types propagate.
            return UpdateCheck.Failed($"the update server could not be read: {x.Message}");
        }
    }

    /// <summary>
    /// Download, verify and unpack a version in the background. Never replaces the running
    /// files. Returns "" on success or the reason it did not.
    /// </summary>
    public async Task<string> InstallAsync(
        UpdateManifest m, InstallLayout layout,
        Action<long, long>? progress, Action<string> note, CancellationToken ct)
    {
        // Checked again because any manifest can be passed here.
        string problem = m.Check();
        if (problem.Length > 0) return problem;
        string target = layout.VersionDir(m.Version);
        // A shortcut only when this version is in use and its Bridge file is still there.
        if (layout.Current() == m.Version && File.Exists(Path.Combine(target, "bridge", "SolviVel.dll")))
        {
            note($"Quataro {m.Version} is already installed.");
            return "";                                       // nothing to do
        }
        Directory.CreateDirectory(layout.Downloads);
        Directory.CreateDirectory(layout.AppDir);
        string zip = Path.Combine(layout.Downloads, m.Package);
        // Bytes land in ".part" and take the package name only after size and hash match.
        string part = zip + ".part";
        string staging = target + ".staging";

        try
        {
            long done = 0;
            // Streams the body instead of buffering it. Only the caller's token and the client
            // timeout limit it.
            using (var resp = await http.GetAsync(BaseUrl + m.Package, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                await using var from = await resp.Content.ReadAsStreamAsync(ct);
                await using var to = File.Create(part);
                var buffer = new byte[81920];
                int read;
                while ((read = await from.ReadAsync(buffer, ct)) > 0)
                {
                    done += read;
                    // Checked before writing, so the file on disk never exceeds the signed size.
                    if (done > m.PackageBytes)               // never downloads more than the signed size
                        throw new InvalidDataException("the download is larger than the signed size");
                    await to.WriteAsync(buffer.AsMemory(0, read), ct);
                    // The total is the signed size, not the server's Content-Length.
                    progress?.Invoke(done, m.PackageBytes);
                }
            }
            string packageProblem = PackageProblem(part, m);
            if (packageProblem.Length > 0)
            {
                File.Delete(part);
                return $"{packageProblem}. Nothing was installed.";
            }

            // Replaces a verified copy left by an earlier attempt.
            File.Move(part, zip, overwrite: true);
            // ExtractToDirectory throws on files that already exist, so leftovers from an
            // interrupted run are removed.
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            ZipFile.ExtractToDirectory(zip, staging);        // flat zip: bridge\, ninjatrader\, VERSION.txt at top
            string contentsProblem = ContentsProblem(staging, m.Version);
            if (contentsProblem.Length > 0)
            {
                Directory.Delete(staging, true);
                File.Delete(zip);
                return $"{contentsProblem}. Nothing was installed.";
            }

            if (Directory.Exists(target))                   // a folder left by an interrupted install
            {
                // The folder of the version in use is never deleted here.
                if (layout.Current() == m.Version)
                    return $"Quataro {m.Version} is the version in use but its folder is incomplete; " +
                           "reinstall with Install-Quataro.";
                Directory.Delete(target, true);
            }
            // Staging and target share a parent, so this is a rename.
            Directory.Move(staging, target);
            note($"Quataro {m.Version} unpacked to {target}.");
            // If SwapAddon throws, the catch below runs and the pointer files are not written.
            note(SwapAddon(layout, Path.Combine(target, "ninjatrader", "Quataro.dll"), m.Version));

            // Previous changes only when switching versions, so reinstalling the same version
            // keeps the rollback target. Current is written last.
            string? wasCurrent = layout.Current();
            if (wasCurrent != null && wasCurrent != m.Version)
                WriteAtomic(layout.PreviousFile, wasCurrent);
            WriteAtomic(layout.CurrentFile, m.Version);
            try { File.Delete(zip); } catch { }              // a good install: the downloaded copy has done its job
            // Runs after the pointers are updated, so the new version and the one before it are
            // both kept.
            Prune(layout);
            return "";
        }
        catch (Exception x) when (x is not OperationCanceledException)
        {
            // Each clean-up step is best effort and independent of the others.
            try { if (File.Exists(part)) File.Delete(part); } catch { }
            try { if (File.Exists(zip)) File.Delete(zip); } catch { }
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
            return $"the update could not be installed: {x.Message}";
        }
    }

    /// <summary>Size and hash of the downloaded file against the signed manifest.</summary>
    private static string PackageProblem(string file, UpdateManifest m)
    {
        // Size is checked first because it is cheap. It also gives a clearer message than a hash
        // mismatch.
        long size = new FileInfo(file).Length;
        if (size != m.PackageBytes)
            return $"the download has {size} bytes, not the {m.PackageBytes} the signed version file names";
        using var stream = File.OpenRead(file);
        // ToHexString gives upper case, so the manifest may use either case.
        string sha = Convert.ToHexString(SHA256.HashData(stream));
        return string.Equals(sha, m.PackageSha256, StringComparison.OrdinalIgnoreCase)
            ? "" : "the download does not match the signed hash";
    }

    /// <summary>The unpacked copy: names this version and carries both parts, at least.</summary>
    private static string ContentsProblem(string dir, string version)
    {
        string ver = Path.Combine(dir, "VERSION.txt");
        // Trim allows a trailing newline. The match is exact text, so "0.9.02" does not match
        // "0.9.2" even though Compare calls them equal.
        if (!File.Exists(ver) || File.ReadAllText(ver).Trim() != version)
            return $"the package does not say it is version {version}";
        string[] needed = [Path.Combine("bridge", "SolviVel.dll"),
                           Path.Combine("ninjatrader", "Quataro.dll")];
        foreach (string r in needed)
            if (!File.Exists(Path.Combine(dir, r))) return $"the package has no {r}";
        return "";
    }

    /// <summary>
    /// Put the new add-on in place of the old one, which is moved aside into the backup folder
    /// (a loaded file can be moved but not overwritten). The new add-on is used from
    /// NinjaTrader's next start. A source install is left untouched.
    /// </summary>
    private static string SwapAddon(InstallLayout layout, string newDll, string version)
    {
        if (layout.SourceInstall)
            return "NinjaTrader runs Quataro from its source files on this PC: its add-on was left as it is " +
                   "(update those files yourself).";
        // newDll is target\ninjatrader\Quataro.dll, so two GetDirectoryName calls give the
        // version folder.
        if (!File.Exists(layout.AddonDll))
            return "Quataro is not imported into NinjaTrader yet: in NinjaTrader, Tools > Import > NinjaScript Add-On, " +
                   $"and pick {Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(newDll))!, "ninjatrader", "Quataro-NinjaTrader.zip")}.";
        Directory.CreateDirectory(layout.AddonBackupDir);
        string back = UniqueAside(layout.AddonBackupDir, $"Quataro-before-{version}");
        // The new file is first copied beside the add-on, so the final step is a move within one
        // folder.
        string copy = layout.AddonDll + ".new";
        File.Copy(newDll, copy, overwrite: true);
        File.Move(layout.AddonDll, back);
        try
        {
            File.Move(copy, layout.AddonDll);
        }
        catch
        {
            // Puts the old add-on back (best effort), then rethrows the original error.
            try { File.Move(back, layout.AddonDll); } catch { }
            try { File.Delete(copy); } catch { }
            throw;
        }
        return $"NinjaTrader's add-on is in place for its next start (the old one is kept in {layout.AddonBackupDir}).";
    }

    /// <summary>A path in dir that is free: prefix-stamp.dll, then prefix-stamp-2.dll, ...</summary>
    internal static string UniqueAside(string dir, string prefix)
    {
        // A millisecond UTC stamp. A counter starting at 2 separates names made in the same
        // millisecond.
        string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture);
        string first = Path.Combine(dir, $"{prefix}-{stamp}.dll");
        int n = 2;
        while (File.Exists(first)) first = Path.Combine(dir, $"{prefix}-{stamp}-{n++}.dll");
        return first;
    }

    /// <summary>
    /// Flip back to the folder this install used before the newest update (the add-on first).
    /// Nothing is downloaded or checked: the old folder is still there on disk. "" or what went wrong.
    /// </summary>
    public static string Rollback(InstallLayout layout, Action<string> note)
    {
        string? cur = layout.Current();
        string? prev = layout.Previous();
        // Only a previous version whose Bridge file is still on disk qualifies.
        if (prev == null || !File.Exists(Path.Combine(layout.VersionDir(prev), "bridge", "SolviVel.dll")))
            return "there is no earlier version to go back to";
        try
        {
            // the add-on goes back too (matching Bridge and GUI)
            if (!layout.SourceInstall && File.Exists(layout.AddonDll) && Directory.Exists(layout.AddonBackupDir))
            {
                // Fallback source: the backup with the newest write time, which a move keeps from
                // the file itself.
                var old = new DirectoryInfo(layout.AddonBackupDir)
                    .GetFiles("Quataro-before-*.dll").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
                string oldAddon = Path.Combine(layout.VersionDir(prev), "ninjatrader", "Quataro.dll");
                // The add-on from the previous version's own folder is preferred over a backup.
                string? source = File.Exists(oldAddon) ? oldAddon : old?.FullName;
                if (source != null)
                {
                    string back = UniqueAside(layout.AddonBackupDir, $"Quataro-rolledback-{cur}");
                    string copy = layout.AddonDll + ".new";
                    File.Copy(source, copy, overwrite: true);
                    File.Move(layout.AddonDll, back);
                    File.Move(copy, layout.AddonDll);
                    note($"NinjaTrader's add-on goes back to {prev} at its next start.");
                }
            }
            // The pointers are swapped, so a second rollback returns to the newer version.
            WriteAtomic(layout.CurrentFile, prev);
            if (cur != null) WriteAtomic(layout.PreviousFile, cur);
            note($"Quataro {prev} is the version in use again (the bridge from its next start).");
            return "";
        }
        catch (Exception x)
        {
            return $"could not go back: {x.Message}";
        }
    }

    /// <summary>
    /// Keep the version in use and the one before on disk, delete older full copies
    /// - but never ones whose Bridge file another process still has open.
    /// </summary>
    private static void Prune(InstallLayout layout)
    {
        string[] keep = [layout.Current() ?? "", layout.Previous() ?? ""];
        foreach (string dir in Directory.GetDirectories(layout.AppDir))
        {
            string name = Path.GetFileName(dir);
            // Folders not named like a version are never touched.
            if (!IsVersion(name) || keep.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
            // A folder whose Bridge is still running is left for a later prune.
            if (InUse(Path.Combine(dir, "bridge", "SolviVel.dll"))) continue;
            try { Directory.Delete(dir, true); } catch { }    // still has files open: next time
        }
    }

    /// <summary>True if some process has the file open (a running Bridge).</summary>
    internal static bool InUse(string file)
    {
        if (!File.Exists(file)) return false;
        try
        {
            // An exclusive open fails if any other handle is open. A denied open also counts as in
            // use; a missing file does not.
            using var _ = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }

    /// <summary>Write text next to the file and move it over at once - never a half-written pointer.</summary>
    internal static void WriteAtomic(string file, string text)
    {
        string tmp = file + ".tmp";
        File.WriteAllText(tmp, text);
        // A crash leaves either the old pointer or a stray ".tmp", never a partly written pointer.
        File.Move(tmp, file, overwrite: true);               // same folder: one atomic swap
    }
}
