/*
 * Exercises CustomerSynchronizationService against a real SQLite file and an in-memory transport.
 * It covers listing each customer's sync status, resolving a conflict toward the local or the
 * server copy, and full rounds that pull a page, push local edits and count the outcome. Every
 * test starts from the same seed: five customers of one company in confirmed, retry and conflict
 * states, plus one customer of another company that must never appear. Each call builds a fresh
 * service, so steps pass state to each other only through the database.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Core.Synchronization;
using Syvania.Data.Synchronization;
using Xunit;

namespace Syvania.Tests;

public class CustomerSynchronizationServiceTests : IAsyncLifetime
{
    /// <summary>
    /// Every seeded row and snapshot uses this company id, and the service is built for it, so rows
    /// with any other id count as foreign.
    /// </summary>
    static readonly Guid Company = Guid.NewGuid();
    /// <summary>
    /// Fixed UTC time used for both snapshot timestamps, so a test can check that taking the server
    /// copy writes it into UpdatedAtUtc.
    /// </summary>
    static readonly DateTime Stamp = new(2025, 3, 1, 0, 0, 0, DateTimeKind.Utc);
    TestDatabase db = null!;
    readonly CustomerProfile anna = Customer("Anna"), bernd = Customer("Bernd"), carla = Customer("Carla"), dina = Customer("Dina"), erik = Customer("Erik");

    sealed class FakeTransport : ICustomerSyncTransport
    {
        /// <summary>
        /// Returned for every offset the service asks for; the default is an empty page with no
        /// further offset.
        /// </summary>
        public CustomerSyncPage Page = new([], null);
        public List<CustomerChange> Uploads = [];
        /// <summary>
        /// Maps each uploaded change to its answer; null answers are dropped, so the default leaves
        /// every upload unanswered.
        /// </summary>
        public Func<CustomerChange, CustomerPushResult?> Answer = _ => null;

        public Task<CustomerSyncPage> DownloadCustomersAsync(int offset, CancellationToken ct) => Task.FromResult(Page);

        public Task<CustomerPushResponse> UploadCustomersAsync(CustomerPushRequest request, CancellationToken ct)
        {
            Uploads.AddRange(request.Changes);
            // Select then Where keeps upload order, so the response holds one result per answered
            // change in that order; the ! only silences nullability after the nulls are filtered
            // out.
            return Task.FromResult(new CustomerPushResponse(request.Changes.Select(Answer).Where(x => x is not null).ToArray()!));
        }
    }

    public async Task InitializeAsync()
    {
        db = await TestDatabase.CreateAsync();
        // Seed: anna and erik hold confirmed states whose baseline equals their current data, and
        // bernd has a state with no revision and the retry code. The server copy renamed carla and
        // changed dina's phone and notes, both under revision b×64. The extra profile belongs to a
        // random company and checks that entries are scoped to Company.
        await db.SeedAsync(anna, bernd, carla, dina, erik, Confirmed(anna), Confirmed(erik), new CustomerProfile { CompanyId = Guid.NewGuid(), FullName = "Other" },
            new CustomerSyncState { CustomerProfileId = bernd.Id, CompanyId = Company, BaselineJson = "{}", ErrorCode = "customer_sync_retry" },
            Conflict(carla, CustomerData.From(carla) with { FullName = "Carla Server" }, new string('b', 64)),
            Conflict(dina, CustomerData.From(dina) with { Phone = "+20 111 111 1111", Notes = "server" }, new string('b', 64)));
    }

    public Task DisposeAsync() => db.DisposeAsync().AsTask();

    static CustomerProfile Customer(string name) => new() { CompanyId = Company, FullName = name, Phone = "+20 100 000 0000" };

    static CustomerSyncState Confirmed(CustomerProfile local) =>
        new() { CustomerProfileId = local.Id, CompanyId = Company, Revision = new string('a', 64), BaselineJson = CustomerData.From(local).Json() };

    /// <summary>
    /// The revision is one character repeated 64 times, so 'b' gives bbb…b, a different well-formed
    /// revision from 'a'.
    /// </summary>
    static CustomerSnapshot Snapshot(CustomerProfile local, char revision, CustomerData data) => new(local.Id, Company, new string(revision, 64), Stamp, Stamp, data);

    /// <summary>
    /// The conflict keeps the agreed revision and baseline and stores the server copy as JSON. The
    /// revision argument replaces the snapshot's own, so a test can store a malformed value.
    /// </summary>
    static CustomerSyncState Conflict(CustomerProfile local, CustomerData remote, string revision) => new()
    {
        CustomerProfileId = local.Id, CompanyId = Company, Revision = new string('a', 64), BaselineJson = CustomerData.From(local).Json(),
        ConflictJson = JsonSerializer.Serialize(Snapshot(local, 'b', remote) with { Revision = revision }), ErrorCode = "customer_sync_conflict",
    };

    /// <summary>
    /// canSync is read through a callback, so a service built with false refuses its calls; the
    /// default transport has an empty page and answers nothing.
    /// </summary>
    CustomerSynchronizationService Service(bool canSync = true, FakeTransport? transport = null) => new(db.Open, transport ?? new(), Company, () => canSync);

    /// <summary>
    /// Statuses keep the order EntriesAsync returns, which the assertions show is sorted by name,
    /// so indexes 2 and 3 are carla and dina.
    /// </summary>
    async Task<string[]> StatusesAsync() => (await Service().EntriesAsync()).Select(e => $"{e.Name}:{e.Status}").ToArray();

    [Fact]
    public async Task Entries_show_each_state_and_resolving_takes_the_server_copy_or_leaves_local_edits_pending()
    {
        var entries = await Service().EntriesAsync();
        Assert.Equal(["Anna:customer_sync_confirmed", "Bernd:customer_sync_retry", "Carla:customer_sync_conflict", "Dina:customer_sync_conflict", "Erik:customer_sync_confirmed"], entries.Select(e => $"{e.Name}:{e.Status}"));
        // The conflict entry exposes the stored server copy, here carla's renamed version.
        Assert.Equal("Carla Server", entries[2].Remote!.Data.FullName);

        // Keeping the local copy adopts the server revision b×64 as the new base and leaves her
        // data untouched, so carla turns pending and her edit can be pushed against that revision.
        await Service().ResolveAsync(entries[2], useLocal: true);
        // Taking the server copy writes its phone, notes and timestamp into dina's profile and
        // confirms it.
        await Service().ResolveAsync(entries[3], useLocal: false);

        var stored = await db.ReadAsync(c => c.CustomerProfiles.ToDictionaryAsync(x => x.FullName));
        Assert.Equal(("+20 111 111 1111", "server", Stamp), (stored["Dina"].Phone, stored["Dina"].Notes, stored["Dina"].UpdatedAtUtc));
        Assert.True(stored.ContainsKey("Carla"));
        Assert.Equal(new string('b', 64), await db.ReadAsync(c => c.CustomerSyncStates.Where(s => s.CustomerProfileId == carla.Id).Select(s => s.Revision).SingleAsync()));
        Assert.Equal(["Carla:customer_sync_pending", "Dina:customer_sync_confirmed"], (await StatusesAsync())[2..4]);
    }

    [Fact]
    public async Task Resolving_is_refused_for_changed_local_data_an_invalid_server_copy_or_lost_access()
    {
        await using (var context = db.Open())
        {
            // Replaces carla's conflict with one whose server copy equals her data but whose
            // revision is not a 64-character hash.
            context.Update(Conflict(carla, CustomerData.From(carla), "not-a-hash"));
            await context.SaveChangesAsync();
        }
        var entries = await Service().EntriesAsync();
        // Changes dina locally after the entries were read, so her entry no longer matches the
        // stored profile.
        await using (var context = db.Open())
        {
            (await context.CustomerProfiles.SingleAsync(c => c.Id == dina.Id)).Phone = "+49 30 1234567";
            await context.SaveChangesAsync();
        }

        // Each refusal throws CustomerSyncException, and its message is the error code.
        async Task<string> Refusal(CustomerSyncEntry entry, bool canSync = true) =>
            (await Assert.ThrowsAsync<CustomerSyncException>(() => Service(canSync).ResolveAsync(entry, useLocal: false))).Message;

        Assert.Equal("customer_sync_invalid", await Refusal(entries[2]));
        Assert.Equal("customer_sync_changed", await Refusal(entries[3]));
        // Entries are read again so dina's local change is not the reason; only the missing sync
        // permission refuses this one.
        Assert.Equal("customer_sync_denied", await Refusal((await Service().EntriesAsync())[3], canSync: false));
        Assert.Equal("customer_sync_denied", (await Assert.ThrowsAsync<CustomerSyncException>(() => Service(false).EntriesAsync())).Message);
        // None of the refused resolutions changed the stored conflicts.
        Assert.Equal(["Carla:customer_sync_conflict", "Dina:customer_sync_conflict"], (await StatusesAsync())[2..4]);
    }

    [Fact]
    public async Task A_round_pulls_new_and_changed_customers_pushes_local_edits_and_flags_edits_on_both_sides()
    {
        // Edits anna locally while the page below also changes her notes, so both sides have
        // edited her.
        await using (var context = db.Open())
        {
            (await context.CustomerProfiles.SingleAsync(c => c.Id == anna.Id)).Notes = "local";
            await context.SaveChangesAsync();
        }
        var emil = Customer("Emil");
        // The page brings a changed anna, erik with a new phone and the unknown emil; each upload
        // is answered with a confirmed snapshot at revision f×64 built from the uploaded data.
        var transport = new FakeTransport
        {
            Page = new([Snapshot(anna, 'c', CustomerData.From(anna) with { Notes = "remote" }), Snapshot(erik, 'c', CustomerData.From(erik) with { Phone = "+20 122 222 2222" }),
                Snapshot(emil, 'e', CustomerData.From(emil))], null),
            Answer = change => new(change.Id, Snapshot(bernd, 'f', change.Data)),
        };

        var summary = await Service(transport: transport).SynchronizeAsync();

        // Worked counts: 1 upload (bernd), 3 downloads (the three snapshots), 0 pending, 3
        // conflicts (anna plus the seeded carla and dina), no error.
        Assert.Equal((1, 3, 0, 3, (string?)null), (summary.Uploaded, summary.Downloaded, summary.Pending, summary.Conflicts, summary.Error));
        // bernd's state has no revision, so he is pushed with an empty expected revision; anna,
        // now in conflict, is not pushed.
        Assert.Equal((bernd.Id, ""), (Assert.Single(transport.Uploads).Id, transport.Uploads[0].ExpectedRevision));
        Assert.Equal(["Anna:customer_sync_conflict", "Bernd:customer_sync_confirmed", "Carla:customer_sync_conflict", "Dina:customer_sync_conflict",
            "Emil:customer_sync_confirmed", "Erik:customer_sync_confirmed"], await StatusesAsync());
        var stored = await db.ReadAsync(c => c.CustomerProfiles.ToDictionaryAsync(x => x.FullName));
        // anna keeps her local notes, erik's unedited copy takes the server phone, and emil is
        // created under Company.
        Assert.Equal(("local", "+20 122 222 2222", Company), (stored["Anna"].Notes, stored["Erik"].Phone, stored["Emil"].CompanyId));
    }

    [Fact]
    public async Task A_round_with_invalid_pages_or_answers_reports_invalid_and_never_stores_foreign_or_unvalidated_customers()
    {
        // Snapshot for a freshly built customer that is not in the database.
        CustomerSnapshot New(string name, char revision = 'e') { var c = Customer(name); return Snapshot(c, revision, CustomerData.From(c)); }
        var emil = New("Emil");
        // Four bad pages: a foreign company; one that announces a next offset, which this
        // transport answers with the same page again; a malformed revision; two fresh snapshots
        // with the same name.
        CustomerSyncPage[] pages = [new([emil with { CompanyId = Guid.NewGuid() }], null), new([emil], 5), new([emil with { Revision = "x" }], null), new([New("Fritz"), New("Fritz")], null)];

        foreach (var page in pages)
            Assert.Equal("customer_sync_invalid", (await Service(transport: new() { Page = page }).SynchronizeAsync()).Error);
        // Default transport: an empty page, and bernd's retry upload gets no answer, which also
        // makes the round invalid.
        var unanswered = new FakeTransport();
        Assert.Equal("customer_sync_invalid", (await Service(transport: unanswered).SynchronizeAsync()).Error);

        // bernd was still sent, so the round reached the upload before reporting the error.
        Assert.Contains(bernd.Id, unanswered.Uploads.Select(c => c.Id));
        // No page was accepted, so emil was never stored.
        Assert.DoesNotContain("Emil", (await StatusesAsync()).Select(s => s.Split(':')[0]));
        // Left unanswered, bernd keeps his retry status.
        Assert.Equal("Bernd:customer_sync_retry", (await StatusesAsync())[1]);
        // Without sync permission a round throws instead of returning a summary with an error.
        await Assert.ThrowsAsync<CustomerSyncException>(() => Service(canSync: false).SynchronizeAsync());
    }
}
