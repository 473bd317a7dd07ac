/*
 * Checks how SearchQueryParser turns a query into search terms in each mode, and how TryParseMode
 * reads the mode text.
 */
using Xunit;

namespace Seeker.Tests;

public class SearchQueryParserTests
{
    [Fact]
    public void Keyword_SplitsOnWhitespaceButKeepsMeasurementsWhole()
    {
        // The second ポンプ is dropped, and 10 mm survives as one term despite its space.
        Assert.Equal(["ポンプ", "10 mm", "配管"], SearchQueryParser.Parse("ポンプ 10 mm 配管 ポンプ", SearchQueryMode.Keyword));
    }

    [Fact]
    public void Natural_DropsParticlesAndStopWords_JoinsTouchingWords_AndKeepsMeasurements()
    {
        Assert.Equal(["配管", "設計"], SearchQueryParser.Parse("配管の設計について", SearchQueryMode.Natural));
        // The measurement and its 以上 stay one term, and terms keep the order they had in the
        // query, as the next case shows.
        Assert.Equal(["圧力10MPa以上", "配管"], SearchQueryParser.Parse("圧力10MPa以上の配管について", SearchQueryMode.Natural));
        Assert.Equal(["配管", "圧力10MPa以上"], SearchQueryParser.Parse("配管の圧力10MPa以上について", SearchQueryMode.Natural));
        Assert.Equal(["配管設計基準", "ab-12"], SearchQueryParser.Parse("配管設計基準とab-12", SearchQueryMode.Natural));
    }

    [Fact]
    public void Auto_TreatsSentencesAndListsOfAlternativesApart()
    {
        Assert.Equal(["配管", "設計"], SearchQueryParser.Parse("配管の設計"));
        Assert.Equal(["配管設計"], SearchQueryParser.Parse("配管設計"));
        // In Auto mode 、 and または split the alternatives, and the closing のいずれか leaves no term.
        Assert.Equal(["ポンプ", "バルブ", "モーター"], SearchQueryParser.Parse("ポンプ、バルブまたはモーターのいずれか"));
        Assert.Empty(SearchQueryParser.Parse("   "));
    }

    [Fact]
    public void TryParseMode_AcceptsTheThreeModesOnly()
    {
        // Surrounding spaces and letter case are ignored, and a null mode means Auto.
        Assert.True(SearchQueryParser.TryParseMode(" Natural ", out var mode));
        Assert.Equal(SearchQueryMode.Natural, mode);
        Assert.True(SearchQueryParser.TryParseMode(null, out mode));
        Assert.Equal(SearchQueryMode.Auto, mode);
        Assert.False(SearchQueryParser.TryParseMode("fuzzy", out _));
    }
}
