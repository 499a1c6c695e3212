/*
 * Maps company types and employee roles to the portal that governs them and decides who may manage
 * which employee. IsValidRole lists the roles each company type allows. EffectiveType depends on
 * it and splits a combined developer-and-brokerage company into a developer or brokerage scope.
 * CanManageEmployee checks the target's pair with IsValidRole before it calls EffectiveType, so an
 * invalid target gives false instead of an exception. A SuperAdministrator may manage any valid
 * target, and a PlatformAdministrator any valid target except the two platform administrator
 * roles. A developer or brokerage administrator may manage only targets whose effective scope is
 * their own side.
 */
using Syvania.Core.Enums;

namespace Syvania.Core.Services;

public static class CompanyRolePolicy
{
    /// <summary>
    /// The combined type counts as a developer, so both checks below return true for
    /// DeveloperAndBrokerage.
    /// </summary>
    public static bool IsDeveloper(CompanyType type) =>
        type is CompanyType.Developer or CompanyType.DeveloperAndBrokerage;
    public static bool IsBrokerage(CompanyType type) =>
        type is CompanyType.Brokerage or CompanyType.DeveloperAndBrokerage;
    /// <summary>
    /// The combined type supports both areas: (DeveloperAndBrokerage, Brokerage) is true, while
    /// (Developer, DeveloperAndBrokerage) is false.
    /// </summary>
    public static bool SupportsArea(CompanyType type, CompanyType area) =>
        type == area || (type == CompanyType.DeveloperAndBrokerage && area is CompanyType.Developer or CompanyType.Brokerage);

    /// <summary>Whether an employee with the stored company and role values belongs in that portal.</summary>
    public static bool IsValidRole(CompanyType type, UserRole role) => type switch
    {
        CompanyType.PlatformOperator => role is UserRole.PlatformAdministrator or UserRole.SuperAdministrator
            or UserRole.PlatformEmployee,
        CompanyType.Developer => role is UserRole.DeveloperAdministrator or UserRole.DeveloperEmployee
            or UserRole.ReadOnly,
        CompanyType.Brokerage => role is UserRole.BrokerageAdministrator
            or UserRole.Agent,
        CompanyType.DeveloperAndBrokerage => role is
            UserRole.DeveloperAdministrator or UserRole.DeveloperEmployee or UserRole.BrokerageAdministrator
            or UserRole.Agent,
        _ => false
    };

    /// <summary>The portal and activity scope which govern this employee.</summary>
    public static CompanyType EffectiveType(CompanyType type, UserRole role)
    {
        // Throws for a mismatched pair such as Brokerage with DeveloperEmployee, or
        // DeveloperAndBrokerage with ReadOnly, which only Developer allows.
        if (!IsValidRole(type, role))
        {
            throw new InvalidOperationException("The company and employee role do not match.");
        }
        // For the combined type, developer roles are scoped as Developer. BrokerageAdministrator and
        // Agent are scoped as Brokerage.
        return type == CompanyType.DeveloperAndBrokerage
            ? (role is UserRole.DeveloperAdministrator or UserRole.DeveloperEmployee
                ? CompanyType.Developer
                : CompanyType.Brokerage)
            : type;
    }

    /// <summary>Whether an authenticated employee may manage this employee row.</summary>
    public static bool CanManageEmployee(CompanyType type, UserRole actor, UserRole target) =>
        IsValidRole(type, target)
        && (actor == UserRole.SuperAdministrator
        || (actor == UserRole.PlatformAdministrator
            && target is not (UserRole.PlatformAdministrator or UserRole.SuperAdministrator))
        || actor switch
        {
            UserRole.DeveloperAdministrator => EffectiveType(type, target) == CompanyType.Developer,
            UserRole.BrokerageAdministrator => EffectiveType(type, target) == CompanyType.Brokerage,
            _ => false
        });
}
