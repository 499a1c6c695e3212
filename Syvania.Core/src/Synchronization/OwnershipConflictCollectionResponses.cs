/*
 * Immutable positional records carry the data for ownership conflict exchanges: a report request
 * and its reply, an owner resolution reply, and an uploaded document entry. They hold no logic,
 * and their equality compares every value.
 */
using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization;

public sealed record OwnershipConflictOwnerResolutionResponse(
    Guid ConflictId,
    OwnershipConflictStatus ConflictStatus,
    Guid PropertyOwnershipId,
    Guid PropertyUnitId,
    string OwnerName,
    string OwnerEmail,
    string OwnerPhone,
    string OwnerAddress,
    DateTime AcquiredAtUtc,
    OwnershipSourceType SourceType,
    Guid SourceEntityId,
    long Revision,
    DateTime ResolvedAtUtc,
    string Message,
    string ResolutionNotes = "");

/// <summary>
/// The trailing parameters default to empty strings and the originating company may be null, so a
/// report can leave them out.
/// </summary>
public sealed record OwnershipConflictReportRequest(
    Guid PropertyUnitId,
    OwnershipSourceType SourceType,
    Guid SourceEntityId,
    string ClaimedOwnerName,
    string ClaimedOwnerEmail,
    string Reason,
    Guid? OriginatingCompanyId,
    string ReportedCurrentOwnerName = "",
    string ReportedCurrentOwnerEmail = "");

public sealed record OwnershipConflictReportResponse(
    Guid Id,
    OwnershipConflictStatus Status,
    bool Created,
    string Message);

public sealed record OwnershipConflictDocumentItem(
    Guid DocumentId,
    string OriginalFileName,
    long FileSizeBytes,
    DateTime UploadedAtUtc);
