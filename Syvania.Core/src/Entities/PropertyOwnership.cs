/*
 * Records the current owner of a property unit: owner contact details held as text, an optional
 * customer profile link, and the source entity behind the ownership. Revision starts at 1, and
 * both timestamps take the moment the instance is created.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class PropertyOwnership : EntityBase
{
    public Guid PropertyUnitId { get; set; }
    public PropertyUnit? PropertyUnit { get; set; }
    /// <summary>
    /// The profile link is nullable, so an owner can exist only as the name and contact strings
    /// below.
    /// </summary>
    public Guid? OwnerCustomerProfileId { get; set; }
    public CustomerProfile? OwnerCustomerProfile { get; set; }
    [Required, MaxLength(200)] public string OwnerName { get; set; } = string.Empty;
    [MaxLength(320)] public string OwnerEmail { get; set; } = string.Empty;
    [MaxLength(100)] public string OwnerPhone { get; set; } = string.Empty;
    [MaxLength(500)] public string OwnerAddress { get; set; } = string.Empty;
    public OwnershipSourceType SourceType { get; set; }
    public Guid SourceEntityId { get; set; }
    public DateTime AcquiredAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime LastVerifiedAtUtc { get; set; } = DateTime.UtcNow;
    public long Revision { get; set; } = 1;
}
