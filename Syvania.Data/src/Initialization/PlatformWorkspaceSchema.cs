/*
 * Creates the platform company assignment and onboarding draft tables, plus an index on the draft
 * creator, in one raw SQL batch. Column types are rewritten for non-PostgreSQL providers.
 * Rerunning it leaves existing tables as they are.
 */
using Microsoft.EntityFrameworkCore;
using Syvania.Data.Persistence;

namespace Syvania.Data.Initialization;

public static class PlatformWorkspaceSchema
{
    public static Task InitializeAsync(ImmobilienDbContext db, CancellationToken ct = default)
    {
        // Any provider name containing Npgsql counts as PostgreSQL; a null name counts as not
        // PostgreSQL.
        var postgres = db.Database.ProviderName?.Contains("Npgsql") == true;
        var sql = """
        CREATE TABLE IF NOT EXISTS "PlatformCompanyAssignments" (
            "UserAccountId" UUID NOT NULL REFERENCES "UserAccounts"("Id") ON DELETE CASCADE,
            "CompanyId" UUID NOT NULL REFERENCES "Companies"("Id") ON DELETE CASCADE,
            "CanEdit" BOOLEAN NOT NULL, "IsActive" BOOLEAN NOT NULL, "Revision" BIGINT NOT NULL,
            PRIMARY KEY ("UserAccountId", "CompanyId"));
        CREATE TABLE IF NOT EXISTS "PlatformOnboardingDrafts" (
            "Id" UUID NOT NULL PRIMARY KEY,
            "CreatedByUserAccountId" UUID NOT NULL REFERENCES "UserAccounts"("Id") ON DELETE RESTRICT,
            "CompanyName" TEXT NOT NULL, "CompanyType" INTEGER NOT NULL,
            "ContactName" TEXT NOT NULL, "Email" TEXT NOT NULL, "Notes" TEXT NOT NULL,
            "Status" TEXT NOT NULL, "Revision" BIGINT NOT NULL,
            "CreatedAtUtc" TIMESTAMP WITH TIME ZONE NOT NULL, "UpdatedAtUtc" TIMESTAMP WITH TIME ZONE NOT NULL);
        CREATE INDEX IF NOT EXISTS "IX_PlatformOnboardingDrafts_CreatedByUserAccountId"
            ON "PlatformOnboardingDrafts"("CreatedByUserAccountId");
        """;
        // Other providers get substitute types: UUID and timestamp columns become TEXT, and
        // BOOLEAN and BIGINT become INTEGER. None of the earlier replaced words occur inside the
        // timestamp phrase, so it is still replaced whole.
        if (!postgres)
            sql = sql.Replace("UUID", "TEXT").Replace("BOOLEAN", "INTEGER")
                .Replace("BIGINT", "INTEGER").Replace("TIMESTAMP WITH TIME ZONE", "TEXT");
        return db.Database.ExecuteSqlRawAsync(sql, ct);
    }
}
