/*
 * Response records for company license sync and read calls, plus a policy fixing the per-request
 * item cap and which roles may manage licenses.
 */
using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization;

public sealed record CompanyLicenseSyncResponse(
    int AcceptedCount,
    int CreatedCount,
    int UpdatedCount,
    DateTimeOffset ServerTimeUtc);

public sealed record CompanyLicenseReadResponse(
    Guid CompanyId,
    CompanyLicenseSyncItem License,
    DateTimeOffset ConfirmedAtUtc);

public static class CompanyLicenseSyncPolicy
{
    public const int MaximumItemsPerRequest = 500;

    /// <summary>
    /// Any role other than these two yields false.
    /// </summary>
    public static bool CanManage(UserRole role) =>
        role is UserRole.PlatformAdministrator or UserRole.SuperAdministrator;
}
