/*
 * Immutable record of per-file upload details, where the client id, unit and both categories may
 * be left unset and both recognition fields default to null.
 */
using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization;

public sealed record CatalogMediaUploadMetadata(
    Guid? ClientMediaId,
    Guid? PropertyUnitId,
    ProjectMediaCategory? Category,
    PropertyFileCategory? PropertyFileCategory,
    bool IsCoverImage,
    DateTime? CapturedAtUtc,
    string SourceRelativePath,
    string ContentHash,
    string? RecognitionSummary = null,
    string? RecognizedDataJson = null);
