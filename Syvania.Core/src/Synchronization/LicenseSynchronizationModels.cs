using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization;

/// <summary>
/// Carries the license records for synchronization as one list.
/// </summary>
public sealed record CompanyLicenseSyncRequest(IReadOnlyList<CompanyLicenseSyncItem> Licenses);

/// <summary>
/// EndsAtUtc is nullable, so a license may have no end date; MaximumUsers caps users.
/// </summary>
public sealed record CompanyLicenseSyncItem(
    Guid Id,
    Guid CompanyId,
    string PlanName,
    LicenseStatus Status,
    DateTime StartsAtUtc,
    DateTime? EndsAtUtc,
    int MaximumUsers,
    bool IncludesPdfImport,
    bool IncludesCustomerManagement,
    bool IncludesAdvancedSearch,
    bool IncludesForeignCurrencyPrices,
    CompanyBrandingMode MaximumBrandingMode,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc);

/// <summary>
/// The server's grant for one signed-in account: the licence it rests on and the instant by which
/// the client must ask again.
/// </summary>
public sealed record AccountAccessSnapshot(DateTimeOffset RefreshAtUtc, CompanyLicenseSyncItem? License);
