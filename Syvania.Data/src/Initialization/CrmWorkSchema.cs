/*
 * Maps three CRM entities tied to customer profiles into the EF Core model, and creates the
 * matching tables and indexes with raw SQL when they are absent. Configure sets keys, Revision
 * concurrency tokens, composite indexes and restrict-delete links to CustomerProfile.
 * InitializeAsync writes PostgreSQL DDL and rewrites its types for any other provider, then adds
 * extra columns one at a time. The model and the SQL must use the same table and column names, or
 * EF queries will not match the created schema.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Syvania.Core.Entities;
using Syvania.Data.Persistence;

namespace Syvania.Data.Initialization;

public static class CrmWorkSchema
{
    public static void Configure(ModelBuilder model)
    {
        model.Entity<CrmCustomerCare>(e =>
        {
            // The profile id doubles as the key, so each customer profile has at most one care
            // row.
            e.HasKey(x => x.CustomerProfileId);
            // EF adds the loaded Revision to the WHERE clause of updates and deletes and throws
            // DbUpdateConcurrencyException when no row matches. This only detects a conflict if
            // Revision changes between writes.
            e.Property(x => x.Revision).IsConcurrencyToken();
            e.HasIndex(x => x.CompanyId);
            // Restrict blocks deleting a profile that still has a care row, matching ON DELETE
            // RESTRICT in the script below.
            e.HasOne<CustomerProfile>().WithOne().HasForeignKey<CrmCustomerCare>(
                x => x.CustomerProfileId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<CrmFollowUp>(e =>
        {
            e.Property(x => x.Revision).IsConcurrencyToken();
            // The column order serves queries that filter by company and status and then range
            // over or sort by due date.
            e.HasIndex(x => new { x.CompanyId, x.Status, x.DueAtUtc });
            e.HasOne<CustomerProfile>().WithMany().HasForeignKey(
                x => x.CustomerProfileId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<CrmActivity>(e =>
        {
            // Serves per-customer activity timelines within a company, ordered by OccurredAtUtc.
            e.HasIndex(x => new { x.CompanyId, x.CustomerProfileId, x.OccurredAtUtc });
            e.HasOne<CustomerProfile>().WithMany().HasForeignKey(
                x => x.CustomerProfileId).OnDelete(DeleteBehavior.Restrict);
        });
    }

    public static async Task InitializeAsync(ImmobilienDbContext db, CancellationToken ct = default)
    {
        // Any provider whose name lacks "Npgsql", including a null name, gets the rewritten
        // non-PostgreSQL dialect.
        var postgres = db.Database.ProviderName?.Contains("Npgsql") == true;
        var sql = """
            CREATE TABLE IF NOT EXISTS "CrmCustomerCares" (
                "CustomerProfileId" UUID NOT NULL PRIMARY KEY REFERENCES "CustomerProfiles"("Id") ON DELETE RESTRICT,
                "CompanyId" UUID NOT NULL, "ResponsibleUserId" UUID NULL, "Revision" BIGINT NOT NULL,
                "UpdatedAtUtc" TIMESTAMP WITH TIME ZONE NOT NULL);
            CREATE INDEX IF NOT EXISTS "IX_CrmCustomerCares_CompanyId" ON "CrmCustomerCares"("CompanyId");
            CREATE TABLE IF NOT EXISTS "CrmFollowUps" (
                "Id" UUID NOT NULL PRIMARY KEY, "CompanyId" UUID NOT NULL,
                "CustomerProfileId" UUID NOT NULL REFERENCES "CustomerProfiles"("Id") ON DELETE RESTRICT,
                "Title" TEXT NOT NULL, "Details" TEXT NOT NULL, "DueAtUtc" TIMESTAMP WITH TIME ZONE NOT NULL,
                "Status" INTEGER NOT NULL, "ResponsibleUserId" UUID NULL, "CreatedByUserId" UUID NOT NULL,
                "Revision" BIGINT NOT NULL, "CreatedAtUtc" TIMESTAMP WITH TIME ZONE NOT NULL,
                "UpdatedAtUtc" TIMESTAMP WITH TIME ZONE NOT NULL);
            CREATE INDEX IF NOT EXISTS "IX_CrmFollowUps_CompanyId_Status_DueAtUtc" ON "CrmFollowUps"("CompanyId","Status","DueAtUtc");
            CREATE TABLE IF NOT EXISTS "CrmActivities" (
                "Id" UUID NOT NULL PRIMARY KEY, "CompanyId" UUID NOT NULL,
                "CustomerProfileId" UUID NOT NULL REFERENCES "CustomerProfiles"("Id") ON DELETE RESTRICT,
                "Kind" INTEGER NOT NULL, "Text" TEXT NOT NULL, "OccurredAtUtc" TIMESTAMP WITH TIME ZONE NOT NULL,
                "ActorUserId" UUID NOT NULL, "ActorCompanyId" UUID NOT NULL, "ActorName" TEXT NOT NULL,
                "ActorRole" INTEGER NOT NULL, "ActingRole" INTEGER NOT NULL, "RoleSessionId" UUID NULL,
                "CommandHash" TEXT NOT NULL, "ChangeJson" TEXT NOT NULL,
                "CreatedAtUtc" TIMESTAMP WITH TIME ZONE NOT NULL, "UpdatedAtUtc" TIMESTAMP WITH TIME ZONE NOT NULL);
            CREATE INDEX IF NOT EXISTS "IX_CrmActivities_CompanyId_CustomerProfileId_OccurredAtUtc"
                ON "CrmActivities"("CompanyId","CustomerProfileId","OccurredAtUtc");
            """;
        // For example, "Revision" BIGINT becomes INTEGER, and UUID and TIMESTAMP WITH TIME ZONE
        // columns both become TEXT.
        if (!postgres)
            sql = sql.Replace("UUID", "TEXT").Replace("BIGINT", "INTEGER")
                     .Replace("TIMESTAMP WITH TIME ZONE", "TEXT");
        // The whole multi-statement script runs in one call. IF NOT EXISTS makes reruns harmless,
        // but it never changes a table that already exists.
        await db.Database.ExecuteSqlRawAsync(sql, ct);
        (string Table, string Column, string Definition)[] additions =
        [
            ("CrmCustomerCares", "DoNotContact", "BOOLEAN NOT NULL DEFAULT FALSE"),
            ("CrmCustomerCares", "MonthlyFollowUpEnabled", "BOOLEAN NOT NULL DEFAULT TRUE"),
            ("CrmCustomerCares", "NextContactAtUtc", "TIMESTAMP WITH TIME ZONE NULL"),
            ("CrmCustomerCares", "FollowUpStartAtUtc", "TIMESTAMP WITH TIME ZONE NULL"),
            ("CrmCustomerCares", "ContactPreferenceReason", "TEXT NOT NULL DEFAULT ''"),
            ("CrmFollowUps", "IsContactTask", "BOOLEAN NOT NULL DEFAULT TRUE")
        ];
        // Columns missing from an existing table are added here, because CREATE TABLE IF NOT
        // EXISTS left that table as it was.
        foreach (var column in additions)
        {
            if (!postgres)
            {
                var connection = db.Database.GetDbConnection();
                // The code opens and later closes the connection only if it was not already open,
                // so a connection the caller opened stays open.
                var opened = connection.State != System.Data.ConnectionState.Open;
                if (opened) await connection.OpenAsync(ct);
                var exists = false;
                try
                {
                    await using var command = connection.CreateCommand();
                    command.CommandText = $"PRAGMA table_info(\"{column.Table}\")";
                    await using var reader = await command.ExecuteReaderAsync(ct);
                    while (await reader.ReadAsync(ct))
                        if (reader.GetString(1) == column.Column) exists = true;
                }
                finally { if (opened) await connection.CloseAsync(); }
                if (exists) continue;
            }
            // Only the timestamp type is rewritten here. BOOLEAN, the defaults and NULL markers
            // pass through unchanged.
            var definition = postgres ? column.Definition : column.Definition.Replace("TIMESTAMP WITH TIME ZONE", "TEXT");
            // PostgreSQL relies on ADD COLUMN IF NOT EXISTS instead of a pre-check. Table and
            // column names come from the fixed list above.
            await db.Database.ExecuteSqlRawAsync($"ALTER TABLE \"{column.Table}\" ADD COLUMN {(postgres ? "IF NOT EXISTS " : "")}\"{column.Column}\" {definition};", ct);
        }
    }
}
