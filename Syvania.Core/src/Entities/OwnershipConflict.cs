/*
 * Records a dispute over who owns a property unit. It compares the owner on record with a claimed
 * owner and notes the source type and entity the claim came from, plus the reporting company and
 * user. It starts as Open, with DetectedAtUtc set at construction, and the resolution fields stay
 * null or empty until set.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class OwnershipConflict : EntityBase
{
    public Guid PropertyUnitId { get; set; }
    public PropertyUnit PropertyUnit { get; set; } = null!;

    public OwnershipSourceType SourceType { get; set; }
    public Guid SourceEntityId { get; set; }

    /// <summary>
    /// The current owner's name and email are optional. Only the claimed owner's name and the
    /// reason are required.
    /// </summary>
    [MaxLength(200)]
    public string CurrentOwnerName { get; set; } = string.Empty;

    [MaxLength(320)]
    public string CurrentOwnerEmail { get; set; } = string.Empty;

    [Required]
    [MaxLength(200)]
    public string ClaimedOwnerName { get; set; } = string.Empty;

    [MaxLength(320)]
    public string ClaimedOwnerEmail { get; set; } = string.Empty;

    public Guid? ReportedByCompanyId { get; set; }
    public Guid? ReportedByUserAccountId { get; set; }

    public OwnershipConflictStatus Status { get; set; } = OwnershipConflictStatus.Open;

    [Required]
    [MaxLength(1000)]
    public string Reason { get; set; } = string.Empty;

    [MaxLength(2000)]
    public string ResolutionNotes { get; set; } = string.Empty;

    public DateTime DetectedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? ResolvedAtUtc { get; set; }
    public Guid? ResolvedByUserAccountId { get; set; }
}
