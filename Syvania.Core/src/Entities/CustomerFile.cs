/*
 * Describes one file attached to a customer profile: its category, the name it was uploaded under,
 * where it is stored, its content type and its size in bytes.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class CustomerFile : EntityBase
{
    public Guid CustomerProfileId { get; set; }
    /// <summary>
    /// The null! initializer only silences nullable warnings, so this stays null until something
    /// assigns it.
    /// </summary>
    public CustomerProfile CustomerProfile { get; set; } = null!;

    public CustomerFileCategory Category { get; set; }

    [Required]
    [MaxLength(260)]
    public string OriginalFileName { get; set; } = string.Empty;

    [Required]
    [MaxLength(1000)]
    public string StoredFilePath { get; set; } = string.Empty;

    [MaxLength(200)]
    public string ContentType { get; set; } = string.Empty;

    public long FileSizeBytes { get; set; }
}
