/*
 * Tests support tickets, diagnostic reports, onboarding drafts and the inventory preview through
 * real server clients. OpenTicketAsync signs in a new agent account of the brokerage each time,
 * opens a ticket and returns transports for both sides, so each test starts from its own thread.
 * The diagnostic test captures an exception into a queue store in a unique folder and sends it to
 * a ticket. The last test pushes a developer catalog from a temporary local database, then pages
 * the administrator's preview until its project appears.
 */
using Syvania.Client.Infrastructure;
using Syvania.Client.Security;
using Syvania.Core.Communication;
using Syvania.Core.Diagnostics;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Synchronization;
using Syvania.Tests.Server;
using Xunit;

namespace Syvania.Tests.Jobs;

/// <summary>Support tickets, diagnostics and the platform workspace against the stand-in (the catalog push reads AppSession.Role).</summary>
[Collection("Server")]
public class WorkspaceJobsTests(StandInServer server)
{
    async Task<(ICommunicationTransport Agent, ICommunicationTransport Support, Guid Ticket)> OpenTicketAsync()
    {
        // A new agent account for each call keeps tickets of parallel or earlier tests out of this
        // thread's state.
        var agent = (await server.ClientAsync(await server.NewAccountAsync(Account.Agent.CompanyId, UserRole.Agent))).CreateCommunicationTransport();
        var ticket = await agent.CreateSupportTicketAsync(new SupportTicketCommand(Guid.NewGuid(), "Exposé stays empty", "The printout has no pictures."));
        // The support side is the platform administrator's transport.
        return (agent, (await server.AdminAsync()).CreateCommunicationTransport(), ticket.Id);
    }

    [Fact]
    public async Task A_ticket_reaches_support_whose_answer_the_company_reads_and_marks_read()
    {
        var (agent, support, ticket) = await OpenTicketAsync();
        var received = Assert.Single((await support.GetCommunicationThreadsAsync(true)).Items, thread => thread.Id == ticket);
        // The opening message counts as one unread message for support, and support may change the
        // ticket's status.
        Assert.True(received is { Title: "Exposé stays empty", CompanyName: "Red Sea Brokerage", UnreadCount: 1, CanChangeStatus: true });

        await support.SendCommunicationMessageAsync(new CommunicationSendCommand(Guid.NewGuid(), ticket, "Please update to 99.1."));
        // Support's reply is the agent's only unread message.
        Assert.Equal(1, (await agent.GetCommunicationThreadAsync(ticket)).UnreadCount);
        var messages = (await agent.GetCommunicationMessagesAsync(ticket)).Items;
        // Messages come back in send order, with the ticket's opening text first.
        Assert.Equal(["The printout has no pictures.", "Please update to 99.1."], messages.Select(message => message.Text));
        Assert.True(messages[^1].FromSupport);

        // Marking read up to the last message's Sequence brings the unread count to zero.
        await agent.MarkCommunicationReadAsync(new CommunicationReadCommand(ticket, messages[^1].Sequence));
        Assert.Equal(0, (await agent.GetCommunicationThreadAsync(ticket)).UnreadCount);
    }

    [Fact]
    public async Task A_closed_ticket_refuses_a_reply_and_only_support_may_change_its_status()
    {
        var (agent, support, ticket) = await OpenTicketAsync();
        // The status command carries the thread's revision. The same value serves both attempts,
        // because the refused attempt changes nothing.
        var revision = (await agent.GetCommunicationThreadAsync(ticket)).Revision;
        var denied = await Assert.ThrowsAsync<CommunicationException>(() =>
            agent.SetSupportTicketStatusAsync(new SupportStatusCommand(Guid.NewGuid(), ticket, SupportStatus.Closed, revision)));
        // An agent may not change the status, and the refusal comes back as "denied".
        Assert.Equal("denied", denied.Message);

        await support.SetSupportTicketStatusAsync(new SupportStatusCommand(Guid.NewGuid(), ticket, SupportStatus.Closed, revision));
        // Once support closes the ticket, the agent's view reports that sending is not possible.
        Assert.False((await agent.GetCommunicationThreadAsync(ticket)).CanSend);
        var closed = await Assert.ThrowsAsync<CommunicationException>(() =>
            agent.SendCommunicationMessageAsync(new CommunicationSendCommand(Guid.NewGuid(), ticket, "Still broken.")));
        // A reply to a closed ticket fails with the message "closed".
        Assert.Equal("closed", closed.Message);
    }

    [Fact]
    public async Task A_captured_diagnostic_report_attached_to_a_ticket_reaches_support_and_leaves_the_queue()
    {
        var account = await server.NewAccountAsync(Account.Agent.CompanyId, UserRole.Agent);
        var client = await server.ClientAsync(account);
        var ticket = (await client.CreateCommunicationTransport().CreateSupportTicketAsync(new SupportTicketCommand(Guid.NewGuid(), "Crash", "See the report."))).Id;
        // A store in a unique folder under the data folder means the queue starts empty for this
        // test.
        var store = new DiagnosticQueueStore(Path.Combine(ApplicationPaths.DataFolder, "JobsDiagnostics", Guid.NewGuid().ToString("N")));
        var scope = new DiagnosticScope(account.Id, Account.Agent.CompanyId, server.Address.AbsoluteUri);
        // The exception is thrown and caught rather than just constructed, so it carries a stack
        // trace when it is captured.
        try { throw new InvalidOperationException("Thread list failed."); }
        catch (InvalidOperationException e) { store.Capture(scope, e, DiagnosticPlatform.Windows, "1.0.0", "10.0", DiagnosticSeverity.Error, DiagnosticComponent.Communication); }
        // Capturing put exactly one report in the queue for this scope.
        var report = Assert.Single(store.Snapshot(scope));
        var diagnostics = client.CreateDiagnosticSession();

        await new WindowsDiagnosticSession(store, scope, diagnostics.Transport, diagnostics.IsCurrent).SendManuallyAsync(report, report, ticket, default);
        // Sending the report removes it from the local queue.
        Assert.Empty(store.Snapshot(scope));
        var support = await server.AdminAsync();
        var attached = (await support.CreateCommunicationTransport().GetCommunicationMessagesAsync(ticket)).Items[^1];
        // The ticket's newest message is the one carrying the report.
        Assert.True(attached.HasDiagnostic);
        // Support fetches the diagnostic by the message id and gets back the same ReportId.
        Assert.Equal(report.ReportId, (await support.CreateDiagnosticSession().Transport.GetSupportDiagnosticAsync(attached.Id)).ReportId);
    }

    [Fact]
    public async Task An_onboarding_draft_is_saved_listed_and_edited()
    {
        var admin = await server.AdminAsync();
        // The administrator sees the developer company and may edit it.
        Assert.Contains(await admin.WorkspaceGetAsync<WorkspaceCompany[]>("companies"), company => company is { Name: "Nile Heights Developments", CanEdit: true });
        var draft = new WorkspaceDraft(Guid.NewGuid(), Guid.Empty, "Cairo Homes", CompanyType.Developer, "Ola Nabil", "ola@example.test", null, "Draft", 0);
        await admin.WorkspacePutAsync("drafts", draft);

        var saved = Assert.Single(await admin.WorkspaceGetAsync<WorkspaceDraft[]>("drafts"), row => row.Id == draft.Id);
        // The first save gives the new draft revision 1, up from the 0 it was created with.
        Assert.Equal(("Cairo Homes", "Draft", 1L), (saved.CompanyName, saved.Status, saved.Revision));
        // The with expression keeps the saved Revision of 1, so the edit is sent against the
        // draft's current revision.
        await admin.WorkspacePutAsync("drafts", saved with { Status = "Contacted" });
        Assert.Equal("Contacted", Assert.Single(await admin.WorkspaceGetAsync<WorkspaceDraft[]>("drafts"), row => row.Id == draft.Id).Status);
    }

    [Fact]
    public async Task The_administrator_previews_a_developers_pushed_inventory_and_changes_a_unit_price_with_a_reason()
    {
        // Fresh ids keep this project apart from other tests' data on the shared server.
        var (projectId, unitId) = (Guid.NewGuid(), Guid.NewGuid());
        // The developer company gets a licence first, because a company account without one cannot
        // authenticate.
        await server.LicenseAsync(Account.Developer.CompanyId);
        await using (var db = await TestDatabase.CreateAsync())
        {
            await db.SeedAsync(new Company { Id = Account.Developer.CompanyId, Name = "Nile Heights Developments", Type = CompanyType.Developer }, new RealEstateProject
            {
                Id = projectId, Name = "Marina " + projectId.ToString("N")[..6], OwnerCompanyId = Account.Developer.CompanyId, IsVisibleToAllBrokerages = true,
                Status = ProjectStatus.UnderConstruction, Country = "Egypt", City = "Hurghada",
                PropertyUnits = [new PropertyUnit { Id = unitId, UnitNumber = "A-101", PropertyType = PropertyType.Apartment, Status = PropertyStatus.Available, LivingAreaSquareMeters = 85, Price = 2_400_000m }]
            });
            await using var context = db.Open();
            AppSession.SignIn(Guid.NewGuid(), Account.Developer.CompanyId, "Developer Administrator", Account.Developer.Email, Account.Developer.Role, true);
            Assert.True((await new CatalogSynchronizationService(context, await server.ClientAsync(Account.Developer)).SynchronizeAsync(Account.Developer.CompanyId)).IsSuccessful);
            // The session is cleared right after the push, so later tests do not see the developer
            // sign-in.
            AppSession.SignOut();
        }

        var admin = await server.AdminAsync();
        // The shared stand-in holds the developer's projects of other tests too, so the pages are read until the project turns up.
        async Task<CompanyInventoryPreviewProject> PreviewAsync()
        {
            // The offset starts at 0, and each page's NextOffset becomes the next one. The loop
            // ends when NextOffset is null. For example, offsets 0, then k, then null read two
            // pages before the test fails.
            for (int? offset = 0; offset is { } next;)
            {
                var page = await admin.GetCompanyInventoryPreviewAsync(Account.Developer.CompanyId, next);
                if (page.Projects.SingleOrDefault(p => p.Id == projectId) is { } found) return found;
                offset = page.NextOffset;
            }
            throw new Xunit.Sdk.XunitException("The project is not in the preview.");
        }
        var project = await PreviewAsync();
        Assert.True(project.CanEdit);
        // The edit is sent against the unit revision from the preview: price 2,550,000 EGP, living
        // area 85 and gross area 97, with a reason.
        await admin.WorkspacePutAsync($"companies/{Account.Developer.CompanyId:D}/units",
            new WorkspaceUnitEdit(unitId, project.UnitRevisions[unitId], 2_550_000m, "EGP", 85m, 97m, "Sea view", null, "Price list 2026"));

        var edited = await PreviewAsync();
        Assert.Equal((2_550_000m, 97m), (edited.Data.Units[0].Price, edited.Data.Units[0].GrossAreaSquareMeters));
        // A successful edit gives the unit a new revision in the preview.
        Assert.NotEqual(project.UnitRevisions[unitId], edited.UnitRevisions[unitId]);
    }
}
