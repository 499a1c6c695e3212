/*
 * One named item in a project's progress plan, with a weight percentage, a completion percentage,
 * a sort position and notes.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;

namespace Syvania.Core.Entities;

public sealed class ProjectProgressPlanItem : EntityBase
{
    public Guid RealEstateProjectId { get; set; }
    public RealEstateProject RealEstateProject { get; set; } = null!;

    [Required]
    [MaxLength(160)]
    public string Name { get; set; } = string.Empty;

    public decimal WeightPercent { get; set; }
    public decimal CompletionPercent { get; set; }
    /// <summary>
    /// Defaults to 0, so items never given an order all share position 0.
    /// </summary>
    public int SortOrder { get; set; }

    [MaxLength(1000)]
    public string Notes { get; set; } = string.Empty;
}
