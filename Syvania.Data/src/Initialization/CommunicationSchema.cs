/*
 * Maps the communication entities (company connections, conversations, messages, read states,
 * command receipts and support diagnostics) for EF Core, and also creates their tables with raw
 * SQL. Configure shapes the model that queries and saves use, while InitializeAsync writes
 * matching tables and indexes straight to the database, so the two have to be kept in step by
 * hand. Every CREATE uses IF NOT EXISTS, so the script can run on each start, but tables that
 * already exist are left as they are. The Companies and UserAccounts tables must exist before
 * InitializeAsync runs, because its foreign keys point at them.
 */
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Data.Persistence;

namespace Syvania.Data.Initialization;

public static class CommunicationSchema
{
    /// <summary>
    /// Every relationship configured here uses Restrict, so deleting a company, user, conversation
    /// or message that still has dependent rows fails instead of cascading.
    /// </summary>
    public static void Configure(ModelBuilder model)
    {
        model.Entity<CompanyConversationConnection>(e =>
        {
            e.ToTable("CompanyConversationConnections");
            e.HasKey(x => x.Id);
            // The pair is ordered: (A, B) and (B, A) are different keys, so this index alone does
            // not stop two rows for the same two companies.
            e.HasIndex(x => new { x.CompanyAId, x.CompanyBId }).IsUnique();
            // EF Core adds the loaded Revision to the UPDATE condition and throws
            // DbUpdateConcurrencyException if another writer changed the row first; conflicts only
            // show up if Revision changes on each save.
            e.Property(x => x.Revision).IsConcurrencyToken();
            e.HasOne<Company>().WithMany().HasForeignKey(x => x.CompanyAId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Company>().WithMany().HasForeignKey(x => x.CompanyBId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<CommunicationConversation>(e =>
        {
            e.ToTable("CommunicationConversations");
            e.HasKey(x => x.Id);
            e.Property(x => x.Revision).IsConcurrencyToken();
            // CompanyId comes first, so this index serves lookups by company, optionally narrowed
            // by the support flag and then ranged or ordered by update time.
            e.HasIndex(x => new { x.CompanyId, x.IsSupport, x.UpdatedAtUtc });
            e.HasIndex(x => x.OtherCompanyId);
            e.HasOne<Company>().WithMany().HasForeignKey(x => x.CompanyId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<UserAccount>().WithMany().HasForeignKey(x => x.CreatedByUserId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<ConversationMessage>(e =>
        {
            e.ToTable("ConversationMessages");
            e.HasKey(x => x.Id);
            // Allows one message per sequence number in a conversation; if two writers pick the
            // same next number, the second insert fails.
            e.HasIndex(x => new { x.ConversationId, x.Sequence }).IsUnique();
            e.HasOne<CommunicationConversation>().WithMany().HasForeignKey(x => x.ConversationId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<ConversationReadState>(e =>
        {
            e.ToTable("ConversationReadStates");
            // Keeps one read marker per conversation, user and company, and ThroughSequence acts
            // as the concurrency token, so the second of two racing updates to one marker fails.
            e.HasKey(x => new { x.ConversationId, x.UserId, x.CompanyId });
            e.Property(x => x.ThroughSequence).IsConcurrencyToken();
            e.HasOne<CommunicationConversation>().WithMany().HasForeignKey(x => x.ConversationId).OnDelete(DeleteBehavior.Restrict);
        });
        // Receipts have no foreign keys, so their ids are not checked against other tables.
        model.Entity<CommunicationCommandReceipt>(e => { e.ToTable("CommunicationCommandReceipts"); e.HasKey(x => x.Id); e.HasIndex(x => new { x.UserId, x.CreatedAtUtc }); });
        model.Entity<SupportDiagnosticRecord>(e =>
        {
            e.ToTable("SupportDiagnosticRecords");
            e.HasKey(x => x.ReportId);
            // Together with WithOne, the unique MessageId makes this a one-to-one link, so each
            // message has at most one diagnostic record.
            e.HasIndex(x => x.MessageId).IsUnique();
            e.HasIndex(x => new { x.CompanyId, x.CreatedAtUtc });
            e.HasOne<ConversationMessage>().WithOne().HasForeignKey<SupportDiagnosticRecord>(x => x.MessageId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<SupportDiagnosticBatch>(e =>
        {
            e.ToTable("SupportDiagnosticBatches");
            // Allows one batch per company, user and UTC day, and the unique ConversationId gives
            // each batch its own conversation.
            e.HasKey(x => new { x.CompanyId, x.UserId, x.DayUtc });
            e.HasIndex(x => x.ConversationId).IsUnique();
            e.HasOne<CommunicationConversation>().WithOne().HasForeignKey<SupportDiagnosticBatch>(x => x.ConversationId).OnDelete(DeleteBehavior.Restrict);
        });
    }

    /// <summary>
    /// Returns the ExecuteSqlRawAsync task directly without awaiting it, and sends all statements
    /// as one command.
    /// </summary>
    public static Task InitializeAsync(ImmobilienDbContext db, CancellationToken ct = default)
    {
        // Tables are created in dependency order, conversations before messages and read states
        // and messages before diagnostic records, because each REFERENCES clause needs its target
        // table to exist already.
        string sql = """
        CREATE TABLE IF NOT EXISTS "CompanyConversationConnections" (
          "Id" UUID NOT NULL PRIMARY KEY, "CompanyAId" UUID NOT NULL REFERENCES "Companies"("Id"),
          "CompanyBId" UUID NOT NULL REFERENCES "Companies"("Id"), "RequestedByCompanyId" UUID NOT NULL,
          "Status" INTEGER NOT NULL, "Revision" BIGINT NOT NULL, "UpdatedAtUtc" TIMESTAMP WITH TIME ZONE NOT NULL);
        CREATE UNIQUE INDEX IF NOT EXISTS "IX_CompanyConversationConnections_CompanyAId_CompanyBId" ON "CompanyConversationConnections"("CompanyAId","CompanyBId");
        CREATE TABLE IF NOT EXISTS "CommunicationConversations" (
          "Id" UUID NOT NULL PRIMARY KEY, "IsSupport" BOOLEAN NOT NULL, "CompanyId" UUID NOT NULL REFERENCES "Companies"("Id"),
          "OtherCompanyId" UUID NULL, "CreatedByUserId" UUID NOT NULL REFERENCES "UserAccounts"("Id"), "Title" TEXT NOT NULL,
          "Status" INTEGER NOT NULL, "LastSequence" BIGINT NOT NULL, "Revision" BIGINT NOT NULL,
          "CreatedAtUtc" TIMESTAMP WITH TIME ZONE NOT NULL, "UpdatedAtUtc" TIMESTAMP WITH TIME ZONE NOT NULL);
        CREATE INDEX IF NOT EXISTS "IX_CommunicationConversations_CompanyId_IsSupport_UpdatedAtUtc" ON "CommunicationConversations"("CompanyId","IsSupport","UpdatedAtUtc");
        CREATE INDEX IF NOT EXISTS "IX_CommunicationConversations_OtherCompanyId" ON "CommunicationConversations"("OtherCompanyId");
        CREATE TABLE IF NOT EXISTS "ConversationMessages" (
          "Id" UUID NOT NULL PRIMARY KEY, "ConversationId" UUID NOT NULL REFERENCES "CommunicationConversations"("Id"),
          "Sequence" BIGINT NOT NULL, "SenderUserId" UUID NOT NULL, "SenderCompanyId" UUID NOT NULL, "ActualCompanyId" UUID NOT NULL,
          "ActualRole" INTEGER NOT NULL, "ActingRole" INTEGER NOT NULL, "RoleSessionId" UUID NULL,
          "SenderName" TEXT NOT NULL, "SenderCompanyName" TEXT NOT NULL, "FromSupport" BOOLEAN NOT NULL, "Text" TEXT NOT NULL,
          "SentAtUtc" TIMESTAMP WITH TIME ZONE NOT NULL, "ImageBytes" BYTEA NULL, "ImageContentType" TEXT NULL);
        CREATE UNIQUE INDEX IF NOT EXISTS "IX_ConversationMessages_ConversationId_Sequence" ON "ConversationMessages"("ConversationId","Sequence");
        CREATE TABLE IF NOT EXISTS "ConversationReadStates" (
          "ConversationId" UUID NOT NULL REFERENCES "CommunicationConversations"("Id"), "UserId" UUID NOT NULL,
          "CompanyId" UUID NOT NULL, "ThroughSequence" BIGINT NOT NULL, PRIMARY KEY("ConversationId","UserId","CompanyId"));
        CREATE TABLE IF NOT EXISTS "CommunicationCommandReceipts" (
          "Id" UUID NOT NULL PRIMARY KEY, "UserId" UUID NOT NULL, "CompanyId" UUID NOT NULL, "EntityId" UUID NOT NULL,
          "Hash" TEXT NOT NULL, "CreatedAtUtc" TIMESTAMP WITH TIME ZONE NOT NULL);
        CREATE INDEX IF NOT EXISTS "IX_CommunicationCommandReceipts_UserId_CreatedAtUtc" ON "CommunicationCommandReceipts"("UserId","CreatedAtUtc");
        CREATE TABLE IF NOT EXISTS "SupportDiagnosticRecords" (
          "ReportId" UUID NOT NULL PRIMARY KEY, "MessageId" UUID NOT NULL REFERENCES "ConversationMessages"("Id"),
          "CompanyId" UUID NOT NULL, "UserId" UUID NOT NULL, "IsAutomatic" BOOLEAN NOT NULL,
          "CreatedAtUtc" TIMESTAMP WITH TIME ZONE NOT NULL, "ReportJson" TEXT NOT NULL);
        CREATE UNIQUE INDEX IF NOT EXISTS "IX_SupportDiagnosticRecords_MessageId" ON "SupportDiagnosticRecords"("MessageId");
        CREATE INDEX IF NOT EXISTS "IX_SupportDiagnosticRecords_CompanyId_CreatedAtUtc" ON "SupportDiagnosticRecords"("CompanyId","CreatedAtUtc");
        CREATE TABLE IF NOT EXISTS "SupportDiagnosticBatches" (
          "CompanyId" UUID NOT NULL, "UserId" UUID NOT NULL, "DayUtc" TIMESTAMP WITH TIME ZONE NOT NULL,
          "ConversationId" UUID NOT NULL REFERENCES "CommunicationConversations"("Id"), PRIMARY KEY("CompanyId","UserId","DayUtc"));
        CREATE UNIQUE INDEX IF NOT EXISTS "IX_SupportDiagnosticBatches_ConversationId" ON "SupportDiagnosticBatches"("ConversationId");
        """;
        // A null ProviderName makes the condition null rather than true, so an unknown provider
        // also takes the rewrite branch.
        if (db.Database.ProviderName?.Contains("Npgsql") != true)
        {
            // Plain substring swaps over the whole script: UUID and timestamps become TEXT, BIGINT
            // and BOOLEAN become INTEGER, and BYTEA becomes BLOB. A new name containing one of
            // these words would be rewritten as well.
            sql = sql.Replace("UUID", "TEXT").Replace("BIGINT", "INTEGER")
                     .Replace("BOOLEAN", "INTEGER").Replace("TIMESTAMP WITH TIME ZONE", "TEXT").Replace("BYTEA", "BLOB");
        }
        return db.Database.ExecuteSqlRawAsync(sql, ct);
    }
}
