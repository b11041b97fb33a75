using SolviVel.Brokers.Rithmic;

namespace SolviVel;

public static partial class SelfTestRithmic
{
    static async Task ProductionDirectoryAsync(Action<string, bool> check)
    {
        await using var directory = new MockRithmic();
        await using var production = new MockRithmic();
        await using var europe = new MockRithmic();
        await using var firm = new MockRithmic();
        foreach (var mock in new[] { directory, production, europe, firm })
            mock.Start();
        production.Systems = new[] { "Rithmic Paper Trading", "Rithmic 01" };
        europe.Systems = new[] { "Rithmic 01" };
        firm.Systems = new[] { "Phidias Prop" };
        directory.Gateways["Rithmic Test"] = new List<(string, string)> { ("Chicago Area", production.Uri), ("Europe", europe.Uri) };
        // The firm host appears only here, under NYC Area, so finding Phidias Prop needs a second
        // round through a production host.
        production.Gateways["Rithmic 01"] = new List<(string, string)> { ("Chicago Area", production.Uri), ("Europe", europe.Uri), ("NYC Area", firm.Uri) };
        // Clears directory answers cached by earlier tests, so these lookups really ask the mock
        // hosts; the finally block clears again so later tests never get these mock addresses.
        RithmicDirectory.Forget();
        try
        {
            var entry = new Uri(directory.Uri);
            // Sixty seconds bounds the whole test, so a mock that stops answering fails the test
            // instead of hanging it.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var (found, gateway) = await RithmicDirectory.ResolveAsync(entry, "Rithmic Paper Trading", "Chicago Area", cts.Token);
            check("Rithmic: a production system (Rithmic Paper Trading) is found on the production host the entry point names, not refused as \"offers: Rithmic Test\"",
                found == new Uri(production.Uri) && gateway == "Chicago Area");

            (found, _) = await RithmicDirectory.ResolveAsync(entry, "Phidias Prop", "", cts.Token);
            check("...and a firm's own system listed only by a host a production host names (the second round)",
                found == new Uri(firm.Uri));

            // the answer is kept: asking again asks no host
            var questions = directory.SystemQuestions + production.SystemQuestions;
            await RithmicDirectory.ResolveAsync(entry, "Rithmic Paper Trading", "", cts.Token);
            check("...the answer is kept: asking again within the hour asks no host", directory.SystemQuestions + production.SystemQuestions == questions);

            // a distrusted host is left out: the next try goes to another host that serves the system
            var (answeredHost, _) = await RithmicDirectory.ResolveAsync(entry, "Rithmic 01", "", cts.Token);
            // Snapshot taken before the distrust: the check requires that the retry asks no host
            // again, so it must use the gateway list already kept.
            var tried = directory.SystemQuestions + production.SystemQuestions + europe.SystemQuestions;
            RithmicDirectory.Distrust(entry, "Rithmic 01", answeredHost);
            (found, _) = await RithmicDirectory.ResolveAsync(entry, "Rithmic 01", "", cts.Token);
            check("...a host that could not be reached for a login is left out: the next try goes to another host that serves the system",
                answeredHost == new Uri(production.Uri)
                    && found == new Uri(europe.Uri)
                    && directory.SystemQuestions + production.SystemQuestions + europe.SystemQuestions == tried);

            // Stays empty if no IOException is thrown, which makes the Contains check fail.
            var missing = "";
            try { await RithmicDirectory.ResolveAsync(entry, "Phidias Typo", "", cts.Token); }
            catch (IOException ex) { missing = ex.Message; }
            // The expected list is alphabetical and includes Rithmic Test, which only the entry
            // point offers.
            check("...a system no host lists is not a refusal, and the message names every system Rithmic's hosts offer",
                missing.Contains("Phidias Prop, Rithmic 01, Rithmic Paper Trading, Rithmic Test"));

            // and a Follower runs against Rithmic Paper Trading, found through the same directory
            Environment.SetEnvironmentVariable(Secrets.EnvName("R-prod"), "mockpass");
            await using var prod = new Brokers.RithmicSession(
                new FollowerConfig { Name = "R-prod", Broker = "rithmic", SystemName = "Rithmic Paper Trading", Gateway = "Chicago Area", User = "mockuser" },
                new BridgeConfig { RithmicEntryUri = directory.Uri },
                null);
            await prod.ConnectAsync(cts.Token);
            // No login attempt at the directory shows the session logged in at the resolved host
            // only.
            check("...and a follower on Rithmic Paper Trading logs in there (at Chicago Area, never at the entry point)",
                await Until(() => prod.Ready, 15000) && production.LoginAttempts > 0 && directory.LoginAttempts == 0);
        }
        catch (Exception crash) { check("Rithmic production directory self-test crashed: " + crash.Message, false); }
        finally { RithmicDirectory.Forget(); }
    }
}
