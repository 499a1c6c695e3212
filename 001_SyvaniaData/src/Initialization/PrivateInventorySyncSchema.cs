using Microsoft.EntityFrameworkCore;
using Syvania.Data.Persistence;

namespace Syvania.Data.Initialization;

/// <summary>
/// Runs unchanged on every provider; identifiers are unquoted and all columns are TEXT, so no type
/// rewriting is needed.
/// </summary>
public static class PrivateInventorySyncSchema
{
    /// <summary>
    /// Deleting a project cascades to its sync state, which is keyed one row per project.
    /// </summary>
    public static Task InitializeAsync(ImmobilienDbContext db, CancellationToken ct = default) =>
        db.Database.ExecuteSqlRawAsync("""
            CREATE TABLE IF NOT EXISTS PrivateInventorySyncStates (
                ProjectId TEXT NOT NULL PRIMARY KEY, CompanyId TEXT NOT NULL,
                Revision TEXT NOT NULL, BaselineJson TEXT NOT NULL,
                ConflictJson TEXT NULL, ErrorCode TEXT NULL,
                FOREIGN KEY (ProjectId) REFERENCES RealEstateProjects(Id) ON DELETE CASCADE
            );
            CREATE INDEX IF NOT EXISTS IX_PrivateInventorySyncStates_CompanyId ON PrivateInventorySyncStates(CompanyId);
            """, ct);
}
