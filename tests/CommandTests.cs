/*
 * Runs the built program's licence, release-signing, verification and update commands in child
 * processes through ProgramRun.Run. A passphrase reaches each command on stdin or in an
 * environment variable. Each test instance gets a fresh temp directory and a passphrase-protected
 * key backup from the constructor, and Dispose removes them. Release builds a signed release
 * folder that the verify tests tamper with. The update test serves that folder over loopback HTTP
 * to an install laid out on disk.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using static SolviVel.Tests.ProgramRun;

namespace SolviVel.Tests;

/// <summary>The licence, release and update commands, run as their users run them.</summary>
public class CommandTests : IDisposable
{
    const string Passphrase = "correct horse battery";
    readonly string dir = TempDir();
    readonly string key;

    public CommandTests()
    {
        key = Path.Combine(dir, "release-key.backup");
        // The key backup is the only signing key these tests use; its public half is what
        // --key-file and License.Check are given.
        WriteKeyBackup(key, Passphrase);
    }

    public void Dispose()
    {
        try { Directory.Delete(dir, true); } catch { }
    }

    [Fact]
    public void LicenceIsIssuedAndShown()
    {
        var lic = Path.Combine(dir, "pat.lic");
        // The passphrase is sent with a newline because the command reads it from stdin as a line.
        var issued = Run(Passphrase + "\n", null, "--license-new", "--licensee", "Pat Trader", "--key", key, "--out", lic);
        Assert.True(issued.Code == 0, issued.Output);
        Assert.Contains("licensee: Pat Trader", issued.Output);
        Assert.Contains("Pat Trader", File.ReadAllText(lic));

        // This build has no licence key built in: licensing is off, and the file is not read for a verdict.
        var shown = Run("", null, "--license-show", "--file", lic);
        Assert.True(shown.Code == 0, shown.Output);
        Assert.Contains("State:        Disabled", shown.Output);

        var machine = Run("", null, "--machine-id");
        Assert.Equal(0, machine.Code);
        // The command's output must match the in-process MachineId, so both compute the same id on
        // this machine.
        Assert.Equal(License.MachineId(), machine.Output.Trim());
    }

    [Fact]
    public void LicenceRules()
    {
        // A wrong passphrase issues nothing; a licence signed for one PC is refused on another.
        var lic = Path.Combine(dir, "m.lic");
        // Exit code 1 marks a refused passphrase, and the next assertion shows no partial licence
        // file is left behind.
        Assert.Equal(1, Run("not the passphrase\n", null, "--license-new", "--licensee", "Pat", "--key", key, "--out", lic).Code);
        Assert.False(File.Exists(lic));
        // --machine binds the licence to the id ABCD1234 instead of this PC's own id.
        Assert.Equal(0, Run(Passphrase + "\n", null, "--license-new", "--licensee", "Pat", "--key", key, "--machine", "ABCD1234", "--out", lic).Code);
        var pub = ReleaseKey.PublicKeyOf(key);
        Assert.Equal(LicenseState.Valid, License.Check(lic, pub, null, "ABCD1234").State);
        Assert.Equal(LicenseState.WrongMachine, License.Check(lic, pub, null, "ZZZZ9999").State);
        // With --licensee, --key and --out all missing, the code is 2, which tells it apart from
        // the 1 of a refused passphrase.
        Assert.Equal(2, Run("", null, "--license-new").Code);
    }

    [Fact]
    public void ArgValueTakesOnlyAValue()
    {
        string[] args = { "--license-key-new", "--source", "repo", "--out" };
        // In this argument list "--license-key-new" is followed by "--source", another option, so
        // it has no value. "--source" yields "repo". "--out" is last and has nothing after it, and
        // "--key" is absent; all three give null.
        Assert.Null(Program.ArgValue(args, "--license-key-new"));
        Assert.Equal("repo", Program.ArgValue(args, "--source"));
        Assert.Null(Program.ArgValue(args, "--out"));
        Assert.Null(Program.ArgValue(args, "--key"));
    }

    /// <summary>A release folder as the publisher makes it: the package, version.json, and version.sig signed with --release-sign.</summary>
    string Release(string version)
    {
        // The content is staged in its own directory and zipped into the release folder, so the
        // folder holds only the zip, version.json and version.sig.
        var folder = Path.Combine(dir, "release-" + version);
        var content = Path.Combine(dir, "content-" + version);
        Directory.CreateDirectory(Path.Combine(content, "bridge"));
        Directory.CreateDirectory(Path.Combine(content, "ninjatrader"));
        File.WriteAllText(Path.Combine(content, "VERSION.txt"), version);
        File.WriteAllText(Path.Combine(content, "bridge", "SolviVel.dll"), "bridge " + version);
        File.WriteAllText(Path.Combine(content, "ninjatrader", "Quataro.dll"), "add-on " + version);
        Directory.CreateDirectory(folder);
        var zip = Path.Combine(folder, $"Quataro-{version}.zip");
        ZipFile.CreateFromDirectory(content, zip);
        var bytes = File.ReadAllBytes(zip);
        // The hex SHA-256 and the byte length are taken from the zip bytes as written, so any
        // later change to the zip breaks the match.
        File.WriteAllText(Path.Combine(folder, "version.json"), JsonSerializer.Serialize(new
        {
            product = "Quataro", version, minimum = "0.0.0", notes = "test", package = $"Quataro-{version}.zip",
            packageSha256 = Convert.ToHexString(SHA256.HashData(bytes)), packageBytes = bytes.Length,
        }));
        // The passphrase goes through QUATARO_RELEASE_PASSPHRASE with empty stdin, which exercises
        // the environment path rather than the prompt.
        var signed = Run("", new() { ["QUATARO_RELEASE_PASSPHRASE"] = Passphrase }, "--release-sign",
            Path.Combine(folder, "version.json"), "--key", key, "--out", Path.Combine(folder, "version.sig"));
        Assert.True(signed.Code == 0, signed.Output);
        return folder;
    }

    [Fact]
    public void ReleaseIsSignedAndVerified()
    {
        var folder = Release("1.2.3");
        var pub = Run("", null, "--release-public-key", key);
        // The public key is printed as RSA XML, followed by a fingerprint line.
        Assert.StartsWith("<RSAKeyValue>", pub.Output);
        Assert.Contains("fingerprint ", pub.Output);
        var ok = Run("", null, "--verify-release", folder, "--key-file", key);
        Assert.True(ok.Code == 0, ok.Output);
        Assert.StartsWith("OK Quataro 1.2.3", ok.Output);
        // The built-in key did not sign it.
        Assert.Contains("FAIL version.sig", Run("", null, "--verify-release", folder).Output);
    }

    [Fact]
    public void ChangedReleaseFilesAreRefused()
    {
        var folder = Release("1.2.3");
        var zip = Path.Combine(folder, "Quataro-1.2.3.zip");
        var bytes = File.ReadAllBytes(zip);
        // Flipping one bit inside the zip leaves version.json and its signature intact, so the
        // only failure is the hash mismatch.
        bytes[10] ^= 1;
        File.WriteAllBytes(zip, bytes);
        var changedPackage = Run("", null, "--verify-release", folder, "--key-file", key);
        Assert.Equal((1, "FAIL the package does not match version.json"), (changedPackage.Code, changedPackage.Output.Trim()));

        // One appended space changes the signed bytes of version.json, so the signature check
        // fails.
        File.AppendAllText(Path.Combine(folder, "version.json"), " ");
        Assert.StartsWith("FAIL version.sig does not verify", Run("", null, "--verify-release", folder, "--key-file", key).Output);
    }

    [Fact]
    public async Task UpdateIsCheckedInstalledAndRolledBack()
    {
        var folder = Release("1.2.3");
        using var server = new HttpListener();
        var port = FreePort();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // A small file server that answers each request with the release file named by the last
        // path segment, or 404 when there is none.
        var serving = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                HttpListenerContext c;
                // GetContextAsync throws once the listener is stopped, and that ends the loop.
                try { c = await server.GetContextAsync(); } catch { return; }
                // GetFileName drops any directory part, so only files directly in the release
                // folder are served.
                var file = Path.Combine(folder, Path.GetFileName(c.Request.Url!.AbsolutePath));
                c.Response.StatusCode = File.Exists(file) ? 200 : 404;
                if (File.Exists(file)) await c.Response.OutputStream.WriteAsync(File.ReadAllBytes(file));
                c.Response.Close();
            }
        });
        // An install of 1.0.0 is in use; the update server offers 1.2.3.
        var home = Path.Combine(dir, "home");
        // The install layout is app/<version>/ plus app/current.txt naming the active version;
        // update and rollback both change that file.
        Directory.CreateDirectory(Path.Combine(home, "app", "1.0.0", "bridge"));
        File.WriteAllText(Path.Combine(home, "app", "1.0.0", "bridge", "SolviVel.dll"), "bridge 1.0.0");
        File.WriteAllText(Path.Combine(home, "app", "current.txt"), "1.0.0");
        string[] common = { "--url", $"http://127.0.0.1:{port}/", "--home", home, "--nt-dir", Path.Combine(dir, "nt"),
            "--current", "1.0.0", "--key-file", key };

        var check = Run("", null, ["--check-update", .. common]);
        // The output carries the offered version and the notes field from version.json.
        Assert.Equal((0, "update available 1.2.3 test"), (check.Code, check.Output.Trim()));

        var install = Run("", null, ["--update", .. common]);
        Assert.True(install.Code == 0, install.Output);
        Assert.EndsWith("installed 1.2.3", install.Output.Trim());
        Assert.Equal("1.2.3", File.ReadAllText(Path.Combine(home, "app", "current.txt")));
        Assert.True(File.Exists(Path.Combine(home, "app", "1.2.3", "bridge", "SolviVel.dll")));

        var back = Run("", null, ["--rollback", .. common]);
        Assert.True(back.Code == 0, back.Output);
        Assert.EndsWith("rolledback 1.0.0", back.Output.Trim());
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(home, "app", "current.txt")));
        // Stopping the listener makes the pending GetContextAsync throw, so the serving task
        // returns and can be awaited.
        server.Stop();
        await serving;
    }
}
