/*
 * Creates the ownership tables (current owner per unit, ownership events, conflicts and conflict
 * documents) with IF NOT EXISTS DDL for SQLite or an Npgsql provider, then replays completed sales
 * into them through PropertyOwnershipService. Schema creation runs before reconciliation, so the
 * tables exist when the service writes to them. Completed reservations are replayed first, then
 * completed resale interests, each group in time order. Changes are saved after every record. Any
 * other provider gets no DDL but is still reconciled.
 */
using Microsoft.EntityFrameworkCore;
using Syvania.Data.Ownership;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Data.Initialization;

public static class OwnershipSchemaInitializer
{
    /// <summary>
    /// Entry point; the caller supplies the context and owns its lifetime. It can be run on every
    /// start, because every CREATE statement is guarded by IF NOT EXISTS.
    /// </summary>
    public static async Task InitializeAsync(
        ImmobilienDbContext database,
        CancellationToken cancellationToken = default)
    {
        // SQLite is checked first. The Npgsql match ignores case, and a null ProviderName fails it
        // through the == true comparison.
        if (database.Database.IsSqlite())
            await CreateSqliteSchemaAsync(database, cancellationToken);
        else if (database.Database.ProviderName?.Contains(
            "Npgsql",
            StringComparison.OrdinalIgnoreCase) == true)
        {
            await CreatePostgreSqlSchemaAsync(database, cancellationToken);
        }

        // Reconciliation runs after the DDL for both providers, and also when neither branch
        // matched.
        await ReconcileExistingSalesAsync(database, cancellationToken);
    }

    /// <summary>
    /// Replays every completed reservation as an initial sale and every completed resale interest
    /// as a transfer. Each record is passed separately to PropertyOwnershipService and saved before
    /// the next one.
    /// </summary>
    private static async Task ReconcileExistingSalesAsync(
        ImmobilienDbContext database,
        CancellationToken cancellationToken)
    {
        // Loads every completed reservation into memory together with its customer profile. Orders
        // by ContractSignedAtUtc, falling back to UpdatedAtUtc when it is null, then by
        // CreatedAtUtc. Example: A has no signing time and was updated on day 5, while B was
        // signed on day 3, so B is replayed before A.
        var reservations = await database.PropertyReservations
            .Include(item => item.CustomerProfile)
            .Where(item => item.Status == ReservationStatus.Completed)
            .OrderBy(item => item.ContractSignedAtUtc ?? item.UpdatedAtUtc)
            .ThenBy(item => item.CreatedAtUtc)
            .ToListAsync(cancellationToken);

        foreach (var reservation in reservations)
        {
            // Passes the reservation's own company and requesting user as the actor of the sale.
            await PropertyOwnershipService.RegisterInitialSaleAsync(
                database,
                reservation,
                reservation.BrokerageCompanyId,
                reservation.RequestedByUserAccountId,
                cancellationToken);

            // Saving per reservation persists each registration before the next one runs. If a
            // call throws, the reservations already saved stay saved and the rest are not
            // processed.
            await database.SaveChangesAsync(cancellationToken);
        }

        // Resales are replayed only after all initial sales. The query keeps Completed interests
        // that have a completion time and a loaded offer. They are ordered by CompletedAtUtc, with
        // CreatedAtUtc breaking ties.
        var resale = await database.ResaleOfferInterests
            .Include(item => item.CustomerProfile)
            .Include(item => item.PropertyResaleOffer)
            .Where(item => item.Status == ResaleInterestStatus.Completed &&
                item.CompletedAtUtc != null &&
                item.PropertyResaleOffer != null)
            .OrderBy(item => item.CompletedAtUtc)
            .ThenBy(item => item.CreatedAtUtc)
            .ToListAsync(cancellationToken);

        foreach (var interest in resale)
        {
            // The query does not filter on CustomerProfile, so interests without a profile are
            // skipped here. The offer is checked again for the compiler's null analysis.
            if (interest.CustomerProfile == null ||
                interest.PropertyResaleOffer == null)
            {
                continue;
            }

            // The offer supplies the unit id and seller name, and the interest's Id is the source
            // entity id. CompletedAtUtc cannot be null here because the query excluded null
            // values.
            await PropertyOwnershipService.TransferResaleAsync(
                database,
                interest.PropertyResaleOffer.PropertyUnitId,
                interest.Id,
                interest.PropertyResaleOffer.SellerName,
                interest.CustomerProfile,
                interest.CompletedAtUtc!.Value,
                interest.BrokerageCompanyId,
                interest.CreatedByUserAccountId,
                cancellationToken);

            // As with reservations, each transfer is saved before the next, so a failure keeps the
            // earlier transfers.
            await database.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// SQLite DDL sent as a single multi-statement command. Ids and timestamps are stored as TEXT,
    /// and enums, sizes and Revision as INTEGER.
    /// </summary>
    private static Task CreateSqliteSchemaAsync(
        ImmobilienDbContext database,
        CancellationToken cancellationToken)
    {
        // The unique index on PropertyUnitId allows at most one ownership row per unit. The unique
        // (SourceType, SourceEntityId) indexes allow one ownership row and one event per source
        // record. Deleting an ownership cascades to its events, and deleting a conflict cascades
        // to its documents. Units referenced by ownerships or conflicts cannot be deleted, and
        // deleting a customer profile sets OwnerCustomerProfileId to NULL. OwnershipConflicts has
        // no unique source index, so one source may appear in several conflicts.
        return database.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS PropertyOwnerships (
                Id TEXT NOT NULL CONSTRAINT PK_PropertyOwnerships PRIMARY KEY,
                PropertyUnitId TEXT NOT NULL,
                OwnerCustomerProfileId TEXT NULL,
                OwnerName TEXT NOT NULL,
                OwnerEmail TEXT NOT NULL,
                OwnerPhone TEXT NOT NULL,
                OwnerAddress TEXT NOT NULL,
                AcquiredAtUtc TEXT NOT NULL,
                LastVerifiedAtUtc TEXT NOT NULL,
                SourceType INTEGER NOT NULL,
                SourceEntityId TEXT NOT NULL,
                Revision INTEGER NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_PropertyOwnerships_PropertyUnits
                    FOREIGN KEY (PropertyUnitId)
                    REFERENCES PropertyUnits (Id) ON DELETE RESTRICT,
                CONSTRAINT FK_PropertyOwnerships_CustomerProfiles
                    FOREIGN KEY (OwnerCustomerProfileId)
                    REFERENCES CustomerProfiles (Id) ON DELETE SET NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_PropertyOwnerships_PropertyUnitId
                ON PropertyOwnerships (PropertyUnitId);
            CREATE UNIQUE INDEX IF NOT EXISTS IX_PropertyOwnerships_Source
                ON PropertyOwnerships (SourceType, SourceEntityId);

            CREATE TABLE IF NOT EXISTS PropertyOwnershipEvents (
                Id TEXT NOT NULL CONSTRAINT PK_PropertyOwnershipEvents PRIMARY KEY,
                PropertyOwnershipId TEXT NOT NULL,
                PropertyUnitId TEXT NOT NULL,
                PreviousOwnerName TEXT NOT NULL,
                NewOwnerName TEXT NOT NULL,
                NewOwnerCustomerProfileId TEXT NULL,
                SourceType INTEGER NOT NULL,
                SourceEntityId TEXT NOT NULL,
                ChangedByCompanyId TEXT NULL,
                ChangedByUserAccountId TEXT NULL,
                OccurredAtUtc TEXT NOT NULL,
                Details TEXT NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_PropertyOwnershipEvents_Ownerships
                    FOREIGN KEY (PropertyOwnershipId)
                    REFERENCES PropertyOwnerships (Id) ON DELETE CASCADE
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_PropertyOwnershipEvents_Source
                ON PropertyOwnershipEvents (SourceType, SourceEntityId);
            CREATE INDEX IF NOT EXISTS IX_PropertyOwnershipEvents_Unit_Date
                ON PropertyOwnershipEvents (PropertyUnitId, OccurredAtUtc);

            CREATE TABLE IF NOT EXISTS OwnershipConflicts (
                Id TEXT NOT NULL CONSTRAINT PK_OwnershipConflicts PRIMARY KEY,
                PropertyUnitId TEXT NOT NULL,
                SourceType INTEGER NOT NULL,
                SourceEntityId TEXT NOT NULL,
                CurrentOwnerName TEXT NOT NULL,
                CurrentOwnerEmail TEXT NOT NULL,
                ClaimedOwnerName TEXT NOT NULL,
                ClaimedOwnerEmail TEXT NOT NULL,
                ReportedByCompanyId TEXT NULL,
                ReportedByUserAccountId TEXT NULL,
                Status INTEGER NOT NULL,
                Reason TEXT NOT NULL,
                ResolutionNotes TEXT NOT NULL,
                DetectedAtUtc TEXT NOT NULL,
                ResolvedAtUtc TEXT NULL,
                ResolvedByUserAccountId TEXT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_OwnershipConflicts_PropertyUnits
                    FOREIGN KEY (PropertyUnitId)
                    REFERENCES PropertyUnits (Id) ON DELETE RESTRICT
            );
            CREATE INDEX IF NOT EXISTS IX_OwnershipConflicts_Status_Date
                ON OwnershipConflicts (Status, DetectedAtUtc);
            CREATE INDEX IF NOT EXISTS IX_OwnershipConflicts_Unit_Source
                ON OwnershipConflicts (PropertyUnitId, SourceType, SourceEntityId);

            CREATE TABLE IF NOT EXISTS OwnershipConflictDocuments (
                Id TEXT NOT NULL CONSTRAINT PK_OwnershipConflictDocuments PRIMARY KEY,
                OwnershipConflictId TEXT NOT NULL,
                OriginalFileName TEXT NOT NULL,
                StoredFilePath TEXT NOT NULL,
                ContentType TEXT NOT NULL,
                FileSizeBytes INTEGER NOT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CONSTRAINT FK_OwnershipConflictDocuments_Conflicts
                    FOREIGN KEY (OwnershipConflictId)
                    REFERENCES OwnershipConflicts (Id) ON DELETE CASCADE
            );
            CREATE INDEX IF NOT EXISTS IX_OwnershipConflictDocuments_Conflict
                ON OwnershipConflictDocuments (OwnershipConflictId);
            """,
            cancellationToken);
    }

    /// <summary>
    /// PostgreSQL version of the same four tables, indexes and foreign keys. The column types are
    /// uuid, timestamp with time zone and bigint, and text columns have character varying lengths.
    /// </summary>
    private static Task CreatePostgreSqlSchemaAsync(
        ImmobilienDbContext database,
        CancellationToken cancellationToken)
    {
        // Identifiers are double-quoted so PostgreSQL keeps their mixed case instead of folding
        // them to lower case. Values longer than a varchar limit, such as 200 for names or 320 for
        // emails, are rejected on insert rather than truncated.
        return database.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "PropertyOwnerships" (
                "Id" uuid NOT NULL CONSTRAINT "PK_PropertyOwnerships" PRIMARY KEY,
                "PropertyUnitId" uuid NOT NULL,
                "OwnerCustomerProfileId" uuid NULL,
                "OwnerName" character varying(200) NOT NULL,
                "OwnerEmail" character varying(320) NOT NULL,
                "OwnerPhone" character varying(100) NOT NULL,
                "OwnerAddress" character varying(500) NOT NULL,
                "AcquiredAtUtc" timestamp with time zone NOT NULL,
                "LastVerifiedAtUtc" timestamp with time zone NOT NULL,
                "SourceType" integer NOT NULL,
                "SourceEntityId" uuid NOT NULL,
                "Revision" bigint NOT NULL,
                "CreatedAtUtc" timestamp with time zone NOT NULL,
                "UpdatedAtUtc" timestamp with time zone NOT NULL,
                CONSTRAINT "FK_PropertyOwnerships_PropertyUnits"
                    FOREIGN KEY ("PropertyUnitId")
                    REFERENCES "PropertyUnits" ("Id") ON DELETE RESTRICT,
                CONSTRAINT "FK_PropertyOwnerships_CustomerProfiles"
                    FOREIGN KEY ("OwnerCustomerProfileId")
                    REFERENCES "CustomerProfiles" ("Id") ON DELETE SET NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_PropertyOwnerships_PropertyUnitId"
                ON "PropertyOwnerships" ("PropertyUnitId");
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_PropertyOwnerships_Source"
                ON "PropertyOwnerships" ("SourceType", "SourceEntityId");

            CREATE TABLE IF NOT EXISTS "PropertyOwnershipEvents" (
                "Id" uuid NOT NULL CONSTRAINT "PK_PropertyOwnershipEvents" PRIMARY KEY,
                "PropertyOwnershipId" uuid NOT NULL,
                "PropertyUnitId" uuid NOT NULL,
                "PreviousOwnerName" character varying(200) NOT NULL,
                "NewOwnerName" character varying(200) NOT NULL,
                "NewOwnerCustomerProfileId" uuid NULL,
                "SourceType" integer NOT NULL,
                "SourceEntityId" uuid NOT NULL,
                "ChangedByCompanyId" uuid NULL,
                "ChangedByUserAccountId" uuid NULL,
                "OccurredAtUtc" timestamp with time zone NOT NULL,
                "Details" character varying(1000) NOT NULL,
                "CreatedAtUtc" timestamp with time zone NOT NULL,
                "UpdatedAtUtc" timestamp with time zone NOT NULL,
                CONSTRAINT "FK_PropertyOwnershipEvents_Ownerships"
                    FOREIGN KEY ("PropertyOwnershipId")
                    REFERENCES "PropertyOwnerships" ("Id") ON DELETE CASCADE
            );
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_PropertyOwnershipEvents_Source"
                ON "PropertyOwnershipEvents" ("SourceType", "SourceEntityId");
            CREATE INDEX IF NOT EXISTS "IX_PropertyOwnershipEvents_Unit_Date"
                ON "PropertyOwnershipEvents" ("PropertyUnitId", "OccurredAtUtc");

            CREATE TABLE IF NOT EXISTS "OwnershipConflicts" (
                "Id" uuid NOT NULL CONSTRAINT "PK_OwnershipConflicts" PRIMARY KEY,
                "PropertyUnitId" uuid NOT NULL,
                "SourceType" integer NOT NULL,
                "SourceEntityId" uuid NOT NULL,
                "CurrentOwnerName" character varying(200) NOT NULL,
                "CurrentOwnerEmail" character varying(320) NOT NULL,
                "ClaimedOwnerName" character varying(200) NOT NULL,
                "ClaimedOwnerEmail" character varying(320) NOT NULL,
                "ReportedByCompanyId" uuid NULL,
                "ReportedByUserAccountId" uuid NULL,
                "Status" integer NOT NULL,
                "Reason" character varying(1000) NOT NULL,
                "ResolutionNotes" character varying(2000) NOT NULL,
                "DetectedAtUtc" timestamp with time zone NOT NULL,
                "ResolvedAtUtc" timestamp with time zone NULL,
                "ResolvedByUserAccountId" uuid NULL,
                "CreatedAtUtc" timestamp with time zone NOT NULL,
                "UpdatedAtUtc" timestamp with time zone NOT NULL,
                CONSTRAINT "FK_OwnershipConflicts_PropertyUnits"
                    FOREIGN KEY ("PropertyUnitId")
                    REFERENCES "PropertyUnits" ("Id") ON DELETE RESTRICT
            );
            CREATE INDEX IF NOT EXISTS "IX_OwnershipConflicts_Status_Date"
                ON "OwnershipConflicts" ("Status", "DetectedAtUtc");
            CREATE INDEX IF NOT EXISTS "IX_OwnershipConflicts_Unit_Source"
                ON "OwnershipConflicts" ("PropertyUnitId", "SourceType", "SourceEntityId");

            CREATE TABLE IF NOT EXISTS "OwnershipConflictDocuments" (
                "Id" uuid NOT NULL CONSTRAINT "PK_OwnershipConflictDocuments" PRIMARY KEY,
                "OwnershipConflictId" uuid NOT NULL,
                "OriginalFileName" character varying(260) NOT NULL,
                "StoredFilePath" character varying(1000) NOT NULL,
                "ContentType" character varying(200) NOT NULL,
                "FileSizeBytes" bigint NOT NULL,
                "CreatedAtUtc" timestamp with time zone NOT NULL,
                "UpdatedAtUtc" timestamp with time zone NOT NULL,
                CONSTRAINT "FK_OwnershipConflictDocuments_Conflicts"
                    FOREIGN KEY ("OwnershipConflictId")
                    REFERENCES "OwnershipConflicts" ("Id") ON DELETE CASCADE
            );
            CREATE INDEX IF NOT EXISTS "IX_OwnershipConflictDocuments_Conflict"
                ON "OwnershipConflictDocuments" ("OwnershipConflictId");
            """,
            cancellationToken);
    }
}
