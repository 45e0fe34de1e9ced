using Xunit;

// The board layer and the program keep their state in statics: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
