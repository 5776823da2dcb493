using Xunit;

// Several parts serve and open the same named pipes and ports (the programs use fixed names), so test classes run one
// after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
