using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

// Several parts serve and open the same named pipes and ports (the programs use fixed names), so test classes run one
// after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// The room's whiteboard pipe client starts once per process, on the host's first "AppStarted": the Pod's tests, whose
// host sends it, come after the test of that start.
[assembly: TestCollectionOrderer("Program.Tests.PodLast", "Program.Tests")]

namespace Program.Tests
{
    /// <summary>Runs the "Pod" collection last, the others in the order they were found.</summary>
    public class PodLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName == "Pod");
    }
}
