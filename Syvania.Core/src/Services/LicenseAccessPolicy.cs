/*
 * Decides whether a company user may work and when their access should next be rechecked. Denial
 * runs ordered checks and returns the first failing reason code, or null when access is allowed.
 * Snapshot builds a refresh time and a copy of the license for the client.
 */
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Synchronization;

namespace Syvania.Core.Services;

public static class LicenseAccessPolicy
{
    /// <summary>
    /// The order matters. The company and demo checks run before the platform-member bypass, so an
    /// expired demo blocks even platform staff. Platform staff skip every license check. For the
    /// rest, an expiry exactly equal to now counts as expired, and a license allowing fewer than
    /// one user counts as inactive.
    /// </summary>
    public static string? Denial(
        Company company,
        UserRole role,
        CompanyLicense? license,
        DateTime now)
    {
        if (!company.IsActive) return "account_blocked";
        if (!CompanyRolePolicy.IsValidRole(company.Type, role)) return "company_role_invalid";
        if (company.IsDemoEnvironment && company.DemoExpiresAtUtc.HasValue && company.DemoExpiresAtUtc.Value <= now)
            return "trial_expired";

        var platformMember = company.Type == CompanyType.PlatformOperator
            && (role is UserRole.PlatformAdministrator or UserRole.SuperAdministrator or UserRole.PlatformEmployee);
        if (platformMember) return null;

        if (license is null || license.CompanyId != company.Id) return "license_missing";
        if (license.Status is not (LicenseStatus.Trial or LicenseStatus.Active or LicenseStatus.GracePeriod))
            return "license_inactive";
        if (license.StartsAtUtc > now) return "license_not_started";
        if (license.EndsAtUtc.HasValue && license.EndsAtUtc.Value <= now) return "license_expired";
        if (license.MaximumUsers < 1) return "license_inactive";
        return null;
    }

    public static AccountAccessSnapshot Snapshot(
        Company company,
        CompanyLicense? license,
        DateTime now,
        DateTimeOffset? sessionExpiry = null)
    {
        // The refresh time starts at now plus 15 minutes, with now labelled as UTC rather than
        // converted. The next three steps lower it to the earliest of the session expiry, the demo
        // expiry and the license end. For example, if now is 10:00 and the license ends at 10:05,
        // the refresh time is 10:05.
        var refresh = new DateTimeOffset(DateTime.SpecifyKind(now, DateTimeKind.Utc)).AddMinutes(15);
        if (sessionExpiry is not null && sessionExpiry.Value < refresh) refresh = sessionExpiry.Value;
        if (company.IsDemoEnvironment && company.DemoExpiresAtUtc is { } demoExpiry && demoExpiry < refresh.UtcDateTime)
            refresh = new DateTimeOffset(DateTime.SpecifyKind(demoExpiry, DateTimeKind.Utc));
        if (license?.EndsAtUtc is { } licenseExpiry && licenseExpiry < refresh.UtcDateTime)
            refresh = new DateTimeOffset(DateTime.SpecifyKind(licenseExpiry, DateTimeKind.Utc));
        CompanyLicenseSyncItem? item = license == null ? null : new(
            license.Id,
            license.CompanyId,
            license.PlanName,
            license.Status,
            license.StartsAtUtc,
            license.EndsAtUtc,
            license.MaximumUsers,
            license.IncludesPdfImport,
            license.IncludesCustomerManagement,
            license.IncludesAdvancedSearch,
            license.IncludesForeignCurrencyPrices,
            license.MaximumBrandingMode,
            license.CreatedAtUtc,
            license.UpdatedAtUtc);
        return new AccountAccessSnapshot(refresh, item);
    }
}
