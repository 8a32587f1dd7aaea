using Xunit;

// Registry, working directory and ProgramData are process-wide: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
