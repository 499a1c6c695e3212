using Syvania.Core.Enums;

namespace Syvania.Core.Services;

/// <summary>
/// Internal release communication is owned only by real platform operators.
/// Their direct test/demo context remains ordinary and inherits no authority.
/// </summary>
public static class ReleaseNotesAccessPolicy
{
    /// <summary>
    /// Test views never grant access, even to operator administrators; the company type and the
    /// role must both qualify.
    /// </summary>
    public static bool CanReadInternal(CompanyType type, UserRole role, bool isTestView)
        => !isTestView && type == CompanyType.PlatformOperator &&
            role is UserRole.PlatformAdministrator or UserRole.SuperAdministrator;
}
