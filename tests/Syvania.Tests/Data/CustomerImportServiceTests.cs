/*
 * Checks the customer import service's preview and commit against a seeded database holding one
 * own customer and one customer of another company. The sheet's rows are numbered from 2, after
 * the header row, and commit selections refer to those numbers. Each service gets a company id, a
 * role and an access callback that it can call repeatedly, and any refusal surfaces as a
 * CustomerImportException whose Code the tests compare.
 */
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Import;
using Syvania.Data.Import;
using Xunit;
using static Syvania.Core.Import.CustomerImportField;

namespace Syvania.Tests;

public class CustomerImportServiceTests : IAsyncLifetime
{
    static readonly Guid Company = Guid.NewGuid();
    static readonly CustomerImportField[] Mapping = [FullName, Email, Phone, Budget];
    static readonly CustomerImportOptions Options = new();
    /// <summary>
    /// The four rows are a valid customer, an invalid email, the first name in another letter case
    /// with a doubled space, and a phone in a 0020 prefix form that matches the seeded +20
    /// customer.
    /// </summary>
    static readonly CustomerImportTable Sheet = new("customers.xlsx", ["Name", "E-Mail", "Telefon", "Budget"], new[]
    {
        new[] { "Anna Müller", "anna@example.com", "+49 170 1234567", "1.500,50" }, ["Bob", "not-an-email"], ["anna  MÜLLER"], ["Karim S.", "", "0020 100 123 4567"],
    }.Select((cells, i) => new CustomerImportSourceRow(i + 2, cells.Select(c => new CustomerImportCell(c)).ToArray())).ToArray());
    TestDatabase db = null!;

    public async Task InitializeAsync()
    {
        db = await TestDatabase.CreateAsync();
        // The second seeded customer belongs to another company and is not reported as a duplicate
        // of the row with the same name.
        await db.SeedAsync(new CustomerProfile { CompanyId = Company, FullName = "Karim Said", Phone = "+20 100 123 4567" },
            new CustomerProfile { CompanyId = Guid.NewGuid(), FullName = "Bob" });
    }

    public Task DisposeAsync() => db.DisposeAsync().AsTask();

    static async Task<string> Refusal(Func<Task> action) => (await Assert.ThrowsAsync<CustomerImportException>(action)).Code;

    [Fact]
    public async Task Preview_flags_invalid_rows_and_duplicates_of_the_file_and_of_own_customers()
    {
        await using var context = db.Open();

        var rows = await new CustomerImportService(context, Company, UserRole.BrokerageAdministrator, () => true).PreviewAsync(Sheet, Mapping, Options);

        Assert.Equal(["", "emailError", "duplicateFile", "duplicateExisting"], rows.Select(r => string.Join(",", r.Issues)));
        // "1.500,50" is read with a dot as the group separator and a comma as the decimal
        // separator, giving 1500.50 with currency EUR.
        Assert.Equal((2, 1500.50m, "EUR"), (rows[0].Number, rows[0].Values.Budget, rows[0].Values.Currency));
    }

    [Fact]
    public async Task Commit_saves_only_a_valid_unchanged_selection_and_rolls_back_when_access_is_lost()
    {
        await using (var context = db.Open())
        {
            var service = new CustomerImportService(context, Company, UserRole.BrokerageAdministrator, () => true);
            // A repeated row number is a selection error. Selecting a flagged row or a row that
            // does not exist is reported as a changed preview.
            Assert.Equal("selectionError", await Refusal(() => service.CommitAsync(Sheet, Mapping, Options, [2, 2])));
            Assert.Equal("previewChanged", await Refusal(() => service.CommitAsync(Sheet, Mapping, Options, [2, 3])));
            Assert.Equal("previewChanged", await Refusal(() => service.CommitAsync(Sheet, Mapping, Options, [9])));
            var calls = 0;
            // The callback allows the first four checks and then denies, so access is lost partway
            // through the commit. The final read shows nothing from that attempt was saved.
            var losing = new CustomerImportService(context, Company, UserRole.BrokerageAdministrator, () => ++calls < 5);
            Assert.Equal("denied", await Refusal(() => losing.CommitAsync(Sheet, Mapping, Options, [2])));

            Assert.Equal(1, await service.CommitAsync(Sheet, Mapping, Options, [2]));

            context.CustomerProfiles.Add(new CustomerProfile { CompanyId = Company, FullName = "Unsaved" });
            // An unsaved entity already in the context blocks the commit, so that entity is not
            // written along with the import.
            Assert.Equal("pendingChanges", await Refusal(() => service.CommitAsync(Sheet, Mapping, Options, [3])));
        }

        // Only one imported customer exists besides the seeded one, which shows the denied attempt
        // and the pending entity left nothing behind.
        var anna = await db.ReadAsync(c => c.CustomerProfiles.SingleAsync(x => x.CompanyId == Company && x.FullName != "Karim Said"));
        Assert.Equal(("Anna Müller", "anna@example.com", "+49 170 1234567", 1500.50m), (anna.FullName, anna.Email, anna.Phone, anna.MaximumBudget));
    }

    [Theory]
    [InlineData(UserRole.Agent, true, false)]
    [InlineData(UserRole.BrokerageAdministrator, false, false)]
    [InlineData(UserRole.BrokerageAdministrator, true, true)]
    public async Task Import_is_denied_for_other_roles_without_write_access_or_without_a_company(UserRole role, bool canWrite, bool noCompany)
    {
        await using var context = db.Open();
        // Guid.Empty stands for no company. Each case fails on only one of role, write access or
        // company.
        var service = new CustomerImportService(context, noCompany ? Guid.Empty : Company, role, () => canWrite);

        Assert.Equal("denied", await Refusal(() => service.PreviewAsync(Sheet, Mapping, Options)));
        Assert.Equal("denied", await Refusal(() => service.CommitAsync(Sheet, Mapping, Options, [2])));
        // Only the two seeded profiles remain after the refused attempts.
        Assert.Equal(2, await context.CustomerProfiles.CountAsync());
    }
}
