/*
 * Holds one follow-up task for a customer profile: its due time, status, title, details, creator
 * and an optional responsible user.
 */
using Syvania.Core.Common;
using Syvania.Core.Crm;

namespace Syvania.Core.Entities;

public sealed class CrmFollowUp : EntityBase
{
    public Guid CompanyId { get; set; }
    public Guid CustomerProfileId { get; set; }
    public DateTime DueAtUtc { get; set; }
    public CrmTaskStatus Status { get; set; }
    [System.ComponentModel.DataAnnotations.MaxLength(200)]
    public string Title { get; set; } = "";
    [System.ComponentModel.DataAnnotations.MaxLength(3000)]
    public string Details { get; set; } = "";
    public Guid? ResponsibleUserId { get; set; }
    public Guid CreatedByUserId { get; set; }
    /// <summary>
    /// Starts at 1, not 0, so a newly built follow-up already carries revision 1.
    /// </summary>
    public long Revision { get; set; } = 1;
    public bool IsContactTask { get; set; } = true;
}
