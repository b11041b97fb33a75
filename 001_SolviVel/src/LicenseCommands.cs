/*
 * Command-line entry for the licence tools: print this PC's id, make a signing key, issue a
 * licence, or check an installed licence. Run picks one action by flag, in a fixed priority. It
 * returns 0 on success, 1 on failure or an unlicensed check, and 2 on usage errors.
 */
namespace SolviVel;

public static class LicenseCommands
{
    /// <summary>
    /// Lets the caller route args here before normal startup: any "--license-" flag or
    /// "--machine-id" counts.
    /// </summary>
    public static bool Handles(string[] args) =>
        args.Contains("--machine-id") ||
        args.Any(a => a.StartsWith("--license-", StringComparison.Ordinal));

    /// <summary>
    /// Flags are tested in order, so --machine-id wins over every licence flag and
    /// --license-key-new over --license-new. Any exception becomes "FAILED" and exit code 1.
    /// </summary>
    public static int Run(string[] args)
    {
        try
        {
            if (args.Contains("--machine-id"))
            {
                Console.WriteLine(License.MachineId());
                return 0;
            }
            if (args.Contains("--license-key-new"))
                return NewKey(Program.ArgValue(args, "--license-key-new") ?? License.DefaultKeyFile(),
                              Program.ArgValue(args, "--source"));
            if (args.Contains("--license-new")) return Issue(args);
            if (args.Contains("--license-show"))
                return Show(Program.ArgValue(args, "--file"));
            Console.WriteLine("Unknown licence command."); return 2;
        }
        catch (Exception ex) { Console.WriteLine("FAILED: " + ex.Message); return 1; }
    }

    /// <summary>
    /// ReleaseKey.Create returns the public XML, which is used for the fingerprint shown here and
    /// for patching the sources. The sources are written only when a repository root is given with
    /// --source.
    /// </summary>
    private static int NewKey(string keyFile, string? source)
    {
        // Makes the licence key, protected by Windows for the user who runs this.
        var publicXml = ReleaseKey.Create(keyFile);
        Console.WriteLine("Licence key made: " + keyFile);
        Console.WriteLine("It is protected by Windows for this user on this PC. Keep it; a new one would make every licence you have issued stop working.");
        Console.WriteLine("Public key fingerprint: " + ReleaseKey.Fingerprint(publicXml));
        if (source != null)
        {
            License.WriteKeyIntoSources(source, publicXml);
            Console.WriteLine("The public key is now in SolviVel\\License.cs and " +
                              "NinjaTrader-AddOn\\Quataro.Engine.cs. Rebuild, and licensing is on for the copies you ship.");
        }
        else
            Console.WriteLine("Run again with --source <repository> to turn licensing on (writes the public half into the sources).");
        return 0;
    }

    /// <summary>
    /// The licence id is left null so a random one is generated. A passphrase is asked for only
    /// when the key file needs one. The output defaults to the current directory, named from the
    /// licensee.
    /// </summary>
    private static int Issue(string[] args)
    {
        var licensee = Program.ArgValue(args, "--licensee");
        if (licensee == null) { Console.WriteLine("--license-new needs --licensee \"<name or NinjaTrader username>\""); return 2; }
        var keyFile = Program.ArgValue(args, "--key") ?? License.DefaultKeyFile();
        var expires = Program.ArgValue(args, "--expires") ?? "never";
        var machine = Program.ArgValue(args, "--machine") ?? "";   // empty = works on any PC
        var outPath = Program.ArgValue(args, "--out") ?? Path.Combine(Environment.CurrentDirectory, Safe(licensee) + ".lic");
        var passphrase = ReleaseKey.NeedsPassphrase(keyFile)
            ? Secrets.ReadHidden("Licence key backup passphrase (typing is hidden): ")
            : null;

        var info = License.Issue(outPath, keyFile, licensee, expires, machine, null, passphrase);
        Console.WriteLine("Licence issued: " + outPath);
        Console.WriteLine("  licensee: " + info.Licensee);
        Console.WriteLine("  id:       " + info.Id);
        Console.WriteLine("  issued:   " + info.Issued);
        Console.WriteLine("  expires:  " + info.Expires);
        Console.WriteLine("  machine:  " + (info.Machine.Length > 0 ? info.Machine : "(any PC)"));
        Console.WriteLine("Send this .lic file to the customer. They put it in %LOCALAPPDATA%\\Quataro\\license.lic.");
        return 0;
    }

    /// <summary>
    /// Checks with the inline public key and the default per-user path unless --file is given. The
    /// exit code follows Licensed, so scripts can test it.
    /// </summary>
    private static int Show(string? file)
    {
        var home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quataro");
        var path = file ?? License.DefaultPath(home);
        var s = License.Check(path);
        Console.WriteLine("Licence file: " + path);
        Console.WriteLine("State:        " + s.State);
        Console.WriteLine("Says:         " + s.Message);
        Console.WriteLine("Copying may open positions: " + (s.Licensed ? "yes" : "NO (exits and Flatten All still work)"));
        return s.Licensed ? 0 : 1;
    }

    // A file name made from the licensee's name.
    private static string Safe(string name)
    {
        // Keeps letters, digits, '-' and '_' and turns everything else into '-', then trims dashes
        // at the ends. For example, "J. Smith" gives "J--Smith". A name with nothing usable falls
        // back to "quataro".
        var sb = new System.Text.StringBuilder();
        foreach (var c in name.Trim())
            sb.Append(char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '-');
        var s = sb.ToString().Trim('-');
        return s.Length > 0 ? s : "quataro";
    }
}
