/*
 * Issues and checks signed licence files. Issue signs the Canonical bytes of a LicenseInfo through
 * ReleaseKey and writes the fields and the signature as JSON. Check rebuilds those bytes from the
 * file, verifies them against a public key, and then judges product, PC lock and expiry in that
 * order. It reports the first failure as a LicenseStatus. MachineId gives the PC lock value on
 * both sides, and WriteKeyIntoSources rewrites the inline public key between its marker comments.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolviVel;

public sealed record LicenseInfo(string Product, string Licensee, string Id, string Issued, string Expires, string Machine);

/// <summary>
/// Info is null for the states returned before the file is parsed. It is kept for later failures so
/// the licensee can still be shown.
/// </summary>
public sealed record LicenseStatus(LicenseState State, LicenseInfo? Info, string Message)
{
    /// <summary>Whether the copy may trade: a valid licence, or a build with licensing not set up.</summary>
    public bool Licensed => State is LicenseState.Valid or LicenseState.Disabled;
}

/// <summary>
/// Quataro's licence. Issued to one customer, valid until a given date or with no expiry, can
/// be locked to one PC, and is signed so it cannot be edited.
/// </summary>
public static class License
{
    /// <summary>
    /// Leads the signed text, so a signature made under another format name does not verify. Issue
    /// also writes it as a field, but Check never reads that field back.
    /// </summary>
    public const string Format = "quataro-license-1";

    /// <summary>The public half of the licence signing key, as it appears inline.</summary>
    // ---- BEGIN QUATARO LICENSE PUBLIC KEY
    public const string LicensePublicKey = "";
    // ---- END QUATARO LICENSE PUBLIC KEY

    private const char Sep = '|';

    public static string DefaultPath(string home) => Path.Combine(home, "license.lic");

    public static string DefaultKeyFile() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "FIBORB", "quataro-license-key.json");

    /// <summary>
    /// The exact text signed: the format name and the fields, in a fixed order.
    /// </summary>
    public static byte[] Canonical(LicenseInfo i) =>
        Encoding.UTF8.GetBytes(string.Join(Sep, Format, i.Product, i.Licensee, i.Id, i.Issued,
                                           i.Expires, i.Machine));

    /// <summary>
    /// When null, the key, date and machine id fall back to the inline key, the local clock and
    /// MachineId(). Tests can pass all three.
    /// </summary>
    public static LicenseStatus Check(string path, string? publicKeyXml = null,
        DateTime? today = null, string? machineId = null)
    {
        var key = publicKeyXml ?? LicensePublicKey;
        // An empty key switches licensing off. Disabled is returned before any file is touched,
        // and Disabled still counts as Licensed.
        if (key.Length == 0)
            return new LicenseStatus(LicenseState.Disabled, null, "licensing is not set up in this build");
        if (!File.Exists(path))
            return new LicenseStatus(LicenseState.Missing, null,
                "no licence file. Put the one Dana sent you in " + path);

        LicenseInfo info; string sig;
        try
        {
            // Any read or JSON failure lands in the catch as Unreadable. Fields that are missing
            // or not strings become empty strings through Str, so a missing machine field means
            // any PC.
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var r = doc.RootElement;
            info = new LicenseInfo(Str(r, "product"), Str(r, "licensee"), Str(r, "id"),
                                   Str(r, "issued"), Str(r, "expires"), Str(r, "machine"));
            sig = Str(r, "sig");
        }
        catch { return new LicenseStatus(LicenseState.Unreadable, null, "the licence file could not be read"); }

        // A licence that cannot be verified is not accepted.
        if (!ReleaseKey.Verify(Canonical(info), sig, key))
            return new LicenseStatus(LicenseState.BadSignature, info,
                "the licence is not signed by Quataro - ask Dana for a new one");
        // Checked only after the signature, so the product compared here is one that was signed.
        if (!string.Equals(info.Product, "Quataro", StringComparison.Ordinal))
            return new LicenseStatus(LicenseState.WrongProduct, info, "this licence is not for Quataro");

        // A licence locked to a PC belongs to that PC.
        if (info.Machine.Length > 0 &&
            !string.Equals(info.Machine, machineId ?? MachineId(), StringComparison.OrdinalIgnoreCase))
            return new LicenseStatus(LicenseState.WrongMachine, info,
                "this licence is locked to another PC");

        // Only dates are compared, and the test is strictly greater. With Expires on day D, the
        // licence still passes on D and returns Expired on D+1.
        var now = (today ?? DateTime.Now).Date;
        if (!IsNever(info.Expires) && TryDate(info.Expires, out var exp))
        {
            if (now > exp)
                return new LicenseStatus(LicenseState.Expired, info,
                    "the licence ended on " + info.Expires + " - ask Dana to renew it");
        }
        else if (!IsNever(info.Expires))
        {
            // A non-empty expiry that is not a yyyy-MM-dd date is rejected rather than read as no
            // expiry.
            return new LicenseStatus(LicenseState.Unreadable, info,
                "the licence expiry date is not readable");
        }

        var until = IsNever(info.Expires) ? "no expiry" : "valid to " + info.Expires;
        return new LicenseStatus(LicenseState.Valid, info, "licensed to " + info.Licensee + " (" + until + ")");
    }

    /// <summary>
    /// The issue date is today's UTC day, and the id is random unless one is given. The returned
    /// record holds exactly the signed fields.
    /// </summary>
    public static LicenseInfo Issue(string outPath, string keyFile, string licensee,
        string expires, string machine, string? id = null, string? passphrase = null)
    {
        licensee = (licensee ?? "").Trim();
        expires = string.IsNullOrWhiteSpace(expires) ? "never" : expires.Trim();
        machine = (machine ?? "").Trim();
        if (licensee.Length == 0) throw new ArgumentException("a licensee name is required");
        if (!IsNever(expires) && !TryDate(expires, out _))
            throw new ArgumentException("expiry must be a date like 2027-01-31, or 'never'");
        // '|' joins the fields in Canonical, so it cannot appear inside them. Licensee "a|b" with
        // id "c" would sign the same text as licensee "a" with id "b|c". Product and issue date
        // are made here, so they need no check.
        foreach (var f in new[] { licensee, expires, machine, id ?? "" })
            if (f.IndexOf(Sep) >= 0) throw new ArgumentException("a licence field may not contain '|'");

        var info = new LicenseInfo("Quataro", licensee,
            id ?? NewId(), Today(), IsNever(expires) ? "never" : expires, machine);
        // Signing comes before writing, so a signing error leaves no file behind.
        var sig = ReleaseKey.Sign(Canonical(info), keyFile, passphrase);

        var text = Brokers.NtBrokerSession.Json(
            ("format",   Format),
            ("product",  info.Product),
            ("licensee", info.Licensee),
            ("id",       info.Id),
            ("issued",   info.Issued),
            ("expires",  info.Expires),
            ("machine",  info.Machine),
            ("sig",      sig));
        File.WriteAllText(outPath, text + Environment.NewLine, new UTF8Encoding(false));
        return info;
    }

    /// <summary>
    /// Hashes the registry MachineGuid with a fixed prefix, or the machine name when the GUID
    /// cannot be read. It keeps the first 8 bytes of the SHA-256 as 16 uppercase hex characters,
    /// and Check compares them ignoring case.
    /// </summary>
    public static string MachineId()
    {
        string seed = "";
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Cryptography");
                seed = k?.GetValue("MachineGuid") as string ?? "";
            }
        }
        catch { }
        if (seed.Length == 0) seed = Environment.MachineName;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("quataro-machine:" + seed));
        return Convert.ToHexString(hash, 0, 8);
    }

    /// <summary>
    /// Empty and "never" (any case) both mean no expiry.
    /// </summary>
    private static bool IsNever(string s) => string.IsNullOrEmpty(s) || string.Equals(s, "never", StringComparison.OrdinalIgnoreCase);

    private static bool TryDate(string? s, out DateTime d) =>
        DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out d);

    private static string Today() => DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    private static string NewId() => "SPL-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8));

    private static string Str(JsonElement r, string name) =>
        r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    // -----------------------------------------------------------------
    // Writing the public key into the sources, between the markers in
    // License.cs and Quataro.Engine.cs.
    // -----------------------------------------------------------------

    public static void WriteKeyIntoSources(string repoRoot, string publicXml)
    {
        // Backslashes are escaped before quotes. The other order would double the backslashes
        // added for the quotes.
        var literal = '"' + publicXml.Replace("\\", "\\\\").Replace("\"", "\\\"") + '"';
        foreach (var rel in new[] { Path.Combine("SolviVel", "License.cs"),
                                    Path.Combine("NinjaTrader-AddOn", "Quataro.Engine.cs") })
        {
            var path = Path.Combine(repoRoot, rel);
            var text = File.ReadAllText(path);
            var begin = text.IndexOf("// ---- BEGIN QUATARO LICENSE PUBLIC KEY", StringComparison.Ordinal);
            var end = text.IndexOf("// ---- END QUATARO LICENSE PUBLIC KEY", StringComparison.Ordinal);
            if (begin < 0 || end < begin) throw new InvalidDataException(rel + " has no licence key markers");
            // The replaced span runs from the line after BEGIN to the start of the END marker's
            // line, so every line between the markers collapses into one.
            var lineStart = text.IndexOf('\n', begin) + 1;
            var lineEnd = text.LastIndexOf('\n', end) + 1;
            var line = text[lineStart..lineEnd];
            var eq = line.IndexOf('=');
            if (eq < 0) throw new InvalidDataException(rel + ": the line between the markers has no '='");
            // Keeps the declaration up to and including '=' and its indentation. It appends the
            // new literal and keeps the old line ending, CRLF or LF.
            var newLine = line[..(eq + 1)] + " " + literal + ";" + (line.EndsWith("\r\n") ? "\r\n" : "\n");
            File.WriteAllText(path, text[..lineStart] + newLine + text[lineEnd..]);
        }
    }
}
