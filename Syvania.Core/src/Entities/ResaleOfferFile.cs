/*
 * A file attached to a resale offer, holding its uploaded name, storage path, content type, size,
 * category and a cover-image flag.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;
using Syvania.Core.Enums;

namespace Syvania.Core.Entities;

public sealed class ResaleOfferFile : EntityBase
{
    public Guid PropertyResaleOfferId { get; set; }
    public PropertyResaleOffer? PropertyResaleOffer { get; set; }
    /// <summary>
    /// The uploaded name is kept apart from the stored path, so the file can be shown under its
    /// original name wherever it is stored.
    /// </summary>
    [Required, MaxLength(260)] public string OriginalFileName { get; set; } = string.Empty;
    [Required, MaxLength(1000)] public string StoredFilePath { get; set; } = string.Empty;
    [MaxLength(200)] public string ContentType { get; set; } = string.Empty;
    /// <summary>
    /// The size is a long, so it can hold sizes beyond the int range.
    /// </summary>
    public long FileSizeBytes { get; set; }
    public PropertyFileCategory Category { get; set; }
    public bool IsCoverImage { get; set; }
}
