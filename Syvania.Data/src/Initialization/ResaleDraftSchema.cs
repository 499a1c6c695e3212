/*
 * Creates the ResaleDrafts table if absent, with a unique index on brokerage company and source
 * key, so each brokerage holds at most one draft per source key. Reruns change nothing that
 * already exists.
 */
using Microsoft.EntityFrameworkCore;
using Syvania.Data.Persistence;

namespace Syvania.Data.Initialization;

public static class ResaleDraftSchema
{
    public static Task InitializeAsync(ImmobilienDbContext db, CancellationToken ct = default)
    {
        var sql = """
        CREATE TABLE IF NOT EXISTS "ResaleDrafts" (
            "Id" UUID NOT NULL PRIMARY KEY,
            "BrokerageCompanyId" UUID NOT NULL REFERENCES "Companies"("Id") ON DELETE RESTRICT,
            "SourceKey" VARCHAR(160) NOT NULL,
            "PayloadJson" TEXT NOT NULL,
            "Revision" BIGINT NOT NULL,
            "CreatedAtUtc" TIMESTAMP WITH TIME ZONE NOT NULL,
            "UpdatedAtUtc" TIMESTAMP WITH TIME ZONE NOT NULL);
        CREATE UNIQUE INDEX IF NOT EXISTS "IX_ResaleDrafts_BrokerageCompanyId_SourceKey"
            ON "ResaleDrafts"("BrokerageCompanyId", "SourceKey");
        """;
        // Unless the provider name contains Npgsql, UUID and timestamp columns become TEXT and
        // BIGINT becomes INTEGER.
        if (db.Database.ProviderName?.Contains("Npgsql") != true)
            sql = sql.Replace("UUID", "TEXT").Replace("BIGINT", "INTEGER")
                .Replace("TIMESTAMP WITH TIME ZONE", "TEXT");
        return db.Database.ExecuteSqlRawAsync(sql, ct);
    }
}
