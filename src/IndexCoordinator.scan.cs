/*
 * The indexing half of IndexCoordinator: ScanRoot walks one root, keeps files whose size and
 * last-write time are unchanged, extracts and stores new and changed ones, and then removes the
 * documents whose files were not seen in this pass.
 */
namespace Seeker;

public sealed partial class IndexCoordinator
{
    private void ScanRoot(FolderRecord root, CancellationToken cancellation)
    {
        var scan = Guid.NewGuid().ToString("N");
        var stored = _store.GetDocuments(root.Id);
        foreach (var path in WalkFiles(root.Path, ex => Update(p => p with { Failed = p.Failed + 1, LastError = ex.Message })))
        {
            cancellation.ThrowIfCancellationRequested();
            Update(p => p with { CurrentPath = path });
            long size = 0, ticks = 0;
            ExtractionResult extracted;
            try
            {
                var info = new FileInfo(path);
                size = info.Length;
                ticks = info.LastWriteTimeUtc.Ticks;
                if (stored.TryGetValue(path, out var old) && old == (size, ticks))
                {
                    _store.MarkSeen(path, scan);
                    Update(p => p with { Scanned = p.Scanned + 1, Skipped = p.Skipped + 1 });
                    continue;
                }
                extracted = _extractor.Extract(path);
                Update(p => p with { Indexed = p.Indexed + 1 });
            }
            catch (Exception ex)
            {
                // The file stays findable by name and path; the summary tells why it has no text.
                extracted = new ExtractionResult("", "本文を抽出できませんでした: " + ex.Message, "抽出エラー");
                Update(p => p with { Failed = p.Failed + 1, LastError = $"{path}: {ex.Message}" });
            }
            _store.SaveDocument(root.Id, path, size, ticks, extracted, scan);
            Update(p => p with { Scanned = p.Scanned + 1 });
        }

        // A cancelled pass has not seen every file, so it must not delete anything.
        cancellation.ThrowIfCancellationRequested();
        var removed = _store.DeleteUnseen(root.Id, scan);
        _store.MarkIndexed(root.Id);
        Update(p => p with { Removed = p.Removed + removed });
    }
}
