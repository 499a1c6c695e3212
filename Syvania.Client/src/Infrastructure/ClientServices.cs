using Microsoft.EntityFrameworkCore;
using Syvania.Client.Security;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Client.Infrastructure;

public static class ClientServices
{
    /// <summary>The active companies that sell their own projects, which own the contract templates.</summary>
    public static async Task<IReadOnlyList<Company>> SalesCompaniesAsync(ImmobilienDbContext database) =>
        await database.Companies.AsNoTracking()
            .Where(company => company.IsActive && (company.Type == CompanyType.Developer || company.Type == CompanyType.DeveloperAndBrokerage))
            .OrderBy(company => company.Name)
            .ToListAsync();

    /// <summary>
    /// Adds a history entry of the reservation (ReservationsWindow's local changes) as a new row.
    /// With useCurrentUser, an explicit user id wins over the session user, and an empty session id
    /// becomes null. Without it, only the explicit id is recorded.
    /// </summary>
    public static void AddReservationHistory(
        ImmobilienDbContext database,
        PropertyReservation reservation,
        string eventCode,
        string details,
        DateTime? occurredAtUtc = null,
        Guid? changedByUserAccountId = null,
        bool useCurrentUser = true)
    {
        // One timestamp is used for the event, creation and update, so all three always match.
        var occurred = occurredAtUtc ?? DateTime.UtcNow;
        database.ReservationHistoryEntries.Add(new ReservationHistoryEntry
        {
            PropertyReservationId = reservation.Id,
            ChangedByUserAccountId = useCurrentUser
                ? changedByUserAccountId ?? (AppSession.UserId == Guid.Empty ? null : AppSession.UserId)
                : changedByUserAccountId,
            EventCode = eventCode,
            OccurredAtUtc = occurred,
            Details = details,
            CreatedAtUtc = occurred,
            UpdatedAtUtc = occurred
        });
    }
}
