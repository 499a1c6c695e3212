using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Data.Persistence;

namespace Syvania.Data.Synchronization;

/// <summary>
/// The part of the catalogue a company and role may see. Platform staff see every project; a
/// developer's staff their own company's projects; a brokerage's staff their own projects, those
/// shared with all brokerages and those granted through an active broker access. A role that does
/// not belong to the company type sees nothing.
/// </summary>
public static class CompanyCatalogQuery
{
    public static IQueryable<RealEstateProject> Apply(
        IQueryable<RealEstateProject> projects,
        ImmobilienDbContext database,
        Guid companyId,
        CompanyType companyType,
        UserRole role)
    {
        if (!CompanyRolePolicy.IsValidRole(companyType, role)) return projects.Where(_ => false);
        return CompanyRolePolicy.EffectiveType(companyType, role) switch
        {
            CompanyType.PlatformOperator => projects,
            CompanyType.Developer => projects.Where(project => project.OwnerCompanyId == companyId),
            _ => projects.Where(project =>
                project.OwnerCompanyId == companyId ||
                project.IsVisibleToAllBrokerages ||
                database.ProjectBrokerAccesses.Any(access =>
                    access.RealEstateProjectId == project.Id && access.BrokerageCompanyId == companyId && access.IsActive))
        };
    }
}
