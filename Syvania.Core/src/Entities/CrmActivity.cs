/*
 * Records one CRM event for a customer profile of a company: what kind it was, when it happened in
 * UTC, who did it and in which role, plus text, a command hash and a JSON change payload. Every
 * string starts empty rather than null.
 */
using Syvania.Core.Common;
using Syvania.Core.Crm;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class CrmActivity : EntityBase
{
    public Guid CompanyId { get; set; }
    public Guid CustomerProfileId { get; set; }
    public CrmActivityKind Kind { get; set; }
    public DateTime OccurredAtUtc { get; set; }
    public Guid ActorUserId { get; set; }
    [System.ComponentModel.DataAnnotations.MaxLength(200)]
    public string ActorName { get; set; } = "";
    /// <summary>
    /// The actor's company and the two roles are stored apart from CompanyId and from each other,
    /// so they can differ from them.
    /// </summary>
    public Guid ActorCompanyId { get; set; }
    public UserRole ActorRole { get; set; }
    public UserRole ActingRole { get; set; }
    /// <summary>
    /// Nullable, so an activity can be stored without any role session.
    /// </summary>
    public Guid? RoleSessionId { get; set; }
    [System.ComponentModel.DataAnnotations.MaxLength(4000)]
    public string Text { get; set; } = "";
    [System.ComponentModel.DataAnnotations.MaxLength(64)]
    public string CommandHash { get; set; } = "";
    [System.ComponentModel.DataAnnotations.MaxLength(16000)]
    public string ChangeJson { get; set; } = "";
}
