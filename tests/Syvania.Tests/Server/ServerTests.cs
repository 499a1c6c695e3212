/*
 * Exercises SyvaniaServerClient and the client's sync services against the shared StandInServer,
 * where each device is its own TestDatabase. The helpers build local rows, and PublishAsync signs
 * the developer in and pushes a shared project. RequestReservationAsync builds on that: it pulls
 * the catalog into a brokerage database and seeds a PendingServer request there. PrivateRoundAsync
 * uploads a private project from one database and downloads it into a second. Fresh Guids and
 * unique names keep each test's server data apart from the others.
 */
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Client.Security;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Synchronization;
using Syvania.Data.Persistence;
using Syvania.Data.Synchronization;
using Xunit;

namespace Syvania.Tests.Server;

/// <summary>The real SyvaniaServerClient and the client's sync services against the server stand-in.</summary>
[Collection("Server")]
public class ServerTests(StandInServer server)
{
    // ---- local rows, as the client keeps them ----

    static Company DeveloperCompany() => new() { Id = Account.Developer.CompanyId, Name = "Nile Heights Developments", Type = CompanyType.Developer };

    /// <summary>
    /// Uses the agent account's company id, so local private projects belong to the company the
    /// server identity reports.
    /// </summary>
    static Company BrokerageCompany() => new() { Id = Account.Agent.CompanyId, Name = "Red Sea Brokerage", Type = CompanyType.Brokerage };

    /// <summary>
    /// Mirrors the signed-in identity as a local user row, so the seeded reservation's
    /// RequestedByUserAccountId has a matching local account.
    /// </summary>
    static UserAccount LocalUser(ServerIdentity me) => new()
    {
        Id = me.UserId, CompanyId = me.CompanyId, DisplayName = me.DisplayName, Email = me.Email, Role = me.Role, MustSetPassword = false
    };

    /// <summary>
    /// Units differ only in id, number and price. Type, status, area and room counts are fixed.
    /// </summary>
    static PropertyUnit Unit(Guid id, string number, decimal price) => new()
    {
        Id = id, UnitNumber = number, PropertyType = PropertyType.Apartment, Status = PropertyStatus.Available,
        LivingAreaSquareMeters = 85, Bedrooms = 2, Bathrooms = 1, Price = price
    };

    /// <summary>A developer project shared with all brokerages.</summary>
    static RealEstateProject SharedProject(Guid id, Guid unitId) => new()
    {
        Id = id, Name = "Marina Heights " + id.ToString("N")[..6], OwnerCompanyId = Account.Developer.CompanyId, IsVisibleToAllBrokerages = true,
        Status = ProjectStatus.UnderConstruction, Country = "Egypt", City = "Hurghada", PropertyUnits = [Unit(unitId, "A-101", 2_400_000m)]
    };

    /// <summary>The developer's catalog synchronization pushes the project to the server.</summary>
    async Task<(SyvaniaServerClient Developer, CatalogSynchronizationResult Result)> PublishAsync(Guid projectId, Guid unitId)
    {
        // The returned client is authenticated as the developer and stays usable after the local
        // database is disposed.
        var (developer, _) = await server.SignInAsync(Account.Developer);
        await using var db = await TestDatabase.CreateAsync();
        await db.SeedAsync(DeveloperCompany(), SharedProject(projectId, unitId));
        await using var context = db.Open();
        var result = await new CatalogSynchronizationService(context, developer).SynchronizeAsync(Account.Developer.CompanyId);
        // result.Detail serves as the failure message if the push fails.
        Assert.True(result.IsSuccessful, result.Detail);
        return (developer, result);
    }

    // OwnershipConflictSynchronizationService is internal and the client has no InternalsVisibleTo.
    static readonly Func<ImmobilienDbContext, SyvaniaServerClient, CancellationToken, Task<OwnershipSynchronizationReport>> SynchronizeOwnership =
        typeof(SyvaniaServerClient).Assembly.GetType("Syvania.Client.Infrastructure.OwnershipConflictSynchronizationService", true)!
            .GetMethod("SynchronizeAsync")!
            .CreateDelegate<Func<ImmobilienDbContext, SyvaniaServerClient, CancellationToken, Task<OwnershipSynchronizationReport>>>();

    /// <summary>
    /// Each ownership test seeds exactly one conflict, so the report must hold exactly one item.
    /// </summary>
    static async Task<OwnershipSynchronizationItem> SynchronizeOwnershipAsync(TestDatabase db, SyvaniaServerClient client)
    {
        await using var context = db.Open();
        return Assert.Single((await SynchronizeOwnership(context, client, default)).Items);
    }

    /// <summary>
    /// db.Open is passed as a factory, so the service opens its own contexts. Read and write
    /// permission are checked through PrivateInventoryAccess for the identity's company and role.
    /// </summary>
    static PrivateInventorySynchronizationService PrivateInventory(TestDatabase db, SyvaniaServerClient client, ServerIdentity me) =>
        new(db.Open, client, me.CompanyId,
            () => PrivateInventoryAccess.CanRead(me.CompanyId, me.Role), () => PrivateInventoryAccess.CanWrite(me.CompanyId, me.Role));

    // ---- sign-in, sessions, licences, users ----

    [Fact]
    public async Task Sign_in_with_the_right_password_opens_a_session_for_the_account()
    {
        var client = server.NewClient();
        var result = await client.AuthenticateAsync(Account.Admin.Email, Account.Admin.Password);
        Assert.True(result.IsAuthenticated, result.Detail);
        Assert.Equal((Account.Admin.CompanyId, UserRole.PlatformAdministrator), (result.Identity!.CompanyId, result.Identity.Role));
        // A successful sign-in leaves the client holding a server session.
        Assert.True(client.HasServerSession);
    }

    [Fact]
    public async Task Sign_in_with_a_wrong_password_is_refused_without_a_session()
    {
        var client = server.NewClient();
        var result = await client.AuthenticateAsync(Account.Admin.Email, "Not-The-Password");
        Assert.False(result.IsAuthenticated);
        // ServerReached is true, which separates a refused password from a server that cannot be
        // reached.
        Assert.True(result.ServerReached);
        Assert.Equal("invalid_credentials", result.ErrorCode);
        Assert.False(client.HasServerSession);
    }

    [Fact]
    public async Task A_session_validates_until_another_session_of_the_account_revokes_it()
    {
        var first = await server.AdminAsync();
        var valid = await first.ValidateSessionAsync();
        Assert.True(valid.IsValid, valid.Detail);
        Assert.Equal(Account.Admin.Email, valid.Identity!.Email);

        // A second administrator session revokes every other session of the account, including the
        // first.
        Assert.True((await (await server.AdminAsync()).RevokeOtherSessionsAsync()).IsSuccessful);
        var revoked = await first.ValidateSessionAsync();
        Assert.False(revoked.IsValid);
        Assert.True(revoked.ServerReached);
        // The revoked session is rejected by a server that was reached, with the error code
        // "unauthorized".
        Assert.Equal("unauthorized", revoked.ErrorCode);
    }

    [Fact]
    public async Task A_platform_administrator_works_in_a_licensed_company_role_under_his_own_account()
    {
        // A separate server with no licences makes the refusal below predictable.
        using var fresh = await StandInServer.StartAsync();
        var admin = await fresh.AdminAsync();
        // Starting a role session needs a licence for the target company.
        var refused = await admin.StartRoleSessionAsync(Account.Developer.CompanyId, UserRole.DeveloperEmployee, new SyvaniaServerClient(fresh.Address, isRoleWorkspace: true));
        Assert.Equal("license_missing", refused.ErrorCode);
        await fresh.LicenseAsync(Account.Developer.CompanyId);

        // The role session goes into a separate client created as a role workspace.
        var roleClient = new SyvaniaServerClient(fresh.Address, isRoleWorkspace: true);
        var role = await admin.StartRoleSessionAsync(Account.Developer.CompanyId, UserRole.DeveloperEmployee, roleClient);

        Assert.True(role.IsAuthenticated, role.Detail);
        var session = await roleClient.ValidateSessionAsync();
        var me = (await admin.ValidateSessionAsync()).Identity!;
        // The role session has the developer company and role but the administrator's own user id.
        Assert.Equal((Account.Developer.CompanyId, UserRole.DeveloperEmployee, me.UserId), (session.Identity!.CompanyId, session.Identity.Role, session.Identity.UserId));
        Assert.Equal(Account.Developer.CompanyId, session.Identity.Access!.License!.CompanyId);
    }

    [Fact]
    public async Task A_saved_user_is_listed_with_its_company_role_and_pending_password()
    {
        // The agent company gets a licence first so users can be saved for it.
        await server.LicenseAsync(Account.Agent.CompanyId);
        var admin = await server.AdminAsync();
        var id = Guid.NewGuid();
        // The id in the email keeps the address unique across runs on the shared server.
        var email = $"mona-{id:N}@example.test";
        var saved = await admin.SaveUserAsync(id, Account.Agent.CompanyId, "Mona Saleh", email, UserRole.Agent, true);
        Assert.True(saved.IsSuccessful, saved.Detail);

        var user = Assert.Single(await admin.ReadCompanyUsersAsync(), u => u.Id == id);
        Assert.Equal((Account.Agent.CompanyId, "Mona Saleh", email, UserRole.Agent, true, true),
            (user.CompanyId, user.DisplayName, user.Email, user.Role, user.IsActive, user.MustSetPassword));
    }

    // ---- catalog, reservations, ownership ----

    [Fact]
    public async Task A_developer_catalog_push_arrives_in_a_brokerage_database()
    {
        var (projectId, unitId) = (Guid.NewGuid(), Guid.NewGuid());
        var (_, pushed) = await PublishAsync(projectId, unitId);
        // One project and its one unit were uploaded.
        Assert.Equal((1, 1), (pushed.UploadedProjects, pushed.UploadedUnits));

        var (agent, _) = await server.SignInAsync(Account.Agent);
        await using var db = await TestDatabase.CreateAsync();
        await using (var context = db.Open())
        {
            // A brokerage database that starts empty receives the developer's shared project.
            var result = await new CatalogSynchronizationService(context, agent).SynchronizeAsync(Account.Agent.CompanyId);
            Assert.True(result.IsSuccessful, result.Detail);
        }

        await using var check = db.Open();
        var project = await check.RealEstateProjects.Include(p => p.PropertyUnits).SingleAsync(p => p.Id == projectId);
        // SharedProject builds its name from the id, so calling it again gives the expected name.
        Assert.Equal(SharedProject(projectId, unitId).Name, project.Name);
        var unit = Assert.Single(project.PropertyUnits);
        Assert.Equal((unitId, "A-101", 2_400_000m), (unit.Id, unit.UnitNumber, unit.Price));
    }

    /// <summary>A reservation request of the brokerage for a newly published unit, with its customer, in the brokerage's database,
    /// stored as PendingServer as ReservationEditWindow stores a request made without the server.</summary>
    async Task<(SyvaniaServerClient Developer, SyvaniaServerClient Agent, ServerIdentity Me, PropertyReservation Reservation)> RequestReservationAsync(TestDatabase db)
    {
        var (projectId, unitId) = (Guid.NewGuid(), Guid.NewGuid());
        var (developer, _) = await PublishAsync(projectId, unitId);
        var (agent, me) = await server.SignInAsync(Account.Agent);
        // The customer belongs to the agent's company, and the reservation references it by id.
        var customer = new CustomerProfile { CompanyId = me.CompanyId, FullName = "Omar Farouk", Email = "omar@example.test", CurrencyCode = "EGP" };
        var reservation = new PropertyReservation
        {
            BrokerageCompanyId = me.CompanyId, CustomerProfileId = customer.Id, PropertyUnitId = unitId, RequestedByUserAccountId = me.UserId,
            Status = ReservationStatus.PendingServer, ReferenceCode = "RSV-" + Guid.NewGuid().ToString("N")[..8], AgreedPriceEgp = 2_400_000m, BrokerageCommissionEgp = 60_000m, AgentCommissionEgp = 12_000m
        };
        // The brokerage's catalog synchronization brings every unit it sees, as it runs before reservations in the client.
        await using (var context = db.Open())
            Assert.True((await new CatalogSynchronizationService(context, agent).SynchronizeAsync(me.CompanyId)).IsSuccessful);
        // Seeding after the catalog sync ensures the unit the reservation references already
        // exists locally.
        await db.SeedAsync(LocalUser(me), customer, reservation);
        return (developer, agent, me, reservation);
    }

    [Fact]
    public async Task An_agents_round_skips_the_customer_stage_and_sends_the_offline_request_the_developer_can_confirm()
    {
        await using var db = await TestDatabase.CreateAsync();
        var (developer, agent, me, reservation) = await RequestReservationAsync(db);
        // MainWindow's round runs the customer stage only where CustomerImportAccess allows it, then the reservations.
        Assert.False(CustomerImportAccess.CanImport(me.CompanyId, me.Role));
        await using (var context = db.Open())
        {
            var sent = await new ReservationSynchronizationService(context, agent).SynchronizeAsync(me.CompanyId);
            Assert.True(sent.IsSuccessful, sent.Detail);
            // One pending request was sent, the server accepted it, and none was rejected.
            Assert.Equal((1, 1, 0), (sent.PendingCount, sent.AcceptedCount, sent.RejectedCount));
        }
        await using (var check = db.Open())
            Assert.Contains(await check.ReservationHistoryEntries.Where(h => h.PropertyReservationId == reservation.Id).ToListAsync(), h => h.EventCode == "ServerConfirmed");

        // The developer then confirms the reservation directly on the server.
        var confirmed = await developer.UpdateReservationStatusAsync(reservation.Id, new ReservationStatusCommandRequest(ReservationStatus.Confirmed));
        Assert.True(confirmed.IsSuccessful, confirmed.Detail);
        Assert.Equal(ReservationStatus.Confirmed, confirmed.Payload!.Status);
    }

    [Fact]
    public async Task The_brokerage_synchronization_brings_back_the_developers_confirmation_with_a_decision_notice()
    {
        await using var db = await TestDatabase.CreateAsync();
        var (developer, agent, me, reservation) = await RequestReservationAsync(db);
        await using (var context = db.Open())
            Assert.True((await new ReservationSynchronizationService(context, agent).SynchronizeAsync(me.CompanyId)).IsSuccessful);
        // The first run sends the request, and the developer confirms it afterwards.
        Assert.True((await developer.UpdateReservationStatusAsync(reservation.Id, new ReservationStatusCommandRequest(ReservationStatus.Confirmed))).IsSuccessful);

        await using (var context = db.Open())
        {
            // The second run pulls the developer's decision into the brokerage database.
            var synchronized = await new ReservationSynchronizationService(context, agent).SynchronizeAsync(me.CompanyId);
            Assert.True(synchronized.IsSuccessful, synchronized.Detail);
        }
        await using var check = db.Open();
        Assert.Equal(ReservationStatus.Confirmed, (await check.PropertyReservations.SingleAsync(r => r.Id == reservation.Id)).Status);
        var notice = await check.ReservationDecisionNotifications.SingleAsync(n => n.PropertyReservationId == reservation.Id);
        // The decision notice goes to the requesting agent with the Confirmed status.
        Assert.Equal((me.UserId, ReservationStatus.Confirmed), (notice.RecipientUserAccountId, notice.DecisionStatus));
    }

    [Fact]
    public async Task An_ownership_conflict_closed_on_the_server_releases_the_unit_on_the_reporting_device_also_after_its_next_push()
    {
        var (developer, me) = await server.SignInAsync(Account.Developer);
        var (projectId, unitId) = (Guid.NewGuid(), Guid.NewGuid());
        var project = SharedProject(projectId, unitId);
        // The unit is blocked while the conflict is open.
        project.PropertyUnits.Single().Status = PropertyStatus.Blocked;
        var conflict = new OwnershipConflict
        {
            PropertyUnitId = unitId, SourceType = OwnershipSourceType.Resale, SourceEntityId = Guid.NewGuid(), CurrentOwnerName = "Registered Owner",
            ClaimedOwnerName = "Claimed Owner", ReportedByCompanyId = me.CompanyId, Reason = "The seller shows a newer contract."
        };
        await using var db = await TestDatabase.CreateAsync();
        // The conflict is seeded as reported by the developer's own company, against the
        // registered owner.
        await db.SeedAsync(DeveloperCompany(), project, new PropertyOwnership { PropertyUnitId = unitId, OwnerName = "Registered Owner" }, conflict);
        // The client's synchronization run: the catalog (push, then download) before ownership.
        async Task<PropertyStatus> CatalogAsync()
        {
            await using var context = db.Open();
            var result = await new CatalogSynchronizationService(context, developer).SynchronizeAsync(me.CompanyId);
            Assert.True(result.IsSuccessful, result.Detail);
            return (await context.PropertyUnits.AsNoTracking().SingleAsync(u => u.Id == unitId)).Status;
        }

        // The catalog round alone leaves the unit blocked.
        Assert.Equal(PropertyStatus.Blocked, await CatalogAsync());
        var reported = await SynchronizeOwnershipAsync(db, developer);
        Assert.True(reported.IsSuccessful, reported.Detail);
        // The ownership run reports the conflict and gets a server id back, with the conflict
        // still open.
        Assert.Equal(OwnershipConflictStatus.Open, reported.Status);

        var resolved = await (await server.AdminAsync()).ResolveOwnershipConflictOwnerAsync(reported.ServerId!.Value,
            new OwnershipConflictOwnerResolutionRequest(OwnershipConflictResolutionAction.AcceptClaimedOwner, Guid.NewGuid(), "Claimed Owner", "", "", "",
                DateTime.UtcNow, OwnershipSourceType.Resale, conflict.SourceEntityId, "Contract checked"));
        Assert.True(resolved.IsSuccessful, resolved.Detail);
        // Accepting the claimed owner sets the owner name and resolves the conflict on the server.
        Assert.Equal(("Claimed Owner", OwnershipConflictStatus.Resolved), (resolved.Payload!.OwnerName, resolved.Payload.ConflictStatus));

        // The catalog round that runs before the ownership round still returns Blocked, so the
        // release arrives only through the ownership sync.
        Assert.Equal(PropertyStatus.Blocked, await CatalogAsync());
        var again = await SynchronizeOwnershipAsync(db, developer);
        // The next ownership round refers to the same server conflict, now resolved.
        Assert.Equal((reported.ServerId, OwnershipConflictStatus.Resolved), (again.ServerId, again.Status));
        await using (var check = db.Open())
        {
            Assert.NotNull((await check.OwnershipConflicts.SingleAsync()).ResolvedAtUtc);
            // Locally the conflict gets a resolution time and the unit becomes Sold.
            Assert.Equal(PropertyStatus.Sold, (await check.PropertyUnits.SingleAsync(u => u.Id == unitId)).Status);
        }
        // The next push sends the released unit, and the download brings back what the server kept.
        Assert.Equal(PropertyStatus.Sold, await CatalogAsync());
    }

    // ---- private inventory and customers ----

    /// <summary>A brokerage administrator's new private project (local only, as ProjectEditWindow creates it), enabled and
    /// uploaded from a first device and downloaded by a second.</summary>
    async Task<(SyvaniaServerClient Client, ServerIdentity Me, RealEstateProject Project)> PrivateRoundAsync(TestDatabase first, TestDatabase second)
    {
        // Each call signs in a new brokerage administrator account of the agent company.
        var (client, me) = await server.SignInAsync(await server.NewAccountAsync(Account.Agent.CompanyId, UserRole.BrokerageAdministrator));
        var project = new RealEstateProject
        {
            Name = "Private Villas", OwnerCompanyId = me.CompanyId, Origin = ProjectOrigin.BrokeragePrivate, IsPrivate = true,
            SynchronizationMode = SynchronizationMode.PrivateLocal, Status = ProjectStatus.Completed, PropertyUnits = [Unit(Guid.NewGuid(), "V-7", 9_800_000m)]
        };
        await first.SeedAsync(BrokerageCompany(), project);
        var inventory = PrivateInventory(first, client, me);
        // Before enabling, the project appears among the inventory's local projects.
        Assert.Equal(project.Id, Assert.Single(await inventory.LocalProjectsAsync()).Id);
        await inventory.EnableAsync(project.Id);
        var uploaded = await inventory.SynchronizeAsync();
        Assert.True(uploaded.IsSuccessful, uploaded.Error);
        // Enabling and then synchronizing uploads exactly one project.
        Assert.Equal(1, uploaded.Uploaded);

        // The second device starts with only the company row, then downloads the project.
        await second.SeedAsync(BrokerageCompany());
        var downloaded = await PrivateInventory(second, client, me).SynchronizeAsync();
        Assert.True(downloaded.IsSuccessful, downloaded.Error);
        return (client, me, project);
    }

    [Fact]
    public async Task A_private_project_uploaded_from_one_device_is_downloaded_by_another()
    {
        await using var first = await TestDatabase.CreateAsync();
        await using var second = await TestDatabase.CreateAsync();
        var (_, _, project) = await PrivateRoundAsync(first, second);
        await using var check = second.Open();
        var copy = await check.RealEstateProjects.Include(p => p.PropertyUnits).SingleAsync(p => p.Id == project.Id);
        Assert.Equal(("Private Villas", "V-7", 9_800_000m), (copy.Name, Assert.Single(copy.PropertyUnits).UnitNumber, copy.PropertyUnits.Single().Price));
    }

    [Fact]
    public async Task A_private_project_edited_on_the_second_device_reaches_the_first()
    {
        await using var first = await TestDatabase.CreateAsync();
        await using var second = await TestDatabase.CreateAsync();
        var (client, me, project) = await PrivateRoundAsync(first, second);
        await using (var edit = second.Open())
        {
            (await edit.RealEstateProjects.SingleAsync(p => p.Id == project.Id)).Name = "Private Villas East";
            // The rename is saved only on the second device.
            await edit.SaveChangesAsync();
        }

        var sent = await PrivateInventory(second, client, me).SynchronizeAsync();
        Assert.True(sent.IsSuccessful, sent.Error);
        // The second device uploads one changed project, which the first then downloads.
        Assert.Equal(1, sent.Uploaded);
        var received = await PrivateInventory(first, client, me).SynchronizeAsync();
        Assert.True(received.IsSuccessful, received.Error);
        await using var check = first.Open();
        Assert.Equal("Private Villas East", (await check.RealEstateProjects.SingleAsync(p => p.Id == project.Id)).Name);
    }

    [Fact]
    public async Task A_customer_pushed_from_one_device_is_downloaded_with_the_same_revision_by_another()
    {
        var (client, me) = await server.SignInAsync(Account.Developer);
        await using var first = await TestDatabase.CreateAsync();
        await using var second = await TestDatabase.CreateAsync();
        var customer = new CustomerProfile { CompanyId = me.CompanyId, FullName = "Laila Hassan", Email = "laila@example.test", CurrencyCode = "EGP", MaximumBudget = 3_000_000m };
        // Only the first device holds the customer at the start.
        await first.SeedAsync(customer);
        // MainWindow's customer stage, run on each device.
        async Task<CustomerSyncState> RoundAsync(TestDatabase db, SyvaniaServerClient device)
        {
            // Import permission is checked for the developer identity's company and role.
            var summary = await new CustomerSynchronizationService(db.Open, device, AppSession.CompanyId, () => CustomerImportAccess.CanImport(me.CompanyId, me.Role)).SynchronizeAsync();
            Assert.True(summary.IsSuccessful, summary.Error);
            return await db.ReadAsync(c => c.CustomerSyncStates.SingleAsync(s => s.CustomerProfileId == customer.Id));
        }

        var pushed = await RoundAsync(first, client);
        // The second device signs in again and uses its own client.
        var copy = await RoundAsync(second, (await server.SignInAsync(Account.Developer)).Client);
        // Both devices end up at the revision the first device's push produced.
        Assert.Equal(pushed.Revision, copy.Revision);
        // CustomerData.From compares the customer's field values on both devices rather than the
        // entity instances.
        Assert.Equal(CustomerData.From(customer), CustomerData.From(await second.ReadAsync(c => c.CustomerProfiles.SingleAsync(p => p.Id == customer.Id))));
    }

    // ---- no server ----

    [Fact]
    public async Task A_server_that_does_not_answer_is_reported_as_unreached_and_throwing_calls_throw_without_a_status()
    {
        // Nothing listens on this free port, so no request gets an answer.
        var client = new SyvaniaServerClient(new Uri($"http://127.0.0.1:{StandInServer.FreePort()}/"));
        var signIn = await client.AuthenticateAsync(Account.Admin.Email, Account.Admin.Password);
        Assert.False(signIn.ServerReached);
        // Without an answer, sign-in reports server_unavailable and a server that was not reached.
        Assert.Equal("server_unavailable", signIn.ErrorCode);
        // A null StatusCode shows that the call failed without any HTTP response.
        Assert.Null((await Assert.ThrowsAsync<HttpRequestException>(() => client.ReadCompanyUsersAsync())).StatusCode);
        // The customer download surfaces the failure as a CustomerSyncException with the message
        // customer_sync_retry.
        Assert.Equal("customer_sync_retry", (await Assert.ThrowsAsync<CustomerSyncException>(() => client.DownloadCustomersAsync(0, default))).Message);
    }
}
