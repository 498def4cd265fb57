using Xunit;

// The tests share the emulated registry, the product's progress file, the home folder and the
// wizard's log, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
