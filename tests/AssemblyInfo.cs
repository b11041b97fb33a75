// The self-test suites share static state (Log, Secrets.Memory, RithmicDirectory, refusal files): one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
