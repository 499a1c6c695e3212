/*
 * Converts stored company licences into sync items and pushes them to the server. It sends either
 * a single licence just saved or the stored licences of all companies or of one company. Both
 * paths share ToSyncItem, which gives every timestamp UTC kind before sending.
 */
using CoreEntities = Syvania.Core.Entities;
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Synchronization;
using Syvania.Data.Persistence;

namespace Syvania.Client.Infrastructure;

public static class CompanyLicenseSynchronizationService
{
    public static Task<ServerCatalogResult<CompanyLicenseSyncResponse>> SaveAsync(
        SyvaniaServerClient serverClient,
        CoreEntities.CompanyLicense license,
        CancellationToken cancellationToken = default) => serverClient.PushCompanyLicensesAsync(
            new CompanyLicenseSyncRequest([ToSyncItem(license)]), cancellationToken);

    public static async Task<ServerCatalogResult<CompanyLicenseSyncResponse>> UploadAsync(
        ImmobilienDbContext database,
        SyvaniaServerClient serverClient,
        Guid? companyId = null,
        CancellationToken cancellationToken = default)
    {
        // Rows are only read for conversion, so change tracking is skipped.
        var query = database.CompanyLicenses.AsNoTracking();
        // A null companyId uploads the licences of every company.
        if (companyId.HasValue) query = query.Where(license => license.CompanyId == companyId.Value);
        // Ordering by CompanyId keeps each company's licences together in the request.
        var licenses = await query.OrderBy(license => license.CompanyId).ToListAsync(cancellationToken);
        return await serverClient.PushCompanyLicensesAsync(
            new CompanyLicenseSyncRequest(licenses.Select(ToSyncItem).ToList()), cancellationToken);
    }

    private static CompanyLicenseSyncItem ToSyncItem(CoreEntities.CompanyLicense license) => new(
        license.Id,
        license.CompanyId,
        license.PlanName,
        license.Status,
        AsUtc(license.StartsAtUtc),
        AsUtc(license.EndsAtUtc),
        license.MaximumUsers,
        license.IncludesPdfImport,
        license.IncludesCustomerManagement,
        license.IncludesAdvancedSearch,
        license.IncludesForeignCurrencyPrices,
        license.MaximumBrandingMode,
        AsUtc(license.CreatedAtUtc),
        AsUtc(license.UpdatedAtUtc));

    /// <summary>
    /// Local values are converted, while Unspecified values are relabelled as UTC without shifting.
    /// For example, 10:00 Unspecified stays 10:00 UTC, but 10:00 Local at UTC+2 becomes 08:00 UTC.
    /// </summary>
    private static DateTime AsUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    /// <summary>
    /// This nullable overload keeps a missing date null instead of converting it.
    /// </summary>
    private static DateTime? AsUtc(DateTime? value) => value.HasValue ? AsUtc(value.Value) : null;
}
