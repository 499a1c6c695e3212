using Microsoft.EntityFrameworkCore;
using Syvania.Data.Persistence;

namespace Syvania.Data.Initialization;

public static class GrossAreaSchema
{
    public static async Task InitializeAsync(
        ImmobilienDbContext db,
        CancellationToken ct = default)
    {
        var connection = db.Database.GetDbConnection();
        // Records whether this method opened the connection, so the finally block closes only that
        // connection and leaves an already open one open.
        var opened = connection.State is not System.Data.ConnectionState.Open;

        if (opened)
            await connection.OpenAsync(ct);

        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA table_info('PropertyUnits');";

            var exists = false;

            await using (var reader = await command.ExecuteReaderAsync(ct))
            {
                while (await reader.ReadAsync(ct))
                {
                    // Column 1 of each table_info row is the column name; the comparison is exact
                    // and case-sensitive.
                    exists |= reader.GetString(1) == "GrossAreaSquareMeters";
                }
            }

            if (!exists)
            {
                await db.Database.ExecuteSqlRawAsync(
                    "ALTER TABLE PropertyUnits ADD COLUMN GrossAreaSquareMeters TEXT NULL;",
                    ct);
            }
        }
        finally
        {
            if (opened)
                await connection.CloseAsync();
        }
    }
}
