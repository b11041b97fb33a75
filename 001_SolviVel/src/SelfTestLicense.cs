/*
 * Runs self-tests of licensing and of the bridge's log file, reporting each case through a check
 * callback that takes a description and a pass flag. SelfTestLicense.RunAsync works offline in a
 * throwaway temp directory with a fresh RSA key. It signs licence files with Write and asserts the
 * state License.Check returns for each case, then hands the same key to EngineGate, which runs a
 * real CopyEngine, PipeLink and Follower against a fake leader to watch the gate inside a running
 * engine. SelfTestLog swaps the global Log settings to a temp file and exercises flushing,
 * rotation, a failed rotation, non-blocking writes and a console that stops taking lines. Each
 * test puts back what it changed in a finally block. Inside each test the steps build on the state
 * the previous step left behind, so their order matters.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using SolviVel.Brokers;

namespace SolviVel;

/// The licensing rules, offline: sign and verify, the field restrictions, an unlicensed build honours
/// nothing, a lapsed licence closes out but never opens, a bad read never disarms at once.
public static class SelfTestLicense
{
    /// <summary>
    /// Every case reports through check instead of throwing; any exception becomes a single failed
    /// check, and the temp directory is removed whatever happens.
    /// </summary>
    public static async Task RunAsync(Action<string, bool> check)
    {
        // A new key for each run; only its public half, as XML, is given to License.Check, while
        // the private key signs the files written here and in EngineGate.
        using var key = RSA.Create(3072);
        string pub = key.ToXmlString(false);
        // The random eight-character suffix keeps repeated or parallel runs from sharing a
        // directory.
        string root = Path.Combine(Path.GetTempPath(), "QuataroLicTest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(root);
        try
        {
            // A fixed day and machine id make the expiry and machine-lock results independent of
            // the real clock and PC.
            var today = new DateTime(2026, 10, 3);
            string machine = "ABCD1234";
            string path = Path.Combine(root, "license.lic");

            // The canonical text joins the format tag and the six fields with '|', so an empty
            // machine field still ends the text with a trailing '|'.
            check("the signed canonical text is the agreed format",
                Encoding.UTF8.GetString(License.Canonical(new LicenseInfo("Quataro", "Pat", "SPL-1", "2026-10-03", "never", "")))
                    == "quataro-license-1|Quataro|Pat|SPL-1|2026-10-03|never|");

            // Null day and machine are passed here, so the Disabled and Missing states must be
            // reachable without them; an empty public key means nothing is enforced.
            check("no key built in: licensing is off (everything licensed)",
                License.Check(path, "", null, null).State == LicenseState.Disabled);
            check("key built in but no file: Missing (not licensed)",
                License.Check(path, pub, null, null).State == LicenseState.Missing && !License.Check(path, pub, null, null).Licensed);

            // Every Write below overwrites the same path, so each case sees only the licence
            // written just before it.
            Write(path, Info("Pat Trader", "never", ""), key);
            var status = License.Check(path, pub, today, machine);
            check("a good licence verifies and is licensed",
                status.State == LicenseState.Valid && status.Licensed && status.Info.Licensee == "Pat Trader");

            Write(path, Info("Pat Trader", "2026-12-31", ""), key);
            check("a future expiry is valid", License.Check(path, pub, today, machine).State == LicenseState.Valid);
            // Traced: an expiry at the end of the year is Valid on the test day, Valid on the
            // expiry day itself and Expired on the next day, so the expiry day is inclusive.
            status = License.Check(path, pub, new DateTime(2027, 1, 1), machine);
            check("...and past that date it is Expired (not licensed)",
                status is not null && status.State == LicenseState.Expired && !status.Licensed);
            check("...on the expiry day itself it is still valid",
                License.Check(path, pub, new DateTime(2026, 12, 31), machine).State == LicenseState.Valid);

            // The machine field is set to the test machine id, so any other id passed to Check
            // must give WrongMachine.
            Write(path, Info("Pat Trader", "never", machine), key);
            check("a machine-locked licence is valid on that PC", License.Check(path, pub, today, machine).State == LicenseState.Valid);
            status = License.Check(path, pub, today, "ZZZZ9999");
            check("...and WrongMachine on another PC (not licensed)",
                status is not null && status.State == LicenseState.WrongMachine && !status.Licensed);

            using (var otherKey = RSA.Create(3072))
            {
                // Written to its own file through WritePath, so the licence at path is left alone;
                // the signature made with the other key cannot verify against pub.
                check("a licence signed with any other key is BadSignature",
                    License.Check(WritePath(root, Info("Pat Trader", "never", ""), otherKey), pub, today, machine).State == LicenseState.BadSignature);
            }

            // Write returns the path it wrote, so tampered is path itself; editing the licensee
            // after signing must invalidate the signature.
            string tampered = Write(path, Info("Pat Trader", "never", ""), key);
            File.WriteAllText(tampered, File.ReadAllText(tampered).Replace("Pat Trader", "Evil Trader"));
            status = License.Check(tampered, pub, today, machine);
            check("a field changed after signing is BadSignature (not licensed)",
                status is not null && status.State == LicenseState.BadSignature && !status.Licensed);

            // This file is correctly signed with the test key, so the WrongProduct result comes
            // from the product field alone.
            Write(path, new LicenseInfo("NotQuataro", "Pat", "id", "2026-10-03", "never", ""), key);
            check("a licence for another product is WrongProduct", License.Check(path, pub, today, machine).State == LicenseState.WrongProduct);

            File.WriteAllText(path, "this is not json");
            status = License.Check(path, pub, today, machine);
            check("an unreadable file is Unreadable (not licensed)",
                status is not null && status.State == LicenseState.Unreadable && !status.Licensed);

            string[] args = { "--license-key-new", "--source", "C:\\repo", "--config", "c.json" };
            // The expected results show that an option directly followed by another "--" option
            // gets no value, while the later options still get theirs.
            check("--license-key-new followed by --source takes NO key-file name (the default is used)",
                Program.ArgValue(args, "--license-key-new") == null
                && Program.ArgValue(args, "--source") == "C:\\repo"
                && Program.ArgValue(args, "--config") == "c.json");

            // Throws counts any exception as a pass; the key "k" and the null arguments are the
            // same in all three cases, so only the field being varied differs.
            check("issue refuses an empty licensee", Throws(() => License.Issue(path, "k", "", "never", "", null, null)));
            // '|' separates the fields in the canonical text, so a field holding one would let two
            // different sets of fields sign the same bytes.
            check("issue refuses a '|' in a field (it would break the signed text)", Throws(() => License.Issue(path, "k", "Pat|Evil", "never", "", null, null)));
            check("issue refuses a bad expiry date", Throws(() => License.Issue(path, "k", "Pat", "soon", "", null, null)));

            // The same key and public key are passed on, so files written inside EngineGate
            // verify.
            await EngineGate(check, key, pub, today, machine);
        }
        catch (Exception ex)
        {
            check("licensing self-test crashed: " + ex.Message, false);
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the test results.
            try { Directory.Delete(root, true); } catch { }
        }
    }

    // The licence gate inside a running engine, fed by a fake leader over a real pipe.
    private static async Task EngineGate(Action<string, bool> check, RSA key, string pub, DateTime today, string machine)
    {
        string root = Path.Combine(Path.GetTempPath(), "QuataroLicGate-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(root);
        string licPath = Path.Combine(root, "license.lic");
        // A short link timeout and zero parity grace and settle times let the engine act on leader
        // positions without waiting.
        var config = new BridgeConfig
        {
            PipeName = "QuataroLicTest-" + Guid.NewGuid().ToString("N").Substring(0, 8),
            LeaderLinkTimeoutMs = 1500,
            ParityGraceSeconds = 0,
            ParitySettleSeconds = 0,
        };
        var meter = new RequestMeter(config.RequestWarnPerHour, null);
        // inner is kept so Pos can read the simulated position directly, beneath the arming
        // wrapper the follower trades through.
        var inner = new SimBrokerSession("SIM-L");
        var sim = new ArmableSim(inner);
        var follower = new Follower(new FollowerConfig { Name = "SIM-L", Multiplier = 1d }, sim, meter);
        using var cts = new CancellationTokenSource();

        var wire = new BridgeWire();
        var engine = new CopyEngine(config, new List<Follower> { follower }, wire)
        {
            // These overrides point the engine's licence check at the test file, key, day and
            // machine.
            LicensePath = licPath,
            LicensePublicKeyOverride = pub,
            LicenseTodayOverride = today,
            LicenseMachineOverride = machine,
        };
        // PipeLink needs the engine and the engine reaches the link through wire, so the link is
        // attached to wire after both exist.
        var link = new PipeLink(config.PipeName, config.LeaderLinkTimeoutMs, engine);
        wire.Link = link;
        // All three loops run until cts is cancelled; they are kept so the finally block can wait
        // for them.
        var running = new List<Task> { engine.RunAsync(cts.Token), link.RunAsync(cts.Token), follower.RunAsync(cts.Token) };
        await using var leader = new SelfTest.FakeLeader(config.PipeName);
        try
        {
            // Accept, hello, armed and snap_end come in this order before the test waits for
            // LeaderLinked; no licence file exists yet, so the engine reports Missing.
            await leader.AcceptAsync(cts.Token);
            await leader.HelloAsync();
            await leader.SendAsync("armed", new (string, object)[] { ("armed", true) });
            await leader.SendAsync("snap_end", Array.Empty<(string, object)>());
            await Until(() => engine.LeaderLinked, 2500);
            check("engine: unlicensed is reported (Missing)",
                engine.LicenseNow.State == LicenseState.Missing && !engine.LicenseNow.Licensed);

            await leader.ExecAsync(20000d, "NQ");
            await leader.PositionAsync("Long", 1, "NQ");
            // A fixed delay is used here because the check expects nothing to happen, and a wait
            // for a change would only time out.
            await Task.Delay(300);
            check("engine: UNLICENSED + armed + leader long 1 -> follower does NOT open", Pos(inner) == 0);

            // The leader goes flat first so that no standing long is waiting to be copied once the
            // engine becomes licensed.
            await leader.PositionAsync("Flat", 0, "NQ");
            await Task.Delay(150);
            Write(licPath, Info("Pat Trader", "never", machine), key);
            // Writing the file changes nothing yet, because the engine only reads the licence when
            // RecheckLicense is called.
            check("engine: a licence file alone does nothing until the next re-check", Pos(inner) == 0);

            engine.RecheckLicense();
            bool ok = await Until(() => engine.LicenseNow.Licensed, 2500);
            // With the leader flat, becoming licensed must not open anything on its own, so the
            // position is still 0.
            check("engine: the licence is now honoured", ok && Pos(inner) == 0);

            // With a multiplier of 1, a leader long of 2 should become a follower position of +2.
            await leader.PositionAsync("Long", 2, "NQ");
            ok = await Until(() => Pos(inner) == 2, 2500);
            check("engine: a leader move while licensed opens the follower (to +2)", ok);

            // Traced: three unreadable re-checks in a row. After the first and the second the last
            // good licence is kept; only the third drops it to Unreadable.
            File.WriteAllText(licPath, "not a licence at all");
            engine.RecheckLicense();
            await Task.Delay(120);
            check("engine: ONE unreadable read keeps the last good licence (no disarm)", engine.LicenseNow.Licensed);
            engine.RecheckLicense();
            await Task.Delay(120);
            check("engine: two in a row still keep it", engine.LicenseNow.Licensed);
            engine.RecheckLicense();
            ok = await Until(() => !engine.LicenseNow.Licensed, 2500);
            check("engine: the THIRD in a row is a real lapse", ok && engine.LicenseNow.State == LicenseState.Unreadable);

            // A single good read is enough to restore the licence, with no run of good reads
            // needed.
            Write(licPath, Info("Pat Trader", "never", machine), key);
            engine.RecheckLicense();
            ok = await Until(() => engine.LicenseNow.Licensed, 2500);
            check("engine: a good file licenses it again at once", ok);

            // An expiry earlier than the test day makes this signed licence Expired.
            Write(licPath, Info("Pat Trader", "2026-09-01", machine), key);
            engine.RecheckLicense();
            await Until(() => !engine.LicenseNow.Licensed, 2500);
            // While lapsed, the leader going flat must still close the follower's +2 down to 0.
            await leader.PositionAsync("Flat", 0, "NQ");
            ok = await Until(() => Pos(inner) == 0, 2500);
            check("engine: a lapse never traps a position - the follower still EXITS to flat",
                ok && engine.LicenseNow.State == LicenseState.Expired);

            // A new leader long while lapsed must not be copied.
            await leader.PositionAsync("Long", 1, "NQ");
            await Task.Delay(300);
            check("engine: while lapsed, no new copied position is opened", Pos(inner) == 0);
        }
        finally
        {
            cts.Cancel();
            // Cancel first, then wait at most two seconds for the loops; their errors are ignored
            // so cleanup always runs.
            try { await Task.WhenAll(running).WaitAsync(TimeSpan.FromSeconds(2d)); } catch { }
            try { Directory.Delete(root, true); } catch { }
        }
    }

    /// <summary>
    /// Product, id and issue date are fixed, so only licensee, expiry and machine vary between the
    /// licences here.
    /// </summary>
    private static LicenseInfo Info(string licensee, string expires, string machine)
        => new LicenseInfo("Quataro", licensee, "SPL-TEST", "2026-10-03", expires, machine);

    private static string Write(string path, LicenseInfo info, RSA key)
    {
        // The signature covers the canonical bytes (SHA-256, PKCS#1 v1.5, base64); the JSON
        // repeats the same fields plus the format tag and sig.
        string sig = Convert.ToBase64String(key.SignData(License.Canonical(info), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        string json = NtBrokerSession.Json(new (string, object)[]
        {
            ("format", "quataro-license-1"),
            ("product", info.Product),
            ("licensee", info.Licensee),
            ("id", info.Id),
            ("issued", info.Issued),
            ("expires", info.Expires),
            ("machine", info.Machine),
            ("sig", sig),
        });
        // Written as UTF-8 without a byte order mark.
        File.WriteAllText(path, json + Environment.NewLine, new UTF8Encoding(false));
        return path;
    }

    private static string WritePath(string dir, LicenseInfo info, RSA key)
        => Write(Path.Combine(dir, "other-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".lic"), info, key);

    private static int Pos(SimBrokerSession sim)
        => sim.Positions().TryGetValue("NQZ6", out int qty) ? qty : 0;

    private static bool Throws(Action action)
    {
        try
        {
            action();
            return false;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Polls every 2 ms; the final call after the timeout lets a condition that turned true right
    /// at the deadline still count.
    /// </summary>
    private static async Task<bool> Until(Func<bool> condition, int timeoutMs = 2500)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            if (condition()) return true;
            await Task.Delay(2);
        }
        return condition();
    }

    /// A sim follower that only takes new orders while armed.
    internal sealed class ArmableSim : IBrokerSession, IAsyncDisposable, IArmable, ILeaderDrivenFills
    {
        private readonly SimBrokerSession inner;
        /// <summary>
        /// volatile, so a change made through SetArmed on one thread is seen by reads of
        /// AcceptsNewOrders on another.
        /// </summary>
        private volatile bool armed;

        public ArmableSim(SimBrokerSession inner)
        {
            this.inner = inner;
            // Re-raises the inner session's order events, so subscribers to this wrapper see every
            // order change.
            inner.OrderChanged += o => OrderChanged?.Invoke(o);
        }

        public void SetArmed(bool value) => armed = value;
        public bool Armed => armed;
        public void LastPrice(string symbol, double price) => inner.LastPrice(symbol, price);

        public string Name => inner.Name;
        public bool IsConnected => inner.IsConnected;
        /// <summary>
        /// Only this member depends on arming; every other member passes straight through to the
        /// inner session.
        /// </summary>
        public bool AcceptsNewOrders => armed;
        public bool RequiresExchange => inner.RequiresExchange;
        public string StatusNote => inner.StatusNote;
        public event Action<BrokerOrder>? OrderChanged;

        public Task ConnectAsync(CancellationToken ct) => inner.ConnectAsync(ct);
        public Task<string> PlaceAsync(OrderRequest r, CancellationToken ct) => inner.PlaceAsync(r, ct);
        public Task ModifyAsync(string id, int qty, double limit, double stop, CancellationToken ct) => inner.ModifyAsync(id, qty, limit, stop, ct);
        public Task CancelAsync(string id, CancellationToken ct) => inner.CancelAsync(id, ct);
        public Task FlattenAsync(CancellationToken ct) => inner.FlattenAsync(ct);
        public IReadOnlyList<BrokerOrder> OpenOrders() => inner.OpenOrders();
        public IReadOnlyDictionary<string, int> Positions() => inner.Positions();
        public ValueTask DisposeAsync() => inner.DisposeAsync();
    }
}

/// The bridge's own log-file behaviour: lines in the file before a stop, its size cap,
/// writes that never make a caller wait.
public static class SelfTestLog
{
    public static async Task RunAsync(Action<string, bool> check)
    {
        string root = Path.Combine(Path.GetTempPath(), "QuataroLogTest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        string logFile = Path.Combine(root, "bridge.log");
        // Log's path and size cap are global, so they are saved here and put back in the finally
        // block.
        var keepPath = Log.FilePath;
        long keepMax = Log.MaxBytes;
        try
        {
            Log.FilePath = logFile;
            Log.FileOnly("==== first run");
            Log.FileOnly("12:00:00.000  ERROR    a reason");
            Log.Flush(3000);
            // The check relies on Flush returning only once the queued lines are in the file, up
            // to its 3000 ms limit.
            check("log file: the lines are in the file once Flush returns (a bridge that stops at start leaves its reason)",
                File.Exists(logFile) && ReadShared(logFile).Contains("ERROR    a reason"));

            // With a 400-byte cap and lines of about forty bytes, 60 lines are several times the
            // cap, forcing repeated rotation; the check allows the current file up to 500 bytes.
            Log.MaxBytes = 400L;
            for (int i = 0; i < 60; i++)
                Log.FileOnly($"line {i:000} ............................");
            Log.Flush(3000);
            string text = ReadShared(logFile);
            check("log file: capped, the older lines moved to bridge.log.1, the newest kept",
                File.Exists(logFile + ".1") && new FileInfo(logFile).Length <= 500L && text.Contains("line 059") && !text.Contains("first run"));

            File.Delete(logFile + ".1");
            // A directory now sits at the rotation target, so moving the file there fails; the
            // check only asks that the new lines still land.
            Directory.CreateDirectory(logFile + ".1");
            for (int i = 0; i < 30; i++)
                Log.FileOnly($"after {i:000} ............................");
            Log.Flush(3000);
            check("log file: a rotation that fails still writes every line", ReadShared(logFile).Contains("after 029"));

            var sw = Stopwatch.StartNew();
            for (int i = 0; i < 2000; i++)
                Log.FileOnly("quick");
            // Only the handoff is timed; the Flush after it is left outside the measurement.
            long handedMs = sw.ElapsedMilliseconds;
            Log.Flush(10000);
            check($"log file: 2000 lines handed to the writer in {handedMs} ms (no disk write on the caller's thread)", handedMs < 500L);

            await StuckConsoleAsync(check, logFile);
        }
        catch (Exception ex)
        {
            check("log file: " + ex.Message, false);
        }
        finally
        {
            Log.FilePath = keepPath;
            Log.MaxBytes = keepMax;
            // Flushed so the writer has emptied its queue before the temp directory is removed.
            Log.Flush(3000);
            try { Directory.Delete(root, true); } catch { }
        }
    }

    // A console that stops taking lines must not hold up logging; every line still reaches the file.
    private static async Task StuckConsoleAsync(Action<string, bool> check, string file)
    {
        TextWriter keepOut = Console.Out;
        bool keepQuiet = Log.Quiet;
        bool keepBackground = Log.ConsoleInBackground;
        var stuck = new StuckWriter();
        long ms = -1L;
        bool inFile = false;
        bool caughtUp = false;
        string problem = "";
        try
        {
            // A 2 MB cap keeps 5100 lines from rotating, so the last line stays in the current
            // file for the check.
            Log.MaxBytes = 2097152L;
            Log.Quiet = false;
            // Quiet off so Info reaches the console, and console output done in the background so
            // a stuck console cannot block the logging thread.
            Log.ConsoleInBackground = true;
            Console.SetOut(stuck);
            var clock = Stopwatch.StartNew();
            Task logging = Task.Run(async () =>
            {
                Log.Info("the console takes this one");
                Log.Info("...and stops on this one");
                // The first Info passes through StuckWriter and the second blocks it; once Blocked
                // is seen the clock restarts, so only the 5100 lines are timed.
                await Until(() => stuck.Blocked, 3000);
                clock.Restart();
                for (int i = 0; i < 5100; i++)
                    Log.Info("while the console is stuck " + i.ToString());
            });
            // If logging has not finished within 8 seconds, ms stays -1 and the check fails.
            if (await Task.WhenAny(logging, Task.Delay(8000)) == logging)
                ms = clock.ElapsedMilliseconds;
            string last = "while the console is stuck " + 5099.ToString();
            inFile = await Until(() => File.Exists(file) && ReadShared(file).Contains(last), 5000);
            stuck.Release();
            // After release it waits for a later stuck-period line on the console together with
            // the logger's notice about lines kept only in the file.
            caughtUp = await Until(() => stuck.Text.Contains("while the console is stuck 99") && stuck.Text.Contains("lines are in the log file only"), 5000);
        }
        catch (Exception ex)
        {
            problem = ex.Message;
        }
        finally
        {
            // Released again in case an exception skipped the Release above. Otherwise the logger's console
            // writer would stay blocked forever. A second Set is harmless.
            stuck.Release();
            Log.Flush(2000);
            Console.SetOut(keepOut);
            Log.Quiet = keepQuiet;
            Log.ConsoleInBackground = keepBackground;
        }
        // Passes only with no exception, with logging finished in under 1000 ms, and with the last
        // line in the file.
        check($"console: one that stops taking lines holds nothing up (5100 lines logged in {ms} ms), and every line is in the log file"
                + (problem.Length > 0 ? " - " + problem : ""),
            problem.Length == 0 && ms >= 0L && ms < 1000L && inFile);
        check("...it catches up once it takes lines again, and says how many it skipped", caughtUp);
    }

    private static string ReadShared(string path)
    {
        // Opened with read, write and delete sharing so the logger can keep the file open and
        // rotate it during the read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Polls every 20 ms, then checks one last time after the timeout.
    /// </summary>
    private static async Task<bool> Until(Func<bool> condition, int timeoutMs)
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < timeoutMs)
        {
            if (condition()) return true;
            await Task.Delay(20);
        }
        return condition();
    }

    /// A console that takes one line and then blocks until released.
    private sealed class StuckWriter : TextWriter
    {
        /// <summary>
        /// go is the gate that later WriteLine calls wait on; once Release sets it, it stays set
        /// and every later line passes straight through.
        /// </summary>
        private readonly ManualResetEventSlim go = new ManualResetEventSlim(false);
        private readonly StringBuilder text = new StringBuilder();
        private int lines;
        public volatile bool Blocked;

        public override Encoding Encoding => Encoding.UTF8;

        public string Text
        {
            get
            {
                // Locked because the logger's thread appends while the test thread reads.
                lock (text) return text.ToString();
            }
        }

        public void Release() => go.Set();

        /// <summary>
        /// TextWriter's other Write overloads reach this method by default, so their characters end
        /// up in text too.
        /// </summary>
        public override void Write(char value)
        {
            lock (text) text.Append(value);
        }

        public override void WriteLine(string? value)
        {
            // The first WriteLine passes; each later one sets Blocked and waits on go until
            // Release is called.
            if (Interlocked.Increment(ref lines) > 1)
            {
                Blocked = true;
                go.Wait();
            }
            lock (text) text.Append(value).Append('\n');
        }
    }
}
