using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolviVel;

/// <summary>
/// The release key every Quataro install trusts for version information - RSA where the private
/// half never leaves the machine that publishes updates. Every version check arrives as a signed
/// file; an installed Quataro verifies it against the key built into it. The private half is kept
/// with Windows' own protection (DPAPI) or, for a backup, protected by a passphrase.
/// </summary>
public static class ReleaseKey
{
    /// <summary>
    /// Used only when writing a backup. Reading uses the count stored in the file, so changing this
    /// keeps older backups readable.
    /// </summary>
    private const int Iterations = 600_000;     // PBKDF2 cost for the key backup passphrase
    /// <summary>
    /// DPAPI blobs open only with these same bytes. Changing them makes every existing "dpapi" key
    /// file unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Quataro.ReleaseKey.v1");

    /// <summary>On-disk form: public half plain, private half protected one of two ways.</summary>
    private sealed class KeyFile
    {
        public string Format { get; set; } = "quataro-release-key-1";
        public string PublicKey { get; set; } = "";
        public string Protection { get; set; } = "dpapi";        // "dpapi" or "passphrase"
        public string Private { get; set; } = "";                // base64: DPAPI blob or AES-GCM blob
        public string Salt { get; set; } = "";                   // base64, passphrase only
        /// <summary>
        /// Stays 0 for "dpapi" files.
        /// </summary>
        public int Iterations { get; set; }
        public string Nonce { get; set; } = "";                  // base64, passphrase only
        public string Tag { get; set; } = "";                    // base64, passphrase only
    }

    /// <summary>True if the signature over data is a valid signature by the given public key.</summary>
    public static bool Verify(byte[] data, string signatureBase64, string publicKeyXml)
    {
        if (string.IsNullOrEmpty(publicKeyXml) || string.IsNullOrEmpty(signatureBase64)) return false;
        try
        {
            // Bad base64 or bad key XML return false instead of throwing.
            using var rsa = RSA.Create();
            rsa.FromXmlString(publicKeyXml);
            // Must match the hash and padding used in Sign.
            return rsa.VerifyData(data, Convert.FromBase64String(signatureBase64),
                                  HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception x) when (x is FormatException or CryptographicException) { return false; }
    }

    /// <summary>
    /// Make a release key: 3072 bits, private half protected with Windows' own protection,
    /// public half written next to it. Returns the public half (its XML).
    /// </summary>
    public static string Create(string keyFile)
    {
        // Never overwrites, since a replaced key would orphan every install that trusts the old
        // one.
        if (File.Exists(keyFile))
            throw new IOException(keyFile + " already exists. A new key would stop every installed Quataro " +
                                  "from accepting updates; keep the one you have.");
        using var rsa = RSA.Create(3072);
        string publicXml = rsa.ToXmlString(false);
        Save(keyFile, Protect(publicXml, rsa.ToXmlString(true), null));
        return publicXml;
    }

    /// <summary>
    /// Write a backup of the key protected by a passphrase.
    /// </summary>
    public static void Backup(string keyFile, string backupFile, string passphrase)
    {
        if (passphrase.Length < 12)
            throw new ArgumentException("the passphrase must be at least 12 characters");
        var src = Load(keyFile);
        // A null passphrase opens only "dpapi" files, so backups are made from the
        // Windows-protected file.
        string privateXml = Unprotect(src, null);
        Save(backupFile, Protect(src.PublicKey, privateXml, passphrase));
    }

    /// <summary>
    /// Open a key backup with its passphrase and write the key protected the Windows way.
    /// Returns the public half.
    /// </summary>
    public static string Restore(string backupFile, string keyFile, string passphrase)
    {
        if (File.Exists(keyFile)) throw new IOException(keyFile + " already exists");
        var src = Load(backupFile);
        // A wrong passphrase throws here, before anything is written.
        string privateXml = Unprotect(src, passphrase);
        Save(keyFile, Protect(src.PublicKey, privateXml, null));
        return src.PublicKey;
    }

    /// <summary>Public half of a key file, without opening the private half.</summary>
    public static string PublicKeyOf(string keyFile) => Load(keyFile).PublicKey;

    /// <summary>Whether a key file needs a passphrase to be opened.</summary>
    public static bool NeedsPassphrase(string keyFile) => Load(keyFile).Protection == "passphrase";

    /// <summary>Sign data with the key; passphrase only for passphrase-protected key files.</summary>
    public static string Sign(byte[] data, string keyFile, string? passphrase = null)
    {
        // The passphrase is ignored for "dpapi" files.
        string privateXml = Unprotect(Load(keyFile), passphrase);
        using var rsa = RSA.Create();
        rsa.FromXmlString(privateXml);
        return Convert.ToBase64String(rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    // ---- protection ----------------------------------------------------------

    private static KeyFile Protect(string publicXml, string privateXml, string? passphrase)
    {
        byte[] priv = Encoding.UTF8.GetBytes(privateXml);
        try
        {
            if (passphrase == null)
            {
                if (!OperatingSystem.IsWindows())
                    throw new PlatformNotSupportedException("the release key is kept with Windows' own " +
                        "protection; make it on Windows");
                return new KeyFile
                {
                    PublicKey = publicXml,
                    Protection = "dpapi",
                    Private = Convert.ToBase64String(ProtectedData.Protect(priv, Entropy,
                                                     DataProtectionScope.CurrentUser)),
                };
            }
            // A fresh salt gives a fresh key on every write, so a nonce is never reused under the
            // same key. Each backup file differs.
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            byte[] nonce = RandomNumberGenerator.GetBytes(12);
            byte[] tag = new byte[16];
            byte[] enc = new byte[priv.Length];
            byte[] key = Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, Iterations, HashAlgorithmName.SHA256, 32);
            // The public key XML is authenticated data: change it in the file and decryption
            // fails. The 16-byte tag matches the tag array.
            using (var aes = new AesGcm(key, 16))
                aes.Encrypt(nonce, priv, enc, tag, Encoding.UTF8.GetBytes(publicXml));
            CryptographicOperations.ZeroMemory(key);
            return new KeyFile
            {
                PublicKey = publicXml,
                Protection = "passphrase",
                Salt = Convert.ToBase64String(salt),
                Iterations = Iterations,
                Nonce = Convert.ToBase64String(nonce),
                Tag = Convert.ToBase64String(tag),
                Private = Convert.ToBase64String(enc),
            };
        }
        finally { CryptographicOperations.ZeroMemory(priv); }
    }

    private static string Unprotect(KeyFile f, string? passphrase)
    {
        // Decoded before branching, so bad base64 throws FormatException for either protection.
        byte[] blob = Convert.FromBase64String(f.Private);
        if (f.Protection == "dpapi")
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("this key file only opens on the Windows PC and user that made it");
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser));
            }
            catch (CryptographicException)
            {
                throw new CryptographicException("this key file opens only for the Windows user and PC that made it " +
                                                 "(restore it from its backup here)");
            }
        }
        if (passphrase == null)
            throw new CryptographicException("this key file needs its passphrase");
        byte[] salt = Convert.FromBase64String(f.Salt);
        byte[] nonce = Convert.FromBase64String(f.Nonce);
        byte[] tag = Convert.FromBase64String(f.Tag);
        // GCM output is as long as its input.
        byte[] enc = new byte[blob.Length];
        // Uses the file's own iteration count, not the current constant.
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, f.Iterations, HashAlgorithmName.SHA256, 32);
        try
        {
            using var aes = new AesGcm(key, 16);
            // A tag mismatch from a wrong passphrase or an edited file throws, and is reported as
            // either.
            aes.Decrypt(nonce, blob, tag, enc, Encoding.UTF8.GetBytes(f.PublicKey));
            return Encoding.UTF8.GetString(enc);
        }
        catch (CryptographicException)
        {
            throw new CryptographicException("wrong passphrase (or the key file was changed)");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(enc);
        }
    }

    private static void Save(string path, KeyFile f)
    {
        // GetFullPath lets a bare file name resolve to the current folder.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Overwrites. Create and Restore check for an existing file first; Backup does not.
        File.WriteAllText(path, JsonSerializer.Serialize(f, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static KeyFile Load(string keyFile)
    {
        // A JSON "null" deserializes to null, hence the throw. Property names are matched as Save
        // writes them.
        var f = JsonSerializer.Deserialize<KeyFile>(File.ReadAllText(keyFile))
                ?? throw new InvalidDataException(keyFile + " is not a Quataro release key");
        if (f.Format != "quataro-release-key-1" || f.PublicKey.Length == 0 || f.Private.Length == 0)
            throw new InvalidDataException(keyFile + " is not a Quataro release key");
        return f;
    }

    // ---- embedding the one released key into the software --------------------

    /// <summary>
    /// Put one public key in the marker blocks of the Bridge and the add-on source files, so a
    /// published version trusts it. Everything else stays untouched; the edit is a plain textual
    /// swap of the text between the markers.
    /// </summary>
    public static void WriteIntoSources(string repoRoot, string publicXml)
    {
        // Backslashes are escaped before quotes. The other order would double the backslash added
        // for each quote.
        string literal = "\"" + publicXml.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        string[] files =
        [
            Path.Combine("SolviVel", "Updates.cs"),
            Path.Combine("NinjaTrader-AddOn", "Quataro.Engine.cs"),
        ];
        foreach (string rel in files)
        {
            string path = Path.Combine(repoRoot, rel);
            string text = File.ReadAllText(path);
            int begin = text.IndexOf("// ---- BEGIN QUATARO RELEASE PUBLIC KEY",
                                     StringComparison.Ordinal);
            int end = text.IndexOf("// ---- END QUATARO RELEASE PUBLIC KEY", StringComparison.Ordinal);
            // END must follow BEGIN, or the slice below would be reversed.
            if (begin < 0 || end < begin)
                throw new InvalidDataException($"{rel} has no release key markers");
            // Everything from the line below BEGIN up to the END line is replaced by one line. It
            // keeps the text through the first '='.
            int from = text.IndexOf('\n', begin) + 1;                 // the line right below BEGIN
            int to = text.LastIndexOf('\n', end) + 1;                 // the line of END
            string line = text[from..to];
            int eq = line.IndexOf('=');
            if (eq < 0) throw new InvalidDataException($"{rel}: the line between the markers has no '='");
            // Keeps the block's line ending, "\r\n" or "\n".
            string fresh = line[..(eq + 1)] + " " + literal + ";" + (line.EndsWith("\r\n") ? "\r\n" : "\n");
            File.WriteAllText(path, text[..from] + fresh + text[to..]);
        }
    }

    /// <summary>Fingerprint of a public key: first 16 hex of its SHA-256.</summary>
    public static string Fingerprint(string publicXml) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(publicXml)))[..16];
}
