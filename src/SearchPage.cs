namespace Seeker;

/// <summary>
/// One result returned from a search query.
/// </summary>
/// <param name="Id">The database identifier of the file that matched.</param>
/// <param name="Name">The file name without its folder path.</param>
/// <param name="Path">The path of the matching file.</param>
/// <param name="Extension">The file extension.</param>
/// <param name="Summary">The indexed content summary.</param>
/// <param name="MatchLocation">Where the match occurred.</param>
/// <param name="ExtractionStatus">The status recorded for this file during its last extraction.</param>
/// <param name="SizeBytes">The file size in bytes.</param>
/// <param name="ModifiedUtc">The last write time as a UTC timestamp.</param>
/// <param name="MatchedTerms">How many of the searched terms this file contains.</param>
/// <param name="NearbyTerms">How many terms fall near a matched one in the same file.</param>
/// <param name="NearSpan">The gap, in tokens, between matched terms in this file.</param>
public sealed record SearchHit(long Id, string Name, string Path, string Extension, string Summary,
    string MatchLocation, string ExtractionStatus, long SizeBytes, string ModifiedUtc,
    int MatchedTerms, int NearbyTerms, int NearSpan);

/// <summary>
/// One bucket of the "how many terms did a file match" breakdown.
/// </summary>
/// <param name="MatchedTerms">How many of the searched terms each file in this bucket contains.</param>
/// <param name="Files">How many indexed files contain this many of the searched terms.</param>
public sealed record MatchGroup(int MatchedTerms, long Files);

/// <summary>
/// One page of search results plus the context needed to render pagination controls.
/// </summary>
/// <param name="Items">The hits on this page.</param>
/// <param name="Total">The total number of matching files, not just this page.</param>
/// <param name="Page">The 1-based page number returned.</param>
/// <param name="PageSize">The maximum number of hits per page.</param>
/// <param name="ElapsedMs">How long the query took, in milliseconds.</param>
/// <param name="Terms">The search terms.</param>
/// <param name="Groups">How many indexed files match one term, two terms, three, and so on.</param>
/// <param name="MatchFilter">The "matched N term(s)" value requested, or null to show every matching file.</param>
public sealed record SearchPage(IReadOnlyList<SearchHit> Items, long Total, int Page, int PageSize, long ElapsedMs, IReadOnlyList<string> Terms, IReadOnlyList<MatchGroup> Groups, int? MatchFilter);
