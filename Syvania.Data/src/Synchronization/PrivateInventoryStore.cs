using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Synchronization;
using Syvania.Data.Persistence;
using System.Linq;

namespace Syvania.Data.Synchronization;

public static class PrivateInventoryStore
{
    /// <summary>Loads an inventory root together with its units and payment plans.</summary>
    public static IQueryable<RealEstateProject> Query(ImmobilienDbContext db) =>
        db.RealEstateProjects.Include(p => p.PropertyUnits).ThenInclude(u => u.PaymentPlans);
    /// <summary>Returns only records the active company may upload as its own inventory.</summary>
    public static IQueryable<RealEstateProject> Owned(ImmobilienDbContext db, Guid company) =>
        Query(db).Where(p => p.OwnerCompanyId == company && p.Origin == ProjectOrigin.BrokeragePrivate &&
            p.IsPrivate && !p.IsVisibleToAllBrokerages && p.SynchronizationMode == SynchronizationMode.CompanyPrivate);
    public static async Task Apply(ImmobilienDbContext db, RealEstateProject target, PrivateProjectData data,
        CancellationToken ct)
    {
        // Duplicate incoming unit ids collapse here but remain in unitIds and data.Units, so a
        // duplicate is merged twice onto the same unit.
        var incomingUnitIds = data.Units.Select(u => u.Id).ToHashSet();
        var unitIds = data.Units.Select(u => u.Id).ToArray();
        // Identifier collisions must fail before any table is changed; otherwise EF could move a valid
        // unit/plan to another tenant and subsequently mutate rows that were never visible to this company.
        var unitBelongsToAnotherProject = await db.PropertyUnits
            .AnyAsync(u => unitIds.Contains(u.Id) && u.RealEstateProjectId != target.Id, ct);
        var incomingPlans = data.Units.SelectMany(u => u.PaymentPlans.Select(p => new { p.Id, UnitId = u.Id })).ToArray();
        var planIds = incomingPlans.Select(p => p.Id).ToArray();
        // Throws on a duplicate plan id across incoming units, which also rejects one plan claimed
        // by two units before any change is tracked.
        var planOwners = incomingPlans.ToDictionary(p => p.Id, p => p.UnitId);
        var existingPlans = await db.PropertyPaymentPlans
            .Where(p => planIds.Contains(p.Id)).Select(p => new { p.Id, p.PropertyUnitId }).ToArrayAsync(ct);
        // A stored plan attached to a different unit than the incoming data names counts as a
        // collision; plans not yet stored are ignored here.
        var existingPlanUsesAnotherUnit = existingPlans.Any(p => planOwners[p.Id] != p.PropertyUnitId);
        if (unitBelongsToAnotherProject || existingPlanUsesAnotherUnit)
            throw new InvalidOperationException("Private inventory identifier ownership is not unique for this company");
        // Units absent from the incoming data are removed, whatever their gross area.
        foreach (var unit in target.PropertyUnits.Where(u => !incomingUnitIds.Contains(u.Id)).ToArray())
            db.PropertyUnits.Remove(unit);
        // Built after the removals but from the still-loaded collection, so a just-removed unit id
        // cannot reappear because its id was not in the incoming set.
        var units = target.PropertyUnits.ToDictionary(u => u.Id);
        foreach (var incoming in data.Units)
        {
            if (!units.TryGetValue(incoming.Id, out var unit))
            {
                // New units are added as new rows and attached to this project; the collision check above
                // ensures the id is not already used by another project.
                unit = new PropertyUnit { Id = incoming.Id, RealEstateProjectId = target.Id };
                db.PropertyUnits.Add(unit);
                target.PropertyUnits.Add(unit);
            }
            incoming.Apply(unit);
            // Plans missing from the incoming unit are deleted, so an empty incoming plan list
            // removes every plan of that unit.
            foreach (var plan in unit.PaymentPlans.Where(p => !incoming.PaymentPlans.Any(x => x.Id == p.Id)).ToArray())
                db.PropertyPaymentPlans.Remove(plan);
            foreach (var item in incoming.PaymentPlans)
            {
                // SingleOrDefault throws if the unit's loaded plans hold the same id twice; a plan
                // is matched only within its own unit.
                var plan = unit.PaymentPlans.SingleOrDefault(p => p.Id == item.Id);
                if (plan is null) { plan = new PropertyPaymentPlan { Id = item.Id, PropertyUnitId = unit.Id }; db.PropertyPaymentPlans.Add(plan); unit.PaymentPlans.Add(plan); }
                item.Apply(plan);
            }
        }
        // Project fields are written last, after every unit and plan has been merged, and nothing
        // here calls SaveChanges; the caller persists the tracked changes.
        data.Apply(target);
    }
    /// <summary>
    /// Sets exactly the flags Owned filters on, so a freshly created project is immediately
    /// selectable as owned by that company.
    /// </summary>
    public static RealEstateProject Create(Guid id, Guid company) => new() { Id = id, OwnerCompanyId = company,
        Origin = ProjectOrigin.BrokeragePrivate, IsPrivate = true, IsVisibleToAllBrokerages = false, SynchronizationMode = SynchronizationMode.CompanyPrivate };
}
