/*
 * Names three query modes; nothing here interprets them.
 */
namespace Seeker;

public enum SearchQueryMode
{
    Auto,
    Keyword,
    Natural,
}
