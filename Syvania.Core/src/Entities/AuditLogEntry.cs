/*
 * Holds one audit record of a change: the owning company, the user, actor company, acting role and
 * role session behind it when known, the entity by type, id and name, the action, and one field's
 * old and new values as text.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class AuditLogEntry : EntityBase
{
    public Guid CompanyId { get; set; }
    public Company? Company { get; set; }
    public Guid? ChangedByUserAccountId { get; set; }
    public UserAccount? ChangedByUserAccount { get; set; }
    public Guid? ActorCompanyId { get; set; }
    public UserRole? ActingRole { get; set; }
    public Guid? RoleSessionId { get; set; }
    [Required, MaxLength(80)] public string EntityType { get; set; } = string.Empty;
    public Guid EntityId { get; set; }
    [MaxLength(250)] public string EntityName { get; set; } = string.Empty;
    [Required, MaxLength(40)] public string Action { get; set; } = string.Empty;
    [MaxLength(120)] public string FieldName { get; set; } = string.Empty;
    [MaxLength(1000)] public string OldValue { get; set; } = string.Empty;
    [MaxLength(1000)] public string NewValue { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the UTC clock at construction, so a record never given a time still carries when
    /// the object was built.
    /// </summary>
    public DateTime OccurredAtUtc { get; set; } = DateTime.UtcNow;
}
