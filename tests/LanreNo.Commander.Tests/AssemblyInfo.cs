using Xunit;

// The model keeps its connected hosts in one static table, and the forms share one message loop:
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
