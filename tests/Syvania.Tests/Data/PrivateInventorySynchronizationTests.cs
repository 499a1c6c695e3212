/*
 * Tests PrivateInventorySynchronizationService and PrivateInventoryStore against a real SQLite
 * file for one brokerage company. The cases are pulling projects, uploading a local one, keeping a
 * rejected upload as a conflict until resolved, refusing invalid or foreign pages, and merging
 * remote data into stored units and plans. Fixed project, unit and plan ids let snapshots and
 * local rows refer to the same entities. The transport hands out one preset page and records each
 * upload, answering through a swappable callback.
 */
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Synchronization;
using Syvania.Data.Synchronization;
using Xunit;

namespace Syvania.Tests;

public class PrivateInventorySynchronizationTests : IAsyncLifetime
{
    /// <summary>
    /// Shared by every snapshot and seed, so server data and local rows match by id.
    /// </summary>
    static readonly Guid ProjectId = Guid.NewGuid(), UnitId = Guid.NewGuid(), PlanId = Guid.NewGuid();
    TestDatabase db = null!;
    readonly Company company = new() { Name = "Broker", Type = CompanyType.Brokerage };

    sealed class FakeTransport : IPrivateInventoryTransport
    {
        /// <summary>
        /// Sent as a single page with no further offset, whatever offset is asked for.
        /// </summary>
        public PrivateInventorySnapshot[] Remote = [];
        public List<PrivateInventoryChange> Uploads = [];
        /// <summary>
        /// Throws by default, so a test that expects no upload fails if the service sends one.
        /// </summary>
        public Func<PrivateInventoryChange, PrivateInventoryResult> Answer = _ => throw new InvalidOperationException();

        public Task<PrivateInventoryPage> DownloadPrivateInventoryAsync(int offset, CancellationToken ct) =>
            Task.FromResult(new PrivateInventoryPage(Remote, null));

        /// <summary>
        /// Changes go up one at a time, and each gets exactly one answer from the callback.
        /// </summary>
        public Task<PrivateInventoryResult> UploadPrivateInventoryAsync(PrivateInventoryChange change, CancellationToken ct)
        {
            Uploads.Add(change);
            return Task.FromResult(Answer(change));
        }
    }

    public async Task InitializeAsync()
    {
        db = await TestDatabase.CreateAsync();
        await db.SeedAsync(company);
    }

    public Task DisposeAsync() => db.DisposeAsync().AsTask();

    /// <summary>
    /// One project with one unit and one payment plan; only the name and price vary, so tests can
    /// tell server and local versions apart.
    /// </summary>
    static PrivateProjectData Data(string name = "Palm Hills", decimal price = 1_000_000) => new()
    {
        AreaSchemaVersion = 2, Name = name, CurrencyCode = "EGP", Status = ProjectStatus.UnderConstruction,
        Units = [new PrivateUnitData
        {
            Id = UnitId, UnitNumber = "A1", CurrencyCode = "EGP", Price = price, LivingAreaSquareMeters = 80,
            PropertyType = PropertyType.Apartment, Status = PropertyStatus.Available,
            PaymentPlans = [new PrivatePlanData { Id = PlanId, DownPaymentPercent = 10, InstallmentPeriodMonths = 24, InstallmentIntervalMonths = 3 }],
        }],
    };

    /// <summary>
    /// The revision is one character repeated 64 times, so 'a', 'b' and 'c' give distinct
    /// well-formed revisions.
    /// </summary>
    PrivateInventorySnapshot Snapshot(char revision, PrivateProjectData data) =>
        new(ProjectId, company.Id, new string(revision, 64), new DateTime(2025, 2, 1, 0, 0, 0, DateTimeKind.Utc), data);

    PrivateInventorySynchronizationService Service(FakeTransport transport, bool canRead = true) =>
        new(db.Open, transport, company.Id, () => canRead, () => true);

    /// <summary>
    /// Builds a local project with no sync state, using the store's factory and the same data
    /// applied to each entity, so the first round has to upload it.
    /// </summary>
    async Task SeedLocalProjectAsync()
    {
        var project = PrivateInventoryStore.Create(ProjectId, company.Id);
        var unit = new PropertyUnit { Id = UnitId, RealEstateProjectId = ProjectId };
        var plan = new PropertyPaymentPlan { Id = PlanId, PropertyUnitId = UnitId };
        Data().Apply(project);
        Data().Units[0].Apply(unit);
        Data().Units[0].PaymentPlans[0].Apply(plan);
        await db.SeedAsync(project, unit, plan);
    }

    /// <summary>
    /// Reads through PrivateInventoryStore.Query in a context that is closed before the assertions
    /// look at the units and plans.
    /// </summary>
    Task<RealEstateProject> LoadAsync() => db.ReadAsync(c => PrivateInventoryStore.Query(c).SingleAsync(p => p.Id == ProjectId));

    [Fact]
    public async Task Pull_creates_a_missing_project_as_confirmed_without_uploading_it_back()
    {
        var transport = new FakeTransport { Remote = [Snapshot('a', Data())] };
        var service = Service(transport);

        var summary = await service.SynchronizeAsync();

        // One download and no upload: a pulled project is stored as confirmed and not echoed back.
        Assert.Equal((0, 1, true), (summary.Uploaded, summary.Downloaded, summary.IsSuccessful));
        Assert.Empty(transport.Uploads);
        var project = await LoadAsync();
        // The pulled project counts as managed for this company.
        Assert.True(PrivateInventoryRules.Managed(project, company.Id));
        Assert.Equal(("Palm Hills", PlanId), (project.Name, project.PropertyUnits.Single().PaymentPlans.Single().Id));
        Assert.Equal("private_inventory_confirmed", (await service.EntriesAsync()).Single().Status);
    }

    [Fact]
    public async Task A_newer_server_revision_of_an_unchanged_project_replaces_the_local_copy()
    {
        var transport = new FakeTransport { Remote = [Snapshot('a', Data())] };
        await Service(transport).SynchronizeAsync();
        // Same project at the newer revision b×64 with a new name and price, with no local edit
        // since the first round.
        transport.Remote = [Snapshot('b', Data("Server Name", 900_000))];

        var summary = await Service(transport).SynchronizeAsync();

        var project = await LoadAsync();
        // The unedited local copy takes the server values without any upload.
        Assert.Equal((true, "Server Name", 900_000m), (summary.IsSuccessful, project.Name, project.PropertyUnits.Single().Price));
        Assert.Empty(transport.Uploads);
    }

    [Fact]
    public async Task A_local_project_is_sent_as_first_upload_and_confirmed_by_the_answer()
    {
        await SeedLocalProjectAsync();
        // The answer confirms the upload at revision c×64 with the uploaded data.
        var transport = new FakeTransport { Answer = change => new(change.Id, Snapshot('c', change.Data)) };
        var service = Service(transport);

        var summary = await service.SynchronizeAsync();

        var upload = Assert.Single(transport.Uploads);
        // A first upload carries a null expected revision and the seeded unit id.
        Assert.Equal((ProjectId, (string?)null, UnitId), (upload.Id, upload.ExpectedRevision, upload.Data.Units.Single().Id));
        Assert.Equal((1, true), (summary.Uploaded, summary.IsSuccessful));
        Assert.Equal("private_inventory_confirmed", (await service.EntriesAsync()).Single().Status);
    }

    [Fact]
    public async Task A_rejected_upload_keeps_the_server_copy_as_conflict_until_the_user_takes_it()
    {
        await SeedLocalProjectAsync();
        // The server copy differs from the local one and carries a global block, which should only
        // reach the project once the user takes it.
        var server = Snapshot('b', Data("Server Name", 900_000)) with { IsGloballyBlocked = true, GlobalBlockReason = "audit" };
        var service = Service(new FakeTransport { Answer = change => new(change.Id, server, "private_inventory_conflict") });

        var summary = await service.SynchronizeAsync();

        // A rejected upload is not counted as uploaded, adds one conflict and makes the round
        // unsuccessful.
        Assert.Equal((0, 1, false), (summary.Uploaded, summary.Conflicts, summary.IsSuccessful));
        var entry = (await service.EntriesAsync()).Single();
        Assert.Equal(("private_inventory_conflict", "Server Name"), (entry.Status, entry.Remote!.Data.Name));
        // An entry whose server revision d×64 differs from the stored conflict is refused as
        // changed, so a resolution only applies the server copy the user saw.
        var stale = entry with { Remote = server with { Revision = new string('d', 64) } };
        Assert.Equal("private_inventory_changed", (await Assert.ThrowsAsync<PrivateInventoryException>(() => service.ResolveAsync(stale, false))).Message);

        // Taking the server copy writes the name, price, block flag and reason, then confirms the
        // project.
        await service.ResolveAsync(entry, useLocal: false);

        var project = await LoadAsync();
        Assert.Equal(("Server Name", 900_000m, true, "audit"), (project.Name, project.PropertyUnits.Single().Price, project.IsGloballyBlocked, project.GlobalBlockReason));
        Assert.Equal("private_inventory_confirmed", (await service.EntriesAsync()).Single().Status);
    }

    [Fact]
    public async Task Invalid_or_foreign_remote_data_is_reported_and_not_stored_and_no_read_access_is_denied()
    {
        var valid = Snapshot('a', Data());
        // Four rejected pages: two projects sharing one unit and plan id, a foreign company, a
        // malformed revision, and a lowercase currency code.
        PrivateInventorySnapshot[][] pages =
        [
            [valid, valid with { Id = Guid.NewGuid() }],
            [valid with { CompanyId = Guid.NewGuid() }],
            [valid with { Revision = "not-a-hash" }],
            [valid with { Data = Data() with { CurrencyCode = "egp" } }],
        ];

        foreach (var page in pages)
            Assert.Equal("private_inventory_invalid", (await Service(new FakeTransport { Remote = page }).SynchronizeAsync()).Error);

        // None of the rejected pages stored a project.
        Assert.False(await db.ReadAsync(c => c.RealEstateProjects.AnyAsync()));
        // Without read access the round throws rather than reporting an error in its summary.
        var denied = await Assert.ThrowsAsync<PrivateInventoryException>(() => Service(new FakeTransport(), canRead: false).SynchronizeAsync());
        Assert.Equal("private_inventory_denied", denied.Message);
    }

    [Fact]
    public async Task Store_merge_updates_known_units_drops_units_and_plans_no_longer_sent_and_refuses_ids_of_other_projects()
    {
        await SeedLocalProjectAsync();
        // The unit taken belongs to another project, and an extra unit Gone sits in the seeded
        // project but is absent from the data applied below.
        var other = new RealEstateProject { Name = "Other" };
        var taken = new PropertyUnit { RealEstateProjectId = other.Id, UnitNumber = "X" };
        await db.SeedAsync(other, taken, new PropertyUnit { RealEstateProjectId = ProjectId, UnitNumber = "Gone" });
        var unit = Data().Units[0];

        await using (var context = db.Open())
        {
            // The company's project is loaded in this context, so the changes Apply makes are
            // saved below.
            var target = await PrivateInventoryStore.Owned(context, company.Id).SingleAsync();
            // Reusing a unit id of another project throws, and the next check shows nothing was
            // staged first.
            await Assert.ThrowsAsync<InvalidOperationException>(() => PrivateInventoryStore.Apply(context, target, Data() with { Units = [unit with { Id = taken.Id }] }, default));
            Assert.False(context.ChangeTracker.HasChanges());
            // A new unit with its own new plan, added next to the known unit.
            var added = unit with { Id = Guid.NewGuid(), UnitNumber = "A2", PaymentPlans = [unit.PaymentPlans[0] with { Id = Guid.NewGuid() }] };
            // The known unit gets a new price and an empty plan list, Gone is not listed, and
            // default is the cancellation token.
            await PrivateInventoryStore.Apply(context, target, Data("Renamed") with { Units = [unit with { Price = 750_000, PaymentPlans = [] }, added] }, default);
            await context.SaveChangesAsync();
        }

        var merged = await LoadAsync();
        var known = merged.PropertyUnits.Single(u => u.Id == UnitId);
        // The known unit was updated in place: new project name, price 750 000 and no plans left.
        Assert.Equal(("Renamed", 750_000m, 0), (merged.Name, known.Price, known.PaymentPlans.Count));
        Assert.Single(merged.PropertyUnits.Single(u => u.UnitNumber == "A2").PaymentPlans);
        Assert.DoesNotContain(merged.PropertyUnits, u => u.UnitNumber == "Gone");
        // The unit of the other project still belongs to it after the refused merge.
        Assert.Equal(other.Id, await db.ReadAsync(c => c.PropertyUnits.Where(u => u.Id == taken.Id).Select(u => u.RealEstateProjectId).SingleAsync()));
    }
}
