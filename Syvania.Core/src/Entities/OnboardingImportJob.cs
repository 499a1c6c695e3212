/*
 * Tracks a job that imports data to onboard a company. It can be linked to a project, an assigned
 * user and a creating user. Status starts at Received with ReceivedAtUtc set at construction, and
 * the job keeps due, completion and review times, file counts, a data quality percentage and two
 * sets of notes.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class OnboardingImportJob : EntityBase
{
    public Guid CompanyId { get; set; }
    public Company Company { get; set; } = null!;

    /// <summary>
    /// The project and both user links are nullable, so a job can exist with none of them.
    /// </summary>
    public Guid? RealEstateProjectId { get; set; }
    public RealEstateProject? RealEstateProject { get; set; }

    public Guid? AssignedToUserAccountId { get; set; }
    public UserAccount? AssignedToUserAccount { get; set; }

    public Guid? CreatedByUserAccountId { get; set; }
    public UserAccount? CreatedByUserAccount { get; set; }

    [Required]
    [MaxLength(200)]
    public string Title { get; set; } = string.Empty;

    [MaxLength(1000)]
    public string SourceDescription { get; set; } = string.Empty;

    public OnboardingJobStatus Status { get; set; } = OnboardingJobStatus.Received;

    public DateTime ReceivedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? TargetDueAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public DateTime? LastReviewedAtUtc { get; set; }

    /// <summary>
    /// All three counts and DataQualityPercent start at 0 and are set independently. Nothing here
    /// keeps ImportedFileCount plus UnresolvedFileCount within TotalFileCount.
    /// </summary>
    public int TotalFileCount { get; set; }
    public int ImportedFileCount { get; set; }
    public int UnresolvedFileCount { get; set; }
    public decimal DataQualityPercent { get; set; }

    [MaxLength(4000)]
    public string Notes { get; set; } = string.Empty;

    [MaxLength(4000)]
    public string ReviewNotes { get; set; } = string.Empty;
}
