using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Client.Infrastructure;

public static class ClientServices
{
    /// <summary>The active companies that sell their own projects, which own the contract templates.</summary>
    public static async Task<IReadOnlyList<Company>> SalesCompaniesAsync(ImmobilienDbContext database) =>
        await database.Companies.AsNoTracking()
            .Where(company => company.IsActive && (company.Type == CompanyType.Developer || company.Type == CompanyType.DeveloperAndBrokerage))
            .OrderBy(company => company.Name)
            .ToListAsync();
}
