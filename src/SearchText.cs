/*
 * Maps text to one search form: NFKC folds width variants, lower-casing removes case, then a fixed
 * table shortens long-vowel katakana endings so both spellings converge.
 */
using System.Text;

namespace Seeker;

/// <summary>
/// Normalize for search: NFKC + lower-case + fixed long-vowel variant merge.
/// </summary>
public static class SearchText
{
    /// <summary>Normalize for display/terms: NFKC, lower-case, and fixed long-vowel variant merge so e.g. センサー and センサ share one normalized form.</summary>
    public static string Normalize(string input)
    {
        // Null and empty input both yield an empty string, never null.
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }

        // NFKC runs first so half-width input like ｾﾝｻｰ becomes センサー before the table is matched.
        string result = input.Normalize(NormalizationForm.FormKC).ToLowerInvariant();
        // Long-vowel variants: merge variant spellings under one normalized term (e.g. センサー/センサ).
        foreach ((string from, string to) in Variants)
        {
            result = result.Replace(from, to, StringComparison.Ordinal);
        }
        return result;
    }

    /// <summary>
    /// Plain substring pairs: a match inside a longer word is also shortened.
    /// </summary>
    private static readonly (string From, string To)[] Variants =
    [
        ("モーター", "モータ"),
        ("サーバー", "サーバ"),
        ("センサー", "センサ"),
        ("コンピューター", "コンピュータ"),
        ("プリンター", "プリンタ"),
        ("スキャナー", "スキャナ"),
        ("コントローラー", "コントローラ"),
        ("エンコーダー", "エンコーダ"),
        ("インバーター", "インバータ"),
        ("アクチュエーター", "アクチュエータ"),
        ("シリンダー", "シリンダ"),
        ("フィルター", "フィルタ"),
        ("パラメーター", "パラメータ"),
    ];
}
