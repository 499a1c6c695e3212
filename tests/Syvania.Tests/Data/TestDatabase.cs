/*
 * Gives each test its own SQLite file, and every context opens its own connection to it. Seeding,
 * the step under test and reading back therefore run in separate contexts, and no tracked entity
 * carries over between them.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Syvania.Data.Initialization;
using Syvania.Data.Persistence;

namespace Syvania.Tests;

/// <summary>A real SQLite file in its own temp folder, set up by the program's initializer and deleted on dispose.</summary>
public sealed class TestDatabase : IAsyncDisposable
{
    /// <summary>
    /// Unique per instance, so tests running in parallel never share a file.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("syvania-tests-").FullName;

    public string FilePath => Path.Combine(folder, "syvania.db");

    public ImmobilienDbContext Open() => new(
        new DbContextOptionsBuilder<ImmobilienDbContext>().UseSqlite($"Data Source={FilePath}").Options);

    public static async Task<TestDatabase> CreateAsync()
    {
        var database = new TestDatabase();
        await using var context = database.Open();
        // The schema comes from the same initializer the program runs.
        await DatabaseInitializer.InitializeAsync(context);
        return database;
    }

    public async Task SeedAsync(params object[] entities)
    {
        await using var context = Open();
        context.AddRange(entities);
        await context.SaveChangesAsync();
    }

    public async Task<T> ReadAsync<T>(Func<ImmobilienDbContext, Task<T>> query)
    {
        await using var context = Open();
        return await query(context);
    }

    public ValueTask DisposeAsync()
    {
        // Pooled connections keep the file open, and the folder cannot be deleted while they do,
        // so the pools are cleared first.
        SqliteConnection.ClearAllPools();
        Directory.Delete(folder, true);
        return ValueTask.CompletedTask;
    }
}
