/*
 * Runs one background indexing pass at a time over the roots from SearchStore.GetRoots and
 * publishes progress as an immutable IndexProgress record guarded by _sync, so readers always see
 * a whole record. Start launches Run on the thread pool, Cancel signals the shared token, and
 * Snapshot and IsRunning read the current record. Run walks every root once just to count files,
 * then hands each root to ScanRoot.
 */
using System.Globalization;

namespace Seeker;

public sealed partial class IndexCoordinator
{
    private readonly SearchStore _store;
    private readonly DocumentTextExtractor _extractor = new();
    private readonly object _sync = new();
    private CancellationTokenSource? _cts;
    private IndexProgress _progress = new(false, false, "未実行", "", 0, 0, 0, 0, 0, null, null, null, 0, false);

    public IndexCoordinator(SearchStore store)
    {
        _store = store;
    }

    public bool IsRunning
    {
        get { lock (_sync) return _progress.Running; }
    }

    public IndexProgress Snapshot()
    {
        lock (_sync) return _progress;
    }

    public bool Start()
    {
        CancellationToken token;
        lock (_sync)
        {
            if (_progress.Running) return false;
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            // Running is set while the lock is still held, so a racing second Start sees it and
            // returns false.
            _progress = new IndexProgress(true, false, "対象ファイル数を確認中", "", 0, 0, 0, 0, 0,
                null, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture), null, 0, true);
            token = _cts.Token;
            _ = Task.Run(() => Run(token));
            return true;
        }
    }

    public bool Cancel()
    {
        lock (_sync)
        {
            if (!_progress.Running) return false;
            // Only flags the record and signals the token; Run reports the final phase once it
            // observes the cancellation.
            _progress = _progress with { Cancelling = true, Phase = "キャンセル処理中" };
            _cts?.Cancel();
            return true;
        }
    }

    /// <summary>
    /// Callers pass a change to the current record rather than a whole new record, so fields set by
    /// other updates in between are kept.
    /// </summary>
    private void Update(Func<IndexProgress, IndexProgress> mutate)
    {
        lock (_sync) _progress = mutate(_progress);
    }

    private void Run(CancellationToken cancellation)
    {
        try
        {
            var roots = _store.GetRoots();
            long total = 0;
            foreach (var root in roots)
            {
                cancellation.ThrowIfCancellationRequested();
                Update(p => p with { CurrentPath = root.Path });
                // Counting pass: errors go to a no-op handler and only the number of yielded files
                // is kept.
                foreach (var _ in WalkFiles(root.Path, _ => { }))
                {
                    cancellation.ThrowIfCancellationRequested();
                    total++;
                }
            }

            Update(p => p with { TotalFiles = total, Counting = false, Phase = "索引処理中", CurrentPath = "" });

            foreach (var root in roots)
            {
                cancellation.ThrowIfCancellationRequested();
                ScanRoot(root, cancellation);
            }

            // TotalFiles is reset to the scanned count, so the finished record stays consistent
            // even if files changed between the two passes.
            Update(p => p with { TotalFiles = p.Scanned, Phase = p.Failed > 0 ? "完了（エラーあり）" : "完了" });
        }
        catch (OperationCanceledException)
        {
            Update(p => p with { Phase = "キャンセルしました" });
        }
        catch (Exception ex)
        {
            Update(p => p with { Phase = "エラーで停止", LastError = ex.Message });
        }
        finally
        {
            // Runs on success, cancellation and failure alike, so IsRunning always returns to
            // false and a later Start is accepted.
            Update(p => p with
            {
                Running = false,
                Cancelling = false,
                Counting = false,
                CurrentPath = "",
                FinishedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
            });
        }
    }

    /// <summary>
    /// Depth-first walk with an explicit stack, so deep trees can't overflow the call stack; a
    /// directory's files are yielded before its subdirectories, which come out in reverse listing
    /// order.
    /// </summary>
    private static IEnumerable<string> WalkFiles(string root, Action<Exception> onError)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var path = pending.Pop();
            if (SearchStore.IsWithin(path, AppContext.BaseDirectory)) continue;
            string[] files;
            string[] directories;
            try
            {
                // Both listings share one try, so if the subdirectory listing fails, that
                // directory's files are skipped too.
                files = Directory.GetFiles(path);
                directories = Directory.GetDirectories(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                onError(ex);
                continue;
            }

            foreach (var file in files) yield return file;
            foreach (var directory in directories)
            {
                try
                {
                    // Reparse points such as symbolic links and junctions are not followed, so a
                    // link back up the tree can't loop forever.
                    if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0)
                        pending.Push(directory);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    onError(ex);
                }
            }
        }
    }
}
