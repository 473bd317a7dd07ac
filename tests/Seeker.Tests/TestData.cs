/*
 * Helpers shared by all tests: finding src, resetting the index database beside the binaries,
 * making temporary folders and files, and waiting on background work with a time limit.
 */
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using Xunit;

// Every test shares index.sqlite beside the binaries, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Seeker.Tests;

internal static class TestData
{
    public static string SourceDirectory
    {
        get
        {
            // Climbs from the test binaries until a folder holds src/wwwroot/index.html.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "wwwroot", "index.html"))) dir = dir.Parent!;
            return Path.Combine(dir.FullName, "src");
        }
    }

    public static void DeleteDatabase()
    {
        // Pooled connections hold the database files open, so they are closed first.
        SqliteConnection.ClearAllPools();
        // SQLite can leave -wal and -shm files beside the main one; File.Delete ignores ones that
        // don't exist.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
            File.Delete(Path.Combine(AppContext.BaseDirectory, "index.sqlite" + suffix));
    }

    public static SearchStore FreshStore()
    {
        DeleteDatabase();
        var store = new SearchStore();
        store.Initialize();
        return store;
    }

    public static string NewFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "seeker-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static string Write(string folder, string name, string text)
    {
        var path = Path.Combine(folder, name);
        // Creates any subfolders given in name, as with sub/notes.md.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public static void WriteZip(string path, string part, string xml)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Declared after the archive, the writer is disposed first, flushing into the entry before
        // the archive is written out.
        using var writer = new StreamWriter(zip.CreateEntry(part).Open());
        writer.Write(xml);
    }

    public static void WaitUntil(Func<bool> done)
    {
        // Checks every 20 ms and fails with timed out after 60 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(20);
        }
    }

    public static IndexProgress RunPass(IndexCoordinator worker)
    {
        Assert.True(worker.Start());
        WaitUntil(() => !worker.IsRunning);
        return worker.Snapshot();
    }
}
