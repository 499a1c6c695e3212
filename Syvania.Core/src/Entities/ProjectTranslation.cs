/*
 * Holds one language's display name and description for a real estate project. The language code
 * defaults to "en" and is capped at 10 characters.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;

namespace Syvania.Core.Entities;

public sealed class ProjectTranslation : EntityBase
{
    public Guid RealEstateProjectId { get; set; }
    public RealEstateProject RealEstateProject { get; set; } = null!;

    [Required]
    [MaxLength(10)]
    public string LanguageCode { get; set; } = "en";

    [Required]
    [MaxLength(200)]
    public string DisplayName { get; set; } = string.Empty;

    [MaxLength(4000)]
    public string Description { get; set; } = string.Empty;
}
