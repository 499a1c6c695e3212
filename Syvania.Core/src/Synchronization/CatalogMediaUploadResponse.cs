/*
 * Immutable record of a media entry's identifiers, file details and content hash, plus an
 * IsExisting flag and a download path.
 */
using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization;

public sealed record CatalogMediaUploadResponse(
    Guid MediaId,
    Guid ProjectId,
    Guid? PropertyUnitId,
    ProjectMediaCategory Category,
    string FileName,
    string ContentType,
    long FileSizeBytes,
    string ContentHash,
    bool IsCoverImage,
    bool IsExisting,
    string DownloadPath);
