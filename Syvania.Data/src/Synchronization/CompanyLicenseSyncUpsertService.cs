/*
 * Validates a batch of synchronized company licenses and upserts them through the database context
 * in one save. UpsertAsync runs Validate first. It then checks that every referenced company
 * exists and that no stored license with a requested id belongs to another company, and it returns
 * a failed result at the first problem, before any entity is added or changed. Each remaining item
 * is added, overwritten through Apply, or skipped when the stored copy is newer, and all changes
 * go out in a single SaveChangesAsync call. Apply and the AsUtc overloads normalize every stored
 * timestamp to UTC.
 */
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Core.Synchronization;
using Syvania.Data.Persistence;

namespace Syvania.Data.Synchronization;

/// <summary>
/// Synchronized licenzinformaties valideren, idempotent opslaan en ontbrekende tenants veilig rapporteren.
/// </summary>
public static class CompanyLicenseSyncUpsertService
{
    public static async Task<CompanyLicenseSyncUpsertResult> UpsertAsync(
        ImmobilienDbContext database,
        CompanyLicenseSyncRequest request,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before any query, so a malformed payload never reaches the database.
        var failure = Validate(request);
        if (failure is not null)
        {
            return failure;
        }

        var companyIds = request.Licenses.Select(item => item.CompanyId).Distinct().ToArray();
        var existingCompanyIds = await database.Companies
            .Where(company => companyIds.Contains(company.Id))
            .Select(company => company.Id)
            .ToHashSetAsync(cancellationToken);
        // Sorting makes the reported missing ids ascending, whatever order the request lists them
        // in.
        var missingCompanyIds = companyIds.Where(companyId => !existingCompanyIds.Contains(companyId)).Order().ToArray();
        if (missingCompanyIds.Length > 0)
        {
            return CompanyLicenseSyncUpsertResult.Failed(
                "license_company_unknown",
                $"{missingCompanyIds.Length} referenced companies are unknown in this environment.",
                MissingCompanyIds: missingCompanyIds);
        }

        var licenseIds = request.Licenses.Select(item => item.Id).ToArray();
        // Only stored licenses whose ids appear in the request are loaded, and any requested id
        // absent from this dictionary is treated as a new license.
        var existing = (await database.CompanyLicenses
                .Where(license => licenseIds.Contains(license.Id))
                .ToListAsync(cancellationToken))
            .ToDictionary(license => license.Id);
        // The ownership check covers the whole batch before anything is tracked, so a conflict
        // returns without leaving partial edits in the context.
        foreach (var item in request.Licenses)
        {
            if (existing.TryGetValue(item.Id, out var license) && license.CompanyId != item.CompanyId)
            {
                return CompanyLicenseSyncUpsertResult.Failed(
                    "license_tenant_conflict",
                    $"License {item.Id} belongs to a different company.");
            }
        }

        var created = 0;
        var updated = 0;
        var skipped = 0;
        var includedLicenseIds = new List<Guid>();
        try
        {
            foreach (var item in request.Licenses)
            {
                if (!existing.TryGetValue(item.Id, out var license))
                {
                    license = new CompanyLicense { Id = item.Id };
                    Apply(item, license);
                    database.CompanyLicenses.Add(license);
                    created++;
                    includedLicenseIds.Add(item.Id);
                    continue;
                }

                // The stored copy wins only when it is strictly newer, so an equal timestamp still
                // overwrites, and replaying the same item counts as updated rather than skipped.
                if (license.UpdatedAtUtc > item.UpdatedAtUtc)
                {
                    skipped++;
                    continue;
                }

                Apply(item, license);
                updated++;
                includedLicenseIds.Add(item.Id);
            }

            await database.SaveChangesAsync(cancellationToken);
            // The total equals the request size, for example 3 new items plus 1 item whose stored
            // copy is newer give total 4, created 3, updated 0, and IncludedLicenseIds lists only
            // the 3 written ids.
            return CompanyLicenseSyncUpsertResult.Succeeded(created + updated + skipped, created, updated) with { IncludedLicenseIds = includedLicenseIds };
        }
        catch (DbUpdateException)
        {
            // A database error during the single save becomes a failed result instead of an
            // exception for the caller.
            return CompanyLicenseSyncUpsertResult.Failed(
                "license_persistence_failed",
                "At least one synchronized license could not be persisted; the complete batch was rolled back.");
        }
    }

    private static CompanyLicenseSyncUpsertResult? Validate(CompanyLicenseSyncRequest request)
    {
        CompanyLicenseSyncUpsertResult Invalid(string detail) =>
            CompanyLicenseSyncUpsertResult.Failed("license_payload_invalid", detail);

        if (request.Licenses is null)
        {
            return Invalid("The license collection is required.");
        }

        // The 500-item cap bounds the id lists sent to the database in UpsertAsync.
        if (request.Licenses.Count > 500)
        {
            return Invalid("At most 500 licenses may be sent per request.");
        }

        if (request.Licenses.Select(item => item.Id).Distinct().Count() != request.Licenses.Count)
        {
            return Invalid("A license id occurs more than once in the request.");
        }

        // Each company may appear only once per request, so a batch carries at most one license
        // per company.
        if (request.Licenses.Select(item => item.CompanyId).Distinct().Count() != request.Licenses.Count)
        {
            return Invalid("A company occurs more than once in the request.");
        }

        foreach (var item in request.Licenses)
        {
            // Trimming before the length check makes a whitespace-only or null name count as empty
            // and fail, and Apply trims again when it stores the name.
            var planName = item.PlanName?.Trim() ?? string.Empty;
            if (item.Id == Guid.Empty || item.CompanyId == Guid.Empty)
            {
                return Invalid("License id and company id are required.");
            }

            if (planName.Length is < 1 or > 100)
            {
                return Invalid("The plan name must contain between 1 and 100 characters.");
            }

            if (!Enum.IsDefined(item.Status) || !Enum.IsDefined(item.MaximumBrandingMode))
            {
                return Invalid("License status or branding mode is invalid.");
            }

            if (item.MaximumUsers is < 1 or > 100_000)
            {
                return Invalid("Maximum users must be between 1 and 100000.");
            }

            var startsAtUtc = AsUtc(item.StartsAtUtc);
            var endsAtUtc = AsUtc(item.EndsAtUtc);
            // A null end means an open-ended license and passes, and an end equal to the start is
            // allowed, since both values are compared after UTC normalization.
            if (item.StartsAtUtc == default || endsAtUtc.HasValue && endsAtUtc.Value < startsAtUtc)
            {
                return Invalid("The license end must not precede its start.");
            }
        }

        return null;
    }

    private static void Apply(CompanyLicenseSyncItem source, CompanyLicense target)
    {
        target.CompanyId = source.CompanyId;
        target.PlanName = source.PlanName.Trim();
        target.Status = source.Status;
        target.StartsAtUtc = AsUtc(source.StartsAtUtc);
        target.EndsAtUtc = AsUtc(source.EndsAtUtc);
        target.MaximumUsers = source.MaximumUsers;
        target.IncludesPdfImport = source.IncludesPdfImport;
        target.IncludesCustomerManagement = source.IncludesCustomerManagement;
        target.IncludesAdvancedSearch = source.IncludesAdvancedSearch;
        target.IncludesForeignCurrencyPrices = source.IncludesForeignCurrencyPrices;
        target.MaximumBrandingMode = source.MaximumBrandingMode;
        // A default creation time in the source keeps the target's current value instead of
        // overwriting it.
        target.CreatedAtUtc = source.CreatedAtUtc == default ? target.CreatedAtUtc : AsUtc(source.CreatedAtUtc);
        // A default update time is replaced by the current UTC time, so the stored value can later
        // win the newer-copy comparison.
        target.UpdatedAtUtc = source.UpdatedAtUtc == default ? DateTime.UtcNow : AsUtc(source.UpdatedAtUtc);
    }

    /// <summary>
    /// Unspecified kind is relabeled as UTC without shifting the clock, while Local is converted,
    /// so an Unspecified 10:00 stays 10:00 UTC.
    /// </summary>
    private static DateTime AsUtc(DateTime value) =>
        value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };

    /// <summary>
    /// A null value passes through unchanged, which keeps an open-ended license open.
    /// </summary>
    private static DateTime? AsUtc(DateTime? value) =>
        value.HasValue ? AsUtc(value.Value) : null;
}
