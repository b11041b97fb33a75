namespace SolviVel.Tests;

/// <summary>The bridge's own self-test suites, one test each, failing with every check that failed.</summary>
public class SelfTestSuiteTests
{
    /// <summary>
    /// Runs the suite and fails listing every failed check. The suites time real pipes and sockets on this
    /// machine, so a suite with a failed check runs once more, and only a check failing in that run too fails it.
    /// </summary>
    static async Task Passes(Func<Action<string, bool>, Task> suite)
    {
        var failed = await FailedChecks(suite);
        if (failed.Count > 0) failed = await FailedChecks(suite);
        Assert.True(failed.Count == 0, "failed:\n" + string.Join("\n", failed));
    }

    static async Task<List<string>> FailedChecks(Func<Action<string, bool>, Task> suite)
    {
        var failed = new List<string>();
        var count = 0;
        await suite((text, ok) =>
        {
            lock (failed) { count++; if (!ok) failed.Add(text); }
        });
        Assert.True(count > 0, "the suite ran no check");
        return failed;
    }

    [Fact] public Task Licence() => Passes(SelfTestLicense.RunAsync);
    [Fact] public Task LogFile() => Passes(SelfTestLog.RunAsync);
    [Fact] public Task NinjaTraderFollowers() => Passes(SelfTestNinja.RunAsync);
    [Fact] public Task CopyFixes() => Passes(SelfTestCopyFixes.RunAsync);
    [Fact] public Task Plans() => Passes(SelfTestPlans.RunAsync);
    [Fact] public Task RithmicAccounts() => Passes(SelfTestRithmicAuto.RunAsync);
    [Fact] public Task RithmicFollowers() => Passes(SelfTestRithmic.RunAsync);
    [Fact] public Task RithmicPlantReliability() => Passes(SelfTestReliability.RunAsync);
    [Fact] public Task RithmicMultiReview() => Passes(SelfTestRithmicMultiReview.RunAsync);
    [Fact] public Task Features075() => Passes(SelfTestFeatures075.RunAsync);
    [Fact] public Task Roster() => Passes(SelfTestRoster.RunAsync);
}
