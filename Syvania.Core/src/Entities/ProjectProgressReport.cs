/*
 * A dated progress report for a real estate project with a title, description, reporter name and
 * optional user account, an overall percentage and a JSON breakdown. It also holds a publication
 * flag and time and a collection of media files that starts empty.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;

namespace Syvania.Core.Entities;

public sealed class ProjectProgressReport : EntityBase
{
    public Guid RealEstateProjectId { get; set; }
    public RealEstateProject RealEstateProject { get; set; } = null!;

    /// <summary>
    /// DateTime.Today gives the machine's local date at midnight at construction, unlike the
    /// UTC-named fields elsewhere.
    /// </summary>
    public DateTime ReportDate { get; set; } = DateTime.Today;

    [Required]
    [MaxLength(200)]
    public string Title { get; set; } = string.Empty;

    [MaxLength(4000)]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Kept apart from the user account, so a report can name a reporter when the account link is
    /// null.
    /// </summary>
    [MaxLength(200)]
    public string ReportedByDisplayName { get; set; } = string.Empty;

    public Guid? ReportedByUserAccountId { get; set; }
    public UserAccount? ReportedByUserAccount { get; set; }

    public decimal ProgressPercent { get; set; }

    [MaxLength(12000)]
    public string ProgressBreakdownJson { get; set; } = string.Empty;

    public bool IsPublished { get; set; }
    public DateTime? PublishedAtUtc { get; set; }
    public ICollection<ProjectMediaFile> MediaFiles { get; set; } = new List<ProjectMediaFile>();
}
