/*
 * Moves customer profiles and property reservations from one company to another by replaying
 * transfer records in order of occurrence time, then saves every change with one call at the end.
 * A row moves only while its stored company still equals the transfer's previous company, so a
 * stale or repeated transfer leaves it unchanged.
 */
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Core.Synchronization;
using Syvania.Data.Persistence;

namespace Syvania.Data.Synchronization;

public static class CompanyDataTransferService
{
    public static async Task ApplyAsync(
        ImmobilienDbContext database,
        IReadOnlyList<CompanyDataTransferSyncItem>? transfers,
        CancellationToken cancellationToken = default)
    {
        // A null list returns before SaveChangesAsync, so nothing is written.
        if (transfers is null)
            return;

        // Time order lets chained moves apply, such as A to B then B to C: the tracked entity
        // already holds B when the second transfer is checked.
        foreach (var transfer in transfers.OrderBy(item => item.OccurredAtUtc))
        {
            if (transfer.EntityType == "CustomerProfile")
            {
                var entity = await database.CustomerProfiles
                    .SingleOrDefaultAsync(item => item.Id == transfer.EntityId, cancellationToken);
                if (entity is not null && entity.CompanyId == transfer.PreviousCompanyId)
                {
                    entity.CompanyId = transfer.CompanyId;
                    entity.UpdatedAtUtc = transfer.OccurredAtUtc;
                    // A moved profile also loses its sync-state row, if it has one.
                    var syncState = await database.CustomerSyncStates
                        .SingleOrDefaultAsync(x => x.CustomerProfileId == entity.Id, cancellationToken);
                    if (syncState is not null)
                        database.CustomerSyncStates.Remove(syncState);
                }
            }
            else if (transfer.EntityType == "PropertyReservation")
            {
                var entity = await database.PropertyReservations
                    .SingleOrDefaultAsync(item => item.Id == transfer.EntityId, cancellationToken);
                if (entity is not null && entity.BrokerageCompanyId == transfer.PreviousCompanyId)
                {
                    entity.BrokerageCompanyId = transfer.CompanyId;
                    entity.UpdatedAtUtc = transfer.OccurredAtUtc;
                }

                // Notifications are moved whether or not the reservation itself matched; the
                // company filter runs in memory after loading all of the reservation's
                // notifications.
                var notifications = (await database.ReservationDecisionNotifications
                    .Where(item => item.PropertyReservationId == transfer.EntityId)
                    .ToListAsync(cancellationToken))
                    .Where(item => item.CompanyId == transfer.PreviousCompanyId);
                foreach (var notification in notifications)
                {
                    notification.CompanyId = transfer.CompanyId;
                    // Timestamps that are already set are kept, and empty ones take the transfer
                    // time.
                    notification.ReadAtUtc ??= transfer.OccurredAtUtc;
                    notification.PresentedAtUtc ??= transfer.OccurredAtUtc;
                }
            }
        }

        await database.SaveChangesAsync(cancellationToken);
    }
}
