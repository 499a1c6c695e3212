/*
 * Tests PropertyOwnershipService, which keeps each unit's owner, its history events and ownership
 * conflicts, against a real SQLite file holding one project, one reserved unit and two customers.
 * Each helper runs one service call in a fresh context and saves afterward, so the service stages
 * changes and the caller commits them. After first sales, claims, resales, manual resolutions and
 * server-confirmed resales, the tests check the owner's revision, the event count, the conflicts
 * and the unit status.
 */
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Ownership;
using Syvania.Data.Persistence;
using Xunit;
using static Syvania.Core.Enums.OwnershipConflictResolutionAction;
using Service = Syvania.Data.Ownership.PropertyOwnershipService;

namespace Syvania.Tests;

public class PropertyOwnershipServiceTests : IAsyncLifetime
{
    /// <summary>
    /// Contract date of every sale; resales are dated one year later.
    /// </summary>
    static readonly DateTime Signed = new(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc);
    TestDatabase db = null!;
    /// <summary>
    /// Starts as Reserved, so the tests can see the service move it to Blocked or Sold.
    /// </summary>
    readonly PropertyUnit unit = new() { UnitNumber = "A1", Status = PropertyStatus.Reserved };
    /// <summary>
    /// The buyer's name has a comma and accented letters, so a resale naming the seller in plain
    /// lowercase tests how names are matched.
    /// </summary>
    readonly CustomerProfile buyer = new() { FullName = "Müller, Jörg", Email = "jorg@example.com" };
    readonly CustomerProfile other = new() { FullName = "Sara Adel", Email = "sara@example.com" };

    public async Task InitializeAsync()
    {
        db = await TestDatabase.CreateAsync();
        var project = new RealEstateProject { Name = "Marina Bay" };
        unit.RealEstateProjectId = project.Id;
        await db.SeedAsync(project, unit, buyer, other);
    }

    public Task DisposeAsync() => db.DisposeAsync().AsTask();

    /// <summary>
    /// Saves only after the step returns, so several calls inside one step share one unsaved
    /// context.
    /// </summary>
    async Task<OwnershipDecision> Run(Func<ImmobilienDbContext, Task<OwnershipDecision>> step)
    {
        await using var context = db.Open();
        var decision = await step(context);
        await context.SaveChangesAsync();
        return decision;
    }

    PropertyReservation Sale(Guid customer) => new() { PropertyUnitId = unit.Id, CustomerProfileId = customer, ContractSignedAtUtc = Signed };
    Task<OwnershipDecision> Sell(PropertyReservation sale) => Run(c => Service.RegisterInitialSaleAsync(c, sale, null, null));
    /// <summary>
    /// Reports a conflicting owner from a data migration source; the source id decides whether a
    /// repeat updates an open conflict.
    /// </summary>
    Task<OwnershipDecision> Claim(Guid source, string name = "Ali", string reason = "claim") =>
        Run(c => Service.ReportClaimedConflictAsync(c, unit.Id, OwnershipSourceType.DataMigration, source, name, "", null, null, reason));
    Task<OwnershipDecision> Transfer(Guid interest, string seller, CustomerProfile newOwner) =>
        Run(c => Service.TransferResaleAsync(c, unit.Id, interest, seller, newOwner, Signed.AddYears(1), null, null));
    /// <summary>
    /// Fills the optional details with empty strings and nulls, and uses a fresh source id and the
    /// seeded unit unless others are given.
    /// </summary>
    Task<OwnershipDecision> Resolve(OwnershipConflictResolutionAction action, Guid operation, string owner, string notes = "Deed checked",
        OwnershipSourceType source = OwnershipSourceType.DataMigration, Guid? sourceId = null, Guid? unitId = null) =>
        Run(c => Service.ResolveConflictOwnerAsync(c, unitId ?? unit.Id, action, operation, owner, "", "", "", Signed,
            source, sourceId ?? Guid.NewGuid(), null, "", "", "", null, null, null, notes));
    Task<PropertyOwnership> Owner() => db.ReadAsync(c => c.PropertyOwnerships.SingleAsync());
    Task<PropertyStatus> UnitStatus() => db.ReadAsync(c => c.PropertyUnits.Select(u => u.Status).SingleAsync());

    [Fact]
    public async Task First_sale_registers_the_owner_once_and_a_second_one_becomes_a_blocking_conflict()
    {
        var sale = Sale(buyer.Id);
        // Registers the same sale twice in one context before saving, then a third time after, to
        // show the owner is written only once.
        await Run(async c => { await Service.RegisterInitialSaleAsync(c, sale, null, null); return await Service.RegisterInitialSaleAsync(c, sale, null, null); });
        Assert.True((await Sell(sale)).IsAccepted);

        // A sale to another customer for an owned unit becomes a conflict, not a new owner.
        var second = await Sell(Sale(other.Id));

        var owner = await Owner();
        // Revision 1 and the contract date show the first sale set the owner once.
        Assert.Equal(("Müller, Jörg", buyer.Id, 1L, Signed), (owner.OwnerName, owner.OwnerCustomerProfileId, owner.Revision, owner.AcquiredAtUtc));
        Assert.Equal(1, await db.ReadAsync(c => c.PropertyOwnershipEvents.CountAsync()));
        var conflict = await db.ReadAsync(c => c.OwnershipConflicts.SingleAsync());
        Assert.Equal((second.ConflictId, "Müller, Jörg", "Sara Adel"), ((Guid?)conflict.Id, conflict.CurrentOwnerName, conflict.ClaimedOwnerName));
        // The conflict blocks the unit.
        Assert.Equal(PropertyStatus.Blocked, await UnitStatus());
    }

    [Fact]
    public async Task Claims_keep_one_open_conflict_per_source_and_block_the_first_sale()
    {
        // A sale for a customer id with no profile ends as a conflict, not an owner.
        Assert.True((await Sell(Sale(Guid.NewGuid()))).IsConflict);
        var source = Guid.NewGuid();
        await Claim(source);
        // Same source again: its open conflict takes the trimmed name and new reason instead of a
        // second conflict being added.
        var repeated = await Claim(source, " Ali Hassan ", "second");

        var sale = await Sell(Sale(buyer.Id));

        // With open conflicts the sale is neither accepted nor turned into another conflict.
        Assert.False(sale.IsAccepted || sale.IsConflict);
        Assert.Empty(await db.ReadAsync(c => c.PropertyOwnerships.ToListAsync()));
        var conflicts = await db.ReadAsync(c => c.OwnershipConflicts.ToListAsync());
        // Two conflicts: one from the unknown customer's sale and one for the repeated source.
        Assert.Equal(2, conflicts.Count);
        Assert.Contains(conflicts, x => x.Id == repeated.ConflictId && x.ClaimedOwnerName == "Ali Hassan" && x.Reason == "second");
        Assert.Equal(PropertyStatus.Blocked, await UnitStatus());
    }

    [Fact]
    public async Task Resale_transfers_the_owner_with_history_and_a_repeat_changes_nothing()
    {
        await Sell(Sale(buyer.Id));
        var interest = Guid.NewGuid();

        // The seller is written in lowercase without comma or accents and still matches the
        // registered owner.
        Assert.True((await Transfer(interest, "muller jorg", other)).IsAccepted);
        // The repeat with the same interest id is accepted but adds no revision or event.
        Assert.True((await Transfer(interest, "muller jorg", other)).IsAccepted);

        var owner = await Owner();
        Assert.Equal(("Sara Adel", other.Id, 2L, OwnershipSourceType.Resale), (owner.OwnerName, owner.OwnerCustomerProfileId, owner.Revision, owner.SourceType));
        var events = await db.ReadAsync(c => c.PropertyOwnershipEvents.OrderBy(e => e.OccurredAtUtc).ToListAsync());
        // The first event has no previous owner, so its left side is empty.
        Assert.Equal(["→Müller, Jörg", "Müller, Jörg→Sara Adel"], events.Select(e => $"{e.PreviousOwnerName}→{e.NewOwnerName}"));
    }

    [Theory]
    [InlineData("no owner", true)]
    [InlineData("seller differs", true)]
    [InlineData("buyer is owner", true)]
    [InlineData("open conflict", false)]
    public async Task Resale_is_not_applied_when_the_record_does_not_support_it(string situation, bool reportsConflict)
    {
        // Every case except no owner starts from a registered first sale.
        if (situation != "no owner") await Sell(Sale(buyer.Id));
        if (situation == "open conflict") await Claim(Guid.NewGuid());

        // Only the seller name or the new owner changes, chosen by the case.
        var decision = await Transfer(Guid.NewGuid(), situation == "seller differs" ? "Someone Else" : "Müller, Jörg", situation == "buyer is owner" ? buyer : other);

        Assert.Equal((false, reportsConflict), (decision.IsAccepted, decision.IsConflict));
        // Assert.All passes on an empty list, which covers the no owner case; otherwise the first
        // owner stays at revision 1.
        Assert.All(await db.ReadAsync(c => c.PropertyOwnerships.ToListAsync()), o => Assert.Equal(("Müller, Jörg", 1L), (o.OwnerName, o.Revision)));
        // The unit ends Blocked in every case, including the one refused without a conflict.
        Assert.Equal(PropertyStatus.Blocked, await UnitStatus());
    }

    [Fact]
    public async Task Resolution_confirms_a_proven_first_owner_and_is_refused_without_notes_current_owner_valid_action_or_proof()
    {
        var sale = Sale(buyer.Id);
        await Sell(sale);
        // A second unit with no owner, for resolutions that would set a first owner.
        var empty = new PropertyUnit { RealEstateProjectId = unit.RealEstateProjectId, UnitNumber = "B2" };
        await db.SeedAsync(empty);

        // Five refusals: blank notes; confirming a name other than the current owner; an undefined
        // action value; a manual correction source on an unowned unit; a first-sale id that
        // belongs to the other unit.
        OwnershipDecision[] refused =
        [
            await Resolve(AcceptClaimedOwner, Guid.NewGuid(), "Sara Adel", notes: " "),
            await Resolve(ConfirmRegisteredOwner, Guid.NewGuid(), "Sara Adel"),
            await Resolve((OwnershipConflictResolutionAction)99, Guid.NewGuid(), "Sara Adel"),
            await Resolve(ConfirmRegisteredOwner, Guid.NewGuid(), "Sara Adel", source: OwnershipSourceType.ManualCorrection, unitId: empty.Id),
            await Resolve(ConfirmRegisteredOwner, Guid.NewGuid(), "Sara Adel", source: OwnershipSourceType.InitialSale, sourceId: sale.Id, unitId: empty.Id),
        ];

        Assert.All(refused, d => Assert.False(d.IsAccepted || d.IsConflict));
        // Each refusal carries its own message, so all five differ.
        Assert.Equal(5, refused.Select(d => d.Message).Distinct().Count());
        // Confirming a first owner on the empty unit from a data migration source is accepted.
        Assert.True((await Resolve(ConfirmRegisteredOwner, Guid.NewGuid(), "Ali", unitId: empty.Id)).IsAccepted);
        Assert.Equal(["Ali", "Müller, Jörg"], await db.ReadAsync(c => c.PropertyOwnerships.Select(o => o.OwnerName).OrderBy(n => n).ToListAsync()));
    }

    [Fact]
    public async Task Accepting_the_claimed_owner_replaces_the_owner_once_per_operation()
    {
        await Sell(Sale(buyer.Id));
        var operation = Guid.NewGuid();

        // The name is trimmed before it is stored.
        Assert.True((await Resolve(AcceptClaimedOwner, operation, " Ali Hassan ")).IsAccepted);
        // Same operation id again: accepted, but the owner is not replaced a second time.
        Assert.True((await Resolve(AcceptClaimedOwner, operation, "Ali Hassan")).IsAccepted);

        var owner = await Owner();
        // The accepted claimed owner has no customer profile, the revision goes from 1 to 2, and
        // the operation id becomes the source entity id.
        Assert.Equal(("Ali Hassan", (Guid?)null, 2L, operation), (owner.OwnerName, owner.OwnerCustomerProfileId, owner.Revision, owner.SourceEntityId));
        var decision = await db.ReadAsync(c => c.PropertyOwnershipEvents.Where(e => e.SourceEntityId == operation).ToListAsync());
        Assert.Equal("Müller, Jörg", Assert.Single(decision).PreviousOwnerName);
    }

    [Fact]
    public async Task Server_confirmed_resale_closes_its_conflicts_and_frees_the_unit_when_none_remain()
    {
        await Sell(Sale(buyer.Id));
        var interest = Guid.NewGuid();
        // A resale naming the wrong seller opens a conflict tied to this interest.
        await Transfer(interest, "Someone Else", other);
        var claim = await Claim(Guid.NewGuid());
        // Server confirmation of the same interest, carrying server revision 7, which the owner
        // takes over.
        Task<OwnershipDecision> Confirm() => Run(c => Service.ApplyServerConfirmedResaleAsync(c, unit.Id, interest, Guid.NewGuid(), other, Signed, 7, null, null));

        Assert.True((await Confirm()).IsAccepted);
        // The claim's conflict is still open, so the unit stays blocked.
        Assert.Equal(PropertyStatus.Blocked, await UnitStatus());
        var conflicts = await db.ReadAsync(c => c.OwnershipConflicts.ToDictionaryAsync(x => x.Id, x => x.Status));
        // Ordering by Key != claim id puts the claim first, since false sorts before true: the
        // claim stays Open and the resale conflict is Resolved.
        Assert.Equal([OwnershipConflictStatus.Open, OwnershipConflictStatus.Resolved], conflicts.OrderBy(x => x.Key != claim.ConflictId).Select(x => x.Value));
        // Dismisses the claim directly in the database so no conflict stays open.
        await db.ReadAsync(c => c.OwnershipConflicts.Where(x => x.Id == claim.ConflictId).ExecuteUpdateAsync(x => x.SetProperty(p => p.Status, OwnershipConflictStatus.Dismissed)));
        Assert.True((await Confirm()).IsAccepted);

        // With no open conflict left, the repeated confirmation marks the unit Sold.
        Assert.Equal(PropertyStatus.Sold, await UnitStatus());
        Assert.Equal(("Sara Adel", 7L), ((await Owner()).OwnerName, (await Owner()).Revision));
        // Two events: the first sale and the confirmed resale; the repeat added none.
        Assert.Equal(2, await db.ReadAsync(c => c.PropertyOwnershipEvents.CountAsync()));
    }
}
