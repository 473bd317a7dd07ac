namespace Seeker;

/// <summary>
/// The state of the current or last indexing pass, as IndexCoordinator publishes it and
/// /api/status serves it.
/// </summary>
public sealed record IndexProgress(bool Running, bool Cancelling, string Phase, string CurrentPath,
    long TotalFiles, long Scanned, long Indexed, long Skipped, long Failed, string? LastError,
    string? StartedUtc, string? FinishedUtc, long Removed, bool Counting);
