/*
 * Checks free-text unit search against a single fixed project and unit, and the ranking of help
 * articles. PropertyTextSearch.Match returns whether the query matched and whether the match was
 * only approximate. HelpSearch.Rank returns articles in order, or none when too few query terms
 * hit.
 */
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Xunit;

namespace Syvania.Tests;

public class SearchTests
{
    static readonly RealEstateProject Project = new() { Name = "Marina Bay", City = "Hurghada" };
    /// <summary>
    /// Queries are judged against these values: 3 bedrooms, floor 2, sea view, balcony, elevator,
    /// Apartment type and a partial sea view description.
    /// </summary>
    static readonly PropertyUnit Unit = new()
    {
        PropertyType = PropertyType.Apartment, Bedrooms = 3, Floor = 2, HasSeaView = true, HasBalcony = true, HasElevator = true, ViewDescription = "partial sea view",
    };

    static TextSearchMatch Match(string? query) => PropertyTextSearch.Match(query, Project, Unit);

    [Fact]
    public void Blank_queries_match_all_while_overlong_filler_only_or_dangling_ones_match_none()
    {
        Assert.Equal(new TextSearchMatch(true, false), Match("  "));
        // The queries cover 401 characters, filler words only, a trailing "without" and 41 words.
        // Each is refused instead of matching everything; the repeated words stay under 400
        // characters, so the word count alone triggers the refusal.
        Assert.All([new string('a', 401), "with the and", "balcony without", string.Join(' ', Enumerable.Repeat("bay", 41))], q => Assert.False(Match(q).Matched));
    }

    [Theory]
    [InlineData("3 bedrooms", true)]
    [InlineData("3br", true)]
    [InlineData("zwei Schlafzimmer", false)]
    [InlineData("floor 2", true)]
    [InlineData("bathrooms", false)]
    [InlineData("Meerblick mit Balkon", true)]
    [InlineData("partial sea view", true)]
    [InlineData("full sea view", false)]
    [InlineData("no balcony", false)]
    [InlineData("no villa", false)]
    [InlineData("villa", false)]
    [InlineData("Wohnung in Hurghada", true)]
    [InlineData("cairo", false)]
    public void Measures_features_types_negations_and_free_words_must_all_hold(string query, bool matched) =>
        Assert.Equal(new TextSearchMatch(matched, false), Match(query));

    [Fact]
    public void Close_misspellings_still_match_but_are_marked_approximate()
    {
        Assert.All(["balkony", "lfit", "Hurgada"], q => Assert.Equal(new TextSearchMatch(true, true), Match(q)));
        // An exact spelling is not marked approximate, whatever its letter case.
        Assert.Equal(new TextSearchMatch(true, false), Match("hurghada"));
    }

    static readonly FeatureHelpArticle Backup = new("backup", "Backup", "Keep a safe copy of your data.", ["Open the settings."]);
    static readonly FeatureHelpArticle Reports = new("reports", "Reports", "Export a backup copy of each report.", ["Choose export."]);

    [Fact]
    public void Help_ranks_title_and_alias_hits_first_and_needs_most_terms_to_name_the_topic()
    {
        string Rank(string query) => string.Join(",", HelpSearch.Rank(query, [Reports, Backup]).Select(a => a.Id));

        // A blank query returns the articles in their given order. A title hit ranks Backup ahead
        // of Reports, whose text merely mentions backup. Queries with an extra unknown term, such
        // as "copy export zebra", can drop every article.
        Assert.Equal(["reports,backup", "", "backup,reports", "backup", "backup", "", "reports", ""],
            new[] { " ", "how can I do", "backup", "restore", "backup restore zebra", "backup zebra quokka", "copy export", "copy export zebra" }.Select(Rank));
        Assert.Empty(HelpSearch.Rank("backup " + new string('x', 400), [Backup]));
        // A misspelled German query still finds the exchange calculator topic first.
        Assert.Equal("exchange-calculator", HelpSearch.Rank("wechselkurz", [FeatureHelpContent.Updates("de"), FeatureHelpContent.ExchangeCalculator("de")])[0].Id);
    }
}
