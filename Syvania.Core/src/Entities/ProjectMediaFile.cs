/*
 * Describes one media file of a real estate project, optionally tied to a unit or a progress
 * report. It carries a category, an optional property type and location labels for plan area,
 * phase and building. It also keeps recognition output, whether the assignment was confirmed, file
 * name, path, type, size, a required content hash, capture time and a cover flag.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class ProjectMediaFile : EntityBase
{
    public Guid RealEstateProjectId { get; set; }
    public RealEstateProject RealEstateProject { get; set; } = null!;

    public Guid? PropertyUnitId { get; set; }
    public PropertyUnit? PropertyUnit { get; set; }
    public Guid? ProjectProgressReportId { get; set; }
    public ProjectProgressReport? ProjectProgressReport { get; set; }

    public ProjectMediaCategory Category { get; set; }
    public PropertyType? PropertyType { get; set; }

    [MaxLength(200)]
    public string ProgressPlanAreaName { get; set; } = string.Empty;

    [MaxLength(100)]
    public string Phase { get; set; } = string.Empty;

    [MaxLength(100)]
    public string Building { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to false, so a new file's assignment counts as unconfirmed until this is set.
    /// </summary>
    public bool IsAssignmentConfirmed { get; set; }

    [MaxLength(1500)]
    public string RecognitionSummary { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the other strings here, it has no MaxLength.
    /// </summary>
    public string RecognizedDataJson { get; set; } = string.Empty;

    [MaxLength(1000)]
    public string SourceRelativePath { get; set; } = string.Empty;

    [Required]
    [MaxLength(260)]
    public string OriginalFileName { get; set; } = string.Empty;

    [Required]
    [MaxLength(1000)]
    public string StoredFilePath { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to "application/octet-stream", the generic binary media type, where the other file
    /// entities default to an empty string.
    /// </summary>
    [MaxLength(200)]
    public string ContentType { get; set; } = "application/octet-stream";

    public long FileSizeBytes { get; set; }

    [Required]
    [MaxLength(64)]
    public string ContentHash { get; set; } = string.Empty;

    public DateTime? CapturedAtUtc { get; set; }
    public bool IsCoverImage { get; set; }
}
