// The pipes the tests serve have machine-wide names, so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
