/*
 * Turns a typed query into an ordered list of search terms. Keyword input is split on whitespace
 * but keeps measurements whole, and a trailing いずれか or どれか turns a comma or または list into
 * alternatives. Sentences have measurements, identifiers and decimals cut out first; the rest goes
 * through Lucene's Japanese analyzer, and touching kanji or katakana tokens are joined back. Every
 * path ends in DistinctNonEmpty.
 */
using System.Text;
using System.Text.RegularExpressions;
using Lucene.Net.Analysis.Ja;
using Lucene.Net.Analysis.TokenAttributes;
using Lucene.Net.Util;

namespace Seeker;

public static class SearchQueryParser
{
    private const string UnitPattern = @"(?:ミリメートル|ミリメータ|ミリ|mm/s|m/s|km/h|mm2|mm²|cm2|cm²|kpa|mpa|rpm|hz|kg|kn|kw|nm|n·m|µm|μm|mm|cm|℃|°c|bar|pa|m|g|n|v|a|%)";
    /// <summary>
    /// Matches an optional run of up to 20 kanji or katakana, a number, optional spaces, a unit and
    /// an optional comparison word, so 圧力10MPa以上 is one match; IgnoreCase lets MPa match mpa, and
    /// the trailing lookahead rejects 10mmx.
    /// </summary>
    private static readonly Regex MeasurementExpression = new(
        @"(?<![a-zA-Z0-9])(?:[\u3400-\u9fff\u30a0-\u30ffー]{1,20})?\d+(?:\.\d+)?\s*" + UnitPattern +
        @"(?:(?:を)?(?:超過|超える|上回る|未満|以上|以下|以内|超))?(?![a-zA-Z0-9])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Letters or digits joined by hyphens or underscores, such as AB-12 or x_y_z; a word with no
    /// separator doesn't match.
    /// </summary>
    private static readonly Regex IdentifierPattern = new(
        @"(?<![a-zA-Z0-9])[a-zA-Z0-9]+(?:[-_][a-zA-Z0-9]+)+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex DecimalPattern = new(
        @"(?<![a-zA-Z0-9])\d+\.\d+(?![a-zA-Z0-9])", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "の", "に", "を", "が", "は", "へ", "と", "で", "も", "より", "から", "まで",
        "について", "以前", "知る", "知り", "たい", "欲しい", "ほしい", "する", "ある", "です", "ます",
        "ください", "教える", "教え", "探す", "探し", "調べる", "調べ", "内容", "こと", "もの", "ため",
        "今回", "何", "検索"
    };

    /// <summary>
    /// Input is trimmed and lower-cased; an unknown value returns false with mode left at Auto.
    /// </summary>
    public static bool TryParseMode(string? value, out SearchQueryMode mode)
    {
        mode = SearchQueryMode.Auto;
        return (value?.Trim().ToLowerInvariant()) switch
        {
            null or "" or "auto" => true,
            "keyword" => Assign(SearchQueryMode.Keyword, out mode),
            "natural" => Assign(SearchQueryMode.Natural, out mode),
            _ => false
        };

        static bool Assign(SearchQueryMode value, out SearchQueryMode target)
        {
            target = value;
            return true;
        }
    }

    public static IReadOnlyList<string> Parse(string query, SearchQueryMode mode = SearchQueryMode.Auto)
    {
        var input = query.Trim();
        if (input.Length == 0) return Array.Empty<string>();
        // NFKC folds full-width letters and digits to ASCII (１０ｍｍ becomes 10mm), so the ASCII
        // patterns below also catch full-width input.
        var normalizedQuery = input.Normalize(NormalizationForm.FormKC);
        var natural = mode == SearchQueryMode.Natural
            || (mode == SearchQueryMode.Auto && IsNaturalSentence(normalizedQuery));
        if (mode == SearchQueryMode.Keyword)
            return ParseExplicitKeywords(normalizedQuery);

        // Alternatives take precedence over sentence handling, even though their commas would also
        // mark the text as a sentence.
        var alternatives = ParseExplicitAlternatives(normalizedQuery);
        if (alternatives.Count > 0) return alternatives;
        if (!natural) return ParseExplicitKeywords(normalizedQuery);

        var result = new List<(int start, int end, string term, bool measurement)>();
        // Each match becomes spaces of the same length rather than being removed, so all later
        // offsets, the analyzer's included, still index normalizedQuery and the tuples can be
        // sorted by position; because the patterns run in order, a decimal inside a measurement is
        // taken only by the measurement.
        var reserved = MeasurementExpression.Replace(normalizedQuery, m =>
        {
            result.Add((m.Index, m.Index + m.Length, m.Value, true));
            return new string(' ', m.Length);
        });
        reserved = IdentifierPattern.Replace(reserved, m =>
        {
            result.Add((m.Index, m.Index + m.Length, m.Value, true));
            return new string(' ', m.Length);
        });
        reserved = DecimalPattern.Replace(reserved, m =>
        {
            // Identifiers and decimals are flagged as measurements too, which keeps them out of
            // the merge below.
            result.Add((m.Index, m.Index + m.Length, m.Value, true));
            return new string(' ', m.Length);
        });

        // Use Lucene's Japanese analyzer for segmentation. This separates particles without
        // relying on a large handwritten vocabulary list.
        using var analyzer = new JapaneseAnalyzer(LuceneVersion.LUCENE_48);
        using var tokens = analyzer.GetTokenStream("query", reserved);
        var term = tokens.AddAttribute<ICharTermAttribute>();
        var offset = tokens.AddAttribute<IOffsetAttribute>();
        tokens.Reset();
        while (tokens.IncrementToken())
        {
            var value = term.ToString().Trim();
            if (value.Length == 0 || StopWords.Contains(value)) continue;
            if (value.All(c => char.IsPunctuation(c) || char.IsWhiteSpace(c))) continue;
            result.Add((offset.StartOffset, offset.EndOffset, value, false));
        }
        tokens.End();

        // The tokenizer can split compounds too aggressively. Re-join touching tokens written
        // only in kanji or katakana, up to 32 characters per joined term.
        var ordered = result.OrderBy(t => t.start).ToArray();
        var merged = new List<(int start, int end, string term, bool measurement)>();
        foreach (var item in ordered)
        {
            if (merged.Count > 0)
            {
                var previous = merged[^1];
                // Example: 配管 at 0–2 and 設計 at 2–4 join into 配管設計 at 0–4; a hiragana token fails
                // IsJapaneseWord and is never joined.
                if (!previous.measurement && !item.measurement
                    && previous.end == item.start
                    && previous.term.Length + item.term.Length <= 32
                    && IsJapaneseWord(previous.term) && IsJapaneseWord(item.term))
                {
                    merged[^1] = (previous.start, item.end, previous.term + item.term, false);
                    continue;
                }
            }

            merged.Add(item);
        }

        return DistinctNonEmpty(merged.Select(item => item.term));
    }

    private static IReadOnlyList<string> ParseExplicitKeywords(string input)
    {
        var conditions = new List<string>();
        var cursor = 0;
        // Measurements stay whole even with a space inside, so ポンプ 10 mm gives ポンプ and 10 mm; only
        // the text between matches is split on whitespace.
        foreach (Match measurement in MeasurementExpression.Matches(input))
        {
            if (measurement.Index > cursor)
                AddWhitespaceTerms(input[cursor..measurement.Index], conditions);

            conditions.Add(measurement.Value.Trim());
            cursor = measurement.Index + measurement.Length;
        }

        if (cursor < input.Length)
            AddWhitespaceTerms(input[cursor..], conditions);

        return DistinctNonEmpty(conditions);
    }

    private static void AddWhitespaceTerms(string input, List<string> conditions)
    {
        foreach (var term in Regex.Split(input, @"\s+"))
            if (!string.IsNullOrWhiteSpace(term)) conditions.Add(term.Trim());
    }

    private static IReadOnlyList<string> ParseExplicitAlternatives(string query)
    {
        // Only a query ending in いずれか or どれか, optionally after の and before closing punctuation,
        // counts; if nothing was stripped it isn't a list. A、BまたはCのいずれか gives A, B and C, while a
        // single remaining part returns empty so Parse falls through.
        var body = Regex.Replace(query.Trim(), @"(?:の)?(?:いずれか|どれか)[。．.!！?？]*$", "").Trim();
        if (body.Length == query.Trim().Length) return Array.Empty<string>();
        var parts = Regex.Split(body, @"\s*(?:、|，|,|または|もしくは)\s*")
            .Select(part => part.Trim().Trim('。', '．', '.', '！', '!'))
            .Where(part => part.Length > 0)
            .ToArray();
        return parts.Length >= 2 ? DistinctNonEmpty(parts) : Array.Empty<string>();
    }

    private static bool IsJapaneseWord(string text)
    {
        return Regex.IsMatch(text, @"^[\u3400-\u9fff\u30a0-\u30ffー]+$");
    }

    private static bool IsNaturalSentence(string query)
    {
        // Punctuation and requirement phrases are decisive. Otherwise use one lexical feature:
        // Japanese text without spaces is treated as a sentence; spaced text stays keywords.
        if (query.Contains("知りたい", StringComparison.Ordinal)
            || query.Contains("について", StringComparison.Ordinal)
            || query.Contains("教えて", StringComparison.Ordinal)
            || query.Contains("探したい", StringComparison.Ordinal)
            || query.Contains('、') || query.Contains('。'))
            return true;
        if (query.Any(char.IsWhiteSpace)) return false;
        // && binds before ||: either at least 12 characters containing hiragana, or two or more
        // kanji or katakana, a particle, then a kanji, katakana or digit; 配管の設計 passes the second
        // test, 配管設計 fails both.
        return query.Length >= 12 && Regex.IsMatch(query, @"[ぁ-ん]")
            || Regex.IsMatch(query, @"[\p{IsCJKUnifiedIdeographs}ァ-ヶー]{2,}(?:が|を|は|の|に|で)[\p{IsCJKUnifiedIdeographs}ァ-ヶー0-9]{1,}");
    }

    private static IReadOnlyList<string> DistinctNonEmpty(IEnumerable<string> terms)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var term in terms)
        {
            // Duplicates are judged by the SearchText.Normalize key, but the first trimmed
            // spelling is returned, in input order.
            var key = SearchText.Normalize(term.Trim());
            if (key.Length == 0 || !seen.Add(key)) continue;
            result.Add(term.Trim());
        }

        return result;
    }
}
