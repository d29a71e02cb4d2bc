using Xunit;

// The tests set the process-wide SIMPLDEPLOY variable, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
