/*
 * Covers project-level jobs: edit and block permissions, moving legacy import text into audit
 * rows, the media library's file import into a per-project folder, private inventory access under
 * a licence, and the price list from publication through device synchronisation to CSV export.
 * xUnit builds a new instance per test, so InitializeAsync gives each test its own TestDatabase
 * seeded with company Own and the Marina Bay project, plus a fresh temporary folder. Write fills
 * that folder, and DisposeAsync deletes it together with the database and the AppSession. The
 * price-list test also uses the shared StandInServer and three databases of its own.
 */
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Client.Security;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;
using Syvania.Tests.Server;
using Xunit;
using static Syvania.Core.Enums.UserRole;

namespace Syvania.Tests.Jobs;

[Collection("Server")]
public class ProjectJobsTests(StandInServer server) : IAsyncLifetime
{
    static readonly Guid Own = Guid.NewGuid(), Other = Guid.NewGuid();
    static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4];
    static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 5, 6, 7, 8];
    TestDatabase db = null!;
    readonly RealEstateProject project = new() { Name = "Marina Bay", OwnerCompanyId = Own };
    /// <summary>
    /// Created for each test instance and deleted recursively in DisposeAsync; the media import
    /// stores its files under a Projects subfolder here.
    /// </summary>
    readonly string files = Directory.CreateTempSubdirectory("syvania-jobs-").FullName;

    public async Task InitializeAsync()
    {
        db = await TestDatabase.CreateAsync();
        await db.SeedAsync(new Company { Id = Own, Name = "Nile Heights", Type = CompanyType.Developer }, project);
    }

    public async Task DisposeAsync()
    {
        AppSession.SignOut();
        await db.DisposeAsync();
        Directory.Delete(files, true);
    }

    /// <summary>
    /// Writes the bytes to a file in the temporary folder and returns its full path, which is what
    /// the media import takes.
    /// </summary>
    string Write(string name, byte[] bytes) { var path = Path.Combine(files, name); File.WriteAllBytes(path, bytes); return path; }

    [Fact]
    public void Project_edit_is_refused_without_licence_and_on_another_companys_project()
    {
        Assert.True(ProjectReview.CanEdit(Own, DeveloperAdministrator, true, project));
        // A super administrator may edit another company's project, while a developer
        // administrator from another company is refused two lines below.
        Assert.True(ProjectReview.CanEdit(Other, SuperAdministrator, true, project));
        // With the third argument false, even the owner's administrator is refused.
        Assert.False(ProjectReview.CanEdit(Own, DeveloperAdministrator, false, project));
        Assert.False(ProjectReview.CanEdit(Other, DeveloperAdministrator, true, project));
        Assert.False(ProjectReview.CanEdit(Own, Agent, true, project));
    }

    [Fact]
    public async Task Saving_an_imported_project_moves_its_raw_import_text_into_audit_entries()
    {
        // An 18-character header plus 2482 fill characters makes 2500 characters, which the
        // archive splits into three audit entries.
        var raw = "Source SHA256 abc\n" + new string('x', 2482);
        await using var context = db.Open();
        var imported = await context.RealEstateProjects.SingleAsync();
        imported.Origin = ProjectOrigin.PdfImport;
        imported.Description = raw;
        Assert.True(ProjectReview.IsLegacyImportText(imported));
        // Legacy import text does not count as a business description, so an empty one is
        // returned.
        Assert.Equal("", ProjectReview.BusinessDescription(imported));

        // The entries are read back only after SaveChangesAsync, through a separate context.
        ProjectReview.ArchiveImportText(context, imported, Own, imported.Description);
        await context.SaveChangesAsync();

        var entries = await db.ReadAsync(c => c.AuditLogEntries.OrderBy(e => e.FieldName).ToListAsync());
        // Ordering by FieldName gives the right order because the suffix is zero-padded to four
        // digits; the NewValue parts joined in that order rebuild the raw text exactly.
        Assert.Equal(["ImportSourceText:0001", "ImportSourceText:0002", "ImportSourceText:0003"], entries.Select(e => e.FieldName));
        Assert.Equal(raw, string.Concat(entries.Select(e => e.NewValue)));
        // The same text on a developer-managed project is not legacy import text, so the origin
        // decides.
        Assert.False(ProjectReview.IsLegacyImportText(new RealEstateProject { Origin = ProjectOrigin.DeveloperManaged, Description = raw }));
    }

    [Fact]
    public void Project_block_is_managed_by_the_owners_developer_staff_or_a_brokerage_admin_and_each_revision_moves_forward()
    {
        Assert.True(ProjectBlockPolicy.CanManage(CompanyType.Developer, DeveloperAdministrator, Own, Own));
        // ProjectsWindow offers the block to developer employees for their own company's projects.
        Assert.True(ProjectBlockPolicy.CanManage(CompanyType.Developer, DeveloperEmployee, Own, Own));
        // Developer staff of another company may not manage the block.
        Assert.False(ProjectBlockPolicy.CanManage(CompanyType.Developer, DeveloperEmployee, Other, Own));
        // A brokerage administrator may manage a project owned by a company other than its own.
        Assert.True(ProjectBlockPolicy.CanManage(CompanyType.Brokerage, BrokerageAdministrator, Other, Own));
        Assert.False(ProjectBlockPolicy.CanManage(CompanyType.Developer, DeveloperAdministrator, Other, Own));
        // A null owner refuses even the developer administrator.
        Assert.False(ProjectBlockPolicy.CanManage(CompanyType.Developer, DeveloperAdministrator, Own, null));
        // The role has to fit the company type: a developer role under a brokerage company is
        // refused.
        Assert.False(ProjectBlockPolicy.CanManage(CompanyType.Brokerage, DeveloperAdministrator, Own, Own));
        var previous = new DateTime(2026, 1, 1, 12, 0, 0, 500, DateTimeKind.Utc);
        // A proposed time 100 ms before the previous revision still yields previous plus 1 ms, so
        // each revision moves strictly forward.
        Assert.Equal(previous.AddMilliseconds(1), ProjectBlockPolicy.NextRevision(previous, previous.AddMilliseconds(-100)));
    }

    [Fact]
    public async Task Media_library_stores_each_checked_file_once_per_project()
    {
        // Three files share identical bytes under different names and one differs; two stored
        // files result, so content, not the name, decides what counts as a duplicate.
        string[] batch = [Write("cover.png", Png), Write("COVER.PNG", Png), Write("same.png", Png), Write("site.jpg", Jpeg)];
        await using var context = db.Open();

        Assert.Equal(2, await ProjectMediaImport.AddAsync(context, project.Id, batch, ProjectMediaCategory.MarketingRender, files));
        // The same bytes under yet another name add nothing to a project that already holds them.
        Assert.Equal(0, await ProjectMediaImport.AddAsync(context, project.Id, [Write("again.png", Png)], ProjectMediaCategory.MarketingRender, files));

        var stored = await db.ReadAsync(c => c.ProjectMediaFiles.OrderBy(m => m.ContentType).ToListAsync());
        Assert.Equal(["image/jpeg", "image/png"], stored.Select(m => m.ContentType));
        Assert.All(stored, m => Assert.True(File.Exists(m.StoredFilePath)));
        // Stored files sit under Projects and then the project id in N format, one file per stored
        // row.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(files, "Projects", project.Id.ToString("N"))).Length);
    }

    [Fact]
    public async Task Media_library_rejects_the_whole_batch_for_a_disguised_file_a_missing_project_or_a_bad_count()
    {
        await using var context = db.Open();
        var good = Write("good.png", Png);
        // Has a .png name but PDF text as its content.
        var disguised = Write("plan.png", "%PDF-1.7 not an image"u8.ToArray());

        // One bad file refuses the whole batch, good.png included.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ProjectMediaImport.AddAsync(context, project.Id, [good, disguised], ProjectMediaCategory.FloorPlan, files));
        await Assert.ThrowsAsync<InvalidOperationException>(() => ProjectMediaImport.AddAsync(context, Guid.NewGuid(), [good], ProjectMediaCategory.FloorPlan, files));
        await Assert.ThrowsAsync<InvalidOperationException>(() => ProjectMediaImport.AddAsync(context, project.Id, [], ProjectMediaCategory.FloorPlan, files));
        // 51 distinct files, each made unique by an appended byte, so duplicate removal cannot
        // shrink the batch and the count alone is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ProjectMediaImport.AddAsync(context, project.Id,
            Enumerable.Range(0, 51).Select(i => Write($"p{i}.png", [.. Png, (byte)i])), ProjectMediaCategory.FloorPlan, files));

        // After the four refused calls, no row was recorded and no file was left under Projects.
        Assert.Equal(0, await db.ReadAsync(c => c.ProjectMediaFiles.CountAsync()));
        Assert.False(Directory.Exists(Path.Combine(files, "Projects")) && Directory.EnumerateFiles(Path.Combine(files, "Projects"), "*", SearchOption.AllDirectories).Any());
    }

    [Fact]
    public void Private_inventory_opens_for_the_licensed_brokerage_and_only_its_admin_may_write()
    {
        var now = DateTime.UtcNow;
        // An active licence from yesterday for 30 days, granted to Other, the company every
        // session below signs into.
        var licence = new CompanyLicenseSyncItem(Guid.NewGuid(), Other, "Pro", LicenseStatus.Active, now.AddDays(-1), now.AddDays(30), 5,
            true, true, true, true, CompanyBrandingMode.Syvania, now, now);
        void Session(UserRole role, CompanyLicenseSyncItem? grant)
        {
            AppSession.SignIn(Guid.NewGuid(), Other, "Broker", "broker@example.com", role, true);
            AppSession.ConfirmAccess(new AccountAccessSnapshot(DateTimeOffset.UtcNow.AddMinutes(5), grant));
        }

        Session(BrokerageAdministrator, licence);
        Assert.True(PrivateInventoryAccess.CanWrite(Other, BrokerageAdministrator));
        // Reading is tied to the session's company: Own is refused even for the brokerage
        // administrator.
        Assert.False(PrivateInventoryAccess.CanRead(Own, BrokerageAdministrator));
        Assert.False(PrivateInventoryAccess.CanRead(Other, Agent));
        Session(UserRole.ReadOnly, licence);
        // The read-only role may read but not write.
        Assert.True(PrivateInventoryAccess.CanRead(Other, UserRole.ReadOnly));
        Assert.False(PrivateInventoryAccess.CanWrite(Other, UserRole.ReadOnly));
        // A licence that ended yesterday closes reading as well.
        Session(BrokerageAdministrator, licence with { EndsAtUtc = now.AddDays(-1) });
        Assert.False(PrivateInventoryAccess.CanRead(Other, BrokerageAdministrator));
    }

    [Fact]
    public async Task Price_list_publishes_a_price_and_plans_that_the_next_catalog_download_brings_a_later_upload_keeps_and_refuses_a_stale_revision()
    {
        // The SynchronizeAsync helper captures the client variable, so reassigning client further
        // down switches the account that each synchronisation uses.
        var (client, me) = await server.SignInAsync(Account.Developer);
        var unitId = Guid.NewGuid();
        // Part of the unit id goes into the name so that the project stays unique on the shared
        // server.
        var marina = new RealEstateProject
        {
            Name = "Marina " + unitId.ToString("N")[..6], OwnerCompanyId = me.CompanyId, Status = ProjectStatus.UnderConstruction, Country = "Egypt", IsVisibleToAllBrokerages = true,
            PropertyUnits = [new PropertyUnit { Id = unitId, UnitNumber = "A-101", PropertyType = PropertyType.Apartment, Status = PropertyStatus.Available, LivingAreaSquareMeters = 85, Price = 2_400_000m,
                PaymentPlans = [new PropertyPaymentPlan { DownPaymentPercent = 20, InstallmentPeriodMonths = 36, InstallmentIntervalMonths = 3 }] }]
        };
        // local is the developer's device that holds the project first, second is a later device
        // of the same developer, and brokerage is the agent's device.
        await using var local = await TestDatabase.CreateAsync();
        await using var second = await TestDatabase.CreateAsync();
        await using var brokerage = await TestDatabase.CreateAsync();
        await local.SeedAsync(new Company { Id = me.CompanyId, Name = "Nile Heights Developments", Type = CompanyType.Developer }, marina);
        async Task SynchronizeAsync(TestDatabase device, Guid companyId)
        {
            await using var context = device.Open();
            var result = await new CatalogSynchronizationService(context, client).SynchronizeAsync(companyId);
            Assert.True(result.IsSuccessful, result.Detail);
        }
        Task<PropertyUnit> UnitAsync(TestDatabase device) => device.ReadAsync(c => c.PropertyUnits.Include(u => u.PaymentPlans).SingleAsync(u => u.Id == unitId));
        // local uploads the seeded project and then second downloads it, so second's copy predates
        // the publication below.
        await SynchronizeAsync(local, me.CompanyId);
        await SynchronizeAsync(second, me.CompanyId);

        // The plan stored on the developer's device reaches the brokerage.
        (client, _) = await server.SignInAsync(Account.Agent);
        await SynchronizeAsync(brokerage, Account.Agent.CompanyId);
        // Before anything is published, the brokerage sees the original 36-month plan.
        Assert.Equal(36, Assert.Single((await UnitAsync(brokerage)).PaymentPlans).InstallmentPeriodMonths);
        (client, _) = await server.SignInAsync(Account.Developer);

        // The draft is built from the server's current price list, so its change carries the
        // revision the server held at that moment.
        var draft = new InventoryDraft(Assert.Single((await client.GetInventoryPriceListAsync(marina.Id)).Payload!.Units), "en")
            { PriceText = "2500000", Plans = [new InventoryPlan(10, 24, 3, null)] };
        var change = draft.Change();
        // Publishing replaces the 20% / 36-month / 3-month plan with a single 10% / 24-month /
        // 3-month plan at the new price.
        var published = await client.PublishInventoryPricesAsync(marina.Id, new InventoryPriceRequest([change]));
        Assert.True(published.IsSuccessful, published.Detail);
        Assert.Equal(2_500_000m, Assert.Single(published.Payload!.Units).Price);

        // The next sync brings the published terms; the plan the server dropped is gone from the device.
        await SynchronizeAsync(local, me.CompanyId);
        var unit = await UnitAsync(local);
        var plan = Assert.Single(unit.PaymentPlans);
        // The published price and plan, 2,500,000 with 10% down over 24 months every 3 months,
        // replaced the old terms on local.
        Assert.Equal((2_500_000m, 10m, 24, 3), (unit.Price, plan.DownPaymentPercent, plan.InstallmentPeriodMonths, plan.InstallmentIntervalMonths));

        // A second device that last synced before the publication edits the project; its upload leaves the published terms in place.
        await using (var context = second.Open())
        {
            var project = await context.RealEstateProjects.SingleAsync(p => p.Id == marina.Id);
            project.Description = "Edited offline";
            project.UpdatedAtUtc = DateTime.UtcNow;
            await context.SaveChangesAsync();
        }
        // second uploads its edited description while still holding the old price and plan.
        await SynchronizeAsync(second, me.CompanyId);
        unit = await UnitAsync(second);
        // The published price and the 24-month plan survive that upload and come back to second.
        Assert.Equal((2_500_000m, 24), (unit.Price, Assert.Single(unit.PaymentPlans).InstallmentPeriodMonths));

        // The change already used is sent again at a new price; it still carries the revision from
        // before publication, which the server refuses as a conflict.
        var stale = await client.PublishInventoryPricesAsync(marina.Id, new InventoryPriceRequest([change with { Price = 2_600_000m }]));
        Assert.Equal((false, "inventory_conflict"), (stale.IsSuccessful, stale.ErrorCode));
    }

    [Fact]
    public void Price_list_csv_has_one_row_per_plan_of_each_available_unit_with_a_valid_price()
    {
        // Only number, status, price and plans vary between units; every other field is fixed, and
        // one of them is null.
        InventoryUnit Unit(string number, PropertyStatus status, decimal price, params InventoryPlan[] plans) =>
            new(Guid.NewGuid(), "r1", number, "B", "1", PropertyType.Villa, null, 3, 210.5m, "Sea", price, "EGP", status, plans, false);
        // V1 has two plans, V2 none, V3 is reserved and V4 has price 0, so only V1 and V2 qualify
        // for rows.
        var list = new InventoryPriceList(Guid.NewGuid(), "Marina Bay", "Nile Heights", "Nile Heights", new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc),
            [Unit("V1", PropertyStatus.Available, 1000m, new(25, 12, 1, 10), new(0, 3, 1, null)), Unit("V2", PropertyStatus.Available, 500m),
             Unit("V3", PropertyStatus.Reserved, 800m), Unit("V4", PropertyStatus.Available, 0m)]);

        var csv = InventoryPriceExport.Csv(list, list.Units, "en");
        // Lines starting with a quoted V are unit rows; the plan text holds its own line break, so
        // its second line starts with 11 and is filtered out here.
        var rows = csv.Split('\n').Where(line => line.StartsWith("\"V")).Select(line => line[..4]).ToArray();
        Assert.Equal(["\"V1\"", "\"V1\"", "\"V2\""], rows);
        Assert.StartsWith("\"Inventory and price list\";\"Marina Bay\";\"Nile Heights\"", csv);
        // The list date appears in round-trip ISO 8601 form in UTC.
        Assert.Contains("\"2026-05-01T08:00:00.0000000Z\"", csv);
        // The null field shows as an em dash, and the price has two decimals.
        Assert.Contains("\"V1\";\"Villa\";\"B / 1\";\"210.5\";\"—\";\"3\";\"Sea\";\"1000.00\";\"EGP\"", csv);
        // For plan 25, 12, 1, 10 on price 1000: 10% off gives 900, 25% of 900 is 225 down, and the
        // remaining 675 over 12 payments is 56.25 each.
        Assert.Contains("After discount: 900.00 EGP · Down payment: 225.00 EGP\n11 × Instalment: 56.25 EGP + Last instalment: 56.25 EGP", csv);
        // A unit without plans still gets one row, which asks for the payment terms to be
        // confirmed.
        Assert.Contains("\"V2\";\"Villa\";\"B / 1\";\"210.5\";\"—\";\"3\";\"Sea\";\"500.00\";\"EGP\";\"Please confirm payment terms\"", csv);
    }
}
