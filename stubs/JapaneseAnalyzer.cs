/*
 * Stand-in for JapaneseAnalyzer of the package Lucene.Net.Analysis.Kuromoji, which no registry
 * here serves. Word splitting is handed on to ICUTokenizer, whose dictionary segments Japanese;
 * tokens written only in hiragana (particles, okurigana, auxiliaries) are dropped, and the rest
 * lower-cased.
 */
using System.Text.RegularExpressions;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Analysis.Icu.Segmentation;
using Lucene.Net.Analysis.TokenAttributes;
using Lucene.Net.Analysis.Util;
using Lucene.Net.Util;

namespace Lucene.Net.Analysis.Ja;

public sealed class JapaneseAnalyzer : Analyzer
{
    private readonly LuceneVersion _version;

    public JapaneseAnalyzer(LuceneVersion version)
    {
        _version = version;
    }

    protected override TokenStreamComponents CreateComponents(string fieldName, TextReader reader)
    {
        var source = new ICUTokenizer(reader);
        return new TokenStreamComponents(source, new LowerCaseFilter(_version, new HiraganaOnlyFilter(_version, source)));
    }

    private sealed class HiraganaOnlyFilter : FilteringTokenFilter
    {
        private readonly ICharTermAttribute _term;

        public HiraganaOnlyFilter(LuceneVersion version, TokenStream input) : base(version, input)
        {
            _term = AddAttribute<ICharTermAttribute>();
        }

        protected override bool Accept() => !Regex.IsMatch(_term.ToString(), @"^[\u3041-\u309f]+$");
    }
}
