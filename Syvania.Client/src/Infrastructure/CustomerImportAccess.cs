using Syvania.Client.Security;
using Syvania.Core.Enums;

namespace Syvania.Client.Infrastructure;

public static class CustomerImportAccess
{
    /// <summary>
    /// True only for a developer or brokerage administrator acting for their own signed-in company
    /// under a current licence that includes customer management.
    /// </summary>
    public static bool CanImport(Guid companyId, UserRole role)
    {
        var license = AppSession.Access?.License;
        var now = DateTime.UtcNow;
        var enabled = AppSession.HasCurrentAccess
            && AppSession.UserId != Guid.Empty
            && companyId != Guid.Empty
            && companyId == AppSession.CompanyId
            && role == AppSession.Role
            && role is UserRole.DeveloperAdministrator or UserRole.BrokerageAdministrator;
        enabled = enabled && license is not null && license.IncludesCustomerManagement
            && license.MaximumUsers > 0 && license.CompanyId == companyId
            && license.Status is LicenseStatus.Active or LicenseStatus.Trial or LicenseStatus.GracePeriod;
        // The licence must already have started; an open end date counts as unlimited.
        return enabled && license!.StartsAtUtc <= now && (license.EndsAtUtc is null || license.EndsAtUtc > now);
    }
}
