/*
 * Checks the client's catalog logic against a seeded test database. The first test covers which
 * projects CompanyCatalogQuery shows for each company type and role. Two tests cover how
 * CatalogDuplicateDetector groups units across projects and the German labels it reports. The last
 * covers ExchangeRateService skipping a refresh when a stored rate is recent. Each test builds its
 * own TestDatabase and seeds entities, linking them through Id values read from objects before
 * SeedAsync runs. It then queries through a context from db.Open().
 */
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Synchronization;
using Xunit;

namespace Syvania.Tests.Client;

public class CatalogTests
{
    [Fact]
    public async Task Catalog_visibility_follows_the_company_type_and_role()
    {
        await using var db = await TestDatabase.CreateAsync();
        Company dev = new() { Name = "Dev" }, brk = new() { Name = "Brk" }, other = new() { Name = "Other" };
        // The local factory leaves IsVisibleToAllBrokerages false unless asked, so a project is
        // visible to a brokerage only through ownership, that flag, or an access row.
        RealEstateProject Project(string name, Company owner, bool all = false) => new() { Name = name, OwnerCompanyId = owner.Id, IsVisibleToAllBrokerages = all };
        // Granted and Revoked are kept as variables because the access rows below need their Ids.
        RealEstateProject granted = Project("Granted", other), revoked = Project("Revoked", other);
        // Six projects are seeded. Only the access row for Granted is active; Revoked's row has
        // IsActive false, so it must count as no access.
        await db.SeedAsync(dev, brk, other, Project("DevOwn", dev), Project("BrkOwn", brk), Project("AllBrokers", other, all: true),
            granted, revoked, Project("Unrelated", other),
            new ProjectBrokerAccess { RealEstateProjectId = granted.Id, BrokerageCompanyId = brk.Id },
            new ProjectBrokerAccess { RealEstateProjectId = revoked.Id, BrokerageCompanyId = brk.Id, IsActive = false });
        await using var context = db.Open();
        // Sorting by name lets each expected array be compared in order.
        Task<string[]> Visible(Company company, CompanyType type, UserRole role) => CompanyCatalogQuery.Apply(context.RealEstateProjects, context, company.Id, type, role)
            .OrderBy(p => p.Name).Select(p => p.Name).ToArrayAsync();

        // A platform operator sees every project, all six, even though the company passed is an
        // unrelated one.
        Assert.Equal(6, (await Visible(other, CompanyType.PlatformOperator, UserRole.PlatformEmployee)).Length);
        // A developer sees only projects it owns; AllBrokers is excluded because visible-to-all
        // concerns brokerages only.
        Assert.Equal(["DevOwn"], await Visible(dev, CompanyType.Developer, UserRole.DeveloperEmployee));
        // A brokerage sees its own project, the visible-to-all one and the one with an active
        // access row; Revoked and Unrelated stay hidden.
        Assert.Equal(["AllBrokers", "BrkOwn", "Granted"], await Visible(brk, CompanyType.Brokerage, UserRole.Agent));
        // The combined type is scoped by role.
        Assert.Equal(["AllBrokers", "BrkOwn", "Granted"], await Visible(brk, CompanyType.DeveloperAndBrokerage, UserRole.BrokerageAdministrator));
        // With a developer role the same combined company falls back to the developer rule and
        // sees only the project it owns.
        Assert.Equal(["BrkOwn"], await Visible(brk, CompanyType.DeveloperAndBrokerage, UserRole.DeveloperAdministrator));
        // A role that does not fit the company type yields nothing rather than a default view.
        Assert.Empty(await Visible(brk, CompanyType.Brokerage, UserRole.DeveloperAdministrator));
        // PlatformAdministrator alone does not open the catalog; the company type must be
        // PlatformOperator as well.
        Assert.Empty(await Visible(dev, CompanyType.Developer, UserRole.PlatformAdministrator));
    }

    /// <summary>
    /// Bedrooms and bathrooms default to 0, which the tests below use to mean that a unit has no
    /// room data.
    /// </summary>
    static PropertyUnit Unit(RealEstateProject project, string number, PropertyType type, decimal area, int bedrooms = 0, int bathrooms = 0) =>
        new() { RealEstateProjectId = project.Id, UnitNumber = number, PropertyType = type, LivingAreaSquareMeters = area, Bedrooms = bedrooms, Bathrooms = bathrooms };

    [Fact]
    public async Task Duplicates_need_equal_normalized_names_same_type_and_one_more_core_trait()
    {
        await using var db = await TestDatabase.CreateAsync();
        var owner = new Company { Name = "Dev Co" };
        // The names differ in accent, case and hyphen, and the cities differ in case, so a match
        // here proves they are normalized. The right project has no owner company, only a padded
        // DeveloperName.
        RealEstateProject left = new() { Name = "Résidence Sol", OwnerCompanyId = owner.Id, City = "Hurghada" },
            right = new() { Name = "residence-sol", DeveloperName = " Dev X ", City = "hurghada" };
        // Only A-1 and "a 1" should form a group: same normalized number and type, areas 100 and
        // 102 close enough to count, equal rooms and equal city.
        await db.SeedAsync(owner, left, right,
            Unit(left, "A-1", PropertyType.Apartment, 100, 2, 1), Unit(right, "a 1", PropertyType.Apartment, 102, 2, 1),
            // Same keys but another type: not a duplicate.
            Unit(left, "B-2", PropertyType.Apartment, 80), Unit(right, "B2", PropertyType.Villa, 80),
            // Type and location alone (areas apart, no rooms, no price): not a duplicate.
            Unit(left, "C-3", PropertyType.Apartment, 50), Unit(right, "C3", PropertyType.Apartment, 90));
        await using var context = db.Open();

        // Exactly one group is expected, so the B and C pairs must be rejected.
        var group = Assert.Single(await CatalogDuplicateDetector.DetectAsync(context));

        // Ordinal ordering puts "A-1" before "a 1" because uppercase letters sort before
        // lowercase.
        Assert.Equal(["A-1", "a 1"], group.Members.Select(m => m.UnitNumber).Order(StringComparer.Ordinal));
        // Four of six traits match: type, area, rooms/bathrooms and location, the ones named in
        // the Reason below.
        Assert.Equal("Sehr starker Treffer (4/6)", group.Confidence);
        // The owner text joins the owning company's name with the trimmed DeveloperName of the
        // project that has no owner.
        Assert.Equal("Dev Co, Dev X", group.OwnerCompanies);
        Assert.Contains("Immobilientyp, Fläche, Zimmer/Bäder, Standort.", group.Reason);
    }

    [Fact]
    public async Task Duplicate_members_list_only_active_brokerages_with_current_access()
    {
        await using var db = await TestDatabase.CreateAsync();
        // Company D has a brokerage type but is inactive, so it must never appear in a brokerage
        // list.
        Company a = new() { Name = "Brk A", Type = CompanyType.Brokerage }, b = new() { Name = "Brk B", Type = CompanyType.DeveloperAndBrokerage },
            c = new() { Name = "Brk C", Type = CompanyType.Brokerage }, inactive = new() { Name = "Brk D", Type = CompanyType.Brokerage, IsActive = false };
        // All three projects share the name "Sol" and identical units, so they form one duplicate
        // group with three members.
        RealEstateProject shared = new() { Name = "Sol", IsVisibleToAllBrokerages = true }, granted = new() { Name = "Sol" },
            hidden = new() { Name = "Sol", IsPrivate = true, IsVisibleToAllBrokerages = true };
        // B has an access row for the granted project with no end date, while C's row expired a
        // day ago.
        await db.SeedAsync(a, b, c, inactive, shared, granted, hidden,
            Unit(shared, "A1", PropertyType.Villa, 300), Unit(granted, "A1", PropertyType.Villa, 300), Unit(hidden, "A1", PropertyType.Villa, 300),
            new ProjectBrokerAccess { RealEstateProjectId = granted.Id, BrokerageCompanyId = b.Id },
            new ProjectBrokerAccess { RealEstateProjectId = granted.Id, BrokerageCompanyId = c.Id, ValidUntilUtc = DateTime.UtcNow.AddDays(-1) });
        await using var context = db.Open();

        var members = Assert.Single(await CatalogDuplicateDetector.DetectAsync(context)).Members;

        // The visible-to-all project lists every active company whose type includes brokerage,
        // DeveloperAndBrokerage too, and leaves out inactive D.
        Assert.Equal("Brk A, Brk B, Brk C", members.Single(m => m.ProjectId == shared.Id).ActiveBrokerages);
        // C's expired access row does not count, so only B is listed.
        Assert.Equal("Brk B", members.Single(m => m.ProjectId == granted.Id).ActiveBrokerages);
        // IsPrivate overrides IsVisibleToAllBrokerages, and the member then gets this fixed German
        // text instead of an empty list.
        Assert.Equal("Keine aktive Maklerfreigabe", members.Single(m => m.ProjectId == hidden.Id).ActiveBrokerages);
    }

    [Fact]
    public async Task Fresh_provider_rates_skip_the_online_refresh()
    {
        await using var db = await TestDatabase.CreateAsync();
        // A rate retrieved 11 hours ago is expected to count as fresh.
        var retrieved = DateTime.UtcNow.AddHours(-11);
        await db.SeedAsync(new CurrencyExchangeRate { QuoteCurrencyCode = "EUR", BaseUnitsPerQuoteUnit = 50, Source = "Frankfurter · Referenzkurs", RetrievedAtUtc = retrieved });
        await using var context = db.Open();

        var result = await ExchangeRateService.RefreshIfStaleAsync(context);

        // The result must be a success and skipped, so no online refresh is attempted.
        Assert.True(result.Success && result.WasSkipped);
        // The returned timestamp is the stored one, compared within one millisecond rather than
        // exactly.
        Assert.Equal(retrieved, result.RetrievedAtUtc!.Value, TimeSpan.FromMilliseconds(1));
    }
}
