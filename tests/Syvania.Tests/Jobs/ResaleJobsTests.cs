/*
 * Resale jobs from end to end: ownership checks against the registered owner in a local database,
 * drafts and shares saved through the shared StandInServer, and the draft rules on their own.
 * Draft builds a valid change at revision 0 for the agent's company, with a source key and default
 * data; each refusal test alters one field of it.
 */
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Synchronization;
using Syvania.Data.Ownership;
using Syvania.Tests.Server;
using Xunit;

namespace Syvania.Tests.Jobs;

[Collection("Server")]
public class ResaleJobsTests(StandInServer server)
{
    static ResaleDraftChange Draft(ResaleDraftData? data = null, string key = "sheet-1.row_4") => new(
        Guid.NewGuid(), Account.Agent.CompanyId, key, 0,
        data ?? new ResaleDraftData { Title = "Villa Marina A1", Location = "El Gouna", AskingPrice = 4_500_000m, ReportedAreaSquareMeters = 180, AreaBasis = ResaleAreaBasis.Living });

    [Fact]
    public async Task Resale_offer_seller_must_be_the_registered_owner_otherwise_an_ownership_case_opens()
    {
        await using var db = await TestDatabase.CreateAsync();
        var project = new RealEstateProject { Name = "Marina Bay" };
        var unit = new PropertyUnit { RealEstateProjectId = project.Id, UnitNumber = "A1", Status = PropertyStatus.Reserved };
        var buyer = new CustomerProfile { FullName = "Müller, Jörg" };
        await db.SeedAsync(project, unit, buyer);
        Guid offer = Guid.NewGuid(), company = Guid.NewGuid();
        await using var context = db.Open();
        // Registering the signed sale makes the buyer the unit's registered owner, against whom
        // later sellers are compared.
        await PropertyOwnershipService.RegisterInitialSaleAsync(context,
            new PropertyReservation { PropertyUnitId = unit.Id, CustomerProfileId = buyer.Id, ContractSignedAtUtc = DateTime.UtcNow }, null, null);
        await context.SaveChangesAsync();

        // The name check ignores case, the comma and the umlaut, so MULLER jörg matches Müller,
        // Jörg.
        Assert.True((await PropertyOwnershipService.ValidateResaleSellerAsync(context, unit.Id, offer, "MULLER jörg", company, null)).IsAccepted);
        var other = await PropertyOwnershipService.ValidateResaleSellerAsync(context, unit.Id, offer, "Ali Hassan", company, null, "deed copy");
        await context.SaveChangesAsync();

        Assert.True(other.IsConflict);
        // The conflict was saved on the previous line and is read back here through a separate
        // context.
        var conflict = await db.ReadAsync(c => c.OwnershipConflicts.SingleAsync());
        Assert.Equal((other.ConflictId, OwnershipSourceType.Resale, offer, OwnershipConflictStatus.Open, "Ali Hassan"),
            ((Guid?)conflict.Id, conflict.SourceType, conflict.SourceEntityId, conflict.Status, conflict.ClaimedOwnerName));
    }

    [Fact]
    public async Task Resale_draft_that_passes_the_rules_is_saved_on_the_server_and_listed_for_the_company()
    {
        var client = await server.AdminAsync();
        var change = Draft();
        Assert.True(ResaleDraftRules.Valid(change));

        await client.SaveResaleDraftAsync(change, CancellationToken.None);

        var page = await client.GetResaleDraftsAsync(Account.Agent.CompanyId, 0, CancellationToken.None);
        // The draft is picked by id because the shared server may hold other drafts for the same
        // company.
        var saved = Assert.Single(page.Items, d => d.Id == change.Id);
        // Saving a draft sent at revision 0 gives it revision 1.
        Assert.Equal((1L, "Villa Marina A1"), (saved.Revision, saved.Data.Title));
        Assert.True(page.CanEdit);
    }

    [Fact]
    public async Task An_offer_is_shared_again_at_the_revision_of_the_servers_current_share()
    {
        var (agent, _) = await server.SignInAsync(Account.Agent);
        Guid offer = Guid.NewGuid(), unit = Guid.NewGuid();
        ResaleShareChange Share(long revision, decimal price) => new(offer, unit, revision, price, "EGP", ResaleAudience.AllBrokerages, []);

        // ResaleOffersWindow starts at revision 0 when the server has no share of the offer yet.
        Assert.Equal("resale_sharing_not_found", (await Assert.ThrowsAsync<ResaleSharingException>(() => agent.GetSharedResaleAsync(offer))).Code);
        await agent.ShareResaleAsync(Share(0, 4_500_000m));
        // The second share reads the server's current revision first; after two shares the offer
        // is at revision 2.
        await agent.ShareResaleAsync(Share((await agent.GetSharedResaleAsync(offer)).Revision, 4_400_000m));

        var shared = await agent.GetSharedResaleAsync(offer);
        Assert.Equal((2L, 4_400_000m), (shared.Revision, shared.Property.AskingPrice));
    }

    [Fact]
    public void Resale_draft_is_refused_without_a_title_in_an_unknown_currency_with_a_basis_but_no_area_or_a_bad_source_key()
    {
        var data = Draft().Data;
        Assert.False(ResaleDraftRules.Valid(Draft(data with { Title = " " })));
        Assert.False(ResaleDraftRules.Valid(Draft(data with { CurrencyCode = "JPY" })));
        // The default data keeps its area basis, so dropping the area leaves a basis with nothing
        // to apply to.
        Assert.False(ResaleDraftRules.Valid(Draft(data with { ReportedAreaSquareMeters = null })));
        Assert.False(ResaleDraftRules.Valid(Draft(data with { AskingPrice = 0 })));
        // A commission with three decimal places is refused.
        Assert.False(ResaleDraftRules.Valid(Draft(data with { CommissionPercent = 2.555m })));
        // Spaces and a slash make the source key invalid.
        Assert.False(ResaleDraftRules.Valid(Draft(key: "sheet 1/row 4")));
    }
}
