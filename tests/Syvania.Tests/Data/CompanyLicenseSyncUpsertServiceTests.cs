/*
 * Checks that licence sync upserts create, update or skip licences and reject bad requests with
 * error codes. A fresh TestDatabase seeded with two companies is created before each test. Every
 * Upsert opens a new context and passes the items to CompanyLicenseSyncUpsertService.UpsertAsync.
 * Results are compared by counts and codes, and stored rows are read back through a separate
 * context.
 */
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Synchronization;
using Syvania.Data.Synchronization;
using Xunit;

namespace Syvania.Tests;

public class CompanyLicenseSyncUpsertServiceTests : IAsyncLifetime
{
    static readonly DateTime Start = new(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test through IAsyncLifetime.
    /// </summary>
    TestDatabase db = null!;
    readonly Company first = new() { Name = "A", Type = CompanyType.Brokerage }, second = new() { Name = "B", Type = CompanyType.Developer };

    public async Task InitializeAsync()
    {
        db = await TestDatabase.CreateAsync();
        await db.SeedAsync(first, second);
    }

    public Task DisposeAsync() => db.DisposeAsync().AsTask();

    /// <summary>
    /// Each item gets a fresh licence id, and the day offset sets its UpdatedAtUtc, which decides
    /// whether a later upsert replaces the stored row.
    /// </summary>
    static CompanyLicenseSyncItem Item(Guid company, int day = 0, string plan = "Pro") => new(Guid.NewGuid(), company, plan, LicenseStatus.Active,
        Start, Start.AddYears(1), 10, true, true, true, false, CompanyBrandingMode.WhiteLabel, Start, Start.AddDays(day));

    async Task<CompanyLicenseSyncUpsertResult> Upsert(params CompanyLicenseSyncItem[] items)
    {
        // A new context per call keeps tracked entities from one upsert out of the next.
        await using var context = db.Open();
        return await CompanyLicenseSyncUpsertService.UpsertAsync(context, new CompanyLicenseSyncRequest(items));
    }

    Task<Dictionary<Guid, CompanyLicense>> StoredAsync() => db.ReadAsync(c => c.CompanyLicenses.ToDictionaryAsync(x => x.Id));

    [Fact]
    public async Task New_licenses_are_created_newer_ones_update_and_older_ones_are_skipped()
    {
        var (a, b) = (Item(first.Id, 1, "Trial"), Item(second.Id, 1));
        var created = await Upsert(a, b);

        // The first item is a day newer and updates. The second is older than its stored version,
        // so it is skipped but still counted as accepted.
        var next = await Upsert(a with { PlanName = " Gold ", UpdatedAtUtc = Start.AddDays(2) }, b with { PlanName = "Old", UpdatedAtUtc = Start });

        Assert.Equal((true, 2, 2, 0), (created.IsSuccessful, created.AcceptedCount, created.CreatedCount, created.UpdatedCount));
        Assert.Equal((true, 2, 0, 1), (next.IsSuccessful, next.AcceptedCount, next.CreatedCount, next.UpdatedCount));
        Assert.Equal([a.Id], next.IncludedLicenseIds);
        var stored = await StoredAsync();
        // The plan name is stored trimmed, and UpdatedAtUtc takes the incoming value.
        Assert.Equal(("Gold", Start.AddDays(2), CompanyBrandingMode.WhiteLabel), (stored[a.Id].PlanName, stored[a.Id].UpdatedAtUtc, stored[a.Id].MaximumBrandingMode));
        Assert.Equal("Pro", stored[b.Id].PlanName);
    }

    [Fact]
    public async Task Unknown_companies_are_reported_sorted_and_nothing_is_written()
    {
        Guid[] unknown = [Guid.NewGuid(), Guid.NewGuid()];

        // The known company's item is also left unwritten, so validation happens before anything
        // is saved.
        var result = await Upsert(Item(unknown[0]), Item(first.Id), Item(unknown[1]));

        Assert.Equal((false, "license_company_unknown"), (result.IsSuccessful, result.ErrorCode));
        Assert.Equal(unknown.Order(), result.MissingCompanyIds);
        Assert.Empty(await StoredAsync());
    }

    [Fact]
    public async Task A_license_is_never_moved_to_another_company_nor_doubled_for_one_company()
    {
        var stored = Item(first.Id);
        await Upsert(stored);

        // A new UpdatedAtUtc does not allow the licence to move to another company.
        Assert.Equal("license_tenant_conflict", (await Upsert(stored with { CompanyId = second.Id, UpdatedAtUtc = Start.AddDays(1) })).ErrorCode);
        // A second licence for the same company fails only when it is saved, which is why the code
        // differs from the tenant conflict.
        Assert.Equal("license_persistence_failed", (await Upsert(Item(first.Id, 1, "Second"))).ErrorCode);

        var only = Assert.Single(await StoredAsync()).Value;
        Assert.Equal((stored.Id, first.Id, "Pro"), (only.Id, only.CompanyId, only.PlanName));
    }

    [Fact]
    public async Task Invalid_payloads_are_rejected_before_any_company_lookup()
    {
        // The company is unknown, yet the payload code is expected, which shows the payload is
        // checked before any company lookup.
        var item = Item(Guid.NewGuid());
        CompanyLicenseSyncItem[][] invalid =
        [
            [item, item with { CompanyId = Guid.NewGuid() }], [item, Item(item.CompanyId)], [item with { PlanName = " " }],
            [item with { MaximumUsers = 0 }], [item with { Status = (LicenseStatus)42 }], [item with { EndsAtUtc = Start.AddSeconds(-1) }],
            [item with { StartsAtUtc = default }], [item with { CompanyId = Guid.Empty }], Enumerable.Range(0, 501).Select(_ => Item(Guid.NewGuid())).ToArray(),
        ];

        foreach (var items in invalid)
            Assert.Equal("license_payload_invalid", (await Upsert(items)).ErrorCode);
    }
}
