/*
 * Checks DatabaseInitializer on real SQLite files. A run over an already initialized file must
 * keep its tables and rows. A file missing newer Companies columns must gain them, with defaults
 * filled in for existing rows.
 */
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Initialization;
using Xunit;

namespace Syvania.Tests;

public class DatabaseInitializerTests
{
    /// <summary>
    /// SqlQueryRaw&lt;string&gt; maps a scalar result from a column named Value, hence the alias;
    /// ordering by name makes two lists comparable.
    /// </summary>
    static Task<List<string>> TablesAsync(TestDatabase database) =>
        database.ReadAsync(c => c.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table' ORDER BY name").ToListAsync());

    [Fact]
    public async Task Empty_file_gets_the_schema_and_a_second_run_keeps_it_and_the_data()
    {
        await using var database = await TestDatabase.CreateAsync();
        var tables = await TablesAsync(database);
        Assert.Contains("PropertyOwnerships", tables);
        Assert.Contains("CustomerSyncStates", tables);
        Assert.Contains("PrivateInventorySyncStates", tables);
        var company = new Company { Name = "Nile Homes", Type = CompanyType.Brokerage };
        await database.SeedAsync(company, new CompanyLicense { CompanyId = company.Id, PlanName = "Pro" });

        // CreateAsync already ran the initializer once, so this is the second run over the same
        // file.
        await using (var context = database.Open()) await DatabaseInitializer.InitializeAsync(context);

        Assert.Equal(tables, await TablesAsync(database));
        Assert.Equal("Nile Homes", (await database.ReadAsync(c => c.Companies.SingleAsync())).Name);
        Assert.Equal("Pro", (await database.ReadAsync(c => c.CompanyLicenses.SingleAsync())).PlanName);
    }

    [Fact]
    public async Task Older_file_gains_missing_columns_with_defaults_for_existing_rows()
    {
        await using var database = await TestDatabase.CreateAsync();
        var id = Guid.NewGuid();
        await using (var context = database.Open())
        {
            // Gives the file an older shape by dropping two columns, then inserts a row by raw SQL
            // that sets neither of them.
            await context.Database.ExecuteSqlRawAsync("ALTER TABLE Companies DROP COLUMN BrandingMode; ALTER TABLE Companies DROP COLUMN IsDemoEnvironment;");
            await context.Database.ExecuteSqlRawAsync(
                "INSERT INTO Companies (Id, Name, Type, IsActive, CreatedAtUtc, UpdatedAtUtc) VALUES ({0}, 'Old Co', 2, 1, '2020-01-01', '2020-01-01')",
                id.ToString().ToUpperInvariant());
        }

        await using (var context = database.Open()) await DatabaseInitializer.InitializeAsync(context);

        var company = await database.ReadAsync(c => c.Companies.SingleAsync());
        // The re-added columns give the old row IsDemoEnvironment false and BrandingMode Syvania.
        Assert.Equal((id, "Old Co", false, CompanyBrandingMode.Syvania), (company.Id, company.Name, company.IsDemoEnvironment, company.BrandingMode));
    }
}
