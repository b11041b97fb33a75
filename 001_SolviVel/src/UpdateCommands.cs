/*
 * Runs the release and update command line. The first key or signing flag found decides the
 * action; otherwise the arguments lead to a rollback, or to an update check against --url
 * followed, unless only --check-update was asked for, by an install into the layout from --home
 * and --nt-dir. Update results go out as single lines starting "installed", "failed", "note",
 * "progress", "rolledback" or "update". RunAsync returns 0 on success, 1 on failure and 2 when a
 * needed companion flag is missing. AnnounceAsync is the quiet form for a running bridge and
 * writes to the log instead.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolviVel;

/// <summary>
/// The command-line side of releases and updates: release key handling, signing, verifying a release
/// folder, and checking, installing or rolling back an update. Output is one line per event.
/// </summary>
public static class UpdateCommands
{
    /// <summary>
    /// When this variable is set, its value is the passphrase, no prompt appears, and BackupKey
    /// skips its second entry.
    /// </summary>
    const string PassphraseVariable = "QUATARO_RELEASE_PASSPHRASE";

    /// <summary>
    /// The key VerifyRelease uses when no --key-file is given.
    /// </summary>
    const string BuiltInPublicKey = "<RSAKeyValue><Modulus>vnkVvGk7cLN+8c9EKzIYmg4k7XdhM0tZI/oic78TlLxAFOwdTKVarEpY2LCKFLZEh6Q8Eps+k05/8nWx0Cxr7ffI2OtIB7djvpUNqTwlXyaqOnrOhsTeUOcxyppILxWi8rOn1mC2rzMf3azT5nToaMz0onf2DfSh+GowebvJOERrrQJBl2G1a1oiMosbLrYx0+rAhh3YEYqFhh7t3CkPuSwl3mWe4DyJG3cts/URqjSDo+AeXOU4WLFeWA2vEj+1k9NzE4CulQ7ziW4/v4krgwNNDr5RsR8wRXWRwV/wYITVM06NUqlgaZP1rRIvOeMIeLm6ua+Of28BPlpB/NA0H34Z/qylVtUxdM1xWttKEpPSHCKhPGgQGBsEsTlP/A01vGQAXft2CzvrDkMfvHc1uDAsEZ/+bHCO4F5lcVIq9riQiwotiWn+AkREvgmTjVF8y0YLyZG0Bepz0OaUNWVMSX70xdLbb6o7HyvNh99efG0iznMjcalDVqzHneGZodQJ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    public static async Task<int> RunAsync(string[] args)
    {
        // UTF-8 without a byte order mark, so the first output line starts with plain text.
        Console.OutputEncoding = new UTF8Encoding(false);
        try
        {
            // The flags are tested in this order and the first one present wins, so with both
            // --release-key-new and --release-sign only the key is made.
            var newKey = Program.ArgValue(args, "--release-key-new");
            if (newKey != null) return NewKey(newKey, Program.ArgValue(args, "--source"));

            var backupKey = Program.ArgValue(args, "--release-key-backup");
            if (backupKey != null) return BackupKey(backupKey, Program.ArgValue(args, "--to"));

            var restoreKey = Program.ArgValue(args, "--release-key-restore");
            if (restoreKey != null)
                return RestoreKey(restoreKey, Program.ArgValue(args, "--to"), Program.ArgValue(args, "--source"));

            var signFile = Program.ArgValue(args, "--release-sign");
            if (signFile != null)
                return SignFile(signFile, Program.ArgValue(args, "--key"), Program.ArgValue(args, "--out"));

            var publicKeyOf = Program.ArgValue(args, "--release-public-key");
            if (publicKeyOf != null)
            {
                var publicKey = ReleaseKey.PublicKeyOf(publicKeyOf);
                Console.WriteLine(publicKey);
                Console.WriteLine("fingerprint " + ReleaseKey.Fingerprint(publicKey));
                return 0;
            }

            var verifyFolder = Program.ArgValue(args, "--verify-release");
            if (verifyFolder != null) return VerifyRelease(verifyFolder, PublicKey(args));

            var updater = new Updater(Program.ArgValue(args, "--url"), PublicKey(args), null);
            var layout = InstallLayout.Default(Program.ArgValue(args, "--home"), Program.ArgValue(args, "--nt-dir"));
            // --current lets the check run as if another version were running.
            var current = Program.ArgValue(args, "--current") ?? Updater.RunningVersion;

            if (args.Contains("--rollback"))
            {
                var rollbackError = Updater.Rollback(layout, note => Line("note " + note));
                // On success the version now in current.txt is printed, or "?" when it cannot be
                // read.
                Line(rollbackError.Length == 0 ? "rolledback " + (layout.Current() ?? "?") : "failed " + rollbackError);
                return rollbackError.Length == 0 ? 0 : 1;
            }

            // One token covers both the check and the install, so together they get at most 15
            // minutes.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(15));
            var check = await updater.CheckAsync(current, cts.Token);

            // Reports must, available or none and stops; only a missing manifest gives exit code
            // 1.
            if (args.Contains("--check-update"))
            {
                if (check.Manifest == null) Line("update error " + check.Error);
                else Line($"update {(check.Must ? "must" : check.Available ? "available" : "none")} "
                          + $"{check.Manifest.Version} {check.Manifest.Notes}");
                return check.Manifest == null ? 1 : 0;
            }

            if (check.Manifest == null)
            {
                Line("failed " + check.Error);
                return 1;
            }

            // Install is skipped only when the installed version is at least the manifest's. If
            // current.txt is missing or older, it installs even though the running version is up
            // to date.
            if (!check.Available)
            {
                var installed = layout.Current();
                if (installed != null && Updater.Compare(installed, check.Manifest.Version) >= 0)
                {
                    Line($"note Quataro {installed} is installed; {check.Manifest.Version} is the latest.");
                    Line("installed " + installed);
                    return 0;
                }
            }

            // -1 ensures the first progress call always prints.
            long lastShown = -1;
            var installError = await updater.InstallAsync(check.Manifest, layout, (done, total) =>
            {
                // Progress is bucketed into 51 steps, 0 to 50, and a line is printed only when the
                // step changes. With a total of 1000, done 19 gives step 0 and done 20 gives step
                // 1. When the total is 0, every call is step 0, so only the first one prints.
                var step = total > 0 ? done * 50 / total : 0;
                if (step == lastShown) return;
                lastShown = step;
                Line($"progress {done} {total}");
            }, note => Line("note " + note), cts.Token);

            Line(installError.Length == 0 ? "installed " + check.Manifest.Version : "failed " + installError);
            return installError.Length == 0 ? 0 : 1;
        }
        catch (Exception ex)
        {
            // Any exception, including a missing file, becomes one "failed" line and exit code 1.
            Line("failed " + ex.Message);
            return 1;
        }
    }

    /// <summary>A few seconds after start, logs whether a newer release is out. Never throws.</summary>
    public static async Task AnnounceAsync(string url, CancellationToken ct)
    {
        try
        {
            // Cancelling during the delay throws, and the empty catch swallows that.
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
            var check = await new Updater(url, null, null).CheckAsync(Updater.RunningVersion, ct);
            if (check.Manifest == null) return;
            // Must takes priority over available and is logged as an error rather than a warning.
            if (check.Must)
            {
                Log.Error($"Quataro {Updater.RunningVersion} must be updated: {check.Manifest.Version} is out. "
                          + "Open the Quataro window and press UPDATE.");
                return;
            }
            if (check.Available)
                Log.Warn($"Quataro {check.Manifest.Version} is out (this is {Updater.RunningVersion}). "
                         + "Open the Quataro window and press UPDATE.");
        }
        catch { }
    }

    /// <summary>The public key from --key-file: the file itself when it holds one, else the key derived from it.</summary>
    static string? PublicKey(string[] args)
    {
        var keyFile = Program.ArgValue(args, "--key-file");
        if (keyFile == null) return null;
        var text = File.ReadAllText(keyFile).Trim();
        // The text is used as is when it starts with "<RSAKeyValue>"; otherwise the path is passed
        // to ReleaseKey.PublicKeyOf to derive the public key.
        return text.StartsWith("<RSAKeyValue>", StringComparison.Ordinal) ? text : ReleaseKey.PublicKeyOf(keyFile);
    }

    static int NewKey(string keyFile, string? source)
    {
        var publicKey = ReleaseKey.Create(keyFile);
        Console.WriteLine("Release key made: " + keyFile);
        Console.WriteLine("It is protected by Windows for this user on this PC: it signs releases without a passphrase, and is useless anywhere else.");
        Console.WriteLine("Make its backup once (it needs a passphrase you choose), and keep that file somewhere safe:");
        Console.WriteLine("  tools\\backup-release-key.cmd");
        Console.WriteLine("Public key fingerprint: " + ReleaseKey.Fingerprint(publicKey));
        // With --source, the new public key is also written into the sources.
        if (source != null)
        {
            ReleaseKey.WriteIntoSources(source, publicKey);
            Console.WriteLine("The public key is now in SolviVel\\Updates.cs and NinjaTrader-AddOn\\Quataro.Engine.cs.");
        }
        return 0;
    }

    static int BackupKey(string keyFile, string? to)
    {
        if (to == null)
        {
            Console.WriteLine("--release-key-backup needs --to <backup file>");
            return 2;
        }
        var passphrase = Passphrase("Passphrase for the backup (at least 12 characters; typing is hidden): ");
        // The second entry is asked for only when the passphrase was typed, because a value from
        // the variable needs no confirming.
        if (Environment.GetEnvironmentVariable(PassphraseVariable) == null
            && passphrase != Secrets.ReadHidden("The same passphrase again: "))
        {
            Console.WriteLine("The two did not match. No backup was made.");
            return 2;
        }
        ReleaseKey.Backup(keyFile, to, passphrase);
        Console.WriteLine("Backup made: " + to);
        Console.WriteLine("Keep it somewhere safe (a USB stick, your cloud drive). Without it and its passphrase, a new PC cannot sign updates.");
        return 0;
    }

    static int RestoreKey(string backupFile, string? to, string? source)
    {
        if (to == null)
        {
            Console.WriteLine("--release-key-restore needs --to <key file>");
            return 2;
        }
        var publicKey = ReleaseKey.Restore(backupFile, to, Passphrase("Backup passphrase (typing is hidden): "));
        Console.WriteLine($"Release key restored for this Windows user on this PC: {to}  (fingerprint {ReleaseKey.Fingerprint(publicKey)})");
        if (source != null) ReleaseKey.WriteIntoSources(source, publicKey);
        return 0;
    }

    static int SignFile(string file, string? keyFile, string? outFile)
    {
        if (keyFile == null)
        {
            Console.WriteLine("--release-sign needs --key <keyfile>");
            return 2;
        }
        // A prompt appears only when the key file needs a passphrase; otherwise null is passed to
        // Sign.
        var passphrase = ReleaseKey.NeedsPassphrase(keyFile)
            ? Passphrase("Release key backup passphrase (typing is hidden): ")
            : null;
        var signature = ReleaseKey.Sign(File.ReadAllBytes(file), keyFile, passphrase);
        // Without --out, the extension is swapped, so "version.json" is signed to "version.sig".
        var signaturePath = outFile ?? Path.ChangeExtension(file, ".sig");
        File.WriteAllText(signaturePath, signature);
        Console.WriteLine("signed " + signaturePath);
        return 0;
    }

    /// <summary>Checks a release folder: version.sig against version.json, then the package's size and hash.</summary>
    static int VerifyRelease(string folder, string? publicKey)
    {
        var manifestBytes = File.ReadAllBytes(Path.Combine(folder, "version.json"));
        var signature = File.ReadAllText(Path.Combine(folder, "version.sig")).Trim();
        // A key from --key-file takes precedence over the built-in one.
        var key = publicKey ?? BuiltInPublicKey;
        if (key.Length == 0)
        {
            Console.WriteLine("FAIL this build has no release public key");
            return 1;
        }
        // The signature is checked over the raw bytes of version.json before they are parsed, so
        // the fields read after it are the ones that were signed.
        if (!ReleaseKey.Verify(manifestBytes, signature, key))
        {
            Console.WriteLine("FAIL version.sig does not verify with the public key built into Quataro");
            return 1;
        }

        var manifest = JsonSerializer.Deserialize<UpdateManifest>(manifestBytes,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // A file that deserializes to null counts as the problem "empty".
        var problem = manifest?.Check() ?? "empty";
        if (problem.Length > 0)
        {
            Console.WriteLine("FAIL " + problem);
            return 1;
        }

        // Check has already fixed this name to "Quataro-<version>.zip".
        var package = Path.Combine(folder, manifest!.Package);
        if (!File.Exists(package))
        {
            Console.WriteLine("FAIL no " + manifest.Package);
            return 1;
        }
        using (var stream = File.OpenRead(package))
        {
            // The hash is uppercase hex and is compared ignoring case. Both the size and the hash
            // must match.
            var hash = Convert.ToHexString(SHA256.HashData(stream));
            if (stream.Length != manifest.PackageBytes
                || !hash.Equals(manifest.PackageSha256, StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("FAIL the package does not match version.json");
                return 1;
            }
        }
        Console.WriteLine($"OK Quataro {manifest.Version}: signature, package size and hash all match (key {ReleaseKey.Fingerprint(key)})");
        return 0;
    }

    /// <summary>
    /// The environment variable wins over the prompt.
    /// </summary>
    static string Passphrase(string prompt) =>
        Environment.GetEnvironmentVariable(PassphraseVariable) ?? Secrets.ReadHidden(prompt);

    static void Line(string text)
    {
        // Carriage returns and line feeds become spaces so that each event stays on one line. The
        // flush sends each line out as soon as it is written.
        Console.WriteLine(text.Replace('\r', ' ').Replace('\n', ' '));
        Console.Out.Flush();
    }
}
