/*
 * Decides who may manage a project block and computes its next revision stamp; both methods are
 * pure functions of their arguments.
 */
namespace Syvania.Core.Services;

public static class ProjectBlockPolicy
{
    public static bool CanManage(
        Syvania.Core.Enums.CompanyType type,
        Syvania.Core.Enums.UserRole role,
        System.Guid companyId,
        System.Guid? ownerCompanyId) =>
        CompanyRolePolicy.IsValidRole(type, role) &&
        (type == Syvania.Core.Enums.CompanyType.PlatformOperator ||
            role == Syvania.Core.Enums.UserRole.BrokerageAdministrator ||
            ((role == Syvania.Core.Enums.UserRole.Agent ||
                role == Syvania.Core.Enums.UserRole.DeveloperAdministrator ||
                role == Syvania.Core.Enums.UserRole.DeveloperEmployee) &&
                companyId == ownerCompanyId));

    /// <summary>
    /// Keeps revisions strictly increasing when the clock lags: previous 10:00:00.500 with now
    /// 10:00:00.400 gives 10:00:00.501, otherwise now wins.
    /// </summary>
    public static System.DateTime NextRevision(System.DateTime previous, System.DateTime utcNow) =>
        previous >= utcNow ? previous.AddMilliseconds(1) : utcNow;
}
