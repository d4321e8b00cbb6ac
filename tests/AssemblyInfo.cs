// The engine keeps static state (open databases, settings file): tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
