/*
 * Creates the CustomerSyncStates table, with at most one row per customer profile, and an index on
 * CompanyId, in one raw SQL call that is harmless to repeat. All columns are TEXT, and deleting a
 * profile cascades to its sync state.
 */
using Microsoft.EntityFrameworkCore;
using Syvania.Data.Persistence;

namespace Syvania.Data.Initialization;

public static class CustomerSyncSchema
{
    public static Task InitializeAsync(ImmobilienDbContext db, CancellationToken ct = default)
        => db.Database.ExecuteSqlRawAsync("""
CREATE TABLE IF NOT EXISTS CustomerSyncStates (
    CustomerProfileId TEXT NOT NULL PRIMARY KEY,
    CompanyId TEXT NOT NULL,
    Revision TEXT NOT NULL,
    BaselineJson TEXT NOT NULL,
    ConflictJson TEXT NULL,
    ErrorCode TEXT NULL,
    FOREIGN KEY (CustomerProfileId) REFERENCES CustomerProfiles(Id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS IX_CustomerSyncStates_CompanyId ON CustomerSyncStates(CompanyId);
""", ct);
}
