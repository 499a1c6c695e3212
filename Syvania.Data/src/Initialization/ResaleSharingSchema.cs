/*
 * Describes resale publications and their brokerage grants in two places. Configure maps them in
 * the Entity Framework model. InitializeAsync creates matching tables and indexes with raw SQL
 * when they do not yet exist. The lengths, keys, delete rules and filtered unique index are
 * written out separately in each, so a change to one needs the same change in the other.
 */
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Data.Initialization;

public static class ResaleSharingSchema
{
    public static void Configure(ModelBuilder model)
    {
        model.Entity<ResalePublication>(e =>
        {
            // Revision is a concurrency token, so an update whose loaded Revision no longer
            // matches the stored row fails instead of overwriting it.
            e.Property(x => x.Revision).IsConcurrencyToken();
            e.Property(x => x.Currency).HasMaxLength(3);
            e.Property(x => x.SellerName).HasMaxLength(200);
            e.HasIndex(x => new { x.BrokerageCompanyId, x.Audience });
            // Only publications with a nonzero Audience must be unique per brokerage and unit;
            // rows with Audience 0 may repeat for the same unit.
            e.HasIndex(x => new { x.BrokerageCompanyId, x.PropertyUnitId }).IsUnique()
             .HasFilter("\"Audience\" <> 0");
            e.HasOne<Company>().WithMany().HasForeignKey(x => x.BrokerageCompanyId)
             .OnDelete(DeleteBehavior.Restrict);
            e.HasOne<PropertyUnit>().WithMany().HasForeignKey(x => x.PropertyUnitId)
             .OnDelete(DeleteBehavior.Restrict);
            // Deleting a publication removes its grants, while a company or unit still referenced
            // by a publication or grant cannot be deleted.
            e.HasMany(x => x.Grants).WithOne().HasForeignKey(x => x.ResalePublicationId)
             .OnDelete(DeleteBehavior.Cascade);
        });
        model.Entity<ResalePublicationGrant>(e =>
        {
            // The composite key allows one grant per publication and brokerage company.
            e.HasKey(x => new { x.ResalePublicationId, x.BrokerageCompanyId });
            e.HasOne<Company>().WithMany().HasForeignKey(x => x.BrokerageCompanyId)
             .OnDelete(DeleteBehavior.Restrict);
        });
    }

    public static Task InitializeAsync(ImmobilienDbContext db, CancellationToken ct = default)
    {
        var sql = """
        CREATE TABLE IF NOT EXISTS "ResalePublications" (
            "Id" UUID NOT NULL PRIMARY KEY,
            "BrokerageCompanyId" UUID NOT NULL REFERENCES "Companies"("Id") ON DELETE RESTRICT,
            "PropertyUnitId" UUID NOT NULL REFERENCES "PropertyUnits"("Id") ON DELETE RESTRICT,
            "AskingPrice" NUMERIC NOT NULL,
            "Currency" VARCHAR(3) NOT NULL,
            "Audience" INTEGER NOT NULL DEFAULT 0,
            "Revision" BIGINT NOT NULL,
            "SellerName" VARCHAR(200) NOT NULL,
            "OwnerRecordId" UUID NOT NULL,
            "OwnershipRevision" BIGINT NOT NULL,
            "CreatedAtUtc" TIMESTAMP WITH TIME ZONE NOT NULL,
            "UpdatedAtUtc" TIMESTAMP WITH TIME ZONE NOT NULL);
        CREATE INDEX IF NOT EXISTS "IX_ResalePublications_BrokerageCompanyId_Audience"
            ON "ResalePublications"("BrokerageCompanyId", "Audience");
        CREATE UNIQUE INDEX IF NOT EXISTS "IX_ResalePublications_BrokerageCompanyId_PropertyUnitId"
            ON "ResalePublications"("BrokerageCompanyId", "PropertyUnitId") WHERE "Audience" <> 0;
        CREATE TABLE IF NOT EXISTS "ResalePublicationGrants" (
            "ResalePublicationId" UUID NOT NULL REFERENCES "ResalePublications"("Id") ON DELETE CASCADE,
            "BrokerageCompanyId" UUID NOT NULL REFERENCES "Companies"("Id") ON DELETE RESTRICT,
            PRIMARY KEY ("ResalePublicationId", "BrokerageCompanyId"));
        """;
        // Non-PostgreSQL providers store UUID, timestamp and NUMERIC columns as TEXT and BIGINT as
        // INTEGER; VARCHAR lengths and the partial index stay as written.
        if (db.Database.ProviderName?.Contains("Npgsql") != true)
            sql = sql.Replace("UUID", "TEXT").Replace("BIGINT", "INTEGER")
                .Replace("TIMESTAMP WITH TIME ZONE", "TEXT").Replace("NUMERIC", "TEXT");
        return db.Database.ExecuteSqlRawAsync(sql, ct);
    }
}
