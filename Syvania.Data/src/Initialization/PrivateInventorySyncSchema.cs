using Microsoft.EntityFrameworkCore;
using Syvania.Data.Persistence;

namespace Syvania.Data.Initialization;

/// <summary>
/// Runs on every provider; identifiers are quoted, and ProjectId takes the UUID type on PostgreSQL
/// so it matches the referenced key; all other columns are TEXT.
/// </summary>
public static class PrivateInventorySyncSchema
{
    /// <summary>
    /// Deleting a project cascades to its sync state, which is keyed one row per project.
    /// </summary>
    public static Task InitializeAsync(ImmobilienDbContext db, CancellationToken ct = default) =>
        db.Database.ExecuteSqlRawAsync($$"""
            CREATE TABLE IF NOT EXISTS "PrivateInventorySyncStates" (
                "ProjectId" {{(db.Database.ProviderName == "Npgsql.EntityFrameworkCore.PostgreSQL" ? "UUID" : "TEXT")}} NOT NULL PRIMARY KEY, "CompanyId" TEXT NOT NULL,
                "Revision" TEXT NOT NULL, "BaselineJson" TEXT NOT NULL,
                "ConflictJson" TEXT NULL, "ErrorCode" TEXT NULL,
                FOREIGN KEY ("ProjectId") REFERENCES "RealEstateProjects"("Id") ON DELETE CASCADE
            );
            CREATE INDEX IF NOT EXISTS "IX_PrivateInventorySyncStates_CompanyId" ON "PrivateInventorySyncStates"("CompanyId");
            """, ct);
}
