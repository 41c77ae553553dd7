// The engine stand-in keeps its state in statics (one engine per process), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
