// The server keeps process-wide state (working folder, static caches), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
