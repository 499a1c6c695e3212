/*
 * Tests reservation jobs and contract drafting against a fresh local TestDatabase per test and the
 * shared server fixture. xUnit creates one instance per test, so InitializeAsync opens a new
 * database and the field initializer creates a new temporary folder for each test. DisposeAsync
 * signs AppSession out, disposes the database and deletes that folder recursively.
 * SeedReservationAsync wires a developer, brokerage, agent, project, unit, customer and
 * reservation together by id in one seed call, so each reservation test only picks the starting
 * status. The contract tests build small .docx packages with Template, run
 * WordContractTemplateService.CreateFromTemplate and inspect the result through Body.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Client.Security;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Tests.Server;
using Xunit;

namespace Syvania.Tests.Jobs;

/// <summary>
/// Joining the xUnit "Server" collection gives the class the StandInServer fixture through its
/// primary constructor and keeps its tests from running in parallel with the other classes of that
/// collection.
/// </summary>
[Collection("Server")]
public class ReservationJobsTests(StandInServer server) : IAsyncLifetime
{
    /// <summary>
    /// WordprocessingML main namespace. Every element and attribute checked below is named as W +
    /// "local name", and Template declares it as the w prefix.
    /// </summary>
    static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test method, so the null-forgiving
    /// default is never read.
    /// </summary>
    TestDatabase db = null!;
    readonly string folder = Directory.CreateTempSubdirectory("syvania-contract-").FullName;

    public async Task InitializeAsync() => db = await TestDatabase.CreateAsync();

    public async Task DisposeAsync()
    {
        // Signing out first keeps a session that a test opened from leaking into later tests that
        // read AppSession.
        AppSession.SignOut();
        await db.DisposeAsync();
        // The delete is recursive because the contract tests leave .docx files and an "out"
        // subfolder here.
        Directory.Delete(folder, true);
    }

    /// <summary>A brokerage agent's reservation for a customer on a developer's unit, in the local database.</summary>
    async Task<(Company Brokerage, UserAccount Agent, PropertyReservation Reservation)> SeedReservationAsync(ReservationStatus status)
    {
        var developer = new Company { Name = "Nile Heights", Type = CompanyType.Developer };
        // The local brokerage reuses the agent account's company id, so local rows and the agent
        // identity on the server refer to the same company.
        var brokerage = new Company { Id = Account.Agent.CompanyId, Name = "Red Sea Brokerage", Type = CompanyType.Brokerage };
        var agent = new UserAccount { CompanyId = brokerage.Id, DisplayName = "Agent", Email = "agent@brokerage.test", Role = UserRole.Agent };
        var project = new RealEstateProject { Name = "Marina Bay", OwnerCompanyId = developer.Id };
        var unit = new PropertyUnit { RealEstateProjectId = project.Id, UnitNumber = "A1" };
        var customer = new CustomerProfile { CompanyId = brokerage.Id, FullName = "Sara Adel" };
        var reservation = new PropertyReservation
        {
            BrokerageCompanyId = brokerage.Id, CustomerProfileId = customer.Id, PropertyUnitId = unit.Id, Status = status,
            RequestedByUserAccountId = agent.Id, ReferenceCode = "RSV-1", AgreedPriceEgp = 3_000_000
        };
        // All seven rows go into the database in a single SeedAsync call, in dependency order.
        await db.SeedAsync(developer, brokerage, agent, project, unit, customer, reservation);
        return (brokerage, agent, reservation);
    }

    [Fact]
    public async Task Pending_request_waits_without_a_session_and_a_server_refusal_cancels_it_with_a_notice()
    {
        var (brokerage, agent, _) = await SeedReservationAsync(ReservationStatus.Requested);
        // The agent is signed in locally, but no server session exists yet.
        AppSession.SignIn(agent.Id, brokerage.Id, agent.DisplayName, agent.Email, UserRole.Agent, true);

        await using (var context = db.Open())
            Assert.Equal(0, (await new ReservationSynchronizationService(context, new SyvaniaServerClient(server.Address)).SynchronizePendingAsync(brokerage.Id)).PendingCount);
        // The skipped run leaves the local request untouched at Requested.
        Assert.Equal(ReservationStatus.Requested, await db.ReadAsync(c => c.PropertyReservations.Select(r => r.Status).SingleAsync()));

        await using (var context = db.Open())
        {
            // The administrator's authenticated client lets the pending request reach the server.
            var summary = await new ReservationSynchronizationService(context, await server.AdminAsync()).SynchronizePendingAsync(brokerage.Id);
            // The tuple reads as one pending request sent, none accepted and one rejected.
            Assert.Equal((1, 0, 1), (summary.PendingCount, summary.AcceptedCount, summary.RejectedCount));
        }

        var stored = await db.ReadAsync(c => c.PropertyReservations.Include(r => r.History).SingleAsync());
        // A server rejection turns the local request into Cancelled and records exactly one
        // ServerRejected history row, whose details mention the catalog.
        Assert.Equal(ReservationStatus.Cancelled, stored.Status);
        var history = Assert.Single(stored.History, h => h.EventCode == "ServerRejected");
        Assert.Contains("catalog", history.Details);
        var notice = await db.ReadAsync(c => c.ReservationDecisionNotifications.SingleAsync());
        // The notice goes to the requesting agent, points at the rejection's history row and
        // carries the Cancelled decision.
        Assert.Equal((agent.Id, history.Id, ReservationStatus.Cancelled), (notice.RecipientUserAccountId, notice.SourceHistoryEntryId, notice.DecisionStatus));
    }

    [Fact]
    public async Task Reopening_an_expired_request_without_a_session_confirms_it_and_saves_its_history_row()
    {
        var (_, _, seeded) = await SeedReservationAsync(ReservationStatus.Expired);

        // ReservationsWindow.Extend_Click's local path on the reservation loaded for update.
        await using (var context = db.Open())
        {
            var reservation = await context.PropertyReservations.Include(r => r.CustomerProfile).Include(r => r.PropertyUnit).SingleAsync();
            reservation.Status = ReservationStatus.Confirmed;
            // The history row goes into the same context, so the single SaveChangesAsync below
            // writes the status change and the row together.
            ClientServices.AddReservationHistory(context, reservation, "Reopened", "Die abgelaufene Reservierungsanfrage wurde erneut bestätigt.");
            await context.SaveChangesAsync();
        }

        // The row is read back through a separate context, so the assertions see what was stored
        // rather than tracked objects.
        var stored = await db.ReadAsync(c => c.PropertyReservations.Include(r => r.History).SingleAsync(r => r.Id == seeded.Id));
        Assert.Equal(ReservationStatus.Confirmed, stored.Status);
        // Seeding added no history, so the only entry must be the Reopened row written above.
        Assert.Equal("Reopened", Assert.Single(stored.History).EventCode);
    }

    [Fact]
    public async Task Contract_templates_belong_to_active_companies_that_sell_their_own_projects()
    {
        // Four companies: two active and able to develop, one inactive developer (the others keep
        // the default for IsActive) and one brokerage only.
        await db.SeedAsync(
            new Company { Name = "B Developer", Type = CompanyType.Developer },
            new Company { Name = "A Both", Type = CompanyType.DeveloperAndBrokerage },
            new Company { Name = "C Closed Developer", Type = CompanyType.Developer, IsActive = false },
            new Company { Name = "D Brokerage", Type = CompanyType.Brokerage });
        await using var context = db.Open();

        // Only the two active developer-capable companies remain. They are expected in
        // alphabetical order, not in the order they were seeded.
        Assert.Equal(["A Both", "B Developer"], (await ClientServices.SalesCompaniesAsync(context)).Select(c => c.Name));
    }

    /// <summary>
    /// The positional ContractTemplateData is fixed except for the buyer language. The customer
    /// name and unit number it carries are the values the assertions expect in the filled
    /// placeholders.
    /// </summary>
    static ContractTemplateData Data(string buyerLanguage) => new("CTR-7", "RSV-1", "Nile Heights", "Jörg Müller", "", "jorg@example.com", "+20 100",
        "Marina Bay", "A1", "Hurghada", "Apartment", "2 bedrooms", "3,000,000 EGP", "10 % down", "2027-06", "Red Sea", "Agent", "2026-12-13", buyerLanguage);

    /// <summary>
    /// Writes a minimal package at a fixed path in the test folder. Passing null leaves out
    /// word/document.xml, which the refusal test relies on. The archive is only finalized when zip
    /// is disposed at the end of the method, which happens before the caller opens the path.
    /// </summary>
    string Template(string? body)
    {
        var path = Path.Combine(folder, "template.docx");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var writer = new StreamWriter(zip.CreateEntry("[Content_Types].xml").Open())) writer.Write("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"/>");
        if (body is not null)
            using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
                writer.Write($"<w:document xmlns:w=\"{W}\">{body}</w:document>");
        return path;
    }

    /// <summary>
    /// Opens the package read-only and returns the w:body of its main part. A missing part or body
    /// fails the test through the null-forgiving dereferences.
    /// </summary>
    static XElement Body(string docx)
    {
        using var zip = ZipFile.OpenRead(docx);
        using var stream = zip.GetEntry("word/document.xml")!.Open();
        return XDocument.Load(stream).Root!.Element(W + "body")!;
    }

    [Fact]
    public void Contract_draft_fills_a_Word_template_with_split_placeholders_and_appends_the_buyer_copy_in_its_own_section()
    {
        // The customer name placeholder is split across two runs. A second paragraph holds the
        // address placeholder, a table cell repeats the unit number, and the final sectPr is
        // continuous with a page width of 11906.
        var template = Template("<w:body><w:p><w:r><w:t>Käufer: {{Customer</w:t></w:r><w:r><w:t>Name}}, Einheit {{UnitNumber}}</w:t></w:r></w:p>"
            + "<w:p><w:r><w:t>Adresse: {{CustomerAddress}}</w:t></w:r></w:p><w:tbl><w:tr><w:tc><w:p><w:r><w:t>{{UnitNumber}}</w:t></w:r></w:p></w:tc></w:tr></w:tbl>"
            + "<w:sectPr><w:type w:val=\"continuous\"/><w:pgSz w:w=\"11906\"/></w:sectPr></w:body>");
        // The "out" subfolder does not exist beforehand, so CreateFromTemplate has to create the
        // draft's directory.
        var draft = Path.Combine(folder, "out", "contract.docx");

        WordContractTemplateService.CreateFromTemplate(template, draft, Data("de"), legalRightToLeft: true);

        var body = Body(draft);
        // Joining all w:t texts of each paragraph lets a placeholder that was split across runs be
        // compared as one string.
        var paragraphs = body.Elements(W + "p").Select(p => string.Concat(p.Descendants(W + "t").Select(t => t.Value))).ToList();
        // The split placeholder is replaced as a whole, and the unit number placeholder in the
        // same run is replaced too.
        Assert.Equal("Käufer: Jörg Müller, Einheit A1", paragraphs[0]);
        // The address placeholder comes out as a dash.
        Assert.Equal("Adresse: –", paragraphs[1]);
        // legalRightToLeft adds w:bidi to the paragraph properties of body paragraphs.
        Assert.NotNull(body.Elements(W + "p").First().Element(W + "pPr")!.Element(W + "bidi"));
        // A placeholder in a table cell is filled, but the cell keeps its own direction.
        var cell = body.Element(W + "tbl")!.Descendants(W + "p").Single();
        Assert.Equal("A1", cell.Value);
        // The cell paragraph gains no pPr at all, so no direction is written inside the table.
        Assert.Null(cell.Element(W + "pPr"));
        // The legal text ends in a right-to-left section with a page break; the German copy follows in the template's last section.
        Assert.Contains("Unverbindliche Übersetzung", body.Value);
        // Exactly one paragraph carries a section break in its properties, and it closes the legal
        // text.
        var legalEnd = Assert.Single(body.Elements(W + "p").Elements(W + "pPr").Elements(W + "sectPr"));
        Assert.Equal(("nextPage", true), (legalEnd.Element(W + "type")?.Attribute(W + "val")?.Value, legalEnd.Element(W + "bidi") is not null));
        var last = Assert.IsType<XElement>(body.LastNode);
        // The body's last node is still a sectPr, and it keeps the template's page width of 11906.
        Assert.Equal((W + "sectPr", "11906"), (last.Name, last.Element(W + "pgSz")!.Attribute(W + "w")!.Value));
        // The ?? yields null only when type is missing and bidi is missing as well, so this single
        // check requires both to be absent from the final section.
        Assert.Null(last.Element(W + "type") ?? last.Element(W + "bidi"));
        // The template file itself is left alone: its text still holds the raw placeholder.
        Assert.Contains("{{Customer", string.Concat(Body(template).Descendants(W + "t").Select(t => t.Value)));
    }

    [Fact]
    public void Contract_draft_for_an_Egyptian_Arabic_buyer_adds_no_copy_and_keeps_one_right_to_left_section()
    {
        // The paragraph properties hold only rPr, and the section holds pgSz followed by docGrid,
        // so the test can see where the inserted elements land.
        var template = Template("<w:body><w:p><w:pPr><w:rPr/></w:pPr><w:r><w:t>Käufer: {{CustomerName}}</w:t></w:r></w:p><w:sectPr><w:pgSz w:w=\"11906\"/><w:docGrid/></w:sectPr></w:body>");
        var draft = Path.Combine(folder, "ar.docx");

        // With "ar-EG" as the buyer language, no translated copy is appended.
        WordContractTemplateService.CreateFromTemplate(template, draft, Data("ar-EG"), legalRightToLeft: true);

        var body = Body(draft);
        // A single body paragraph shows that nothing was appended.
        Assert.Equal("Käufer: Jörg Müller", Assert.Single(body.Elements(W + "p")).Value);
        var section = Assert.Single(body.Descendants(W + "sectPr"));
        // The only sectPr stays the body's last element, so no extra section break is inserted.
        Assert.Same(body.Elements().Last(), section);
        // Direction and alignment go where the schema orders them, before run properties and the grid.
        Assert.Equal(["bidi", "jc", "rPr"], body.Element(W + "p")!.Element(W + "pPr")!.Elements().Select(e => e.Name.LocalName));
        // bidi is inserted between pgSz and docGrid rather than appended at the end.
        Assert.Equal(["pgSz", "bidi", "docGrid"], section.Elements().Select(e => e.Name.LocalName));
    }

    [Fact]
    public void Contract_draft_refuses_a_template_without_a_main_document()
    {
        // A package without word/document.xml.
        var template = Template(null);
        // The missing main part is reported as InvalidDataException.
        Assert.Throws<InvalidDataException>(() => WordContractTemplateService.CreateFromTemplate(template, Path.Combine(folder, "c.docx"), Data("de"), false));
    }
}
