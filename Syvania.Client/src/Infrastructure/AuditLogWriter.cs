/*
 * Adds audit rows to the database context for created entities and for single-field changes,
 * without saving them, so the caller's SaveChanges persists them together with the rest of its
 * work. Both public methods pass through AddEntry, which stamps the current UTC time and the
 * session user.
 */
using Syvania.Core.Entities;
using Syvania.Data.Persistence;

namespace Syvania.Client.Infrastructure;

public static class AuditLogWriter
{
    public static void AddCreated(
        ImmobilienDbContext database,
        Guid companyId,
        string entityType,
        Guid entityId,
        string entityName)
    {
        // Creation entries carry empty field, old-value and new-value strings.
        AddEntry(database, companyId, entityType, entityId, entityName,
            "Created", string.Empty, string.Empty, string.Empty);
    }

    public static void AddChange(
        ImmobilienDbContext database,
        Guid companyId,
        string entityType,
        Guid entityId,
        string entityName,
        string fieldName,
        string? oldValue,
        string? newValue)
    {
        var previousValue = oldValue ?? string.Empty;
        var currentValue = newValue ?? string.Empty;
        // Null and empty count as equal after the coalescing above, so a change from null to ""
        // records nothing; the comparison is ordinal and case-sensitive.
        if (string.Equals(previousValue, currentValue, StringComparison.Ordinal))
        {
            return;
        }

        AddEntry(database, companyId, entityType, entityId, entityName,
            "Changed", fieldName, previousValue, currentValue);
    }

    private static void AddEntry(
        ImmobilienDbContext database,
        Guid companyId,
        string entityType,
        Guid entityId,
        string entityName,
        string action,
        string fieldName,
        string oldValue,
        string newValue)
    {
        // A single timestamp is taken, so the occurrence, creation and update times match exactly.
        var now = DateTime.UtcNow;
        database.AuditLogEntries.Add(new AuditLogEntry
        {
            CompanyId = companyId,
            ChangedByUserAccountId = Syvania.Client.Security.AppSession.UserId == Guid.Empty
                ? null
                : Syvania.Client.Security.AppSession.UserId,
            EntityType = entityType,
            EntityId = entityId,
            EntityName = entityName,
            Action = action,
            FieldName = fieldName,
            OldValue = oldValue,
            NewValue = newValue,
            OccurredAtUtc = now,
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        });
    }
}
