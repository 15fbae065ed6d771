/*
 * Checks that EnsureExtracted writes the embedded database to CALRIREL/spec.db under the root, and
 * that the store serves items, export fields and Bundesland lookups from it.
 */
using Calrirel.Domain;
using Calrirel.Specification;

namespace Calrirel.Tests;

public class SpecificationTests
{
    [Fact]
    public void ExtractedDatabaseServesItemsFieldsAndBundesland()
    {
        using var dir = new TempDir();
        var path = SpecificationDatabase.EnsureExtracted(dir.Path);
        Assert.Equal(dir.Combine("CALRIREL", "spec.db"), path);

        using var store = new SqliteSpecificationStore(path);
        var herz = store.GetItems(StatisticKind.Herzchirurgie);
        Assert.Contains(herz, item => item.Name == "103.1" && item.Kodes.Any(k => k.Kode1 == "8-851.00"));
        Assert.Equal(36, store.GetExportFields(StatisticKind.Thorax).Count);
        // Same instance on a second call: items are cached per kind.
        Assert.Same(herz, store.GetItems(StatisticKind.Herzchirurgie));
        Assert.Equal("Bayern", store.GetBundesland("80331"));
        Assert.Equal("Ausland", store.GetBundesland("+99999"));
        // An unplaced code gives null, which BundeslandAssigner turns into an empty Bundesland.
        Assert.Null(store.GetBundesland("00000"));
    }

    [Fact]
    public void BlankRootIsRefused()
    {
        // A whitespace-only root is rejected with an exception.
        Assert.Throws<ArgumentException>(() => SpecificationDatabase.EnsureExtracted(" "));
    }
}
