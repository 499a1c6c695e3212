using Syvania.Core.Enums;
using Syvania.Client.Security;
using Syvania.Core.Synchronization;

namespace Syvania.Client.Infrastructure;

public static class PrivateInventoryAccess
{
    public static bool CanRead(Guid company, UserRole role)
    {
        var license = AppSession.Access?.License;
        // Read once so the start and end checks compare against the same instant.
        var now=DateTime.UtcNow;
        // Company and role must both match the session, so a role the session doesn't hold is
        // refused. Grace-period and trial licences also pass, and a null end date means no expiry.
        return AppSession.HasCurrentAccess
            && AppSession.UserId != Guid.Empty
            && company != Guid.Empty
            && company == AppSession.CompanyId
            && role == AppSession.Role
            && role is UserRole.BrokerageAdministrator or UserRole.ReadOnly
            && license is { MaximumUsers:>0 } && license.CompanyId == company
            && license.Status is LicenseStatus.Active or LicenseStatus.GracePeriod or LicenseStatus.Trial
            && license.StartsAtUtc <= now
            && (license.EndsAtUtc is null || license.EndsAtUtc > now);
    }

    /// <summary>
    /// Writing still requires every read condition.
    /// </summary>
    public static bool CanWrite(Guid company, UserRole role) => role is UserRole.BrokerageAdministrator && CanRead(company, role);
}
