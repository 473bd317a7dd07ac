/*
 * Scores a search hit against a list of query terms, where each distinct term is one condition.
 * Variants widens a term into the spellings it accepts. FindPositions finds literal occurrences of
 * those spellings. Field turns the occurrences of all terms into the number of distinct terms
 * found and the shortest stretch that holds them. Evaluate runs Field over a hit's name, path and
 * content and keeps the best result. Only the terms are normalized here, so callers must pass
 * texts that are already normalized, because all matching is ordinal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Seeker;

/// <summary>
/// How a hit is ordered among other hits.
///
/// Quality is one independent condition per distinct search term. A hit's name,
/// path and content are each judged by how many conditions they satisfy and how
/// near together those sit; the best field decides.
/// </summary>
public static class SearchRanking
{
    // A quantity is a number bound to a unit (3mm, 80%, 5kg). Longer units come
    // before their prefixes, so "mm" is tried before "m".
    static readonly Regex Quantity = new(
        @"\d+(?:\.\d+)?\s*(?:ミリメートル|ミリメータ|ミリ|mm/s|m/s|km/h|mm2|mm²|cm2|cm²|kpa|mpa|rpm|hz|kg|kn|kw|nm|n·m|µm|μm|mm|cm|℃|°c|bar|pa|m|g|n|v|a|%)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Finds the digit run, with an optional decimal part, inside a quantity or a spelling. Both
    /// FindPositions and Variants rely on it.
    /// </summary>
    static readonly Regex Number = new(@"\d+(?:\.\d+)?", RegexOptions.Compiled);

    /// <summary>
    /// Spellings a condition accepts: the normalized term itself, and for a quantity
    /// the number and unit both written together and with a space between them.
    /// Millimetres also accept their katakana spellings.
    /// </summary>
    public static IReadOnlyList<string> Variants(string term)
    {
        var normalized = SearchText.Normalize(term);
        var spellings = new HashSet<string>(StringComparer.Ordinal) { normalized };
        var match = Quantity.Match(normalized);
        if (match.Success)
        {
            // Example: a normalized term "3 mm" gives quantity "3mm". Variants then adds "3mm" and
            // "3 mm", and because the unit is mm it also adds each katakana unit both joined to
            // the number and spaced from it.
            var quantity = Regex.Replace(match.Value, @"\s+", "");
            spellings.Add(normalized[..match.Index]
                + quantity
                + normalized[(match.Index + match.Length)..]);
            // Quantity always begins with digits, so this match sits at index 0, and its length
            // splits the number from the unit. For example, "2.5mm" splits into "2.5" and "mm".
            var digits = Number.Match(quantity).Length;
            spellings.Add($"{normalized[..match.Index]}{quantity[..digits]} {quantity[digits..]}{normalized[(match.Index + match.Length)..]}");
            var unit = quantity[digits..];
            if (unit is "mm" or "ミリ" or "ミリメータ" or "ミリメートル")
                foreach (var word in new[] { "mm", "ミリ", "ミリメータ", "ミリメートル" })
                {
                    spellings.Add($"{normalized[..match.Index]}{quantity[..digits]}{word}{normalized[(match.Index + match.Length)..]}");
                    spellings.Add($"{normalized[..match.Index]}{quantity[..digits]} {word}{normalized[(match.Index + match.Length)..]}");
                }
        }
        return spellings.ToArray();
    }

    /// <summary>
    /// Is the named condition satisfied anywhere in the text?
    /// </summary>
    public static bool HasCondition(string text, string term)
        => FindPositions(text, term, 1).Count > 0;

    /// <summary>
    /// Where the condition is satisfied in a text already normalized the way the
    /// index folds it: every spelling in <see cref="Variants"/>, literal
    /// occurrences only, each position once, stopping at <paramref name="cap"/>.
    /// </summary>
    static List<(int Start, int End)> FindPositions(string text, string term, int cap)
    {
        var found = new List<(int Start, int End)>();
        foreach (var spelling in Variants(term))
        {
            // An empty spelling would match at every index, so it is skipped.
            if (spelling.Length == 0) continue;
            var number = Number.Match(spelling);
            for (int from = 0; from < text.Length && found.Count < cap;)
            {
                int at = text.IndexOf(spelling, from, StringComparison.Ordinal);
                if (at < 0) break;

                // A number never matches inside a bigger one: 20 is not 200.
                var whole = true;
                if (number.Success)
                {
                    int start = at + number.Index, after = start + number.Length;
                    // A hit is rejected when a digit or a dot touches the number on either side.
                    // Example: spelling "20mm" found in "120mm" at index 1 has '1' before it, so
                    // the hit is dropped.
                    if ((start > 0 && (char.IsDigit(text[start - 1]) || text[start - 1] == '.'))
                        || (after < text.Length && (char.IsDigit(text[after]) || text[after] == '.')))
                        whole = false;
                }
                if (whole && !found.Any(position => position.Start == at && position.End == at + spelling.Length))
                    found.Add((at, at + spelling.Length));

                // Resuming one character after the hit lets overlapping occurrences be found. The
                // cap is shared by all spellings, so once it is reached, the remaining spellings
                // are not searched.
                from = at + 1;
            }
        }
        return found;
    }

    /// <summary>What one field satisfies of the query, and the nearest those shared conditions sit.</summary>
    public sealed record FieldMatch(int Conditions, int Span, int Start);

    /// <summary>
    /// With no occurrences, the result is zero conditions, a span of int.MaxValue and start -1.
    /// </summary>
    public static FieldMatch Field(string normalizedText, IReadOnlyList<string> normalizedTerms)
    {
        var occurrences = new List<Occurrence>();
        for (int t = 0; t < normalizedTerms.Count; t++)
            foreach (var (start, end) in FindPositions(normalizedText, normalizedTerms[t], cap: 32))
                occurrences.Add(new Occurrence(t, start, end));

        if (occurrences.Count == 0)
            return new FieldMatch(0, int.MaxValue, -1);

        occurrences.Sort((a, b) => a.Start == b.Start
            ? a.End.CompareTo(b.End)
            : a.Start.CompareTo(b.Start));

        // Smallest stretch of the field holding the most conditions: a two-pointer
        // window over the sorted occurrences, shrunk from the left while its first
        // occurrence's term still occurs later in the window.
        var counts = new int[normalizedTerms.Count];
        int unique = 0, lo = 0;
        // The seed's span is int.MaxValue, so the first window always replaces it.
        var best = new FieldMatch(1, int.MaxValue, occurrences[0].Start);
        for (int hi = 0; hi < occurrences.Count; hi++)
        {
            var added = occurrences[hi];
            if (counts[added.Term]++ == 0) unique++;
            while (lo <= hi)
            {
                var firstLo = occurrences[lo].Start;
                // Occurrences are sorted by start, not by end, so an earlier occurrence can end
                // later. The window's end is therefore the latest end in it.
                var span = occurrences.GetRange(lo, hi - lo + 1).Max(o => o.End) - firstLo;
                if (unique > best.Conditions
                    || (unique == best.Conditions && span < best.Span))
                    best = new FieldMatch(unique, span, firstLo);

                // Example for terms a and b, with a at 0–1, a at 5–6 and b at 8–9. The first a is
                // dropped from the window, and the best result becomes 2 conditions with span 4
                // starting at 5.
                if (counts[occurrences[lo].Term] <= 1) break;
                counts[occurrences[lo].Term]--;
                lo++;
            }
        }
        return best;
    }

    /// <summary>
    /// The quality of a hit: the best of its name, path and content fields, by
    /// conditions satisfied and then by the nearest span. The content field's own
    /// start and condition count are carried along.
    /// </summary>
    public static Rank Evaluate(string name, string path, string content, IReadOnlyList<string> terms)
    {
        var inName = Field(name, terms);
        var inPath = Field(path, terms);
        var inContent = Field(content, terms);

        var fields = new[] { inName, inPath, inContent };
        int best = 0;
        // The comparisons are strict, so on a tie the earlier field wins: name over path, and path
        // over content.
        for (int i = 1; i < fields.Length; i++)
            if (fields[i].Conditions > fields[best].Conditions
                || (fields[i].Conditions == fields[best].Conditions && fields[i].Span < fields[best].Span))
                best = i;
        // The content start and content count come from the content field whichever field wins.
        return new Rank(fields[best].Conditions, fields[best].Span, best, inContent.Start, inContent.Conditions);
    }

    /// <summary>
    /// Term is an index into the list of terms passed to Field, and Field's counts array is indexed
    /// by it.
    /// </summary>
    sealed record Occurrence(int Term, int Start, int End);

    /// <summary><see cref="FieldPriority"/> is the winning field: 0 name, 1 path, 2 content.</summary>
    public sealed record Rank(int SharedConditions, int Span, int FieldPriority, int ContentStart, int ContentShared);
}
