/*
 * Stores metadata for one file attached to an ownership conflict: original name, stored path,
 * content type and size, with the conflict's id and navigation.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;

namespace Syvania.Core.Entities;

public sealed class OwnershipConflictDocument : EntityBase
{
    public Guid OwnershipConflictId { get; set; }
    public OwnershipConflict OwnershipConflict { get; set; } = null!;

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
