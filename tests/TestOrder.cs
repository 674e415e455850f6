using Xunit;
using Xunit.Abstractions;

// The services share one database and one settings folder, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("WelraLin.Tests.MaintenanceFirst", "WelraLin.Tests")]

namespace WelraLin.Tests;

/// <summary>
/// DatabaseService.Initialise starts history maintenance once per process, so the test that
/// watches that pass must be the first to call it.
/// </summary>
public sealed class MaintenanceFirst : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
        => collections.OrderBy(c => c.DisplayName.Contains(nameof(HistoryMaintenanceTests)) ? 0 : 1);
}
