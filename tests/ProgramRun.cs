/*
 * Starts the built program as a child process with redirected streams, and supplies a
 * passphrase-protected signing-key backup, a free loopback port and a unique temp directory to the
 * tests. Run blocks until the child exits and returns its exit code with its stdout and stderr
 * joined.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolviVel.Tests;

/// <summary>Runs SolviVel as its users do (dotnet SolviVel.dll ARGS), and writes what its commands take.</summary>
internal static class ProgramRun
{
    public static (int Code, string Output) Run(string input, Dictionary<string, string>? env, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SolviVel.dll"));
        foreach (var a in args) start.ArgumentList.Add(a);
        foreach (var (k, v) in env ?? new()) start.Environment[k] = v;
        using var p = Process.Start(start)!;
        // Closing stdin after the input lets a command that reads to end of input, or reads a
        // missing passphrase, finish instead of waiting.
        p.StandardInput.Write(input);
        p.StandardInput.Close();
        // Stderr is read asynchronously while stdout is read to its end, so neither pipe can fill
        // and deadlock the child.
        var error = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120_000), "SolviVel did not end");
        // Stdout comes first, then stderr, so assertions on the start of the output see stdout.
        return (p.ExitCode, output + error.Result);
    }

    /// <summary>
    /// A key backup in ReleaseKey's file format (passphrase protection), as --release-key-backup
    /// writes it on Windows; the Windows-protected key itself cannot be made here.
    /// </summary>
    public static string WriteKeyBackup(string path, string passphrase)
    {
        using var rsa = RSA.Create(2048);
        var publicXml = rsa.ToXmlString(false);
        var priv = Encoding.UTF8.GetBytes(rsa.ToXmlString(true));
        byte[] salt = RandomNumberGenerator.GetBytes(16), nonce = RandomNumberGenerator.GetBytes(12), tag = new byte[16];
        var enc = new byte[priv.Length];
        const int iterations = 1000;
        // PBKDF2-SHA256 derives a 32-byte AES-GCM key with a 16-byte tag, and the public XML is
        // bound as associated data, so a backup with a swapped public key fails to decrypt.
        using (var aes = new AesGcm(Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, iterations, HashAlgorithmName.SHA256, 32), 16))
            aes.Encrypt(nonce, priv, enc, tag, Encoding.UTF8.GetBytes(publicXml));
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            Format = "quataro-release-key-1", PublicKey = publicXml, Protection = "passphrase",
            Private = Convert.ToBase64String(enc), Salt = Convert.ToBase64String(salt), Iterations = iterations,
            Nonce = Convert.ToBase64String(nonce), Tag = Convert.ToBase64String(tag),
        }));
        return publicXml;
    }

    /// <summary>A loopback port nothing listens on now.</summary>
    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port, and stopping the listener releases it for the
        // caller.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string TempDir()
    {
        // Eight hex characters of a new Guid keep concurrent tests in separate directories.
        var dir = Path.Combine(Path.GetTempPath(), "SolviVelTest-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
