/*
 * Pairs a user account with a company and carries edit and active flags and a revision number. It
 * does not derive from EntityBase.
 */
namespace Syvania.Core.Entities;
public sealed class PlatformCompanyAssignment
{
    public Guid UserAccountId { get; set; }
    public Guid CompanyId { get; set; }
    public bool CanEdit { get; set; }
    public bool IsActive { get; set; }
    public long Revision { get; set; }
}
