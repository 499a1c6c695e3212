/*
 * Holds one customer profile's contact care settings within a company: responsible user, a
 * do-not-contact flag with reason, next contact time, monthly follow-up (on by default) with its
 * start, a revision counter and update time.
 */
using System.ComponentModel.DataAnnotations;

namespace Syvania.Core.Entities;

public sealed class CrmCustomerCare
{
    public Guid CustomerProfileId { get; set; }
    public Guid CompanyId { get; set; }
    public Guid? ResponsibleUserId { get; set; }
    public bool DoNotContact { get; set; }
    [MaxLength(1000)] public string ContactPreferenceReason { get; set; } = "";
    public DateTime? NextContactAtUtc { get; set; }
    public bool MonthlyFollowUpEnabled { get; set; } = true;
    public DateTime? FollowUpStartAtUtc { get; set; }
    public long Revision { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
