/*
 * Exercises SearchStore directly on a fresh database: the paths AddRoot accepts, matching of
 * variant spellings and numbers, ranking and filtering by matched terms, and paging. Documents go
 * straight into the store, with no files on disk.
 */
using Xunit;

namespace Seeker.Tests;

public class SearchStoreTests
{
    private readonly SearchStore _store = TestData.FreshStore();

    /// <summary>
    /// Stores text as both body and summary under /docs, with its length as the size.
    /// </summary>
    private void Save(int root, string name, string text) =>
        _store.SaveDocument(root, Path.Combine("/docs", name), text.Length, DateTime.UtcNow.Ticks,
            new ExtractionResult(text, text, "抽出済み"), "scan");

    [Fact]
    public void AddRoot_RefusesRelativeMissingDriveRootOwnFolderAndOverlappingPaths()
    {
        var folder = TestData.NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        // Added with a trailing separator, which the last check shows is not kept.
        _store.AddRoot(folder + Path.DirectorySeparatorChar);

        Assert.Throws<ArgumentException>(() => _store.AddRoot("relative/path"));
        Assert.Throws<IOException>(() => _store.AddRoot(Path.Combine(folder, "missing")));
        Assert.Throws<ArgumentException>(() => _store.AddRoot(Path.GetPathRoot(folder)!));
        // The folder of the running binaries, which holds the database, is refused.
        Assert.Throws<ArgumentException>(() => _store.AddRoot(AppContext.BaseDirectory));
        // The same folder as the existing root, written without the separator.
        Assert.Throws<ArgumentException>(() => _store.AddRoot(folder));
        Assert.Throws<ArgumentException>(() => _store.AddRoot(Path.Combine(folder, "sub")));
        Assert.Throws<ArgumentException>(() => _store.AddRoot(Path.GetDirectoryName(folder)!));
        Assert.Equal(folder, _store.GetRoots().Single().Path);
    }

    [Fact]
    public void Search_MatchesVariantSpellingsButNotNumbersInsideLargerOnes()
    {
        var root = _store.AddRoot(TestData.NewFolder()).Id;
        Save(root, "a.txt", "耐圧 10MPa の温度センサー");
        Save(root, "b.txt", "耐圧 100MPa");
        Save(root, "c.txt", "径 3 mm");

        // 10MPa must not match inside 100MPa, and half-width ｾﾝｻ must find センサー.
        Assert.Equal(["a.txt"], _store.Search("10MPa", "", 1).Items.Select(h => h.Name));
        Assert.Equal(["a.txt"], _store.Search("ｾﾝｻ", "", 1).Items.Select(h => h.Name));
        // 3ミリ has to find the text 3 mm.
        Assert.Equal(["c.txt"], _store.Search("3ミリ", "", 1).Items.Select(h => h.Name));
    }

    [Fact]
    public void Search_RanksByMatchedTermsThenNearness_AndFiltersByMatchCount()
    {
        var root = _store.AddRoot(TestData.NewFolder()).Id;
        Save(root, "far.txt", "pump " + new string('x', 100) + " valve");
        Save(root, "near.txt", "pump valve");
        Save(root, "one.txt", "pump only");

        var all = _store.Search("pump valve", "", 1, null, SearchQueryMode.Keyword);
        // near.txt and far.txt both match two terms and near.txt wins on the shorter gap; one.txt
        // matches one term and comes last.
        Assert.Equal(["near.txt", "far.txt", "one.txt"], all.Items.Select(h => h.Name));
        Assert.Equal([new MatchGroup(2, 2), new MatchGroup(1, 1)], all.Groups);
        // A match count of 1 keeps only hits with one matched term, so Total is 1.
        var single = _store.Search("pump valve", "", 1, 1, SearchQueryMode.Keyword);
        Assert.Equal((1L, "one.txt"), (single.Total, single.Items.Single().Name));
    }

    [Fact]
    public void Search_PagesTwentyHitsAtATime()
    {
        var root = _store.AddRoot(TestData.NewFolder()).Id;
        for (var i = 0; i < 25; i++) Save(root, $"f{i:00}.txt", "common");

        var first = _store.Search("common", "", 1);
        var second = _store.Search("common", "", 2);

        // 25 hits split as 20 on page 1 and 5 on page 2, with no id on both pages.
        Assert.Equal((25L, 20, 5), (first.Total, first.Items.Count, second.Items.Count));
        Assert.Empty(first.Items.Select(h => h.Id).Intersect(second.Items.Select(h => h.Id)));
    }
}
