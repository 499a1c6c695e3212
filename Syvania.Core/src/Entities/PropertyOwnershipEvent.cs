/*
 * One ownership change on a unit, with the old and new owner names, the source of the change and
 * the company and user who made it.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class PropertyOwnershipEvent : EntityBase
{
    public Guid PropertyOwnershipId { get; set; }
    public PropertyOwnership? PropertyOwnership { get; set; }
    /// <summary>
    /// The unit id is stored here directly, besides the one reachable through PropertyOwnership.
    /// </summary>
    public Guid PropertyUnitId { get; set; }
    public Guid? NewOwnerCustomerProfileId { get; set; }
    /// <summary>
    /// The previous name is optional, but the new name is required.
    /// </summary>
    [MaxLength(200)] public string PreviousOwnerName { get; set; } = string.Empty;
    [Required, MaxLength(200)] public string NewOwnerName { get; set; } = string.Empty;
    public OwnershipSourceType SourceType { get; set; }
    public Guid SourceEntityId { get; set; }
    public Guid? ChangedByCompanyId { get; set; }
    public Guid? ChangedByUserAccountId { get; set; }
    public DateTime OccurredAtUtc { get; set; } = DateTime.UtcNow;
    [MaxLength(1000)] public string Details { get; set; } = string.Empty;
}
