/*
 * Unit tests of property pricing and status rules that need neither server nor database:
 * fixed-price and commission lookup, price per area, the import-review marker, the
 * ownership-conflict status guard and search scope. Each test builds its own inputs, so the tests
 * share no state.
 */
using System.Globalization;
using Syvania.Core.Common;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Xunit;
using static Syvania.Core.Enums.PropertyStatus;

namespace Syvania.Tests.Jobs;

public class PropertyJobsTests
{
    static readonly Guid Developer = Guid.NewGuid(), Broker = Guid.NewGuid(), Project = Guid.NewGuid(), Unit = Guid.NewGuid();

    [Fact]
    public void Unit_list_uses_the_owner_or_broker_fixed_price_the_project_commission_and_a_price_per_area()
    {
        var offers = new PropertyOfferLookup(
            [new PropertyCurrencyPrice { PropertyUnitId = Unit, CompanyId = Developer, CurrencyCode = "EUR", Amount = 60000 },
             new PropertyCurrencyPrice { PropertyUnitId = Unit, CompanyId = Broker, CurrencyCode = "EUR", Amount = 65000 }],
            [new ProjectBrokerAccess { RealEstateProjectId = Project, BrokerageCompanyId = Broker }],
            [new CommissionAgreement { BrokerageCommissionValue = 2 }, new CommissionAgreement { RealEstateProjectId = Project, BrokerageCommissionValue = 3 }]);

        Assert.Equal(60000, offers.FixedPrice(Unit, Developer, "EUR")!.Amount);
        Assert.Equal(65000, offers.FixedPrice(Unit, Broker, "EUR")!.Amount);
        // A currency with no price, or no company, gives null rather than another company's price.
        Assert.Null(offers.FixedPrice(Unit, Developer, "USD"));
        Assert.Null(offers.FixedPrice(Unit, null, "EUR"));
        // An agreement for the project wins; any other project falls back to the agreement with no
        // project set.
        Assert.Equal(3, offers.Commission(Project)!.BrokerageCommissionValue);
        Assert.Equal(2, offers.Commission(Guid.NewGuid())!.BrokerageCommissionValue);

        Assert.Null(PropertyPricePerArea.Calculate(250000, 0));
        // 250,000 over 83 m² is 3,012.05 and over 100 m² is 2,500.00, with one line per area.
        Assert.Equal("3,012.05 EGP/m² · living area\n2,500.00 EGP/m² · gross area",
            PropertyPricePerArea.Summary(250000, 83, 100, "EGP", "en", CultureInfo.InvariantCulture));
        // A blank currency gives a dash instead of a summary.
        Assert.Equal("—", PropertyPricePerArea.Summary(250000, 83, 100, " ", "en"));
    }

    [Fact]
    public void Import_review_is_a_blocked_unit_whose_notes_start_with_the_marker()
    {
        const string marker = "PRÜFBESTAND – für Angebote gesperrt. Quelle: frei";
        Assert.True(PropertyReviewStatus.IsImportReview(Blocked, marker));
        Assert.False(PropertyReviewStatus.IsImportReview(Available, marker));
        // The marker has to open the notes; any text in front of it fails.
        Assert.False(PropertyReviewStatus.IsImportReview(Blocked, "Hinweis: " + marker));
        Assert.False(PropertyReviewStatus.IsImportReview(Blocked, null));
    }

    [Fact]
    public void Ownership_conflict_policy_blocks_any_requested_status_while_the_conflict_is_open_or_in_review()
    {
        // An open conflict turns the requested status into Blocked; without one, the request
        // passes unchanged.
        Assert.Equal(Blocked, OwnershipConflictStatusPolicy.Protect(Available, hasUnresolvedConflict: true));
        Assert.Equal(Sold, OwnershipConflictStatusPolicy.Protect(Sold, hasUnresolvedConflict: false));
        Assert.True(OwnershipConflictStatusPolicy.IsUnresolved(OwnershipConflictStatus.InReview));
        Assert.False(OwnershipConflictStatusPolicy.IsUnresolved(OwnershipConflictStatus.Resolved));
    }

    [Fact]
    public void Search_matches_city_or_district_after_normalising_and_offers_only_released_units_to_customers()
    {
        var project = new RealEstateProject { City = "Hurghada", District = "El Gouna" };
        Assert.True(PropertySearchScope.MatchesLocation(project, "  HURGHADA "));
        // Accents and case are ignored, so gouná matches the district.
        Assert.True(PropertySearchScope.MatchesLocation(project, "el gouná"));
        Assert.True(PropertySearchScope.MatchesLocation(project, ""));
        // Only a whole value matches, not a prefix.
        Assert.False(PropertySearchScope.MatchesLocation(project, "Hurgh"));

        // Available stock includes reserved units but not blocked ones.
        Assert.True(PropertySearchScope.Includes(Reserved, PropertySearchStock.Available));
        Assert.False(PropertySearchScope.Includes(Blocked, PropertySearchStock.Available));
        Assert.True(PropertySearchScope.Includes(Blocked, PropertySearchStock.Blocked));
        Assert.False(PropertySearchScope.Includes(Sold, PropertySearchStock.Blocked));
        // An undefined stock value includes nothing.
        Assert.False(PropertySearchScope.Includes(Available, (PropertySearchStock)9));
        Assert.False(PropertySearchScope.CanSelectForCustomer(Unavailable));
    }
}
