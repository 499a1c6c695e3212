/*
 * Immutable positional record holding one media entry's identifiers, category, file details and
 * download path.
 */
using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization;

public sealed record CatalogMediaItem(
    Guid Id,
    Guid ProjectId,
    Guid? PropertyUnitId,
    ProjectMediaCategory Category,
    string FileName,
    string ContentType,
    long FileSizeBytes,
    bool IsCoverImage,
    DateTime? CapturedAtUtc,
    string DownloadPath,
    string RecognitionSummary = "")
{
    /// <summary>
    /// Prefix match ignores case, so "IMAGE/PNG" counts as an image.
    /// </summary>
    public bool IsImage => ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
}
