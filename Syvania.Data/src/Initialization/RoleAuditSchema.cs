using System.Data;
using Microsoft.EntityFrameworkCore;
using Syvania.Data.Persistence;

namespace Syvania.Data.Initialization;

public static class RoleAuditSchema
{
    public static async Task InitializeAsync(ImmobilienDbContext db, CancellationToken ct = default)
    {
        if (db.Database.ProviderName?.Contains("Npgsql") == true)
        {
            await db.Database.ExecuteSqlRawAsync("""
                ALTER TABLE "AuditLogEntries" ADD COLUMN IF NOT EXISTS "ActorCompanyId" uuid NULL;
                ALTER TABLE "AuditLogEntries" ADD COLUMN IF NOT EXISTS "ActingRole" integer NULL;
                ALTER TABLE "AuditLogEntries" ADD COLUMN IF NOT EXISTS "RoleSessionId" uuid NULL;
                """, ct);
            return;
        }
        var connection = db.Database.GetDbConnection();
        bool opened = false;
        // The connection is opened here only if it was closed, and the finally block closes it
        // only in that case, so a caller's open connection stays open.
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync(ct);
            opened = true;
        }
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA table_info('AuditLogEntries')";
            var columns = new HashSet<string>();
            using (var reader = await command.ExecuteReaderAsync(ct))
                while (await reader.ReadAsync(ct)) columns.Add(reader.GetString(1));
            foreach (var (column, sql) in new[]
            {
                ("ActorCompanyId", "ALTER TABLE AuditLogEntries ADD COLUMN ActorCompanyId TEXT NULL"),
                ("ActingRole", "ALTER TABLE AuditLogEntries ADD COLUMN ActingRole INTEGER NULL"),
                ("RoleSessionId", "ALTER TABLE AuditLogEntries ADD COLUMN RoleSessionId TEXT NULL")
            })
                if (!columns.Contains(column)) await db.Database.ExecuteSqlRawAsync(sql, ct);
        }
        finally { if (opened) await connection.CloseAsync(); }
    }
}
